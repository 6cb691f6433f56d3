/*
 * At startup, accepts only the SQLite provider, points Database at the data folder from the
 * settings, then runs the embedded Schema.sql script. Stopping does nothing.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.StartupServices;

/// <summary>
/// Opens the SQLite store in the data folder and creates its schema from Schema.sql.
/// </summary>
public class StorageConfigurationStartupService : IStartupService
{
    /// <summary>
    /// Any other value makes StartAsync throw NotSupportedException.
    /// </summary>
    public static string DefaultProviderName { get; set; } = "SQLite";

    private readonly GlobalAppSettings _appSettings;

    public StorageConfigurationStartupService(GlobalAppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        if (DefaultProviderName != "SQLite")
        {
            throw new NotSupportedException("Storage provider " + DefaultProviderName + " is not supported.");
        }

        // This must come before the script runs, since the script goes through Database.
        Database.Initialize(_appSettings.GetSnapshot().DataDir());
        // If the resource is missing, the null stream makes the StreamReader constructor throw.
        using var reader = new StreamReader(MainAssembly.Current.GetManifestResourceStream("Schema.sql")!);
        await Database.ExecuteAsync(await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false), [], cancellationToken).ConfigureAwait(false);
        return StartupServiceStartResult.Started;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
