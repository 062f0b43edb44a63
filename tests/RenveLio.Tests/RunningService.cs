using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Start;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenveLio.Tests;

/// <summary>
/// The service as the start runs it, on a free port, with its data in this test run's own folder.
/// </summary>
public sealed class RunningService : IAsyncDisposable
{
    public static readonly string DataRoot = Directory.CreateTempSubdirectory("renvelio-tests").FullName;

    [ModuleInitializer]
    internal static void UseTestFolders()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataRoot);
        Environment.SetEnvironmentVariable("TWAIN_SOURCES_FOLDER", Path.Combine(DataRoot, "TwainSources"));
        Environment.SetEnvironmentVariable("WIA_DEVICES_FOLDER", Path.Combine(DataRoot, "WiaDevices"));
        Environment.SetEnvironmentVariable("URLS", "http://127.0.0.1:0");
        // TwainHost's pipe is a socket in the temp folder here; a folder of this run's own keeps
        // test runs side by side apart.
        Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(DataRoot, "tmp")).FullName);
    }

    public IHost Host { get; }
    public HttpClient Http { get; }

    private RunningService(IHost host)
    {
        Host = host;
        var address = host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Http = new HttpClient { BaseAddress = new Uri(address) };
    }

    private static int _started;

    public static RunningService Start(params string[] args)
    {
        var service = new RunningService(TrayAppPart.Start(args));
        // The device refresh at start runs on a thread of its own and reads the settings; it has
        // to be done before a test stops the service and the database closes under it.
        var started = Interlocked.Increment(ref _started);
        Until(() => LogLines("Refreshing devices.") >= started && LogLines("Devices refreshed.") == LogLines("Refreshing devices.")).Wait();
        return service;
    }

    public static int LogLines(string text) => Directory.GetFiles(Path.Combine(AppConstants.APP_DATA_FOLDER, "Logs"), "log*.txt")
        .Sum(file =>
        {
            using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd().Split('\n').Count(line => line.EndsWith(text));
        });

    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    public async Task<HubConnection> ConnectHubAsync()
    {
        var connection = new HubConnectionBuilder().WithUrl(new Uri(Http.BaseAddress!, "/hubs/imaging")).Build();
        await connection.StartAsync();
        return connection;
    }

    /// <summary>
    /// Waits for something the service does in the background.
    /// </summary>
    public static async Task Until(Func<bool> condition, int seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting.");
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Devices are refreshed on a background thread; this waits until the hub lists the device.
    /// </summary>
    public static Task DeviceListed(HubConnection hub, RenveLio.Models.Enums.DriverType driverType, string name)
        => Until(() => hub.InvokeAsync<RenveLio.Models.Output.AvailableDevices>("GetDevices").Result.Devices
            .Any(d => d.DriverType == driverType && d.Name == name));

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await Host.StopAsync();
        Host.Dispose();
    }
}

/// <summary>
/// What the hub pushes to one client method, or an event raises, in the order it arrives.
/// </summary>
public sealed class Received<T>
{
    private readonly Channel<T> _channel = Channel.CreateUnbounded<T>();

    public Received(HubConnection hub, string method) : this(handler => hub.On(method, handler))
    {
    }

    public Received(Action<Action<T>> subscribe) => subscribe(item => _channel.Writer.TryWrite(item));

    public async Task<T> Next(int seconds = 15) => await _channel.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(seconds));

    public async Task<T> WaitFor(Func<T, bool> match)
    {
        while (true)
        {
            var item = await Next();
            if (match(item))
            {
                return item;
            }
        }
    }
}
