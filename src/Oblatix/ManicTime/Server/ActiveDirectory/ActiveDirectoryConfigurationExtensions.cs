/*
 * Registers the Windows implementation of the Active Directory API as a single shared instance,
 * only when running on Windows.
 */
using System.Runtime.Versioning;
using Autofac;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.ActiveDirectory;

public static class ActiveDirectoryConfigurationExtensions {
    public static ContainerBuilder RegisterActiveDirectory(this ContainerBuilder builder) {
        // On any other OS this method adds no registration and returns the builder unchanged.
        if (OperatingSystem.IsWindows()) {
            builder.RegisterType<WindowsActiveDirectoryApi>()
                .As<IActiveDirectoryApi>()
                .SingleInstance();
        } 
        return builder;
    }
}
