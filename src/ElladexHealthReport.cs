/*
 * Shapes the JSON body of the health endpoint, filled by EndpointExtensions from the framework
 * HealthReport; the snake_case names fix the wire format, and Status is written as the enum name.
 */
using System.Text.Json.Serialization;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Elladex.Health;

public class ElladexHealthReport
{
    [JsonPropertyName("service_name")]
    public required string ServiceName { get; init; }

    [JsonPropertyName("display_name")]
    public string DisplayName { get; init; } = null!;

    [JsonPropertyName("status")]
    [JsonConverter(typeof(JsonStringEnumConverter<HealthStatus>))]
    public HealthStatus Status { get; init; }

    [JsonPropertyName("total_duration")]
    public TimeSpan TotalDuration { get; init; }

    /// <summary>
    /// Stamped when the response is written, after the checks have finished.
    /// </summary>
    [JsonPropertyName("checked_at")]
    public DateTimeOffset CheckedAt { get; init; }

    [JsonPropertyName("entries")]
    public ElladexHealthReportEntry[] Entries { get; init; } = [];
}
