/*
 * Runs an inner check up to a fixed number of times and returns the first Healthy or Degraded
 * result, otherwise the last failure.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Elladex.Health;

internal sealed class RetryingHealthCheck : IHealthCheck
{
    private readonly IHealthCheck _inner;
    private readonly int _maxAttempts;
    private readonly TimeSpan _retryDelay;

    public RetryingHealthCheck(IHealthCheck inner, int maxAttempts, TimeSpan retryDelay)
    {
        _inner = inner;
        _maxAttempts = maxAttempts;
        _retryDelay = retryDelay;
    }

    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken ct = default)
    {
        var result = default(HealthCheckResult);

        for (var attempt = 1; attempt <= _maxAttempts; attempt++)
        {
            try
            {
                result = await _inner.CheckHealthAsync(context, ct);

                if (result.Status is HealthStatus.Healthy or HealthStatus.Degraded)
                    return result;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // An exception becomes a result with the registration's FailureStatus, and the
                // loop goes on; if cancellation was requested, the filter lets the exception
                // propagate instead.
                result = new HealthCheckResult(
                    context.Registration.FailureStatus,
                    exception: ex);
            }

            // With maxAttempts 3 and a 200 ms delay, a check that keeps failing runs three times
            // and waits 400 ms in total.
            if (attempt < _maxAttempts)
                await Task.Delay(_retryDelay, ct);
        }

        return result;
    }
}
