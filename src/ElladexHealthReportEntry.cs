/*
 * Describes one registered check inside the report's entries array, copied from a framework
 * HealthReportEntry.
 */
using System.Text.Json.Serialization;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Elladex.Health;

public class ElladexHealthReportEntry
{
    [JsonPropertyName("entry_name")]
    public required string EntryName { get; init; }

    [JsonPropertyName("status")]
    [JsonConverter(typeof(JsonStringEnumConverter<HealthStatus>))]
    public HealthStatus Status { get; init; }

    [JsonPropertyName("description")]
    public string? Description { get; init; }

    /// <summary>
    /// Only the exception's message is kept, and a check that failed without throwing leaves this
    /// null.
    /// </summary>
    [JsonPropertyName("exception")]
    public string? ExceptionMessage { get; init; }

    [JsonPropertyName("duration")]
    public TimeSpan Duration { get; init; }

    /// <summary>
    /// Defaults to an empty dictionary for entries built without data.
    /// </summary>
    [JsonPropertyName("data")]
    public IReadOnlyDictionary<string, object> Data { get; init; } =
        new Dictionary<string, object>(0);

    [JsonPropertyName("tags")]
    public string[] Tags { get; init; } = [];
}
