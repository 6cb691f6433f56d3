using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// The folder of static web files that the host serves (the "webRootDir" setting, else wwwroot beside the program).
/// </summary>
public static class FileServer
{
    public static string? WebRootDir { get; private set; }

    public static void Initialize(GlobalAppSettings appSettings)
    {
        WebRootDir = appSettings.GetSnapshot().Get<string>("webRootDir")
            ?? Path.Combine(Path.GetDirectoryName(MainAssembly.Current.Location)!, "wwwroot");
    }
}
