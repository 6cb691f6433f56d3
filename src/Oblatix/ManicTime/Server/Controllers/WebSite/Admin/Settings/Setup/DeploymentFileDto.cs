/*
 * Settings types for the tracker deployment file. The file is read from the "deploymentContent"
 * entry of a settings snapshot. The file also carries a client status enum that is serialized as
 * its name.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

/// <summary>
/// The ManicTime tracker settings file handed to clients; kept under "deploymentContent" in the settings.
/// </summary>
public class DeploymentFileDto
{
    public DeploymentServerDto? Server { get; set; }
    public string? _override { get; set; }
}

public class DeploymentServerDto
{
    public string? Url { get; set; }
    public string? Password { get; set; }
}

/// <summary>
/// With StringEnumConverter, Newtonsoft.Json writes and reads the member names, such as "Valid",
/// instead of numbers.
/// </summary>
[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum ClientValidStatus
{
    Valid,
    Invalid,
    Disabled,
}

public static class DeploymentContentExtensions
{
    public static DeploymentFileDto? GetDeploymentContent(this IGlobalAppSettingsSnapshot settings) => settings.Get<DeploymentFileDto>("deploymentContent");

    /// <summary>
    /// The method throws only when the content is null and throwIfNotAvailable is true. With the
    /// default argument, null passes silently.
    /// </summary>
    public static void ThrowIfErrorOrNotAvailable(this DeploymentFileDto? deploymentContent, bool throwIfNotAvailable = false)
    {
        if (deploymentContent == null && throwIfNotAvailable)
        {
            throw new NotFoundException("Deployment content is not available.");
        }
    }
}
