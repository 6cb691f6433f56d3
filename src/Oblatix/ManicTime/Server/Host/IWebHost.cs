/*
 * The contract for the server's web host, and a check of how the process is hosted. The process
 * counts as a container when DOTNET_RUNNING_IN_CONTAINER is "true", as a service on
 * non-interactive Windows, and as a console otherwise.
 */
using System.Reflection;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Host;

public interface IWebHost
{
    string Url { get; }

    void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter) where TStartup : class;

    bool Start();

    void Stop(string reason);
}

public enum HostEnvironmentType
{
    Console,
    WindowsService,
    Container,
}

public static class HostEnvironment
{
    public static HostEnvironmentType Type =>
        Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true" ? HostEnvironmentType.Container
        : OperatingSystem.IsWindows() && !Environment.UserInteractive ? HostEnvironmentType.WindowsService
        : HostEnvironmentType.Console;
}
