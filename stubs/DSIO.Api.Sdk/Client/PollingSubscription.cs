// Stand-in for the Sirona sensor service SDK's acquisition status subscription: polls the status
// over HTTP every interval and calls back when it differs from the last status it called back with
// (the first poll always calls back), so each change is reported once.
using DSIO.Api.Sdk.Client.V1;

namespace DSIO.Api.Sdk.Client;

internal sealed class PollingSubscription : ISubscription
{
    private readonly Func<CancellationToken, Task<AcquisitionStatus>> _poll;
    private readonly Action<AcquisitionStatus> _callback;
    private readonly TimeSpan _interval;
    private readonly object _lock = new();
    private CancellationTokenSource? _cts;

    public event Action<Exception>? OnError;

    public PollingSubscription(Func<CancellationToken, Task<AcquisitionStatus>> poll,
        Action<AcquisitionStatus> callback, int intervalMs)
    {
        if (intervalMs <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(intervalMs), "The interval must be positive.");
        }

        _poll = poll;
        _callback = callback;
        _interval = TimeSpan.FromMilliseconds(intervalMs);
    }

    public void Start()
    {
        lock (_lock)
        {
            if (_cts != null)
            {
                return;
            }

            var cts = new CancellationTokenSource();
            _cts = cts;
            _ = Task.Run(() => RunAsync(cts));
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            _cts?.Cancel();
            _cts = null;
        }
    }

    private async Task RunAsync(CancellationTokenSource cts)
    {
        var token = cts.Token;
        AcquisitionStatus? last = null;
        try
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var status = await _poll(token);
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    if (last == null || last.State != status.State || last.LastImageId != status.LastImageId)
                    {
                        last = status;
                        _callback(status);
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception e)
                {
                    // A failed poll (or a throwing callback) ends the subscription.
                    if (!token.IsCancellationRequested)
                    {
                        OnError?.Invoke(e);
                    }

                    return;
                }

                await Task.Delay(_interval, token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        finally
        {
            lock (_lock)
            {
                if (_cts == cts)
                {
                    _cts = null;
                }
            }

            cts.Dispose();
        }
    }
}
