/*
 * Shows a modal setup dialog that holds startup until the Visual C++ runtime check reports ready.
 * EnsureReady runs the check and opens the dialog only when the runtime is not ready. While the
 * dialog is open, the application shuts down only on an explicit call, so closing the dialog does
 * not end it. The dialog's install button runs the install delegate and shows its progress text.
 * It then offers a restart or a retry, or re-runs the check and closes with a true result.
 */
using System.Windows;

namespace TechKit.App.Prerequisites;

/// <summary>
/// Ready decides whether startup goes on, CanInstall controls the install button and its help text,
/// and Detail is the text shown to the user.
/// </summary>
internal sealed record RuntimeCheck(bool Ready, bool CanInstall, string Detail);

public partial class RuntimeSetupWindow : Window
{
    private readonly Func<IProgress<string>, Task<RuntimeInstallResult>> install;
    private readonly Func<RuntimeCheck> check;
    /// <summary>
    /// Set only while the install delegate is awaited; the Closing handler reads it to refuse
    /// closing the window.
    /// </summary>
    private bool installing;
    /// <summary>
    /// Set once a setup reports that a restart is needed; Exit_Click then starts the program again
    /// before the dialog closes.
    /// </summary>
    private bool restartRequired;

    internal RuntimeSetupWindow(
        RuntimeCheck result,
        Func<IProgress<string>, Task<RuntimeInstallResult>>? install = null,
        Func<RuntimeCheck>? check = null)
    {
        InitializeComponent();
        // Without injected delegates, install and re-check use VisualCppRuntimeService, so
        // EnsureReady only has to pass the first check result.
        this.install = install ?? new VisualCppRuntimeService().InstallAsync;
        this.check = check ?? VisualCppRuntimeService.Check;
        DetailText.Text = result.Detail;
        InstallButton.IsEnabled = result.CanInstall;
        InstallHelp.Visibility = result.CanInstall ? Visibility.Visible : Visibility.Collapsed;
        // Cancels every close during an install, including the title-bar close button, which stays
        // usable even though CloseButton is disabled.
        Closing += (_, args) =>
        {
            if (!installing) return;
            args.Cancel = true;
            StatusText.Text = "Please wait for Microsoft setup to finish, or cancel it in its own setup window.";
        };
    }

    internal static bool EnsureReady()
    {
        var result = VisualCppRuntimeService.Check();
        if (result.Ready) return true;

        var application = Application.Current;
        var mode = application.ShutdownMode;
        // With the default shutdown modes, closing this dialog, often the first window shown,
        // could shut the application down before the main window exists.
        application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        try
        {
            var window = new RuntimeSetupWindow(result);
            // True only when Install_Click sets DialogResult after a successful re-check; Exit, or
            // any other close, gives false.
            return window.ShowDialog() == true;
        }
        finally
        {
            // The dialog may have become the application's MainWindow, so that link is cleared
            // before the previous shutdown mode is restored.
            application.MainWindow = null;
            application.ShutdownMode = mode;
        }
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        // Both buttons are disabled before the await so that a second install or an exit cannot
        // start while setup runs.
        installing = true;
        InstallButton.IsEnabled = false;
        CloseButton.IsEnabled = false;
        Progress.IsIndeterminate = true;
        StatusText.Text = "Downloading Microsoft Visual C++ Runtime setup...";
        void Apply(string text) => StatusText.Text = text;
        // The Progress instance is created on the UI thread, so reports update StatusText on that
        // thread. A setup that throws (its script missing, PowerShell not started) is a failed one.
        RuntimeInstallResult result;
        try { result = await install(new Progress<string>(Apply)); }
        catch (Exception ex) { result = new RuntimeInstallResult(false, false, "Runtime setup did not complete. " + ex.Message); }
        installing = false;
        Progress.IsIndeterminate = false;
        // A restart is checked before Completed, so a setup that needs a restart always ends in
        // the restart path, whatever Completed says.
        if (result.RestartRequired)
        {
            restartRequired = true;
            StatusText.Text = result.Detail;
            CloseButton.IsEnabled = true;
            CloseButton.Content = "Restart TechKit"; return;
        }
        if (!result.Completed)
        {
            CloseButton.IsEnabled = true;
            InstallButton.IsEnabled = true;
            InstallButton.Content = "Try again";
            StatusText.Text = $"{result.Detail} Startup remains paused until setup finishes or you choose Exit.";
            return;
        }
        // Success from the installer is not trusted alone; the same check used at startup must now
        // report ready.
        var verified = check();
        if (verified.Ready) { DialogResult = true; Close(); return; }
        // The check still fails after a completed setup, so its reason is shown and both retry and
        // exit are enabled again.
        StatusText.Text = verified.Detail; InstallButton.IsEnabled = true; CloseButton.IsEnabled = true;
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the dialog. While installing, this button is disabled and
        // the Closing handler cancels. After a setup that needs a restart ("Restart TechKit") the
        // running executable is started again before this one ends.
        if (restartRequired)
            System.Diagnostics.Process.Start(Environment.ProcessPath!);
        DialogResult = false;
    }
}
