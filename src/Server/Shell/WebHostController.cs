/*
 * Manages the server's web host. Initialize configures the Autofac service provider, resolves the
 * web host and startup-service controller, and can start hosting immediately; Start starts hosting
 * later, as the Windows service does; Stop tears everything down. Initialize may succeed only once
 * per instance and must come before Start, which uses the host it stored. Stop runs each teardown
 * step through ExecuteAndLogError so one failure does not skip the rest, and the console stop
 * message is written even if Stop throws.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Security.Authentication;
using System.Threading;
using System.Web;
using Autofac;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Server.Setup;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Logging.LogEntries;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.SystemInformation;
using Microsoft.Extensions.DependencyInjection;

namespace Server.Shell;

public class WebHostController
{
    private readonly GlobalAppSettings _appSettings;
    private readonly Func<TimeSpan> _getAppTime;
    private readonly FileLoggerWriter _fileLoggerWriter;

    private IServiceProvider _serviceProvider;
    private IWebHost _webHost;
    private StartupServiceController _startupServiceController;

    public WebHostController(GlobalAppSettings appSettings, FileLoggerWriter fileLoggerWriter, Func<TimeSpan> getAppTime)
    {
        _appSettings = appSettings;
        _fileLoggerWriter = fileLoggerWriter;
        _getAppTime = getAppTime;
    }

    public void Stop(string reason)
    {
        try
        {
            using (Profiler.NewTask(nameof(WebHostController) + "." + nameof(Stop)))
            {
                ExecuteAndLogError(() =>
                {
                    // With no host there is nothing to stop, so only the reason is logged; the
                    // later steps still run.
                    if (_webHost == null)
                    {
                        ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
                        return;
                    }

                    _webHost.Stop(reason);
                });

                ExecuteAndLogError(() =>
                {
                    // Clearing the field after disposal sends a repeated Stop down the null path
                    // above.
                    if (_webHost is IDisposable webHostDisposable)
                    {
                        webHostDisposable.Dispose();
                        _webHost = null;
                    }
                });

                ExecuteAndLogError(() =>
                {
                    // Stop is synchronous, so it blocks on the async shutdown: the services get a
                    // one-minute budget, and after three minutes the token cancels the wait
                    // itself, which throws OperationCanceledException, and ExecuteAndLogError logs
                    // it.
                    using var timeoutTokenSource = new CancellationTokenSource();
                    timeoutTokenSource.CancelAfter(TimeSpan.FromMinutes(3));
                    _startupServiceController?.StopAllServicesAsync(TimeSpan.FromMinutes(1), timeoutTokenSource.Token).Wait(timeoutTokenSource.Token);
                });

            }

            // This runs after the profiled block is disposed, so the Stop task is already closed
            // when the profiler stops.
            ExecuteAndLogError(() =>
            {
                ProfilerController.Stop(_getAppTime);
            });
        }
        finally
        {
            ConsoleWriter.Info("ManicTime Server " + SystemInfo.Current.ApplicationVersionString + " stopped.");
        }
    }

    /// <summary>
    /// Logs and swallows any exception so that independent teardown steps can run one after
    /// another.
    /// </summary>
    private void ExecuteAndLogError(Action a)
    {
        try
        {
            a();
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
    }

    public string Initialize<TStartup>(ServerStartupArguments startupArguments, Assembly[] additionalControllerAssemblies, bool start)
        where TStartup : class
    {
        // _serviceProvider is set only after the container is configured, so its presence marks a
        // completed initialization.
        if (_serviceProvider != null)
        {
            throw new InvalidOperationException("Already initialized.");
        }

        // Relative paths used later resolve against the main assembly's folder rather than the
        // directory the process was launched from.
        Directory.SetCurrentDirectory(Path.GetDirectoryName(MainAssembly.Current.Location));

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            WindowsServiceHelper.Initialize(_appSettings);
        }

        FileServer.Initialize(_appSettings);
        var appSettingsSnapshot = _appSettings.GetSnapshot();

        EnsureDirectoryExists(appSettingsSnapshot.DataDir());
        EnsureDirectoryExists(appSettingsSnapshot.LogsDir());

        try
        {
            Console.WriteLine("ManicTime Server " + SystemInfo.Current.ApplicationVersionString + " started.");
            // These defaults are set before the container is configured, so code that reads them
            // during configuration sees them.
            StorageConfigurationStartupService.DefaultProviderName = "SQLite";
            ScreenshotStorageConfigurationService.DefaultProviderName = "LocalDisk";
            _serviceProvider = AutofacConfiguratorFactory.Create(_appSettings, startupArguments).Configure();
            _webHost = _serviceProvider.GetRequiredService<IWebHost>();
            _startupServiceController = _serviceProvider.GetRequiredService<StartupServiceController>();
            _webHost.Initialize<TStartup>(additionalControllerAssemblies, _fileLoggerWriter);
            // Returns the URL only when start is true and the host reports a successful start;
            // otherwise returns null and leaves hosting to Start.
            return start && _webHost.Start()
                ? _webHost.Url
                : null;
        }
        finally
        {
            // Runs even when initialization throws, so these diagnostics are also logged for
            // failed startups.
            ApplicationLog.WriteInfo("Interactive: " + Environment.UserInteractive);
            ApplicationLog.WriteInfo("Host environment type: " + HostEnvironment.Type);
            var activityMinDate = appSettingsSnapshot.MinActivityDate();
            if (activityMinDate.HasValue)
            {
                ApplicationLog.WriteInfo("Minimum activity date: {0}", activityMinDate.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            }
        }
    }

    public void Start(CancellationToken cancellationToken)
    {
        // A cancelled token stops this before the host starts, for example when OnStop cancels
        // before the background task gets here.
        cancellationToken.ThrowIfCancellationRequested();
        _webHost.Start();
    }

    public void Shutdown()
    {
        ApplicationLog.WriteInfo(new ApplicationStopLogEntry());
    }

    private static void EnsureDirectoryExists(string dir)
    {
        if (!Directory.Exists(dir))
        {
            Console.WriteLine("Creating directory: {0}", dir);
            Directory.CreateDirectory(dir);
        }
    }
}
