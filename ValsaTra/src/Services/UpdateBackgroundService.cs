/*
 * Hosted loop that checks for updates as soon as it starts, then again at 08:00 local time each
 * following day, until the host stops it.
 */
using ValsaTra.ViewModels;
using Microsoft.Extensions.Hosting;

namespace ValsaTra.Services;

public class UpdateBackgroundService : BackgroundService
{
    private readonly UpdateViewModel _updateViewModel;
    
    public UpdateBackgroundService(UpdateViewModel updateViewModel)
    {
        _updateViewModel = updateViewModel;
    }
    
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            await _updateViewModel.CheckForUpdate(UpdateViewModel.UpdateNotificationFlags.UpdateAvailable, true);
            var now = DateTime.Now;
            var tomorrow = now.AddDays(1);
            // Waits until 08:00 tomorrow. A check at 21:30 waits 10.5 hours, but one at 07:00
            // waits 25 hours and skips that same morning. Cancelling the token ends the delay by
            // throwing, not by leaving the loop.
            await Task.Delay(new DateTime(tomorrow.Year, tomorrow.Month, tomorrow.Day, 8, 0, 0) - now, stoppingToken);
        }
    }
}
