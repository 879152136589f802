/*
 * Tests the JSON health endpoint end to end through an in-memory test server. Each test builds a
 * fresh app with a healthy check tagged live and a check that always throws, wraps both with
 * retries at zero delay, and reads the response to one GET. The tests pin the status code, which
 * is 503 for an unhealthy report unless alwaysOk is set. They also pin the snake_case body: the
 * report fields plus one entry per check.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Elladex.Health.Tests;

public class EndpointTests
{
    /// <summary>
    /// The app is disposed on return, but the returned JsonElement stays readable because its
    /// JsonDocument is never disposed here.
    /// </summary>
    private static async Task<(HttpStatusCode Code, JsonElement Body)> GetAsync(bool alwaysOk)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Services.AddHealthChecks()
            .AddCheck("self", () => HealthCheckResult.Healthy(
                "Running", new Dictionary<string, object> { ["version"] = "1.0" }), tags: ["live"])
            .AddCheck("database", () => throw new InvalidOperationException("Connection refused"))
            .RetryFailedChecks(retryDelay: TimeSpan.Zero);

        await using var app = builder.Build();
        app.MapElladexHealthChecks("/health", "orders", "Orders Service", alwaysOk);
        await app.StartAsync();

        var response = await app.GetTestClient().GetAsync("/health");
        return (response.StatusCode, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement);
    }

    [Theory]
    [InlineData(false, HttpStatusCode.ServiceUnavailable)]
    [InlineData(true, HttpStatusCode.OK)]
    public async Task UnhealthyAnswers503UnlessAlwaysOk(bool alwaysOk, HttpStatusCode expected)
    {
        var (code, body) = await GetAsync(alwaysOk);

        Assert.Equal(expected, code);
        // The body still reports Unhealthy in both cases, so alwaysOk changes only the HTTP code.
        Assert.Equal("Unhealthy", body.GetProperty("status").GetString());
    }

    [Fact]
    public async Task BodyCarriesTheReportAndAnEntryPerCheck()
    {
        var (_, body) = await GetAsync(alwaysOk: false);

        Assert.Equal("orders", body.GetProperty("service_name").GetString());
        Assert.Equal("Orders Service", body.GetProperty("display_name").GetString());
        // Durations and the timestamp vary per run, so the test only checks that they parse.
        Assert.True(TimeSpan.TryParse(body.GetProperty("total_duration").GetString(), out _));
        Assert.True(body.GetProperty("checked_at").TryGetDateTimeOffset(out _));

        var entries = body.GetProperty("entries").EnumerateArray().ToArray();
        Assert.Equal(2, entries.Length);

        var self = entries.Single(e => e.GetProperty("entry_name").GetString() == "self");
        Assert.Equal("Healthy", self.GetProperty("status").GetString());
        Assert.Equal("Running", self.GetProperty("description").GetString());
        // A check that returned normally gets a JSON null exception, while the throwing check gets
        // its message as a string.
        Assert.Equal(JsonValueKind.Null, self.GetProperty("exception").ValueKind);
        Assert.True(TimeSpan.TryParse(self.GetProperty("duration").GetString(), out _));
        Assert.Equal("""{"version":"1.0"}""", self.GetProperty("data").GetRawText());
        Assert.Equal("""["live"]""", self.GetProperty("tags").GetRawText());

        var database = entries.Single(e => e.GetProperty("entry_name").GetString() == "database");
        Assert.Equal("Unhealthy", database.GetProperty("status").GetString());
        Assert.Equal("Connection refused", database.GetProperty("exception").GetString());
        // A check registered without data or tags still gets an empty object and an empty array
        // rather than null.
        Assert.Equal("{}", database.GetProperty("data").GetRawText());
        Assert.Equal("[]", database.GetProperty("tags").GetRawText());
    }
}
