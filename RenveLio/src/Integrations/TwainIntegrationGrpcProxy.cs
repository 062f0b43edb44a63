/*
 * Runs TWAIN device work in a separate TwainHost process and talks to it over gRPC carried on a
 * named pipe. Starting a device or acquiring images first launches the host if none is running and
 * waits for its health check. Then two background readers start: one turns streamed capture status
 * and image messages into the base class's events, the other logs health changes. A semaphore
 * guards the shared process, client and cancellation source, so starts and stops cannot
 * interleave. Stopping, or an error status from the host, cancels the readers and kills the host
 * along with any process of that name.
 */
using FluentResults;

using Google.Protobuf.WellKnownTypes;

using Grpc.Core;
using Grpc.Health.V1;
using Grpc.Net.Client;

using Microsoft.Extensions.Options;

using OpenCvSharp;

using Polly;

using Serilog;
using Serilog.Events;

using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using Pelletec.NTwain;

using RenveLio.Models.Enums;

using Serilog.Core;

using RenveLio.Windows;
using RenveLio.Services;
using RenveLio.Models.Input;
using RenveLio.Models.Events;
using RenveLio.Models.Output;
using RenveLio.Settings;

using Microsoft.AspNetCore.Http.Json;

using TwainHost;
using LiteDB;


namespace RenveLio.Integrations;

public class TwainIntegrationGrpcProxy : TwainIntegration
{
    /// <summary>
    /// Created once and kept for the object's lifetime; each host start builds new clients on this
    /// same channel.
    /// </summary>
    private readonly GrpcChannel _channel;
    /// <summary>
    /// Count of one, used as an async lock around the host fields; a plain lock could not hold
    /// across the awaited process exit in StopTwainHostAsync.
    /// </summary>
    private readonly SemaphoreSlim _twainHostSemaphore = new(1, 1);

    /// <summary>
    /// Null until the first start and set back to null by each stop; the public RPC methods read it
    /// right after StartTwainHostAsync.
    /// </summary>
    private TwainService.TwainServiceClient _client;
    private Process _twainHostProcess;
    private readonly IWindowHandleService _windowHandleService;
    private readonly ISettingsService _settingsService;
    private readonly ILogger _logger;
    /// <summary>
    /// Cancels the health wait and both background readers of the current host run only; a new
    /// source is made per start.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource;
    static readonly Empty EMPTY = new();

    public TwainIntegrationGrpcProxy(
        ILogger logger,
        ILog traceLogger,
        ISettingsService settingsService,
        IWindowHandleService windowHandleService,
        IOptions<JsonOptions> jsonOptions,
        IOptions<GRPCSettings> gRPCSettings) : base(logger, traceLogger, settingsService, windowHandleService, jsonOptions)
    {
        _windowHandleService = windowHandleService;
        _settingsService = settingsService;
        _logger = logger;
        var channelOptions = new GrpcChannelOptions()
        {
            Credentials = ChannelCredentials.Insecure,
        };
        
        // Every connection the handler opens goes through this pipe factory, so the URL from
        // settings only forms the request address while the bytes travel over the pipe.
        var connectionFactory = new NamedPipesConnectionFactory("PelletecTwainPipe");
        var socketsHttpHandler = new SocketsHttpHandler
        {
            ConnectCallback = connectionFactory.ConnectAsync,
            KeepAlivePingDelay = Timeout.InfiniteTimeSpan,  // Prevent premature pings
        };
        channelOptions.HttpHandler = socketsHttpHandler;

        _channel = GrpcChannel.ForAddress(gRPCSettings.Value.Url, channelOptions);
    }

    /// <summary>
    /// Unlike AcquireImageAsync, exceptions from the RPC here are not turned into a failed Result;
    /// they reach the caller.
    /// </summary>
    public override async Task<Result> StartDeviceAsync(DeviceInfo deviceInfo)
    {   
        // The host is started, unless it is running already, before the RPC is sent.
        await StartTwainHostAsync();

        var r = await _client.StartDeviceAsync(new DeviceInfoRequest { Name = deviceInfo.Name});
        // Each error the host reports becomes one error message in the failed Result.
        return r.Success ? Result.Ok() : Result.Fail(r.Errors.Select(e => e.Message));
    }

    public override async Task<Result> StopDeviceAsync()
    {
        try
        {
            // With no host running there is no device to stop, so only the host cleanup in finally
            // runs.
            if (_twainHostProcess != null)
            {
                // The two-second deadline keeps a hung host from blocking; the finally kills the
                // host either way.
                var r = await _client.StopDeviceAsync(EMPTY, deadline: DateTime.UtcNow.AddSeconds(2));
                if (!r.Success)
                {
                    _logger.Warning("Failed to stop device.");
                    return Result.Fail(r.Errors.Select(e => e.Message));
                }
            }
        }
        catch (RpcException e) when (e.StatusCode is StatusCode.DeadlineExceeded or StatusCode.Unavailable)
        {
            // Unavailable means the host is already gone; it counts as success and is not logged.
            if (e.StatusCode is StatusCode.DeadlineExceeded)
            {
                _logger.Warning("StopDeviceAsync deadline exceeded.");
            }
        }
        catch (Exception e)
        {
            return Result.Fail(e.Message);
        }
        finally
        {
            // Runs on every path, including the early failed return, so the host is stopped even
            // when the device refused to stop.
            await StopTwainHostAsync();
        }

        return Result.Ok();
    }

    public override async Task<Result<IEnumerable<string>>> AcquireImageAsync(DeviceInfo deviceInfo, AcquireImageConfig config, CancellationToken cancellationToken)
    {
        try
        {
            await StartTwainHostAsync();
            var r = await _client.AcquireImageAsync(new AcquireImageRequest
            {
                Config = new ConfigRequest { IsDuplexEnabled = config.UseDuplex },
                DeviceName = deviceInfo.Name
            },
        cancellationToken: cancellationToken);

            if (r.Success)
            {
                // The result is the list of paths the host sent back, passed on as it is.
                return Result.Ok<IEnumerable<string>>(r.Paths);
            }

            return Result.Fail(r.Errors.Select(e => e.Message));
        }
        catch (RpcException e) when (e.Status.StatusCode == StatusCode.DeadlineExceeded)
        {
            // A deadline status becomes the fixed error text instead of the exception message.
            return Result.Fail("TwainHostTimeout");
        }
        catch (Exception e)
        {
            return Result.Fail(e.Message);
        }
    }

    /// <summary>
    /// waitForReady makes the call wait for a pipe connection instead of failing at once. The loop
    /// runs until the stream ends, the token is cancelled or the host disappears. Messages with
    /// neither oneof case set are skipped; other exceptions fault the task and reach the logging
    /// continuation in StartTwainHostAsync.
    /// </summary>
    private async Task StartCaptureStreamAsync(TwainService.TwainServiceClient client, CancellationToken cancellationToken)
    {
        try
        {
            // Start reading from the response stream
            await foreach (var capture in client.CaptureStream(EMPTY, waitForReady: true, cancellationToken: cancellationToken).ResponseStream.ReadAllAsync(cancellationToken))
            {
                switch (capture.ResponseCase)
                {
                    case CaptureResponse.ResponseOneofCase.StatusResponse:
                        await ProcessStatusResponse(capture.StatusResponse);
                        break;
                    case CaptureResponse.ResponseOneofCase.ImageResponse:
                        ProcessImageResponse(capture.ImageResponse);
                        break;
                }
            }
        }
        catch (RpcException e) when (e.StatusCode is StatusCode.Unavailable or StatusCode.Cancelled)
        {
            // Expected statuses
        }
    }

    private void ProcessImageResponse(ImageResponse imageResponse)
    {
        // The host writes each image to a file and sends only its path; Unchanged keeps the stored
        // channel count and bit depth.
        var image = Cv2.ImRead(imageResponse.ImagePath, ImreadModes.Unchanged);
        RaiseImageCaptured(new ImageCapturedEventArgs(new DeviceInfo { DriverType = DriverType.Twain, Name = imageResponse.DeviceName }, image));
    }

    private async Task ProcessStatusResponse(StatusResponse statusResponse)
    {
        // Any host state not listed here is reported as Ready.
        var state = statusResponse.State switch
        {
            CaptureStateType.Capturing => CaptureState.Capturing,
            CaptureStateType.Ready => CaptureState.Ready,
            CaptureStateType.Finished => CaptureState.Finished,
            CaptureStateType.Error => CaptureState.Error,
            _ => CaptureState.Ready
        };

        // This stop cancels the token of the very stream that delivered the message, so the stream
        // loop ends with Cancelled. The status event is still raised afterwards.
        if (state == CaptureState.Error)
        {
            await StopTwainHostAsync();
        }
        RaiseCaptureStatusChanged(new CaptureStatusEventArgs(DriverType.Twain, statusResponse.DeviceName, state, statusResponse.Message));
    }

    /// <summary>
    /// Returns true once the host answers one health check. It returns false when a stop cancels
    /// the wait, or when the host is unavailable, which also raises an Error status event. Other
    /// RPC failures propagate.
    /// </summary>
    private async Task<bool> WaitForHostStatus(Health.HealthClient client, CancellationToken cancellationToken)
    {
        try
        {
            await client.CheckAsync(new HealthCheckRequest(), waitForReady: true, cancellationToken: cancellationToken);
            return true;
        }
        catch (RpcException e) when (e.StatusCode is StatusCode.Cancelled or StatusCode.Unavailable)
        {
            if (e.StatusCode is StatusCode.Unavailable)
            {
                _logger.Fatal("WaitForHostStatus never received a response from TwainHost.");
                RaiseCaptureStatusChanged(new CaptureStatusEventArgs(DriverType.Twain, "Twain", CaptureState.Error, "The twain host failed to start. If this continues to happen, then please contact Pelletec support."));
            }
        }

        return false;
    }

    /// <summary>
    /// Logs each health status the host streams until a stop cancels the watch or the host
    /// disconnects.
    /// </summary>
    private async Task PollHealthStatus(Health.HealthClient client, CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var response in client.WatchAsync(new HealthCheckRequest(), waitForReady: true, cancellationToken: cancellationToken).ResponseStream.ReadAllAsync(cancellationToken))
            {
                _logger.Information("Health status changed to {Status}.", response.ToString());
            }
        }
        catch (RpcException e) when (e.StatusCode is StatusCode.Cancelled or StatusCode.Unavailable)
        {
            if (e.StatusCode is StatusCode.Unavailable)
            {
                _logger.Error("TwainHost healthcheck failed.");
            }
        }
    }

    private async Task StartTwainHostAsync()
    {
        // These locals are filled under the semaphore so that the work after the release uses this
        // run's token and clients, even if a stop clears the fields meanwhile.
        CancellationToken cancellationToken;
        TwainService.TwainServiceClient client;
        Health.HealthClient healthClient;
        await _twainHostSemaphore.WaitAsync();
        try
        {
            // One host serves live captures and scans alike; a second would listen on the same pipe.
            if (_twainHostProcess != null)
            {
                return;
            }

            _logger.Information("Starting TwainHost...");

            // Arguments in order: the window handle, the inverse of UseLegacyDsm and whether debug
            // logging is on. The booleans are passed as "True" or "False".
            var processStartInfo = new ProcessStartInfo
            {
                FileName = "TwainHost.exe",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                CreateNoWindow = true,
                ArgumentList = {
                        _windowHandleService.GetHandle().ToString(), 
                        (!_settingsService.GetTwainSettings().UseLegacyDsm).ToString(),
                        _logger.IsEnabled(LogEventLevel.Debug).ToString()
                }
            };
            _logger.Debug("TwainHost Command: " + processStartInfo.FileName + " " + string.Join(" ", processStartInfo.ArgumentList));

            var process = new Process
            {
                StartInfo = processStartInfo
            };
            // Handlers are attached before Start, and the asynchronous reads begin only after
            // Start, as Process requires.
            process.ErrorDataReceived += (s, e) =>
            {
                _logger.Error("TwainHost Error: {Error}", e.Data);
            };
            process.OutputDataReceived += (s, e) =>
            {
                _logger.Information("TwainHost Output: " + e.Data);
            };
            process.Start();
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();

            // This catches only an exit that happened at once; a later crash shows up in the
            // health wait or the streams instead.
            if (process.HasExited)
            {
                throw new Exception("Failed to start TwainHost process.");
            }
            _twainHostProcess = process;
            // Set with the process inside the semaphore, so a concurrent stop cancels this start's
            // token; the calls below use the local copies, which a stop does not clear.
            _cancellationTokenSource = new CancellationTokenSource();
            cancellationToken = _cancellationTokenSource.Token;
            // The field serves the public RPC methods, and the local copy serves the capture
            // stream started below.
            client = _client = new TwainService.TwainServiceClient(_channel);
            healthClient = new Health.HealthClient(_channel);
        }
        finally
        {
            _twainHostSemaphore.Release();
        }

        // The wait runs outside the semaphore, so a concurrent stop can cancel this token; the
        // wait then returns false and neither reader starts.
        var hostStatus = await WaitForHostStatus(healthClient, cancellationToken);
        if (hostStatus)
        {
            // Fire-and-forget tasks
            _ = StartCaptureStreamAsync(client, cancellationToken).ContinueWith(task =>
            {
                _logger.Error(task.Exception, "Exception observed while streaming capture responses");
            }, TaskContinuationOptions.OnlyOnFaulted);

            _ = PollHealthStatus(healthClient, cancellationToken).ContinueWith(task =>
            {
                _logger.Error(task.Exception, "Exception observed while polling health status");
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    private async Task StopTwainHostAsync()
    {
        await _twainHostSemaphore.WaitAsync();
        try
        {
            if (_twainHostProcess != null)
            {
                _logger.Information("Stopping TwainHost...");
                // The using disposes the Process object after it has been killed and its exit
                // awaited.
                using var twainProcess = _twainHostProcess;
                // Output reading is cancelled before the kill so the log handlers stop receiving
                // lines from a dying process.
                twainProcess.CancelErrorRead();
                twainProcess.CancelOutputRead();
                _twainHostProcess = null;
                // Cancelling ends the health wait and both readers of this run, which treat
                // Cancelled as a normal end.
                _cancellationTokenSource?.Cancel();
                _cancellationTokenSource = null;
                // The channel is kept: the next start's clients reconnect through it to the new host.
                _client = null;
                // Awaiting exit inside the semaphore means a following start cannot launch a new
                // host while the old one still holds the pipe.
                var processExitedWaitTask = twainProcess.WaitForExitAsync();
                twainProcess.Kill();
                await processExitedWaitTask;
            }
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to stop TwainHost.");
        }
        finally
        {
            // Release TWAIN devices from this or previous run.
            foreach (var p in Process.GetProcessesByName("TwainHost"))
            {
                try
                {
                    _logger.Information("Killing TwainHost process.");
                    // A failure to kill one process is ignored, and the loop goes on with the
                    // rest.
                    p.Kill();
                }
                catch
                {    
                    // Ignore
                }
                // Each Process object from the lookup is disposed, whether or not the kill worked.
                p.Dispose();
            }

            // The release sits in finally, so a failed stop does not block later starts or stops.
            _twainHostSemaphore.Release();
        }
    }
}
