/*
 * Exposes the app update check to the UI. CheckCommand runs CheckAsync, which asks
 * AppUpdateService about the installed version, shows the result message in Status and raises
 * UpdateAvailable when a newer version is reported. A checking flag blocks overlapping checks and
 * disables the command while one runs. OpenDownloadPageCommand opens the service's download page
 * in the browser.
 */
using System.ComponentModel;
using System.Diagnostics;
using TechKit.App.Shell;

namespace TechKit.App.Updates;

public sealed class AppUpdateViewModel : INotifyPropertyChanged
{
    private readonly AppUpdateService service;
    private readonly Version installedVersion;
    private bool checking;
    private string status = "Updates are checked when TechKit starts. You can also check here.";
    private Version notifiedVersion;

    /// <summary>
    /// Compares against this assembly's own version.
    /// </summary>
    public AppUpdateViewModel()
        : this(new AppUpdateService(), typeof(AppUpdateViewModel).Assembly.GetName().Version)
    {
    }

    internal AppUpdateViewModel(AppUpdateService service, Version installedVersion)
    {
        this.service = service;
        this.installedVersion = installedVersion;
        CheckCommand = new RelayCommand(async _ => await CheckAsync(), _ => !checking);
        OpenDownloadPageCommand = new RelayCommand(_ => OpenDownloadPage());
    }

    public event PropertyChangedEventHandler PropertyChanged;
    internal event Action<AppUpdateResult> UpdateAvailable;

    public RelayCommand CheckCommand { get; }
    public RelayCommand OpenDownloadPageCommand { get; }
    public string Status => status;

    internal async Task CheckAsync(CancellationToken token = default)
    {
        if (checking)
        {
            return;
        }
        checking = true;
        SetStatus("Checking the TechKit website for updates…");
        CheckCommand.RaiseCanExecuteChanged();
        try
        {
            var result = await service.CheckAsync(installedVersion, token);
            SetStatus(result.Message);
            // notifiedVersion makes UpdateAvailable fire once per version: a check finding 2.1
            // raises it, a later check finding 2.1 again does not, and one finding 2.2 raises it
            // again.
            if (result.UpdateAvailable && result.LatestVersion != notifiedVersion)
            {
                notifiedVersion = result.LatestVersion;
                UpdateAvailable?.Invoke(result);
            }
        }
        catch (OperationCanceledException)
        {
            SetStatus("Update check cancelled.");
        }
        finally
        {
            // Runs after success, cancellation or any other exception, which still propagates, so
            // the command is always re-enabled.
            checking = false;
            CheckCommand.RaiseCanExecuteChanged();
        }
    }

    internal void OpenDownloadPage()
    {
        try
        {
            // UseShellExecute lets Windows hand the URL to the default browser.
            Process.Start(new ProcessStartInfo(AppUpdateService.DownloadPage.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            SetStatus($"Windows could not open your browser. Visit {AppUpdateService.DownloadPage}");
        }
    }

    private void SetStatus(string value)
    {
        status = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
    }
}
