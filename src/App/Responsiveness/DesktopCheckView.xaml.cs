/*
 * Runs a desktop responsiveness check from a WPF view and keeps a history of Before repair runs so
 * that an After repair run can be compared with one. Showing the view triggers a refresh, which
 * reads result.json files under Evidence/DesktopResponsiveness. It keeps this machine's Before
 * repair runs, merges them into BeforeRuns and may pick one and switch to After repair. A run
 * hands progress text to Status, builds the report and then refreshes history with the new run's
 * id. A one-second timer and a per-status stage clock drive the progress display while a run is
 * active.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TechKit.App.Launcher;
using TechKit.App.Shell;

namespace TechKit.App.Responsiveness;

public partial class DesktopCheckView : UserControl
{
    public DesktopCheckView()
    {
        InitializeComponent();
        // Re-reads history each time the view becomes visible, but not during a run, because
        // RefreshCommand cannot execute while IsRunning is true.
        IsVisibleChanged += (_, args) =>
        {
            if (args.NewValue is true && DataContext is DesktopCheckViewModel viewModel &&
                viewModel.RefreshCommand.CanExecute(null))
            {
                viewModel.RefreshCommand.Execute(null);
            }
        };
    }
}
public sealed class DesktopCheckViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Exists only while Run is active; Cancel treats null as nothing to cancel.
    /// </summary>
    CancellationTokenSource? cancellation;
    /// <summary>
    /// Times the whole run for ElapsedText, while stageClock restarts on every Status change and so
    /// times only the current stage.
    /// </summary>
    readonly Stopwatch runClock = new();
    readonly Stopwatch stageClock = new();
    readonly DispatcherTimer progressTimer;
    string status = "Ready";
    string reportText = "";
    string reportDirectory = "";
    DesktopRun? lastRun;
    bool running;
    string classification = DesktopRun.BeforeRepair;
    /// <summary>
    /// Cleared by any real Classification change, by SelectShortcutMode and when a run starts.
    /// </summary>
    bool chooseClassificationFromHistory;
    DesktopRun? before;

    public DesktopCheckViewModel()
    {
        // The first history refresh that finds a usable Before run on this PC selects it and
        // switches to After repair; any choice of mode before that takes precedence.
        chooseClassificationFromHistory = true;
        // OtherChecksActive returns false unless the host replaces it, so by default only a run in
        // progress blocks a new one.
        RunCommand = new(async _ => await Run(), _ => !IsRunning && !OtherChecksActive());
        CancelCommand = new(_ => Cancel(), _ => IsRunning);
        RefreshCommand = new(_ => Refresh(), _ => !IsRunning);
        // Opening a window during a run would disturb what is being measured.
        OpenReportCommand = new(_ => Open(reportDirectory.Length > 0 ? reportDirectory : Path.Combine(EvidenceRoot, "DesktopResponsiveness")), _ => !IsRunning);
        // Requires a report folder, since an empty reportDirectory would leave only the bare file
        // name.
        OpenHtmlReportCommand = new(_ => Open(Path.Combine(reportDirectory, "customer.html")), _ => !IsRunning && reportDirectory.Length > 0);
        // DispatcherTimer ticks on the UI thread, so its handler can raise property notifications;
        // only Run starts and stops it.
        progressTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        progressTimer.Tick += (_, _) => UpdateProgressDisplay();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));

    public string[] Classifications { get; } = [DesktopRun.BeforeRepair, DesktopRun.AfterRepair];
    /// <summary>
    /// "All" comes first, then the catalog titles in order; Run maps the chosen title back to a
    /// test id.
    /// </summary>
    public string[] Tests { get; } = ["All", .. DesktopCatalog.Tests.Select(test => test.ActivityTitle)];

    public string SelectedTest { get; set; } = "All";

    public string Classification
    {
        get => classification;
        set
        {
            // Returning early on an equal value keeps a binding write-back from clearing
            // chooseClassificationFromHistory.
            if (classification == value)
            {
                return;
            }

            classification = value;
            // Any real change, including the one ApplyHistory makes, turns off later automatic
            // selection.
            chooseClassificationFromHistory = false;
            Changed();
        }
    }

    public Func<bool> OtherChecksActive { get; set; } = () => false;
    public ObservableCollection<DesktopRun> BeforeRuns { get; } = [];

    public DesktopRun? SelectedBefore
    {
        get => before;
        set
        {
            // DesktopRun defines no equality, so this compares instances; MergeHistory keeps
            // existing instances, so a refresh does not count as a new selection.
            if (ReferenceEquals(before, value))
            {
                return;
            }

            before = value;
            Changed();

            // Only an After repair result on screen is re-linked: its BeforeRunId, report text and
            // saved files are redone against the new choice. A failed save is shown in Status, and
            // the selection stays.
            if (lastRun?.Classification == DesktopRun.AfterRepair)
            {
                lastRun.BeforeRunId = before?.RunId;
                ReportText = DesktopResults.Report(lastRun, before);
                Changed(nameof(SummaryText));

                try
                {
                    DesktopResults.Save(reportDirectory, lastRun, before);
                }
                catch (Exception ex)
                {
                    Status = $"Report save failed: {ex.Message}";
                }
            }
        }
    }

    public string Status
    {
        get => status;
        private set
        {
            if (status == value)
            {
                return;
            }

            status = value;
            stageClock.Restart();
            Changed();

            // During a run the display updates at once instead of waiting up to a second for the
            // next tick.
            if (IsRunning)
            {
                UpdateProgressDisplay();
            }
        }
    }

    public DesktopRunProgress RunProgress { get; private set; }

    /// <summary>
    /// Minutes are not capped at 59: for example, 125 seconds gives TotalMinutes 2.08 and Seconds
    /// 5, so "Elapsed 2:05".
    /// </summary>
    public string ElapsedText => $"Elapsed {(int)runClock.Elapsed.TotalMinutes}:{runClock.Elapsed.Seconds:00}";
    public bool AnimateIndicator => IsRunning && RunProgress.Animate;
    public bool IsIdle => !IsRunning;

    void UpdateProgressDisplay()
    {
        // Progress is derived from the status text, the chosen test and the time spent in the
        // current stage.
        RunProgress = DesktopRunProgress.Describe(Status, SelectedTest, stageClock.Elapsed);
        Changed(nameof(RunProgress));
        Changed(nameof(ElapsedText));
        Changed(nameof(AnimateIndicator));
    }

    public string ReportText { get => reportText; private set { reportText = value; Changed(); } }
    /// <summary>
    /// A comparison run is passed only when the last run is After repair.
    /// </summary>
    public string SummaryText => lastRun is null
        ? "Run a check to see resource use, folder preparation, copy results and desktop waiting times."
        : DesktopSummary.Text(lastRun, lastRun.Classification == DesktopRun.AfterRepair ? before : null);

    public bool IsRunning
    {
        get => running;
        private set
        {
            // There is no equality check, so every assignment notifies and re-queries CanExecute
            // on all five commands.
            running = value;
            Changed();
            Changed(nameof(IsIdle));
            Changed(nameof(AnimateIndicator));
            Changed(nameof(CanConfigure));

            foreach (var command in new[] { RunCommand, CancelCommand, RefreshCommand, OpenReportCommand, OpenHtmlReportCommand })
            {
                command.RaiseCanExecuteChanged();
            }
        }
    }

    public bool CanConfigure => !IsRunning;
    public RelayCommand RunCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand RefreshCommand { get; }
    public RelayCommand OpenReportCommand { get; }
    public RelayCommand OpenHtmlReportCommand { get; }

    string EvidenceRoot => Path.Combine(new ToolkitRootService().ToolkitRoot, "Evidence");

    void Refresh(string? completedRunId = null)
    {
        var root = Path.Combine(EvidenceRoot, "DesktopResponsiveness");
        try
        {
            // When the folder is missing, BeforeRuns and the selection are left as they are.
            if (!Directory.Exists(root))
            {
                return;
            }

            // Only the same Windows installation provides valid before-state evidence.
            var machineId = WindowsResources.MachineIdentity();
            var found = new List<DesktopRun>();
            // Folder names begin with the run timestamp (see Run), so descending order puts the
            // newest first; only the newest 300 are read.
            foreach (var directory in Directory.EnumerateDirectories(root).OrderDescending().Take(300))
            {
                try
                {
                    var file = Path.Combine(directory, "result.json");
                    // Skips folders without a result and any result over 10 MiB (10,485,760
                    // bytes).
                    if (!File.Exists(file) || new FileInfo(file).Length > 10 * 1024 * 1024)
                    {
                        continue;
                    }

                    var run = JsonSerializer.Deserialize<DesktopRun>(File.ReadAllText(file));
                    // If the machine identity comes back empty, no run is accepted, and the merge
                    // then empties BeforeRuns.
                    if (run?.Classification == DesktopRun.BeforeRepair && run.Status != "Running" && machineId.Length > 0 && run.MachineId == machineId)
                    {
                        found.Add(run);
                    }
                }
                catch (Exception inner) when (inner is IOException or JsonException or UnauthorizedAccessException)
                {
                    // One damaged historical result should not block the current Desktop check.
                }
            }

            ApplyHistory(found, completedRunId);
        }
        catch (Exception ex)
        {
            Status = $"Run history unavailable: {ex.Message}";
        }
    }

    void ApplyHistory(List<DesktopRun> found, string? completedRunId)
    {
        MergeHistory(BeforeRuns, found);

        // Automatic selection is skipped unless the flag is still set, a run just completed, or
        // After repair is showing with no before run chosen and no After repair result displayed.
        if (!chooseClassificationFromHistory && completedRunId is null && (Classification != DesktopRun.AfterRepair ||
            SelectedBefore is not null || lastRun?.Classification == DesktopRun.AfterRepair))
        {
            return;
        }

        // With a completed id, only that run can qualify. A usable Before run that just finished
        // becomes the baseline, while an After repair run's id never appears in BeforeRuns.
        var eligible = BeforeRuns.FirstOrDefault(run => (completedRunId is null || run.RunId == completedRunId) && IsUsableBeforeRun(run));
        if (eligible is null)
        {
            return;
        }

        // SelectedBefore is set first; the Classification setter then clears the flag, so this
        // happens at most once per flag.
        SelectedBefore = eligible;
        Classification = DesktopRun.AfterRepair;
    }

    internal void SelectShortcutMode(string mode)
    {
        if (IsRunning)
        {
            return;
        }

        // Cleared directly, because the Classification setter returns early when the mode is
        // already current.
        chooseClassificationFromHistory = false;
        Classification = mode;
        // Pre-fills the newest usable before run, but does not replace an existing choice or the
        // baseline of an After repair result on screen.
        if (mode == DesktopRun.AfterRepair && SelectedBefore is null && lastRun?.Classification != DesktopRun.AfterRepair)
        {
            SelectedBefore = BeforeRuns.FirstOrDefault(IsUsableBeforeRun);
        }
    }

    /// <summary>
    /// Matches by RunId. For example, with existing [B, C] and found [A, B], C is removed, then
    /// reversed found [B, A] inserts only A at index 0, giving [A, B] with the original B instance
    /// kept.
    /// </summary>
    public static void MergeHistory(ObservableCollection<DesktopRun> existing, List<DesktopRun> found)
    {
        // Keep the UI collection current without rebuilding the selected run.
        // This preserves the selected before-run and comparison report.
        foreach (var removed in existing.Where(x => found.All(y => y.RunId != x.RunId)).ToArray())
        {
            existing.Remove(removed);
        }

        // Walking found backwards while inserting at index 0 keeps found's newest-first order for
        // new entries.
        foreach (var item in found.AsEnumerable().Reverse())
        {
            if (existing.All(x => x.RunId != item.RunId))
            {
                existing.Insert(0, item);
            }
        }
    }

    internal static bool IsUsableBeforeRun(DesktopRun run)
    {
        // A valid baseline must be a whole-suite run in standard conditions, so it can be compared
        // with another such run.
        var completed = run.Status is "Completed" or "Completed with unavailable tasks/checks";
        // A full-suite before-run needs the same workload, the 20-second baseline, no extended
        // storage, the current task set, and at least one completed task where every completed
        // task names its method.
        return run.Classification == DesktopRun.BeforeRepair && completed && run.SelectedTestId is null &&
               run.WorkloadVersion == DesktopRun.Workload && run.BaselineSeconds == DesktopRun.StandardBaselineSeconds &&
               !run.ExtendedStorage && DesktopResults.HasCurrentTaskSet(run) &&
               run.Tasks.Any(DesktopResults.Completed) && run.Tasks.Where(DesktopResults.Completed).All(task => !string.IsNullOrWhiteSpace(task.Method));
    }

    async Task Run()
    {
        chooseClassificationFromHistory = false;
        IsRunning = true;
        cancellation = new();
        lastRun = null;
        runClock.Restart();
        stageClock.Restart();
        Status = "Starting desktop check…";
        UpdateProgressDisplay();
        progressTimer.Start();
        Changed(nameof(SummaryText));
        // Captured once, so changing the picker mid-run does not change the comparison; it is null
        // unless the mode is After repair.
        var selectedBefore = Classification == DesktopRun.AfterRepair ? SelectedBefore : null;
        try
        {
            // Progress created on the UI thread posts callbacks back to it; text naming an
            // existing directory is taken as the report folder, not as status.
            var progress = new Progress<string>(text =>
            {
                if (Directory.Exists(text))
                {
                    reportDirectory = text;
                    return;
                }

                Status = text;
            });
            // The picker shows titles, while the run compares ids; "All" has no id.
            var selectedTestId = DesktopCatalog.Tests.FirstOrDefault(test => test.ActivityTitle == SelectedTest)?.Id;
            lastRun = await DesktopRunService.RunAsync(EvidenceRoot, Classification, selectedBefore, progress, cancellation.Token, selectedTestId);
            // Rebuilt from the run's timestamp and id, the same folder naming that Refresh later
            // enumerates.
            reportDirectory = Path.Combine(EvidenceRoot, "DesktopResponsiveness", $"{lastRun.Timestamp:yyyyMMdd-HHmmss}-{lastRun.RunId}");
            ReportText = DesktopResults.Report(lastRun, selectedBefore);
            Changed(nameof(SummaryText));
            Status = $"{lastRun.Status}. Reports: {reportDirectory}";
            // Passing the new id lets a usable Before run that just finished become the selected
            // baseline.
            Refresh(lastRun.RunId);
        }
        catch (Exception ex)
        {
            // If RunAsync itself throws, lastRun stays null and the summary returns to its
            // placeholder text.
            Status = $"Check failed: {ex.Message}";
        }
        finally
        {
            // IsRunning is cleared last, so the commands re-enable only after the timer, clocks
            // and token source are released.
            progressTimer.Stop();
            runClock.Stop();
            stageClock.Stop();
            cancellation.Dispose();
            cancellation = null;
            IsRunning = false;
        }
    }

    void Open(string path)
    {
        try
        {
            // Shell execution opens folders in the file browser and files with their associated
            // app; the returned process handle is released at once.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            Status = $"Could not open {path}: {ex.Message}";
        }
    }

    /// <summary>
    /// Only signals the token; Run's finally block does the cleanup. The Status change also
    /// restarts the stage clock.
    /// </summary>
    public void Cancel()
    {
        if (cancellation is null)
        {
            return;
        }

        cancellation.Cancel();
        Status = "Cancelling — waiting for the current operation to stop safely…";
    }
}
/// <summary>
/// Serialized to result.json and read back by Refresh. Properties missing from a file keep these
/// initial values, so a file without RunId gets a fresh id.
/// </summary>
public sealed class DesktopRun
{
    public const string Workload = "desktop-v1";
    public const int StandardBaselineSeconds = 20;
    public const string BeforeRepair = "Before repair";
    public const string AfterRepair = "After repair";

    public string RunId { get; set; } = Guid.NewGuid().ToString("N");
    public string WorkloadVersion { get; set; } = Workload;
    public bool ExtendedStorage { get; set; }
    public string? SelectedTestId { get; set; }
    public bool BackgroundActivity { get; set; }
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.Now;
    /// <summary>
    /// The default matches neither picker value, so an unclassified run is never treated as a
    /// before run.
    /// </summary>
    public string Classification { get; set; } = "Standalone";
    public string MachineId { get; set; } = "";
    public string WindowsBuild { get; set; } = Environment.OSVersion.VersionString;
    public string ToolVersion { get; set; } = typeof(DesktopRun).Assembly.GetName().Version?.ToString() ?? "unknown";
    public string Power { get; set; } = "Unavailable";
    public string SourceVolume { get; set; } = "";
    public string SystemVolume { get; set; } = "";
    public List<int> SourceDisks { get; set; } = [];
    public List<int> SystemDisks { get; set; } = [];
    public Dictionary<string, string> AppVersions { get; set; } = [];
    public int BaselineSeconds { get; set; } = DesktopRun.StandardBaselineSeconds;
    public string Status { get; set; } = "Running";
    public List<string> Notes { get; set; } = [];
    public List<Measurement> Storage { get; set; } = [];
    public Measurement? Preparation { get; set; }
    public List<Measurement> Tasks { get; set; } = [];
    public List<ResourceSample> Baseline { get; set; } = [];
    public double? SettlingSeconds { get; set; }
    public string? BeforeRunId { get; set; }
    /// <summary>
    /// Shows at most the first eight characters of RunId, for example 8 of the 32 hex digits of a
    /// generated id.
    /// </summary>
    public string DisplayName => $"{Timestamp:yyyy-MM-dd HH:mm:ss} • {Classification} • {RunId[..Math.Min(8, RunId.Length)]} • {Status}";
}
public sealed record Measurement(string Id, string Status, double? Milliseconds, string Method, long? Bytes = null, ResourceSample? Activity = null, ResourceSample? SourceActivity = null, List<double>? TrialsMilliseconds = null)
{
    public DateTimeOffset? StartedUtc { get; init; }
    public DateTimeOffset? CompletedUtc { get; init; }
    public double? ExecutionSeconds { get; init; }
    public string? ExceptionDetails { get; init; }
    public string? TimeoutReason { get; init; }
    public string? CancellationReason { get; init; }
    /// <summary>
    /// Maps stored statuses to test wording; any other status passes through unchanged.
    /// </summary>
    public string TestStatus => Status switch { "Completed" => "Passed", "Not run" => "Skipped", "Unsupported" or "Unavailable" => "Not supported", _ => Status };
    /// <summary>
    /// For example, 52,428,800 bytes in 2,000 ms is 50 MiB over 2 s, so 25 MiB/s. The value is null
    /// when Bytes is missing or Milliseconds is missing, zero or negative.
    /// </summary>
    public double? MiBPerSecond => Bytes.HasValue && Milliseconds is > 0 ? Bytes / 1048576.0 / (Milliseconds.Value / 1000.0) : null;
}
