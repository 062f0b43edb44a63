/*
 * Holds the gRPC endpoint URL, defaulting to a fixed loopback address.
 */
namespace RenveLio.Settings;

public class GRPCSettings
{
    public string Url { get; set; } = "http://127.0.0.1:33784";
}
