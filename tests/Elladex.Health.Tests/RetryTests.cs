/*
 * Tests the retry wrapper directly through HealthCheckService, without a web host. A counting
 * check records every call and lets each test script the result by call number, which shows how
 * many attempts ran and which attempt's result was kept. The cases cover several rules: only
 * Unhealthy results are retried, a throwing check uses all its attempts and ends with the
 * registered failure status, a check cancelled by its own timeout is not retried, one attempt
 * leaves the check unwrapped, and zero attempts is rejected.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Elladex.Health.Tests;

public class RetryTests
{
    private sealed class CountingCheck(Func<int, CancellationToken, Task<HealthCheckResult>> check) : IHealthCheck
    {
        /// <summary>
        /// The counter is incremented before the delegate runs, so the first call sees 1.
        /// </summary>
        public int Calls;

        public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken ct = default) =>
            check(++Calls, ct);
    }

    private static async Task<HealthReportEntry> RunAsync(
        CountingCheck check, int maxAttempts, HealthStatus failureStatus = HealthStatus.Unhealthy, TimeSpan? timeout = null)
    {
        var services = new ServiceCollection().AddLogging();
        services.AddHealthChecks()
            .AddCheck("check", check, failureStatus, tags: null, timeout)
            .RetryFailedChecks(maxAttempts, TimeSpan.Zero);

        await using var provider = services.BuildServiceProvider();
        var report = await provider.GetRequiredService<HealthCheckService>().CheckHealthAsync();
        // The entry is keyed by the name the check was registered under.
        return report.Entries["check"];
    }

    /// <summary>
    /// Worked example with three attempts: a first Unhealthy result followed by Healthy gives two
    /// calls and the description "call 2". A first Degraded result is kept after one call.
    /// </summary>
    [Theory]
    [InlineData(HealthStatus.Unhealthy, HealthStatus.Healthy, 2)]
    [InlineData(HealthStatus.Unhealthy, HealthStatus.Unhealthy, 3)]
    [InlineData(HealthStatus.Healthy, HealthStatus.Unhealthy, 1)]
    [InlineData(HealthStatus.Degraded, HealthStatus.Unhealthy, 1)]
    public async Task RetriesOnlyUnhealthyAndTheLaterResultStands(HealthStatus first, HealthStatus later, int expectedCalls)
    {
        var check = new CountingCheck((call, _) =>
            Task.FromResult(new HealthCheckResult(call == 1 ? first : later, $"call {call}")));

        var entry = await RunAsync(check, maxAttempts: 3);

        Assert.Equal(expectedCalls, check.Calls);
        Assert.Equal($"call {expectedCalls}", entry.Description);
    }

    [Fact]
    public async Task ThrowingCheckIsTriedMaxAttemptsAndEndsWithFailureStatus()
    {
        var check = new CountingCheck((call, _) => throw new InvalidOperationException($"boom {call}"));

        var entry = await RunAsync(check, maxAttempts: 3, failureStatus: HealthStatus.Degraded);

        Assert.Equal(3, check.Calls);
        Assert.Equal(HealthStatus.Degraded, entry.Status);
        // The message comes from the last attempt, "boom 3", not the first, so the last exception
        // is the one reported.
        Assert.Equal("boom 3", entry.Exception?.Message);
    }

    [Fact]
    public async Task CheckCancelledByItsTimeoutIsNotRetried()
    {
        var check = new CountingCheck(async (_, ct) =>
        {
            await Task.Delay(Timeout.Infinite, ct);
            return HealthCheckResult.Healthy();
        });

        // After 50 ms the timeout cancels the token and ends the infinite delay. That single
        // cancelled call is reported as Unhealthy and is not tried again.
        var entry = await RunAsync(check, maxAttempts: 3, timeout: TimeSpan.FromMilliseconds(50));

        Assert.Equal(1, check.Calls);
        Assert.Equal(HealthStatus.Unhealthy, entry.Status);
    }

    [Fact]
    public async Task OneAttemptLeavesChecksUnwrapped()
    {
        var check = new CountingCheck((call, _) => throw new InvalidOperationException($"boom {call}"));

        var entry = await RunAsync(check, maxAttempts: 1);

        // Only the framework's own catch, not the wrapper's, writes the message as the description.
        Assert.Equal(1, check.Calls);
        Assert.Equal("boom 1", entry.Description);
    }

    /// <summary>
    /// The attempt count is checked when RetryFailedChecks is called, so no provider is built and
    /// no check runs.
    /// </summary>
    [Fact]
    public void FewerThanOneAttemptThrows() =>
        Assert.Throws<ArgumentOutOfRangeException>(() => new ServiceCollection().AddHealthChecks().RetryFailedChecks(0));
}
