/*
 * Holds a health report and the response envelopes. The hub variants implement IHubResponse;
 * ErrorResponse adds a trace id, and SuccessResponse<T> is not a hub response.
 */
using RenveLio.Models.Enums;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace RenveLio.Models.Output;

public class HealthResponse
{
    public required HealthStatus Status { get; init; }

    public required UpdateType UpdateType { get; init; }

    public required string Version { get; init; }
}

public record ErrorHubResponse(IEnumerable<Error> Errors) : IHubResponse;

public record ErrorResponse(IEnumerable<Error> Errors, string TraceId) : IHubResponse;

public record SuccessHubResponse<T>(T Data) : IHubResponse;

/// <summary>
/// Success envelope with no payload.
/// </summary>
public record SuccessHubResponse : IHubResponse;

public record SuccessResponse<T>(T Data);
