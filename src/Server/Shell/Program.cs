/*
 * Starts the server either as a Windows service or as a foreground process, and keeps it running
 * until it is told to stop. Arguments are parsed first, then settings, file logging and the web
 * host controller are set up. The controller gets a callback that reports the time since launch.
 * In both modes the controller is shut down before the process exits with 0.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Oblatix.ManicTime.Server.Setup;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;

namespace Server.Shell;

public static class Program
{
    public static int Main(string[] args)
    {
        var appTime = Stopwatch.StartNew();
        var startupArguments = ServerStartupArguments.Parse(args);
        if (startupArguments.ConsoleOutput == "json")
        {
            ConsoleWriter.Output = new JsonSerializedConsoleWriterOutput();
        }

        // With no data directory argument, settings live in a "Data" folder beside the executable.
        var appSettings = new GlobalAppSettings(startupArguments.DataDir ?? Path.Combine(AppContext.BaseDirectory, "Data"));
        var fileLoggerWriter = new FileLoggerWriter(appSettings.GetSnapshot().LogsDir());
        ApplicationLog.Writer = fileLoggerWriter;
        var controller = new WebHostController(appSettings, fileLoggerWriter, () => appTime.Elapsed);

        // As a non-interactive Windows process, the host is initialized without starting, and
        // ServiceBase.Run blocks until the service ends.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && !Environment.UserInteractive)
        {
            controller.Initialize<Startup>(startupArguments, [], start: false);
            ServiceBase.Run(new WebHostService(controller));
            controller.Shutdown();
            return 0;
        }

        var url = controller.Initialize<Startup>(startupArguments, [], start: true);
        Console.WriteLine("Listening on: " + url);

        var stopped = new ManualResetEventSlim();
        // Setting Cancel stops SIGTERM or Ctrl+C from ending the process at once, so the Stop and
        // Shutdown calls below still run.
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stopped.Set(); });
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.Set(); };
        stopped.Wait();

        controller.Stop("Stop requested");
        controller.Shutdown();
        return 0;
    }
}
