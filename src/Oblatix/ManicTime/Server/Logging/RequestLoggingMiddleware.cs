/*
 * Times each request that the current matcher selects and logs it at information level. The log
 * line is written after the rest of the pipeline has run, so the final status code is known. The
 * matcher is built from the "requestLogging" settings and kept together with the snapshot it came
 * from.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Logging;

/// <summary>
/// Logs the requests that the <see cref="RequestMatcher"/> of the current request logging settings selects.
/// </summary>
public class RequestLoggingMiddleware(RequestDelegate next, GlobalAppSettings appSettings, ILogger<RequestMatcher> logger)
{
    /// <summary>
    /// Snapshot and matcher are replaced together, so a reader never pairs a matcher with other
    /// settings.
    /// </summary>
    private Current? _current;

    public async Task InvokeAsync(HttpContext context)
    {
        var matcher = GetMatcher();
        if (!matcher.IsMatch(context))
        {
            await next(context);
            return;
        }

        var stopwatch = Stopwatch.StartNew();
        // If the downstream pipeline throws, no line is logged for the request.
        await next(context);
        logger.LogInformation("Request {method} {path}{query} from {address}: {status} in {ms} ms", context.Request.Method, context.Request.Path,
            context.Request.QueryString, context.Connection.RemoteIpAddress, context.Response.StatusCode, stopwatch.ElapsedMilliseconds);
    }

    private RequestMatcher GetMatcher()
    {
        var settings = appSettings.GetSnapshot();
        var current = _current;
        // This is a reference comparison on the interface type. Every commit publishes a new
        // snapshot object, so any commit rebuilds the matcher.
        if (current?.Settings != settings)
        {
            // A missing "requestLogging" object gives default settings: every flag is false and
            // every list is null.
            var requestLoggingSettings = settings.Get<RequestLoggingSettings>("requestLogging") ?? new RequestLoggingSettings();
            current = new(settings, RequestMatcher.Create(() => logger.IsEnabled(LogLevel.Debug), requestLoggingSettings, logger));
            _current = current;
        }

        return current.Matcher;
    }

    private sealed record Current(IGlobalAppSettingsSnapshot Settings, RequestMatcher Matcher);
}
