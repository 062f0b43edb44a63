/*
 * Converts FluentResults results into hub responses: errors become an error response carrying each
 * error's message, and success becomes a success response, with the value for Result<T>.
 */
using RenveLio.Models.Output;
using FluentResults;
using Error = RenveLio.Models.Output.Error;

namespace RenveLio.Extensions;

public static class FluentResultsExtensions
{
    public static IHubResponse ToHubResponse<T>(this Result<T> result)
    {
        // Only each error's Message is kept; metadata and nested causes are dropped.
        if (!result.IsSuccess)
            return new ErrorHubResponse(result.Errors.Select(e => new Error(e.Message)));

        return new SuccessHubResponse<T>(result.Value);
    }
    public static IHubResponse ToHubResponse(this Result result)
    {
        if (!result.IsSuccess)
            return new ErrorHubResponse(result.Errors.Select(e => new Error(e.Message)));

        return new SuccessHubResponse();
    }
}
