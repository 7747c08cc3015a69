/*
 * Runs the shell's first-setup checks, theme and accent changes, evidence collection, AI evidence
 * review and a few launcher helpers. Collection runs go through RunEvidenceCollectionAsync, which
 * records the job folder, report and ZIP paths and bumps evidenceCollectionVersion. AI review
 * reads those paths and that version, and follow-ups continue the conversation it stores. A new
 * collection therefore clears the stored conversation and makes any review still in flight discard
 * its reply. Worker threads report progress through Dispatcher.Invoke, so every view-model
 * property changes on the UI thread.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using TechKit.App.EvidenceReview;
using TechKit.App.Launcher;
using Clipboard = System.Windows.Clipboard;

namespace TechKit.App.Shell;

public sealed partial class ShellViewModel : INotifyPropertyChanged
{
    public async Task RefreshChecksAsync()
    {
        // A refresh is skipped while one is already running or while the desktop check runs, so
        // two result sets never write to the same check rows.
        if (AreChecksRefreshing || DesktopCheck.IsRunning)
        {
            return;
        }

        AreChecksRefreshing = true;
        Status = "Checking first setup status...";

        // Every row is shown as checking first, so rows that get no matching result below keep
        // that state instead of showing stale results.
        foreach (var check in CheckSections.SelectMany(section => section.Checks))
        {
            check.SetChecking();
        }

        try
        {
            // RunAll runs on the thread pool so the UI stays responsive. Results are matched to
            // rows by title, ignoring case, so RunAll must not return two titles that differ only
            // by case: ToDictionary throws on a duplicate key.
            var results = (await Task.Run(firstSetupCheckService.RunAll))
                .ToDictionary(result => result.Title, StringComparer.OrdinalIgnoreCase);

            foreach (var check in CheckSections.SelectMany(section => section.Checks))
            {
                if (results.TryGetValue(check.Title, out var result))
                {
                    check.Update(result);
                }
            }

            Status = "First setup checks refreshed.";
        }
        finally
        {
            // If RunAll throws, this still clears the flag so a later refresh can start, but the
            // rows stay in the checking state and the exception reaches the caller.
            AreChecksRefreshing = false;
        }
    }

    /// <summary>
    /// The theme is applied before it is saved, and the option flags are updated last, so the
    /// picker only marks an option once its theme is live. The setting is saved as the enum name.
    /// </summary>
    private void SelectAccentTheme(AccentThemeOption option)
    {
        SelectedAccentTheme = option.Theme;
        ApplySelectedTheme();
        settingsService.SaveAccentTheme(option.Theme.ToString());
        UpdateAccentSelection();
    }

    private void SelectThemeMode(ThemeModeOption option)
    {
        SelectedThemeMode = option.Mode;
        ApplySelectedTheme();
        settingsService.SaveThemeMode(option.Mode.ToString());
        UpdateThemeModeSelection();
    }

    private void SelectEvidenceMode(EvidenceCollectionModeOption option)
    {
        SelectedEvidenceMode = option.Mode;
        // The offline mode needs a folder before CollectEvidenceAsync will start, so the status
        // tells the user to pick one first.
        EvidenceStatus = option.Mode == EvidenceCollectionMode.OfflineWindows
            ? "Select the offline Windows folder, then collect evidence."
            : "Ready to collect evidence.";
    }

    private async Task CollectEvidenceAsync()
    {
        // This early return keeps a second click during a run from overwriting the status with
        // validation messages. RunEvidenceCollectionAsync repeats the same guard.
        if (IsCollectingEvidence)
        {
            return;
        }

        // Offline mode accepts either a Windows folder or a root that contains one;
        // IsValidOfflineWindowsPath decides which.
        if (SelectedEvidenceMode == EvidenceCollectionMode.OfflineWindows
            && !IsValidOfflineWindowsPath(OfflineWindowsPath))
        {
            EvidenceStatus = "Select an offline Windows folder, or a drive root containing a Windows folder.";
            Status = EvidenceStatus;
            return;
        }

        string? repairStartedAt = null;
        if (NeedsDiagnosticRepairStart)
        {
            // TryParse uses the current culture. A start time later than now is rejected as well
            // as text that fails to parse. An accepted time is passed on in round-trip "o" form,
            // which keeps the offset.
            if (!DateTimeOffset.TryParse(DiagnosticRepairStart, out var start) || start > DateTimeOffset.Now)
            {
                EvidenceStatus = "Enter a valid repair-start date/time with timezone offset, such as 2026-11-21 09:00 +10:00, before collecting.";
                return;
            }
            repairStartedAt = start.ToString("o");
        }

        // The 30-day range takes priority: with "Last 30 days" selected the window is Last30Days
        // even when a repair start is needed, although repairStartedAt is still passed. Otherwise
        // a repair start selects SinceRepairStarted, and every other case falls back to Last7Days.
        var eventWindow = DiagnosticEventRange == "Last 30 days" ? "Last30Days" : NeedsDiagnosticRepairStart ? "SinceRepairStarted" : "Last7Days";

        await RunEvidenceCollectionAsync("Starting evidence collection...", "Collecting evidence...", token =>
            evidenceCollectionService.CollectAsync(
                SelectedEvidenceMode,
                OfflineWindowsPath,
                UpdateEvidenceStatusFromWorker,
                token,
                eventWindow,
                repairStartedAt,
                RecordWindowsTrace,
                KeepWindowsTrace));
    }

    private void DeletePerformanceTrace()
    {
        var evidenceDirectory = Path.Combine(toolkitRootService.ToolkitRoot, "Evidence");
        const string traceFileName = WindowsTraceCapture.FileName;
        // The dialog opens on the newest job's trace only if that file exists. Otherwise it opens
        // the Evidence folder with no file preselected.
        var hasLatestTrace = LastEvidenceJobFolder.Length > 0
            && File.Exists(Path.Combine(LastEvidenceJobFolder, traceFileName));
        // The filter matches only the exact trace file name. DereferenceLinks is off, so choosing
        // a shortcut returns the shortcut's own path rather than its target.
        var dialog = new OpenFileDialog
        {
            Title = "Choose a saved Windows performance trace to delete",
            Filter = "TechKit raw performance trace|" + traceFileName,
            InitialDirectory = hasLatestTrace ? LastEvidenceJobFolder : evidenceDirectory,
            FileName = hasLatestTrace ? traceFileName : "",
            CheckFileExists = true,
            DereferenceLinks = false
        };
        if (dialog.ShowDialog(DialogOwner.Current) != true)
        {
            return;
        }

        FileInfo trace;
        try
        {
            // This first lookup supplies the size and folder shown in the confirmation. The size
            // is shown in MiB: 524,288,000 bytes divided by 1,048,576 displays as 500.0.
            trace = WindowsTraceCapture.GetRetainedTrace(evidenceDirectory, dialog.FileName);
            if (TechKitMessageDialog.Show(
                    DialogOwner.Current,
                    "Delete saved trace",
                    $"Permanently delete this raw performance trace ({trace.Length / 1_048_576D:N1} MiB)?",
                    trace.FullName + Environment.NewLine + Environment.NewLine + "The evidence ZIP, system report and exported performance data will be kept.",
                    MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return;
            }
            // The trace is looked up again after the user confirms, so the delete acts on a fresh
            // result rather than the FileInfo captured before the dialog.
            WindowsTraceCapture.GetRetainedTrace(evidenceDirectory, dialog.FileName).Delete();
            EvidenceStatus = Status = $"Deleted the raw performance trace for {trace.Directory!.Name}.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Any of these three exception types, from either lookup or from the delete, becomes a
            // status message instead of propagating to the command.
            EvidenceStatus = Status = "Could not delete the trace. " + ex.Message;
        }
    }

    private async Task CollectPerformanceEvidenceAsync()
    {
        // The analysis mode switches to performance first, so a later AI review of this run
        // includes the readable performance files.
        SelectEvidenceAnalysisMode("performance");
        await RunEvidenceCollectionAsync("Starting performance evidence collection...", "Collecting performance evidence...", token =>
            evidenceCollectionService.CollectPerformanceAsync(
                UpdateEvidenceStatusFromWorker,
                token,
                PerformanceDuration switch
                {
                    "5 minutes" => 300,
                    "15 minutes" => 900,
                    "30 minutes" => 1800,
                    "60 minutes" => 3600,
                    "Continuous until stopped" => 0,
                    _ => 60
                },
                PerformanceInterval));
    }

    private async Task CollectPerformanceAssessmentAsync()
    {
        SelectEvidenceAnalysisMode("windows-assessment");
        await RunEvidenceCollectionAsync("Starting Windows performance assessment...", "Running Windows performance assessment...", token =>
            evidenceCollectionService.CollectPerformanceAssessmentAsync(UpdateEvidenceStatusFromWorker, token, AssessmentTest));
    }

    private void SelectEvidenceAnalysisMode(string key)
    {
        // The key match ignores case. An unknown key leaves the current analysis mode unchanged.
        var option = EvidenceAnalysisModeOptions.FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));
        if (option is not null)
        {
            SelectedEvidenceAnalysisMode = option;
        }
    }

    /// <summary>
    /// Shared runner for all three collection kinds. The collect delegate gets the run's
    /// cancellation token and returns the result; this method owns the busy flag, the status text
    /// and the handling of the result.
    /// </summary>
    private async Task RunEvidenceCollectionAsync(
        string startingStatus,
        string footerStatus,
        Func<CancellationToken, Task<EvidenceCollectionResult>> collect)
    {
        if (IsCollectingEvidence)
        {
            return;
        }

        // The source is stored in a field so code outside this method can cancel the run. The
        // finally clears the field before the using declaration disposes the source, so nothing
        // can cancel a disposed source.
        using var cancellation = new CancellationTokenSource();
        try
        {
            evidenceCollectionCancellation = cancellation;
            IsCollectingEvidence = true;
            HasEvidenceWarnings = false;
            // Results are reset before the run because worker messages append to this text in
            // UpdateEvidenceStatusFromWorker.
            EvidenceTestResultsText = "";
            OnPropertyChanged(nameof(EvidenceTestResultsText));
            OnPropertyChanged(nameof(HasEvidenceTestResults));
            EvidenceStatus = startingStatus;
            Status = footerStatus;

            var result = await collect(cancellation.Token);
            // A run counts as needing attention if it has warnings, did not succeed, or was
            // stopped, even when it still saved partial evidence.
            HasEvidenceWarnings = result.HasWarnings || !result.Succeeded || result.WasCancelled;
            // Bumping the version makes any AI review still awaiting a reply drop that reply. The
            // resets that follow clear the conversation, draft and screenshot left from the
            // previous job.
            evidenceCollectionVersion++;
            evidenceConversation = null;
            SetFollowUpScreenshot(null);
            FollowUpDraft = "";
            EvidenceAnalysisText = "";
            LastEvidenceAnalysisPath = "";
            EvidenceAnalysisStatus = "Evidence ready for review.";
            LastEvidenceJobFolder = result.JobFolder;
            LastEvidenceReportPath = result.ReportPath;
            LastEvidenceZipPath = result.ZipPath;
            // Only assessment runs write this file. When it exists, it replaces the live lines
            // that UpdateEvidenceStatusFromWorker appended during the run.
            var assessmentResults = Path.Combine(result.JobFolder, "EvidenceFiles", "WindowsAssessment", "test-results.json");
            if (File.Exists(assessmentResults))
            {
                try
                {
                    // The root must be a JSON array of objects with string TestName, Status and
                    // Explanation. An entry becomes a line such as "Name: Status — Explanation". A
                    // missing property raises KeyNotFoundException, and a non-array root or
                    // non-string value raises InvalidOperationException, so the user gets the
                    // fallback message.
                    using var resultsDocument = JsonDocument.Parse(File.ReadAllText(assessmentResults));
                    EvidenceTestResultsText = string.Join(Environment.NewLine, resultsDocument.RootElement.EnumerateArray()
                        .Select(test => $"{test.GetProperty("TestName").GetString()}: {test.GetProperty("Status").GetString()} — {test.GetProperty("Explanation").GetString()}"));
                }
                catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or KeyNotFoundException or InvalidOperationException)
                {
                    EvidenceTestResultsText = "Individual test results are incomplete/unreadable; inspect the saved assessment logs. " + ex.Message;
                }
                OnPropertyChanged(nameof(EvidenceTestResultsText));
                OnPropertyChanged(nameof(HasEvidenceTestResults));
            }
            if (result.Succeeded)
            {
                // A result can be successful and cancelled at once: capture stopped, but a partial
                // ZIP was still written.
                EvidenceStatus = result.WasCancelled
                    ? "Capture stopped. Partial evidence and ZIP saved; review collection limitations."
                    : result.HasWarnings ? "Evidence saved with collector warnings or incomplete tests. Review the evidence manifest and report." : "Evidence collection complete.";
                Status = $"Evidence saved to {result.JobFolder}.";
            }
            else
            {
                // When the worker gives no error text, the exit code is shown instead.
                var detail = string.IsNullOrWhiteSpace(result.Error)
                    ? $"Exit code {result.ExitCode}."
                    : result.Error.Trim();
                EvidenceStatus = $"Evidence collection completed with warnings: {detail}";
                Status = "Evidence collection needs review.";
            }
        }
        catch (OperationCanceledException)
        {
            // This handles a cancellation thrown out of the collector. A stop the collector
            // handles itself comes back as a result with WasCancelled set.
            EvidenceStatus = "Evidence collection cancelled. Partial raw files may remain under Evidence; this run may have no completed report or ZIP.";
            HasEvidenceWarnings = true;
            Status = "Evidence collection cancelled.";
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            EvidenceStatus = "Evidence collection failed: " + ex.Message;
            HasEvidenceWarnings = true;
            Status = "Evidence collection failed.";
        }
        finally
        {
            evidenceCollectionCancellation = null;
            IsCollectingEvidence = false;
        }
    }

    private void UpdateEvidenceStatusFromWorker(string message)
    {
        // Invoke is synchronous, so the worker waits until the UI thread has applied each message,
        // and messages appear in the order they were sent.
        Application.Current.Dispatcher.Invoke(() =>
        {
            EvidenceStatus = message;
            // Live assessment lines are appended as they arrive. After completion, the parsed
            // test-results.json read in RunEvidenceCollectionAsync replaces them.
            if (message.Contains(" assessment:", StringComparison.OrdinalIgnoreCase))
            {
                EvidenceTestResultsText += message + Environment.NewLine;
                OnPropertyChanged(nameof(EvidenceTestResultsText));
                OnPropertyChanged(nameof(HasEvidenceTestResults));
            }
            ((RelayCommand)AddPerformanceMarkerCommand).RaiseCanExecuteChanged();
        });
    }

    /// <summary>
    /// The credential is discarded; the call only refreshes the setup message and the properties
    /// that depend on it.
    /// </summary>
    internal void RefreshEvidenceReviewAvailability() => ReadEvidenceReviewCredential();

    private EvidenceReviewCredential? ReadEvidenceReviewCredential()
    {
        EvidenceReviewCredential? credential = null;
        string? message;
        try
        {
            credential = evidenceReviewCredentialStore.Load();
            // The setup message is null only when a key loaded. A missing key gives the add-key
            // prompt, and a store error gives that error's text.
            message = credential is null ? AddEvidenceReviewKeyMessage : null;
        }
        catch (InvalidOperationException ex)
        {
            message = ex.Message;
        }
        // Notifications fire only when the message changes, so repeated calls with the same
        // missing key raise nothing.
        if (evidenceReviewSetupMessage != message)
        {
            evidenceReviewSetupMessage = message;
            OnPropertyChanged(nameof(HasEvidenceReviewKey));
            OnPropertyChanged(nameof(EvidenceAnalysisFooterText));
            OnPropertyChanged(nameof(CanRunEvidenceAnalysis));
            RaiseEvidenceCommandStates();
        }
        return credential;
    }

    private async Task RunEvidenceAnalysisAsync(bool includeRawEvidence)
    {
        var credential = ReadEvidenceReviewCredential();
        // No credential means the footer already shows why, so this returns without a status
        // message.
        if (credential is null)
        {
            return;
        }
        if (!CanRunEvidenceAnalysis || SelectedEvidenceAnalysisMode is not { } mode)
        {
            EvidenceAnalysisStatus = "Collect evidence before running AI Evidence Review.";
            Status = EvidenceAnalysisStatus;
            return;
        }
        var provider = credential.Provider.ToString();
        // The performance, windows-assessment and upgrade-report modes always send readable
        // evidence files, even when raw evidence is not requested. Every other mode sends only the
        // summary unless raw evidence is requested.
        var includesReadableFiles = includeRawEvidence || string.Equals(mode.Key, "performance", StringComparison.OrdinalIgnoreCase) || string.Equals(mode.Key, "windows-assessment", StringComparison.OrdinalIgnoreCase) || string.Equals(mode.Key, "upgrade-report", StringComparison.OrdinalIgnoreCase);
        // For example, raw evidence off with the performance mode gives "<mode label> Review", and
        // a mode outside those three gives "Summary Review".
        var reviewName = includeRawEvidence ? "Full Evidence Review" : (includesReadableFiles ? mode.Label + " Review" : "Summary Review");
        var notesSummary = string.IsNullOrWhiteSpace(EvidenceAnalysisTechnicianNotes)
            ? "\n\nThe technician notes box is blank."
            : "\n\nTechnician notes are included.";
        var dataSummary = includeRawEvidence
            ? $"Send system-report.html, the evidence file manifest, technician notes, and selected readable raw text/CSV/log/HTML files from EvidenceFiles to the {provider} API?{notesSummary}\n\nEvidence can include customer names, Windows user names, device names, serials, file paths, installed software, event log details, and network/account details. Binary and heavy files such as Evidence.zip, dumps, and native event logs are not sent."
            : includesReadableFiles
                ? $"Send the report, evidence manifest, technician notes, and the readable evidence files needed for {mode.Label.ToLowerInvariant()} to the {provider} API?{notesSummary}\n\nEvidence can include customer names, Windows user names, device names, file paths, hardware details, process details, performance counters, and event log details. Binary and heavy files such as Evidence.zip, dumps, and native event logs are not sent."
                : $"Send the latest system-report.html, evidence file manifest, and technician notes to the {provider} API for AI Evidence Review?{notesSummary}\n\nEvidence can include customer names, Windows user names, device names, serials, file paths, installed software, and event log details. Raw EvidenceFiles contents and Evidence.zip are not sent in summary review.";
        var consent = TechKitMessageDialog.Show(DialogOwner.Current,
            "AI Evidence Review",
            $"Send {reviewName.ToLowerInvariant()} to {provider}?",
            dataSummary,
            MessageBoxButton.YesNo);
        // Nothing is sent unless the user answers Yes; closing the dialog any other way cancels.
        if (consent != MessageBoxResult.Yes)
        {
            EvidenceAnalysisStatus = "AI Evidence Review cancelled.";
            Status = EvidenceAnalysisStatus;
            return;
        }

        IsRunningEvidenceAnalysis = true;
        EvidenceAnalysisStatus = $"Sending {reviewName.ToLowerInvariant()} to {provider}...";
        Status = "Running AI " + reviewName + "...";
        // Folder and version are captured before the await, so the version check below compares
        // against the collection this request was built from.
        var jobFolder = LastEvidenceJobFolder;
        var version = evidenceCollectionVersion;

        try
        {
            var conversation = await evidenceAnalysisClient.CreateAnalysisAsync(
                credential,
                jobFolder,
                LastEvidenceReportPath,
                LastEvidenceZipPath,
                mode: mode,
                includeRawEvidence: includeRawEvidence,
                technicianNotes: EvidenceAnalysisTechnicianNotes);
            // A collection that finished during the request has bumped the version, so the reply
            // belongs to evidence that is no longer current and is dropped without touching the
            // shown review.
            if (version != evidenceCollectionVersion)
            {
                return;
            }
            evidenceConversation = conversation;
            SetFollowUpScreenshot(null);
            FollowUpDraft = "";
            EvidenceAnalysisText = conversation.Transcript;
            // The path is cleared before saving, so if SaveAnalysis throws, the path of an older
            // review is not left behind for follow-ups to overwrite.
            LastEvidenceAnalysisPath = "";
            LastEvidenceAnalysisPath = evidenceAnalysisClient.SaveAnalysis(jobFolder, EvidenceAnalysisText, mode, includeRawEvidence);
            EvidenceAnalysisStatus = BuildEvidenceAnalysisCompleteMessage(conversation.LastReply);
            Status = "AI Evidence Review saved to " + LastEvidenceAnalysisPath + ".";
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or HttpRequestException or TaskCanceledException)
        {
            if (version != evidenceCollectionVersion)
            {
                return;
            }
            EvidenceAnalysisStatus = "AI Evidence Review failed: " + ex.Message;
            Status = "AI Evidence Review failed.";
        }
        finally
        {
            IsRunningEvidenceAnalysis = false;
        }
    }

    private async Task SendEvidenceFollowUpAsync()
    {
        // The conversation, draft and screenshot are captured before the await so they can be
        // compared with the current values once the reply arrives.
        var conversation = evidenceConversation;
        var credential = ReadEvidenceReviewCredential();
        if (conversation is null || credential is null || !CanSendEvidenceFollowUp) return;
        var draft = FollowUpDraft;
        var screenshot = followUpScreenshot;
        IsRunningEvidenceAnalysis = true;
        EvidenceAnalysisStatus = $"Sending follow-up to {conversation.Provider}…";
        try
        {
            var updated = await evidenceAnalysisClient.FollowUpAsync(credential, conversation, draft, screenshot: screenshot);
            // A new review or collection has replaced the conversation since the request, so this
            // reply is dropped.
            if (!ReferenceEquals(evidenceConversation, conversation)) return;
            evidenceConversation = updated;
            EvidenceAnalysisText = updated.Transcript;
            // The draft and screenshot are cleared only if unchanged, so text typed or a
            // screenshot attached while waiting is kept.
            if (FollowUpDraft == draft) FollowUpDraft = "";
            if (ReferenceEquals(followUpScreenshot, screenshot)) SetFollowUpScreenshot(null);
            EvidenceAnalysisStatus = BuildEvidenceAnalysisCompleteMessage(updated.LastReply);
            // The transcript is saved only when the first review was saved. Otherwise the reply
            // stays on screen and the user is told to copy it.
            if (LastEvidenceAnalysisPath.Length > 0)
                EvidenceAnalysisClient.SaveTranscript(LastEvidenceAnalysisPath, EvidenceAnalysisText);
            else EvidenceAnalysisStatus = "Reply received. Use Copy Analysis to keep the conversation.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            EvidenceAnalysisStatus = "Could not save the conversation. Use Copy Analysis to keep it. " + ex.Message;
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException)
        {
            // A failure is shown only if this conversation is still current, so an outdated
            // request does not overwrite the status of a newer one.
            if (ReferenceEquals(evidenceConversation, conversation)) EvidenceAnalysisStatus = "Follow-up failed. " + ex.Message;
        }
        finally { IsRunningEvidenceAnalysis = false; }
    }

    private void CopyEvidenceAnalysis()
    {
        if (!CanCopyEvidenceAnalysis)
        {
            EvidenceAnalysisStatus = "Run AI Evidence Review before copying it.";
            Status = EvidenceAnalysisStatus;
            return;
        }

        Clipboard.SetText(EvidenceAnalysisText);
        EvidenceAnalysisStatus = "Copied AI Evidence Review to the clipboard.";
        Status = EvidenceAnalysisStatus;
    }

    private static string BuildEvidenceAnalysisCompleteMessage(EvidenceAnalysisResult result) =>
        result.StructureWarning is not null ? "AI report needs review: " + result.StructureWarning : result.TotalTokens is { } tokens
            ? $"AI Evidence Review complete. Tokens used: {tokens:N0}."
            : "AI Evidence Review complete.";

    /// <summary>
    /// Marshals to the UI thread so workers can update the busy overlay directly.
    /// </summary>
    private void UpdateBusyOverlayDetail(string message) =>
        Application.Current.Dispatcher.Invoke(() => BusyOverlayDetailText = message);

    private void BrowseOfflineWindowsPath()
    {
        var openFolderDialog = new OpenFolderDialog
        {
            Title = "Select offline Windows folder",
            InitialDirectory = Directory.Exists(OfflineWindowsPath)
                ? OfflineWindowsPath
                : toolkitRootService.ToolkitRoot
        };

        if (openFolderDialog.ShowDialog(DialogOwner.Current) == true)
        {
            OfflineWindowsPath = openFolderDialog.FolderName;
        }
    }

    private static bool IsValidOfflineWindowsPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // Whitespace and trailing separators are removed first, so "E:\Mount\Windows\ " is checked
        // as "E:\Mount\Windows". The folder itself is tried, then a Windows folder inside it.
        var trimmed = path.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return LooksLikeWindowsFolder(trimmed)
               || LooksLikeWindowsFolder(Path.Combine(trimmed, "Windows"));
    }

    private static bool LooksLikeWindowsFolder(string path)
    {
        // A folder qualifies only if it has System32 and either explorer.exe or
        // System32\ntoskrnl.exe.
        return Directory.Exists(Path.Combine(path, "System32"))
               && (File.Exists(Path.Combine(path, "explorer.exe"))
                   || File.Exists(Path.Combine(path, "System32", "ntoskrnl.exe")));
    }

    private static void OpenPath(string? path)
    {
        // A blank path or one that no longer exists is ignored silently.
        if (string.IsNullOrWhiteSpace(path) || (!File.Exists(path) && !Directory.Exists(path)))
        {
            return;
        }

        // Shell execute opens files with their associated app and folders in Explorer.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = path,
            UseShellExecute = true
        });
    }

    private void ToggleContentPane()
    {
        // A visible pane closes; a hidden pane opens on the home page with launcher details shown.
        if (IsContentPaneVisible)
        {
            CloseContentPane();
            return;
        }

        SelectedPage = HomePage;
        IsLauncherDetailsVisible = true;
    }

    private void CloseContentPane()
    {
        SelectedPage = HomePage;
        IsLauncherDetailsVisible = false;
    }

    private void ApplySelectedTheme()
    {
        // Resources are applied first, then listeners get both values, and the title-bar color
        // bindings re-read last so they see the new resources.
        shellThemeService.Apply(SelectedThemeMode, SelectedAccentTheme);
        ThemeChanged?.Invoke(SelectedThemeMode, SelectedAccentTheme);
        OnPropertyChanged(nameof(CurrentTitleBarColor));
        OnPropertyChanged(nameof(CurrentTitleBarTextColor));
    }

    private void UpdateThemeModeSelection()
    {
        foreach (var option in ThemeModeOptions)
        {
            // Each option is flagged only if it matches the current value, so at most the matching
            // entry stays selected.
            option.IsSelected = option.Mode == SelectedThemeMode;
        }
    }

    private void UpdateAccentSelection()
    {
        foreach (var option in AccentThemeOptions)
        {
            option.IsSelected = option.Theme == SelectedAccentTheme;
        }
    }

    private void UpdateEvidenceModeSelection()
    {
        foreach (var option in EvidenceModeOptions)
        {
            option.IsSelected = option.Mode == SelectedEvidenceMode;
        }
    }

    private AccentThemeOption CreateAccentOption(AccentTheme theme, string label)
        => new(theme, label, new SolidColorBrush(shellThemeService.GetAccentPreviewColor(theme)));

    private static ObservableCollection<WindowsAppPreset> CreateWindowsAppPresets() =>
    [
        WindowsAppPreset.Custom,
        new("Snipping Tool", "SnippingTool.exe", "Open the Snipping Tool app."),
        new("Screen Snip", "ms-screenclip:", "Open the screen clipping overlay directly."),
        new("Settings", "ms-settings:", "Open Windows Settings."),
        new("Windows Update", "ms-settings:windowsupdate", "Open Windows Update settings."),
        new("Installed Apps", "ms-settings:appsfeatures", "Open Installed Apps settings."),
        new("Startup Apps", "ms-settings:startupapps", "Open Startup Apps settings."),
        new("Default Apps", "ms-settings:defaultapps", "Open Default Apps settings."),
        new("Windows Security", "windowsdefender:", "Open Windows Security."),
        new("Control Panel", "control.exe", "Open classic Control Panel.", "%SystemRoot%\\System32\\imageres.dll,-27"),
        new("Devices and Printers", "explorer.exe", "Open classic Control Panel Devices and Printers.", "%SystemRoot%\\System32\\DeviceCenter.dll,-1", "shell:::{A8A91A66-3A7D-4424-8D24-04E180695C7A}"),
        new("Device Manager", "devmgmt.msc", "Open Device Manager."),
        new("Disk Management", "diskmgmt.msc", "Open Disk Management."),
        new("Services", "services.msc", "Open Services."),
        new("Event Viewer", "eventvwr.msc", "Open Event Viewer."),
        new("Command Prompt", "cmd.exe", "Open Command Prompt."),
        new("PowerShell", "powershell.exe", "Open Windows PowerShell."),
        new("Windows Terminal", "wt.exe", "Open Windows Terminal.")
    ];

    private void ApplyWindowsAppPreset(WindowsAppPreset preset)
    {
        // Without a tool being edited, or with Custom chosen, nothing changes.
        if (EditingTool is null || preset == WindowsAppPreset.Custom)
        {
            return;
        }

        // A preset overwrites title, path, arguments, notes and icon together, replacing any notes
        // already entered, and switches to the built-in "Win" icon.
        EditingTool.Title = preset.Name;
        EditingTool.Path = preset.Path;
        EditingTool.Arguments = preset.Arguments;
        EditingTool.Notes = preset.Description;
        EditingTool.BuiltInIcon = "Win";
        EditingTool.IconPath = preset.IconPath;
    }
}
