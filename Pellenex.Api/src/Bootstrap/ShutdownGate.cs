using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Pellenex.Api.Bootstrap;

/// <summary>
/// Immediate 503 reject for new requests once graceful shutdown has started. Must run
/// before auth and endpoint execution.
/// </summary>
public static class ShutdownGate
{
    /// <summary>
    /// Returns false and leaves the response untouched until shutdown is requested. After that,
    /// every request gets 503.
    /// </summary>
    public static bool TryReject(HttpContext context, CancellationToken stopping)
    {
        if (!stopping.IsCancellationRequested)
        {
            return false;
        }

        context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
        // Connection: close tells the client to drop this keep-alive connection. Retry-After asks
        // it to wait 5 seconds before retrying.
        context.Response.Headers.Connection = "close";
        context.Response.Headers.RetryAfter = "5";
        return true;
    }

    public static IApplicationBuilder UseShutdownGate(this IApplicationBuilder app, CancellationToken stopping)
        => app.Use(async (context, next) =>
        {
            if (TryReject(context, stopping))
            {
                // Not calling next ends the pipeline here, so no auth or endpoint code runs.
                return;
            }

            await next();
        });
}
