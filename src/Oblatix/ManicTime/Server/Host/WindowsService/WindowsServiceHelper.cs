/*
 * The Windows service name. It is "ManicTimeServer" unless Initialize finds a "windowsServiceName"
 * setting.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Host.WindowsService;

public static class WindowsServiceHelper
{
    public static string ServiceName { get; private set; } = "ManicTimeServer";

    public static void Initialize(GlobalAppSettings appSettings)
    {
        ServiceName = appSettings.GetSnapshot().Get<string>("windowsServiceName") ?? ServiceName;
    }
}
