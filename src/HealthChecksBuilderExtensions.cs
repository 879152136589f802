/*
 * Wraps every registered health check in a RetryingHealthCheck when more than one attempt is
 * requested.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Elladex.Health;

public static class HealthChecksBuilderExtensions
{
    private static readonly TimeSpan DefaultRetryDelay = TimeSpan.FromMilliseconds(200);

    public static IHealthChecksBuilder RetryFailedChecks(
        this IHealthChecksBuilder builder,
        int maxAttempts = 2,
        TimeSpan? retryDelay = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxAttempts, 1);

        if (maxAttempts == 1)
            return builder;

        var delay = retryDelay ?? DefaultRetryDelay;

        // PostConfigure runs after all Configure calls, so checks registered after this call are
        // wrapped too.
        builder.Services.PostConfigure<HealthCheckServiceOptions>(options =>
        {
            foreach (var registration in options.Registrations)
            {
                // The old factory is captured first, because reading registration.Factory inside
                // the new lambda would make the wrapper call itself endlessly.
                var inner = registration.Factory;
                registration.Factory = sp =>
                    new RetryingHealthCheck(inner(sp), maxAttempts, delay);
            }
        });

        return builder;
    }
}
