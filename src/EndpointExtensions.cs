/*
 * Maps a health endpoint whose response body is an ElladexHealthReport instead of the framework's
 * default plain-text status. MapElladexHealthChecks builds HealthCheckOptions with a response
 * writer that captures the service and display names. When a request arrives, WriteReportAsync
 * turns each entry of the framework report into the JSON model.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Elladex.Health;

public static class EndpointExtensions
{
    public static IEndpointConventionBuilder MapElladexHealthChecks(
        this IEndpointRouteBuilder endpoints,
        string pattern,
        string serviceName,
        string displayName,
        bool alwaysOk = false)
    {
        var options = new HealthCheckOptions
        {
            ResponseWriter = (context, report) => WriteReportAsync(context, report, serviceName, displayName),
        };

        // With alwaysOk, every status returns 200 instead of the framework's default 503 for
        // Unhealthy, so probes that judge by status code pass and the real state shows only in the
        // body.
        if (alwaysOk)
        {
            options.ResultStatusCodes[HealthStatus.Healthy] = StatusCodes.Status200OK;
            options.ResultStatusCodes[HealthStatus.Degraded] = StatusCodes.Status200OK;
            options.ResultStatusCodes[HealthStatus.Unhealthy] = StatusCodes.Status200OK;
        }

        return endpoints.MapHealthChecks(pattern, options);
    }

    private static async Task WriteReportAsync(HttpContext context, HealthReport report, string serviceName, string displayName)
    {
        var result = new ElladexHealthReport
        {
            ServiceName = serviceName,
            DisplayName = displayName,
            Status = report.Status,
            TotalDuration = report.TotalDuration,
            CheckedAt = DateTimeOffset.UtcNow,
            Entries = report.Entries.Select(e => new ElladexHealthReportEntry
            {
                EntryName = e.Key,
                Status = e.Value.Status,
                Description = e.Value.Description,
                ExceptionMessage = e.Value.Exception?.Message,
                Duration = e.Value.Duration,
                Data = e.Value.Data,
                Tags = e.Value.Tags.ToArray(),
            }).ToArray(),
        };

        context.Response.ContentType = "application/json";
        await context.Response.WriteAsJsonAsync(result);
    }
}
