using System.IO.Pipes;
using System.Security.Principal;

namespace RenveLio.Windows;

/// <summary>
/// Connects an HTTP handler to a named pipe instead of a TCP socket; used as
/// SocketsHttpHandler.ConnectCallback for the gRPC channel to TwainHost.
/// </summary>
public class NamedPipesConnectionFactory
{
    private readonly string _pipeName;

    public NamedPipesConnectionFactory(string pipeName)
    {
        _pipeName = pipeName;
    }

    public async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext _, CancellationToken cancellationToken = default)
    {
        var clientStream = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut,
            PipeOptions.WriteThrough | PipeOptions.Asynchronous, TokenImpersonationLevel.Anonymous);

        try
        {
            await clientStream.ConnectAsync(cancellationToken).ConfigureAwait(false);
            return clientStream;
        }
        catch
        {
            clientStream.Dispose();
            throw;
        }
    }
}
