/*
 * Runs a web app with one healthy check tagged live and one check that always throws, retried up
 * to three attempts, and serves the report on two paths.
 */
using Elladex.Health;
using Microsoft.Extensions.Diagnostics.HealthChecks;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddHealthChecks()
    .AddCheck("self", () => HealthCheckResult.Healthy(
        "Running", new Dictionary<string, object> { ["version"] = "1.0.0" }), tags: ["live"])
    .AddCheck("database", () => throw new InvalidOperationException("Connection refused"))
    .RetryFailedChecks(maxAttempts: 3);

var app = builder.Build();

app.MapElladexHealthChecks("/health", "example", "Example Service");
// This path answers OK even when the report is unhealthy.
app.MapElladexHealthChecks("/health/probe", "example", "Example Service", alwaysOk: true);

app.Run();
