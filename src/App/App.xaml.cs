/*
 * Decides at startup which role the process plays. An uninstall-cleanup or desktop worker argument
 * set runs one job with no window and exits with a code. Otherwise the interactive path checks the
 * runtime and sets a taskbar identity for non-local installs. It then hooks crash logging and
 * passes a licence gate before loading the main window. Licence is set only on that last path.
 */
using System.IO;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using TechKit.App.Launcher;
using TechKit.App.Prerequisites;
using TechKit.App.Responsiveness;
using TechKit.Licensing;

namespace TechKit.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Applied only when the install is not local, so a portable copy groups under its own taskbar
    /// identity.
    /// </summary>
    private const string PortableAppUserModelId = "SolvaLix.TechKit.Portable";

    /// <summary>The licence that passed the start gate; the main window hands it to ShellViewModel.Licensing.</summary>
    internal ITechnicianLicense? Licence { get; private set; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    protected override void OnStartup(StartupEventArgs e)
    {
        // Matches exactly two arguments, the second being cache or settings. Settings passes true
        // to the cleanup, and only that case shows an error box.
        if (e.Args is ["--uninstall-cleanup", "cache" or "settings"])
        {
            // No window opens in this mode, so the process must end explicitly: exit code 0 on
            // success, 1 on failure.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                // Without a registered install root, the throw lands in the catch below and the
                // process exits with 1.
                UninstallCleanup.Run(new ToolkitRootService(ToolkitRootService.RegisteredInstallRoot
                    ?? throw new InvalidOperationException("Windows could not locate the registered TechKit installation.")),
                    e.Args[1] == "settings");
                Shutdown(0);
            }
            catch (Exception exception)
            {
                if (e.Args[1] == "settings")
                    System.Windows.MessageBox.Show(exception.Message, "TechKit uninstall", MessageBoxButton.OK, MessageBoxImage.Warning);
                Shutdown(1);
            }
            return;
        }

        var firstArgument = e.Args.FirstOrDefault();
        // An argument count that fits neither worker shape skips both branches and still exits
        // with code 0.
        if (firstArgument is "--desktop-task" or "--desktop-run")
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                if (e.Args[0] == "--desktop-run" && e.Args.Length == 4)
                    Task.Run(() => DesktopRunService.Coordinate(e.Args[1], e.Args[2], e.Args[3])).GetAwaiter().GetResult();
                else if (e.Args[0] == "--desktop-task" && e.Args.Length == 3)
                {
                    // Args are the request file and the response file. A read or parse failure
                    // exits with 1 and writes no response.
                    var request = JsonSerializer.Deserialize<WorkerRequest>(File.ReadAllText(e.Args[1]))!;
                    WorkerResponse response;
                    try { response = Task.Run(() => DesktopRunService.ExecuteTask(request)).GetAwaiter().GetResult(); }
                    catch (Exception exception)
                    {
                        // A failing task still yields a response file, holding a Failed
                        // measurement with the full exception text.
                        response = new(new Measurement(request.Id, "Failed", null, exception.Message, null, null, null, null) { ExceptionDetails = exception.ToString() }, null, null);
                    }
                    File.WriteAllText(e.Args[2], JsonSerializer.Serialize(response));
                }
            }
            catch
            {
                Shutdown(1);
                return;
            }
            Shutdown();
            return;
        }

        if (!RuntimeSetupWindow.EnsureReady())
        {
            Shutdown(1);
            return;
        }

        var installation = new ToolkitRootService();
        if (!installation.IsLocalInstall)
            SetCurrentProcessExplicitAppUserModelID(PortableAppUserModelId);

        // Attached only on the interactive path. Each hook writes a log but does not mark the
        // exception handled.
        DispatcherUnhandledException += (_, args) => LogCrash("DispatcherUnhandledException", args.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, args) => LogCrash("UnhandledException", args.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, args) => LogCrash("UnobservedTaskException", args.Exception);

        // The licence gate. A copy that cannot run gets the licence dialog, with no owner, before
        // any main window, and ends if it still cannot run when the dialog closes.
        var licence = KeygenTechnicianLicense.Create(installation);
        // The check-in finishes before CanRun is read.
        if (licence.HeartbeatDue)
            Task.Run(licence.CheckIn).GetAwaiter().GetResult();
        if (!licence.CanRun)
        {
            // The dialog is the only window yet; closing it must not end the program by itself.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            new LicenseDialog(null, licence).ShowDialog();
            // Restored so that closing the main window ends the program as usual.
            ShutdownMode = ShutdownMode.OnLastWindowClose;
            if (!licence.CanRun)
            {
                Shutdown(1);
                return;
            }
        }
        Licence = licence;

        // Set only after the gate passes; base.OnStartup then opens this window.
        StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
        base.OnStartup(e);
    }

    /// <summary>
    /// Writes one file per crash, named by local time to the second plus the source, so two crashes
    /// from one source in the same second overwrite. Any failure is swallowed so a handler never
    /// throws.
    /// </summary>
    private static void LogCrash(string source, Exception? exception)
    {
        try
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TechKit", "Logs", "Crash");
            Directory.CreateDirectory(directory);
            var logFile = Path.Combine(directory, $"{DateTime.Now:yyyyMMdd-HHmmss}-{source}.log");
            File.WriteAllText(logFile,
                $"TechKit crash log{Environment.NewLine}" +
                $"Time: {DateTime.Now:O}{Environment.NewLine}" +
                $"Source: {source}{Environment.NewLine}" +
                $"Version: {typeof(App).Assembly.GetName().Version}{Environment.NewLine}{Environment.NewLine}" +
                $"{exception}");
        }
        catch
        {
        }
    }
}
