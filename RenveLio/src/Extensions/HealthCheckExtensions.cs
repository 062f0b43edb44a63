/*
 * Maps a "/health" endpoint whose JSON body adds the update type and app version to the health
 * status.
 */
using RenveLio.Models.Output;
using RenveLio.Services;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;

namespace RenveLio.Extensions;

public static class HealthCheckExtensions
{
    public static IApplicationBuilder MapCustomHealthChecks(this WebApplication app)
    {
        return app.UseHealthChecks("/health", new HealthCheckOptions
        {
            ResponseWriter = async (context, report) =>
            {
                // The services are resolved from the request's scope each time the health response
                // is written.
                var updateService = context.RequestServices.GetRequiredService<IUpdateService>();
                var versionService = context.RequestServices.GetRequiredService<IAppVersionService>();

                await context.Response.WriteAsJsonAsync(new HealthResponse
                {
                    Status = report.Status,
                    UpdateType = updateService.UpdateType,
                    Version = versionService.Version.ToString()
                });
            }
        });
    }
}
