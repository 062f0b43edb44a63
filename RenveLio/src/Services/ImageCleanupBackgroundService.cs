/*
 * Deletes stored images past the configured retention age once a day, with the first pass as soon
 * as the host runs the service. Settings are read again on each pass, so a change to
 * ImageRetentionDays applies from the next pass.
 */
namespace RenveLio.Services;

using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using RenveLio.Repositories;
using Serilog;

/// A background service for deleting images that are older than 30 days. 
public class ImageCleanupBackgroundService : BackgroundService
{
    private IImageRepository _imageRepository;
    private ISettingsService _settingsService;
    private ILogger _logger;

    public ImageCleanupBackgroundService(IImageRepository imageRepository, ISettingsService settingsService, ILogger logger)
    {
        _imageRepository = imageRepository;
        _settingsService = settingsService;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var generalSettings = _settingsService.GetGeneralSettings();

                _logger.Information($"Cleaning up images older than {generalSettings.ImageRetentionDays} days");
                _imageRepository.DeleteByAge(generalSettings.ImageRetentionDays, false);
            }
            catch (Exception e)
            {
                // A failed pass is logged, and the loop waits for the next day rather than
                // stopping the service.
                _logger.Error(e, "Error during ImageCleanupBackgroundService call");
            }
            // Cancelling the token ends the delay with an exception, which ends the loop on
            // shutdown.
            await Task.Delay(TimeSpan.FromHours(24), stoppingToken);
        }
    }
}
