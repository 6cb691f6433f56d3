/*
 * Decides whether an HTTP request should be picked out for request logging. Create turns
 * RequestLoggingSettings into sets and parsed path patterns. IsMatch then requires every check to
 * pass: debug logging active for the request, the remote address, the path, the device name header
 * and the environment id header. A filter left null imposes no restriction, while an empty filter
 * rejects every request.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Logging;

public class RequestMatcher
{
    /// <summary>
    /// Evaluated on each request, so a change in the debug logging state takes effect without
    /// rebuilding the matcher.
    /// </summary>
    private readonly Func<bool> _debugLogEnabled;
    private readonly bool _logAllDebugRequests;
    /// <summary>
    /// Each of these filters is optional, and null turns its check off.
    /// </summary>
    private readonly IReadOnlySet<IPAddress>? _addresses;
    private readonly IReadOnlySet<string>? _deviceNames;
    private readonly IReadOnlySet<string>? _environmentIds;
    private readonly RequestMatcherPath[]? _paths;

    public RequestMatcher(
        Func<bool> debugLogEnabled,
        bool logAllDebugRequests,
        IReadOnlySet<IPAddress>? addresses,
        IReadOnlySet<string>? deviceNames,
        IReadOnlySet<string>? environmentIds,
        RequestMatcherPath[]? paths)
    {
        _debugLogEnabled = debugLogEnabled;
        _logAllDebugRequests = logAllDebugRequests;
        _addresses = addresses;
        _deviceNames = deviceNames;
        _environmentIds = environmentIds;
        _paths = paths;
    }

    public static RequestMatcher Create(
        Func<bool> debugLogEnabled,
        RequestLoggingSettings requestLoggingSettings,
        ILogger<RequestMatcher> logger)

    {
        return new RequestMatcher(
            debugLogEnabled: debugLogEnabled,
            logAllDebugRequests: requestLoggingSettings.LogAllDebugRequests,
            addresses: requestLoggingSettings.Addresses != null
                ? ParseIPAddresses().ToHashSet()
                : null,
            deviceNames: requestLoggingSettings.DeviceNames?.ToHashSet(),
            environmentIds: requestLoggingSettings.EnvironmentIds?.ToHashSet(),
            paths: requestLoggingSettings.Paths?.Select(RequestMatcherPath.Parse).ToArray());

        IEnumerable<IPAddress> ParseIPAddresses()
        {
            // Unparseable entries are logged and skipped. If all of them are invalid, the set is
            // empty but not null, so no address matches. ToHashSet enumerates this iterator inside
            // Create, so the warnings appear when the matcher is built.
            foreach (var address in requestLoggingSettings.Addresses!)
            {
                if (IPAddress.TryParse(address, out var ipAddress))
                {
                    yield return ipAddress;
                }
                else
                {
                    logger.LogWarning("Invalid IP address {address}. It will be ignored", address);
                }
            }
        }
    }

    /// <summary>
    /// The checks run left to right and stop at the first failure. Trailing slashes are trimmed
    /// from the request path so that "/api/timelines/" compares equal to the trimmed form that
    /// RequestMatcherPath stores.
    /// </summary>
    public bool IsMatch(HttpContext context) =>
        IsDebugRequest(context) &&
        CheckAddress(context) &&
        CheckPath(((string)context.Request.Path).TrimEnd('/')) &&
        CheckHeaderValue("ManicTime-Env-DeviceSystemName", _deviceNames, context) &&
        CheckHeaderValue("ManicTime-Env-EnvironmentId", _environmentIds, context);

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a request passes when debug logging is on, or when
    /// LogAllDebugRequests is set and the request carries an X-Request-ID header.
    /// </summary>
    private bool IsDebugRequest(HttpContext context) =>
        _debugLogEnabled() ||
        _logAllDebugRequests && context.Request.Headers.ContainsKey("X-Request-ID");
    
    private bool CheckAddress(HttpContext context) =>
        _addresses == null || context.Connection.RemoteIpAddress != null && _addresses.Contains(context.Connection.RemoteIpAddress);

    private bool CheckPath(string requestPath) =>
        _paths == null || _paths.Any(path => path.Matches(requestPath));

    private bool CheckHeaderValue(string headerName, IReadOnlySet<string>? values, HttpContext context) =>
        values == null || context.Request.Headers.TryGetValue(headerName, out var headerValue) && values.Contains(headerValue.ToString());
}
