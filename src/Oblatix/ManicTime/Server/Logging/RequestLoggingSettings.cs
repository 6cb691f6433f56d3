namespace Oblatix.ManicTime.Server.Logging;

/// <summary>
/// Which requests are logged; the "requestLogging" object of the settings.
/// </summary>
public class RequestLoggingSettings
{
    public bool LogAllDebugRequests { get; set; }
    public string[]? Addresses { get; set; }
    public string[]? DeviceNames { get; set; }
    public string[]? EnvironmentIds { get; set; }
    public string[]? Paths { get; set; }
}
