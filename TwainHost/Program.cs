// TwainHost: the imaging service's TWAIN integration in a process of its own. The service starts
// it (TwainIntegrationGrpcProxy) with <window handle> <prefer new DSM> <debug>, talks gRPC to it
// over the named pipe PelletecTwainPipe and kills it when the capture is stopped.
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Pelletec.NTwain;
using RenveLio;
using RenveLio.Integrations;
using RenveLio.Services;
using RenveLio.TypeConverters;
using RenveLio.ValueObjects;
using Serilog;
using Serilog.Events;
using TwainHost;

const string pipeName = "PelletecTwainPipe";
var windowHandle = nint.Parse(args[0]);
var preferNewDsm = bool.Parse(args[1]);
var debug = bool.Parse(args[2]);

var logger = new LoggerConfiguration()
    .MinimumLevel.Is(debug ? LogEventLevel.Debug : LogEventLevel.Information)
    .WriteTo.File(Path.Combine(AppConstants.APP_DATA_FOLDER, "Logs", "twainhost-log.txt"), rollingInterval: RollingInterval.Day)
    .CreateLogger();

var builder = WebApplication.CreateBuilder();
builder.Services.AddSerilog(logger, dispose: true);
builder.Services.AddSingleton<ILogger>(logger);
builder.Services.AddSingleton<ISettingsService>(new ArgumentSettings(new TwainSettings { UseLegacyDsm = !preferNewDsm }));
builder.Services.AddSingleton<IWindowHandleService>(new ArgumentWindowHandle(windowHandle));
builder.Services.AddSingleton<ILog, TwainTraceLogger>();
// TwainIntegration logs what it can't decode with the service's JSON options.
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.Converters.Add(new TypeConverterJsonAdapterFactory()));
builder.Services.AddSingleton<TwainIntegration>();
builder.Services.AddSingleton<TwainHostService>();
builder.Services.AddGrpc();
builder.Services.AddGrpcHealthChecks();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    if (OperatingSystem.IsWindows())
    {
        kestrel.ListenNamedPipe(pipeName, listen => listen.Protocols = HttpProtocols.Http2);
        return;
    }

    // Elsewhere NamedPipeClientStream connects to this Unix socket; a socket file left by an
    // earlier host would refuse the bind.
    var socketPath = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName);
    File.Delete(socketPath);
    kestrel.ListenUnixSocket(socketPath, listen => listen.Protocols = HttpProtocols.Http2);
});

var app = builder.Build();
app.MapGrpcService<TwainHostService>();
app.MapGrpcHealthChecksService();
logger.Information("TwainHost starting: window handle {WindowHandle}, prefer new DSM {PreferNewDsm}, debug {Debug}.", windowHandle, preferNewDsm, debug);
app.Run();
