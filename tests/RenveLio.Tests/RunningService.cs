using System.Runtime.CompilerServices;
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
    }

    public IHost Host { get; }
    public HttpClient Http { get; }

    private RunningService(IHost host)
    {
        Host = host;
        var address = host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Http = new HttpClient { BaseAddress = new Uri(address) };
    }

    public static RunningService Start(params string[] args) => new(TrayAppPart.Start(args));

    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    public async Task<HubConnection> ConnectHubAsync()
    {
        var connection = new HubConnectionBuilder().WithUrl(new Uri(Http.BaseAddress!, "/hubs/imaging")).Build();
        await connection.StartAsync();
        return connection;
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await Host.StopAsync();
        Host.Dispose();
    }
}
