using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Grpc.Health.V1;

namespace TwainHost;

/// <summary>
/// Calls to TwainHost that can wait for its pipe to come up: with waitForReady a call waits for
/// the channel to connect instead of failing at once while the host is starting.
/// </summary>
public static class GrpcClientExtensions
{
    public static AsyncServerStreamingCall<CaptureResponse> CaptureStream(this TwainService.TwainServiceClient client,
        Empty request, bool waitForReady, CancellationToken cancellationToken)
        => client.CaptureStream(request, new CallOptions(cancellationToken: cancellationToken).WithWaitForReady(waitForReady));

    public static AsyncUnaryCall<HealthCheckResponse> CheckAsync(this Health.HealthClient client,
        HealthCheckRequest request, bool waitForReady, CancellationToken cancellationToken)
        => client.CheckAsync(request, new CallOptions(cancellationToken: cancellationToken).WithWaitForReady(waitForReady));

    public static AsyncServerStreamingCall<HealthCheckResponse> WatchAsync(this Health.HealthClient client,
        HealthCheckRequest request, bool waitForReady, CancellationToken cancellationToken)
        => client.Watch(request, new CallOptions(cancellationToken: cancellationToken).WithWaitForReady(waitForReady));
}
