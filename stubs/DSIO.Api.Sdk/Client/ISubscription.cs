// Stand-in for the Sirona sensor service SDK's status subscription handle.
namespace DSIO.Api.Sdk.Client;

public interface ISubscription
{
    // Raised once when a poll fails; the subscription stops polling after it.
    event Action<Exception>? OnError;

    void Start();
    void Stop();
}
