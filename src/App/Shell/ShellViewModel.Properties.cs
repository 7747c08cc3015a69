/*
 * Holds the bindable state of the shell view model: get-only command properties for the view, and
 * field-backed properties whose setters return early on an unchanged value and otherwise raise
 * PropertyChanged for themselves and for each computed property that reads them. Computed
 * properties such as CanRunEvidenceAnalysis, IsContentPaneVisible and TechKitUpdateSummary have no
 * field, so the view re-reads them only when an input's setter names them. Command enablement is
 * refreshed the same way, through RaiseEvidenceCommandStates, RaiseTechKitUpdateCommandStates,
 * RaiseEditCommandStates or a direct RaiseCanExecuteChanged. Page changes go through SelectedPage,
 * with SelectShellPage and the common-repair selectors loading each page's data when it is opened.
 * CompleteDeferredStartup runs the launcher icon and path checks at most once.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using TechKit.App.CommonRepairs;
using TechKit.App;
using TechKit.App.EvidenceReview;
using TechKit.App.Launcher;
using TechKit.App.Shell.WindowSettings;
using TechKit.Licensing;

namespace TechKit.App.Shell;

public sealed partial class ShellViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The command properties are get-only auto-properties, so each can only be assigned during
    /// construction and the view binds to a fixed instance for the object's lifetime.
    /// </summary>
    public ICommand AddGroupCommand { get; }

    public ICommand RemoveItemCommand { get; }

    public ICommand EditItemCommand { get; }

    public ICommand ToggleLauncherItemVisibilityCommand { get; }

    public ICommand SaveSelectedToolEditCommand { get; }

    public ICommand CancelSelectedToolEditCommand { get; }

    public ICommand BrowseSelectedToolPathCommand { get; }

    public ICommand BrowseSelectedToolWorkingDirectoryCommand { get; }

    public ICommand BrowseSelectedToolIconCommand { get; }

    public ICommand ImportConfigCommand { get; }

    public ICommand ExportConfigCommand { get; }

    public ICommand NormalizePortablePathsCommand { get; }

    public ICommand PreviewToolkitSyncCommand { get; }

    public ICommand SyncToolkitToOtherCommand { get; }

    public ICommand CopyToolsFromOtherCommand { get; }

    public ICommand RefreshTechKitRootsCommand { get; }

    public ICommand UpdateTechKitDestinationCommand { get; }

    public ICommand SelectEvidenceModeCommand { get; }

    public ICommand CollectEvidenceCommand { get; }

    public ICommand CancelEvidenceCollectionCommand { get; }

    public ICommand CollectPerformanceEvidenceCommand { get; }

    public ICommand CollectPerformanceAssessmentCommand { get; }

    public ICommand AddPerformanceMarkerCommand { get; }

    public ICommand BrowseOfflineWindowsPathCommand { get; }

    public ICommand OpenEvidenceReportCommand { get; }

    public ICommand OpenEvidenceFolderCommand { get; }

    /// <summary>
    /// Typed as RelayCommand rather than ICommand so code here can call RaiseCanExecuteChanged on
    /// it directly.
    /// </summary>
    public RelayCommand DeletePerformanceTraceCommand { get; }

    public ICommand RunEvidenceAnalysisCommand { get; }

    public ICommand RunFullEvidenceAnalysisCommand { get; }

    /// <summary>
    /// Also a RelayCommand: SetFollowUpScreenshot and the FollowUpDraft setter call
    /// RaiseCanExecuteChanged on it whenever an input of CanSendEvidenceFollowUp changes.
    /// </summary>
    public RelayCommand SendEvidenceFollowUpCommand { get; }

    public ICommand CopyEvidenceAnalysisCommand { get; }

    public ICommand OpenEvidenceAnalysisCommand { get; }

    public ICommand ClearSessionChecksCommand { get; }

    public ICommand ToggleLauncherDetailsCommand { get; }

    public ICommand OpenSystemPropertiesCommand { get; }

    public ICommand OpenDeviceManagerCommand { get; }

    public ICommand OpenWindowsUpdateCommand { get; }

    public ICommand OpenActivationCommand { get; }

    public ICommand OpenPowerOptionsCommand { get; }

    public ICommand OpenStartupAppsCommand { get; }

    public ICommand OpenServicesCommand { get; }

    /// <summary>
    /// Declared as ICommand, so AreChecksRefreshing has to type-test it for RelayCommand before it
    /// can raise CanExecuteChanged.
    /// </summary>
    public ICommand RefreshChecksCommand { get; }

    /// <summary>
    /// Status, like most setters below, compares before assigning so that repeated identical values
    /// raise no PropertyChanged and bindings do not re-evaluate.
    /// </summary>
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
            OnPropertyChanged(nameof(Status));
        }
    }

    /// <summary>
    /// Besides its own notification, each change of busy state calls
    /// RaiseTechKitUpdateCommandStates so those commands re-query CanExecute.
    /// </summary>
    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (isBusy == value)
            {
                return;
            }

            isBusy = value;
            OnPropertyChanged(nameof(IsBusy));
            RaiseTechKitUpdateCommandStates();
        }
    }

    public bool BusyOverlayBlocksInput
    {
        get => busyOverlayBlocksInput;
        private set
        {
            if (busyOverlayBlocksInput == value)
            {
                return;
            }

            busyOverlayBlocksInput = value;
            OnPropertyChanged(nameof(BusyOverlayBlocksInput));
        }
    }

    public string BusyOverlayTitle
    {
        get => busyOverlayTitle;
        private set
        {
            if (busyOverlayTitle == value)
            {
                return;
            }

            busyOverlayTitle = value;
            OnPropertyChanged(nameof(BusyOverlayTitle));
        }
    }

    /// <summary>
    /// The detail text drives BusyOverlayDetailVisible, so the setter raises both names;
    /// whitespace-only text such as "  " counts as no detail and hides the line.
    /// </summary>
    public string BusyOverlayDetailText
    {
        get => busyOverlayDetailText;
        private set
        {
            if (busyOverlayDetailText == value)
            {
                return;
            }

            busyOverlayDetailText = value;
            OnPropertyChanged(nameof(BusyOverlayDetailText));
            OnPropertyChanged(nameof(BusyOverlayDetailVisible));
        }
    }

    public bool BusyOverlayDetailVisible => !string.IsNullOrWhiteSpace(BusyOverlayDetailText);

    /// <summary>
    /// These pass-throughs read the services on every get; bindings refresh them only when
    /// PropertyChanged is raised for them by name.
    /// </summary>
    public string PortableConfigPath => launcherConfigService.ConfigPath;

    public string ToolkitRootPath => toolkitRootService.ToolkitRoot;

    public string ToolkitRootSummary => $"{toolkitRootService.ToolkitRoot} ({toolkitRootService.RootDriveDescription})";

    public string ToolkitModeLabel => toolkitRootService.ModeLabel;

    /// <summary>
    /// With licensing the title gains a third dash-separated segment holding the license state;
    /// without it only the mode label follows the product name.
    /// </summary>
    public string WindowTitle => HasLicensing
        ? $"TechKit - {ToolkitModeLabel} - {licenseDisplay.State}"
        : $"TechKit - {ToolkitModeLabel}";

    /// <summary>
    /// True only when both roots are chosen, the source already contains toolkit files, and the two
    /// roots differ after FormatDirectoryRoot; the comparison ignores case, so D:\TechKit and
    /// d:\techkit count as the same root and the update stays disabled.
    /// </summary>
    public bool CanUpdateTechKitDestination =>
        SelectedTechKitUpdateSource is not null &&
        SelectedTechKitUpdateDestination is not null &&
        SelectedTechKitUpdateSource.HasToolkitFiles &&
        !string.Equals(
            FormatDirectoryRoot(SelectedTechKitUpdateSource.RootPath),
            FormatDirectoryRoot(SelectedTechKitUpdateDestination.RootPath),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Tests the same conditions as CanUpdateTechKitDestination in the same order, so by the last
    /// branch both roots are set and the source has files, leaving equal roots as the only way
    /// CanUpdateTechKitDestination can still be false.
    /// </summary>
    public string TechKitUpdateSummary
    {
        get
        {
            if (SelectedTechKitUpdateSource is null || SelectedTechKitUpdateDestination is null)
            {
                return "Choose a source and destination TechKit.";
            }

            if (!SelectedTechKitUpdateSource.HasToolkitFiles)
            {
                return "Source must be an existing TechKit root.";
            }

            return !CanUpdateTechKitDestination
                ? "Source and destination must be different."
                : $"Ready to update {SelectedTechKitUpdateDestination.RootPath} from {SelectedTechKitUpdateSource.RootPath}.";
        }
    }

    /// <summary>
    /// Falls back to the placeholder when no tool is selected or the tool reports a null
    /// PathStatus.
    /// </summary>
    public string SelectedToolPathStatus =>
        SelectedTool?.PathStatus ?? "No tool selected";

    public bool HasMissingPaths => missingPathCount > 0;

    /// <summary>
    /// Singular only for exactly one: 1 gives "1 missing path", while 0 gives "0 missing paths" and
    /// 3 gives "3 missing paths".
    /// </summary>
    public string MissingPathSummary =>
        missingPathCount == 1
            ? "1 missing path"
            : $"{missingPathCount} missing paths";

    /// <summary>
    /// Off the home page the content pane is always shown; on the home page it shows only while
    /// launcher details are toggled on, and the toggle text follows the same value.
    /// </summary>
    public bool IsContentPaneVisible => !IsHomePage || IsLauncherDetailsVisible;

    public bool IsLauncherDetailsHidden => !IsContentPaneVisible;

    public string LauncherDetailsToggleText => IsContentPaneVisible ? "Hide details" : "Show details";

    /// <summary>
    /// Depends on the selected page, so the SelectedPage setter raises it along with the page
    /// flags.
    /// </summary>
    public string FooterSafetyMessage =>
        IsCommonRepairsPage
            ? CommonRepairs.ElevationSummary
            : "Mutating operations require technician action";

    /// <summary>
    /// Whitespace-only search text counts as no search, so the sidebar stays on normal navigation.
    /// </summary>
    public bool IsSidebarSearchActive => !string.IsNullOrWhiteSpace(SidebarSearchText);

    public bool IsSidebarNormalNavigationVisible => !IsSidebarSearchActive;

    public bool ShowHiddenLauncherItems
    {
        get => showHiddenLauncherItems;
        set
        {
            if (showHiddenLauncherItems == value)
            {
                return;
            }

            showHiddenLauncherItems = value;
            OnPropertyChanged(nameof(ShowHiddenLauncherItems));
        }
    }

    public bool HasSidebarSearchResults => SidebarSearchResults.Count > 0;

    /// <summary>
    /// An empty query never shows the no-results state; it appears only when a search is active and
    /// the result collection is empty.
    /// </summary>
    public bool HasNoSidebarSearchResults => IsSidebarSearchActive && !HasSidebarSearchResults;

    public bool IsOfflineEvidenceMode => SelectedEvidenceMode == EvidenceCollectionMode.OfflineWindows;

    public bool IsLiveWindowsEvidenceMode => SelectedEvidenceMode == EvidenceCollectionMode.ThisWindows;

    /// <summary>
    /// Read live from the collection service each time; no setter in this file raises it.
    /// </summary>
    internal bool IsRecordingWindowsTrace => evidenceCollectionService.IsRecordingWindowsTrace;

    /// <summary>
    /// These two are plain auto-properties that raise no PropertyChanged, so assignments made in
    /// code are not pushed to the view.
    /// </summary>
    public bool RecordWindowsTrace { get; set; }

    public bool KeepWindowsTrace { get; set; }

    /// <summary>
    /// Whether a run has completed is inferred from the job folder alone; the LastEvidenceJobFolder
    /// setter raises this flag.
    /// </summary>
    public bool HasEvidenceResult => !string.IsNullOrWhiteSpace(LastEvidenceJobFolder);

    public bool HasEvidenceWarnings
    {
        get => hasEvidenceWarnings;
        private set
        {
            if (hasEvidenceWarnings == value)
            {
                return;
            }

            hasEvidenceWarnings = value;
            OnPropertyChanged(nameof(HasEvidenceWarnings));
        }
    }

    public bool IsEvidenceIdle => !IsCollectingEvidence;

    /// <summary>
    /// The setup message doubles as the reason review is unavailable: while it is non-null the key
    /// counts as missing and the footer shows the message instead of EvidenceAnalysisStatus.
    /// </summary>
    public bool HasEvidenceReviewKey => evidenceReviewSetupMessage is null;

    public string EvidenceAnalysisFooterText => evidenceReviewSetupMessage ?? EvidenceAnalysisStatus;

    /// <summary>
    /// All six conditions must hold; File.Exists runs on every read, so a report removed from disk
    /// makes this false the next time the view re-reads it, and File.Exists returns false for a
    /// null or empty path.
    /// </summary>
    public bool CanRunEvidenceAnalysis =>
        HasEvidenceReviewKey && HasEvidenceResult && File.Exists(LastEvidenceReportPath) && SelectedEvidenceAnalysisMode is not null && !IsCollectingEvidence && !IsRunningEvidenceAnalysis;

    public bool CanCopyEvidenceAnalysis => !string.IsNullOrWhiteSpace(EvidenceAnalysisText);

    public bool HasEvidenceAnalysis => !string.IsNullOrWhiteSpace(EvidenceAnalysisText);

    /// <summary>
    /// Only defined once the conversation holds more than two messages; the subtraction gives the
    /// start of the last reply only when EvidenceAnalysisText ends with that reply's text, for
    /// example a 1200-character text and a 300-character reply give 900.
    /// </summary>
    internal int? LatestFollowUpOffset => evidenceConversation is { Messages: { Count: > 2 } } conversation
        ? EvidenceAnalysisText.Length - conversation.LastReply.Text.Length
        : null;

    /// <summary>
    /// Either a non-blank draft or an attached screenshot is enough, so a screenshot with an empty
    /// draft can still be sent; any analysis or collection in progress blocks sending.
    /// </summary>
    private bool CanSendEvidenceFollowUp =>
        evidenceConversation is not null &&
        HasEvidenceReviewKey &&
        !IsRunningEvidenceAnalysis &&
        !IsCollectingEvidence &&
        (!string.IsNullOrWhiteSpace(FollowUpDraft) || followUpScreenshot is not null);

    public ImageSource? FollowUpScreenshotPreview => followUpScreenshot?.Preview;

    public bool HasFollowUpScreenshot => followUpScreenshot is not null;

    /// <summary>
    /// Compares by reference, so setting the same screenshot object again does nothing; the status
    /// message is written only when a conversation exists and no analysis is running, leaving a
    /// running analysis's status in place.
    /// </summary>
    internal void SetFollowUpScreenshot(EvidenceScreenshot? screenshot)
    {
        if (ReferenceEquals(followUpScreenshot, screenshot))
        {
            return;
        }

        followUpScreenshot = screenshot;
        OnPropertyChanged(nameof(FollowUpScreenshotPreview));
        OnPropertyChanged(nameof(HasFollowUpScreenshot));
        SendEvidenceFollowUpCommand.RaiseCanExecuteChanged();

        if (evidenceConversation is not null && !IsRunningEvidenceAnalysis)
        {
            EvidenceAnalysisStatus = screenshot is null
                ? "Screenshot removed."
                : $"Screenshot ready to send to {evidenceConversation.Provider}.";
        }
    }

    /// <summary>
    /// CanSendEvidenceFollowUp reads the draft, so every change re-queries the send command.
    /// </summary>
    public string FollowUpDraft
    {
        get => followUpDraft;
        set
        {
            if (followUpDraft == value)
            {
                return;
            }

            followUpDraft = value;
            OnPropertyChanged(nameof(FollowUpDraft));
            SendEvidenceFollowUpCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Goes through the EvidenceAnalysisStatus setter so the footer text is raised too, though the
    /// footer still shows the setup message if one is set.
    /// </summary>
    internal void ReportAttachmentError(string message)
    {
        EvidenceAnalysisStatus = message;
    }

    /// <summary>
    /// Checks the disk on each read; the LastEvidenceAnalysisPath setter raises it when the path
    /// changes.
    /// </summary>
    public bool HasSavedEvidenceAnalysis => File.Exists(LastEvidenceAnalysisPath);

    public string EvidenceOutputSummary => !string.IsNullOrWhiteSpace(LastEvidenceJobFolder)
        ? LastEvidenceJobFolder
        : "No evidence run has completed in this session.";

    public string EvidenceAnalysisPackageSummary
    {
        get
        {
            // Without a completed run the summary does not mention a folder; otherwise it embeds
            // LastEvidenceJobFolder in fixed text.
            if (!HasEvidenceResult)
            {
                return "No evidence package selected yet.";
            }

            return $"Summary sends system-report.html, a manifest, and your technician notes. Performance, assessment, and upgrade reviews also include the matching readable evidence files. Full sends selected readable raw files from {LastEvidenceJobFolder}.";
        }
    }

    /// <summary>
    /// Unlike the other setters this one has no equality check, so every assignment, even of the
    /// same value, raises both notifications.
    /// </summary>
    public string DiagnosticEventRange
    {
        get => diagnosticEventRange;
        set
        {
            diagnosticEventRange = value;
            OnPropertyChanged(nameof(DiagnosticEventRange));
            OnPropertyChanged(nameof(NeedsDiagnosticRepairStart));
        }
    }

    /// <summary>
    /// An exact, case-sensitive match with this option text, so any other wording of the range
    /// leaves it false.
    /// </summary>
    public bool NeedsDiagnosticRepairStart => DiagnosticEventRange == "Since repair started";

    /// <summary>
    /// Mode flags are raised after the field is assigned, and UpdateEvidenceModeSelection runs
    /// last, so it sees the new mode.
    /// </summary>
    public EvidenceCollectionMode SelectedEvidenceMode
    {
        get => selectedEvidenceMode;
        private set
        {
            if (selectedEvidenceMode == value)
            {
                return;
            }

            selectedEvidenceMode = value;
            OnPropertyChanged(nameof(SelectedEvidenceMode));
            OnPropertyChanged(nameof(IsOfflineEvidenceMode));
            OnPropertyChanged(nameof(IsLiveWindowsEvidenceMode));
            UpdateEvidenceModeSelection();
        }
    }

    public string EvidenceStatus
    {
        get => evidenceStatus;
        private set
        {
            if (evidenceStatus == value)
            {
                return;
            }

            evidenceStatus = value;
            OnPropertyChanged(nameof(EvidenceStatus));
        }
    }

    /// <summary>
    /// Reads Length directly, so EvidenceTestResultsText must be non-null whenever this is read.
    /// </summary>
    public bool HasEvidenceTestResults => EvidenceTestResultsText.Length > 0;

    /// <summary>
    /// Compared by reference, so a different option object counts as a change even if it describes
    /// the same mode.
    /// </summary>
    public EvidenceAnalysisModeOption? SelectedEvidenceAnalysisMode
    {
        get => selectedEvidenceAnalysisMode;
        set
        {
            if (ReferenceEquals(selectedEvidenceAnalysisMode, value))
            {
                return;
            }

            selectedEvidenceAnalysisMode = value;
            OnPropertyChanged(nameof(SelectedEvidenceAnalysisMode));
            RaiseEvidenceCommandStates();
        }
    }

    /// <summary>
    /// CanRunEvidenceAnalysis reads this flag, so the setter raises it along with the evidence
    /// command states.
    /// </summary>
    public bool IsRunningEvidenceAnalysis
    {
        get => isRunningEvidenceAnalysis;
        private set
        {
            if (isRunningEvidenceAnalysis == value)
            {
                return;
            }

            isRunningEvidenceAnalysis = value;
            OnPropertyChanged(nameof(IsRunningEvidenceAnalysis));
            OnPropertyChanged(nameof(CanRunEvidenceAnalysis));
            RaiseEvidenceCommandStates();
        }
    }

    /// <summary>
    /// EvidenceAnalysisFooterText falls back to this status, so both names are raised together.
    /// </summary>
    public string EvidenceAnalysisStatus
    {
        get => evidenceAnalysisStatus;
        private set
        {
            if (evidenceAnalysisStatus == value)
            {
                return;
            }

            evidenceAnalysisStatus = value;
            OnPropertyChanged(nameof(EvidenceAnalysisStatus));
            OnPropertyChanged(nameof(EvidenceAnalysisFooterText));
        }
    }

    /// <summary>
    /// CanCopyEvidenceAnalysis and HasEvidenceAnalysis are computed from this text and are raised
    /// here; LatestFollowUpOffset also measures against it.
    /// </summary>
    public string EvidenceAnalysisText
    {
        get => evidenceAnalysisText;
        private set
        {
            if (evidenceAnalysisText == value)
            {
                return;
            }

            evidenceAnalysisText = value;
            OnPropertyChanged(nameof(EvidenceAnalysisText));
            OnPropertyChanged(nameof(CanCopyEvidenceAnalysis));
            OnPropertyChanged(nameof(HasEvidenceAnalysis));
            RaiseEvidenceCommandStates();
        }
    }

    /// <summary>
    /// Null is stored as an empty string, so readers always get a non-null value and null and ""
    /// count as the same value.
    /// </summary>
    public string EvidenceAnalysisTechnicianNotes
    {
        get => evidenceAnalysisTechnicianNotes;
        set
        {
            var normalized = value ?? "";
            if (evidenceAnalysisTechnicianNotes == normalized)
            {
                return;
            }

            evidenceAnalysisTechnicianNotes = normalized;
            OnPropertyChanged(nameof(EvidenceAnalysisTechnicianNotes));
        }
    }

    /// <summary>
    /// HasSavedEvidenceAnalysis checks this path on disk, so it is raised with each path change.
    /// </summary>
    public string LastEvidenceAnalysisPath
    {
        get => lastEvidenceAnalysisPath;
        private set
        {
            if (lastEvidenceAnalysisPath == value)
            {
                return;
            }

            lastEvidenceAnalysisPath = value;
            OnPropertyChanged(nameof(LastEvidenceAnalysisPath));
            OnPropertyChanged(nameof(HasSavedEvidenceAnalysis));
            RaiseEvidenceCommandStates();
        }
    }

    /// <summary>
    /// Null is stored as ""; the derived visibility flags are raised first, then
    /// RebuildSidebarSearchResults runs with the new text already in the field.
    /// </summary>
    public string SidebarSearchText
    {
        get => sidebarSearchText;
        set
        {
            var normalized = value ?? "";
            if (sidebarSearchText == normalized)
            {
                return;
            }

            sidebarSearchText = normalized;
            OnPropertyChanged(nameof(SidebarSearchText));
            OnPropertyChanged(nameof(IsSidebarSearchActive));
            OnPropertyChanged(nameof(IsSidebarNormalNavigationVisible));
            OnPropertyChanged(nameof(HasNoSidebarSearchResults));
            RebuildSidebarSearchResults();
        }
    }

    /// <summary>
    /// Source and destination are compared by reference; either change re-raises the readiness flag
    /// and summary, since both read the two selections.
    /// </summary>
    public TechKitRootOption? SelectedTechKitUpdateSource
    {
        get => selectedTechKitUpdateSource;
        set
        {
            if (ReferenceEquals(selectedTechKitUpdateSource, value))
            {
                return;
            }

            selectedTechKitUpdateSource = value;
            OnPropertyChanged(nameof(SelectedTechKitUpdateSource));
            OnPropertyChanged(nameof(CanUpdateTechKitDestination));
            OnPropertyChanged(nameof(TechKitUpdateSummary));
            RaiseTechKitUpdateCommandStates();
        }
    }

    public TechKitRootOption? SelectedTechKitUpdateDestination
    {
        get => selectedTechKitUpdateDestination;
        set
        {
            if (ReferenceEquals(selectedTechKitUpdateDestination, value))
            {
                return;
            }

            selectedTechKitUpdateDestination = value;
            OnPropertyChanged(nameof(SelectedTechKitUpdateDestination));
            OnPropertyChanged(nameof(CanUpdateTechKitDestination));
            OnPropertyChanged(nameof(TechKitUpdateSummary));
            RaiseTechKitUpdateCommandStates();
        }
    }

    /// <summary>
    /// Null is stored as an empty string so later path handling always receives a string.
    /// </summary>
    public string OfflineWindowsPath
    {
        get => offlineWindowsPath;
        set
        {
            var normalized = value ?? "";
            if (offlineWindowsPath == normalized)
            {
                return;
            }

            offlineWindowsPath = normalized;
            OnPropertyChanged(nameof(OfflineWindowsPath));
        }
    }

    /// <summary>
    /// CanRunEvidenceAnalysis and IsEvidenceIdle are both computed from this flag, so collection
    /// starting or ending updates them and the evidence commands.
    /// </summary>
    public bool IsCollectingEvidence
    {
        get => isCollectingEvidence;
        private set
        {
            if (isCollectingEvidence == value)
            {
                return;
            }

            isCollectingEvidence = value;
            OnPropertyChanged(nameof(IsCollectingEvidence));
            OnPropertyChanged(nameof(IsEvidenceIdle));
            OnPropertyChanged(nameof(CanRunEvidenceAnalysis));
            RaiseEvidenceCommandStates();
        }
    }

    /// <summary>
    /// The job folder feeds HasEvidenceResult, the output and package summaries and
    /// CanRunEvidenceAnalysis, so each is raised here.
    /// </summary>
    public string LastEvidenceJobFolder
    {
        get => lastEvidenceJobFolder;
        private set
        {
            if (lastEvidenceJobFolder == value)
            {
                return;
            }

            lastEvidenceJobFolder = value;
            OnPropertyChanged(nameof(LastEvidenceJobFolder));
            OnPropertyChanged(nameof(HasEvidenceResult));
            OnPropertyChanged(nameof(EvidenceOutputSummary));
            OnPropertyChanged(nameof(EvidenceAnalysisPackageSummary));
            OnPropertyChanged(nameof(CanRunEvidenceAnalysis));
            RaiseEvidenceCommandStates();
        }
    }

    /// <summary>
    /// CanRunEvidenceAnalysis checks this path with File.Exists, so a new path re-raises it and the
    /// command states.
    /// </summary>
    public string LastEvidenceReportPath
    {
        get => lastEvidenceReportPath;
        private set
        {
            if (lastEvidenceReportPath == value)
            {
                return;
            }

            lastEvidenceReportPath = value;
            OnPropertyChanged(nameof(LastEvidenceReportPath));
            OnPropertyChanged(nameof(CanRunEvidenceAnalysis));
            RaiseEvidenceCommandStates();
        }
    }

    public string LastEvidenceZipPath
    {
        get => lastEvidenceZipPath;
        private set
        {
            if (lastEvidenceZipPath == value)
            {
                return;
            }

            lastEvidenceZipPath = value;
            OnPropertyChanged(nameof(LastEvidenceZipPath));
        }
    }

    /// <summary>
    /// The desktop check's run command is refreshed before the property is announced; the refresh
    /// command is only re-queried when it is a RelayCommand, and any other ICommand gets no
    /// CanExecuteChanged from here.
    /// </summary>
    public bool AreChecksRefreshing
    {
        get => areChecksRefreshing;
        private set
        {
            if (areChecksRefreshing == value)
            {
                return;
            }

            areChecksRefreshing = value;
            DesktopCheck.RunCommand.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(AreChecksRefreshing));

            if (RefreshChecksCommand is RelayCommand cmd)
            {
                cmd.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Turning details on or off changes the pane visibility, the hidden flag, the toggle text and
    /// the footer message, so all are raised.
    /// </summary>
    public bool IsLauncherDetailsVisible
    {
        get => isLauncherDetailsVisible;
        set
        {
            if (isLauncherDetailsVisible == value)
            {
                return;
            }

            isLauncherDetailsVisible = value;
            OnPropertyChanged(nameof(IsLauncherDetailsVisible));
            OnPropertyChanged(nameof(IsContentPaneVisible));
            OnPropertyChanged(nameof(IsLauncherDetailsHidden));
            OnPropertyChanged(nameof(LauncherDetailsToggleText));
            OnPropertyChanged(nameof(FooterSafetyMessage));
        }
    }

    /// <summary>
    /// CurrentTitleBarColor and CurrentTitleBarTextColor are computed from this value and
    /// SelectedAccentTheme, but neither setter in this file raises them.
    /// </summary>
    public ThemeMode SelectedThemeMode
    {
        get => selectedThemeMode;
        private set
        {
            if (selectedThemeMode == value)
            {
                return;
            }

            selectedThemeMode = value;
            OnPropertyChanged(nameof(SelectedThemeMode));
        }
    }

    public AccentTheme SelectedAccentTheme
    {
        get => selectedAccentTheme;
        private set
        {
            if (selectedAccentTheme == value)
            {
                return;
            }

            selectedAccentTheme = value;
            OnPropertyChanged(nameof(SelectedAccentTheme));
        }
    }

    /// <summary>
    /// Null is stored as ""; each distinct value is saved through settingsService before
    /// PropertyChanged is raised, so the stored name matches what the view shows.
    /// </summary>
    public string BusinessName
    {
        get => businessName;
        set
        {
            var newValue = value ?? "";
            if (businessName == newValue)
            {
                return;
            }

            businessName = newValue;
            settingsService.SaveBusinessName(businessName);
            OnPropertyChanged(nameof(BusinessName));
            OnPropertyChanged(nameof(DisplayBusinessName));
        }
    }

    /// <summary>
    /// A blank or whitespace-only business name shows the product name instead.
    /// </summary>
    public string DisplayBusinessName =>
        !string.IsNullOrWhiteSpace(BusinessName) ? BusinessName : "TechKit";

    /// <summary>
    /// The flag is set before any work, so a repeated call returns at once, and if a refresh throws
    /// the checks are not retried on a later call; built-in tools are checked before toolkit items.
    /// </summary>
    public void CompleteDeferredStartup()
    {
        if (isDeferredStartupComplete)
        {
            return;
        }

        isDeferredStartupComplete = true;
        Status = "Checking launcher icons and paths...";
        RefreshLauncherFileState(BuiltInTools);
        RefreshLauncherFileState(ToolkitItems);
        Status = $"Loaded toolkit menu from {launcherConfigService.ConfigPath}.";
    }

    /// <summary>
    /// Drives are loaded only while the target list is empty, so a refresh that finds no drives is
    /// repeated the next time a repair page opens.
    /// </summary>
    private void EnsureCommonRepairTargetsLoaded()
    {
        if (CommonRepairs.DriveTargets.Count == 0)
        {
            CommonRepairs.RefreshDrives();
        }
    }

    /// <summary>
    /// The page is assigned first so its flags are current before any loading; RefreshChecksAsync
    /// is called without await, so selection returns before the checks finish.
    /// </summary>
    private void SelectShellPage(ShellPage page)
    {
        SelectedPage = page;

        if (page.IsCommonRepairs)
        {
            EnsureCommonRepairTargetsLoaded();
        }

        if (page.IsImportExport) RefreshTechKitRoots();
        if (page.IsChecks) RefreshChecksAsync();
    }

    /// <summary>
    /// A null category is ignored, so the page does not change.
    /// </summary>
    private void SelectCommonRepairCategory(CommonRepairCategory? category)
    {
        if (category is null)
        {
            return;
        }

        CommonRepairs.SelectCategoryCommand.Execute(category);
        SelectedPage = CommonRepairsPage;
        EnsureCommonRepairTargetsLoaded();
    }

    /// <summary>
    /// Matches the action's group to a category case-insensitively and takes the first match; with
    /// no match the page stays as it is, yet Status still reports the action as selected.
    /// </summary>
    private void SelectCommonRepairAction(CommonRepairAction action)
    {
        var category = CommonRepairs.Categories.FirstOrDefault(candidate =>
            string.Equals(candidate.ActionGroup, action.Group, StringComparison.OrdinalIgnoreCase));

        SelectCommonRepairCategory(category);
        Status = $"Selected {action.Title}.";
    }

    /// <summary>
    /// Compares with object.Equals, clears IsSelected on the old page and sets it on the new one; a
    /// null value clears the selection, and the evidence review availability is refreshed before
    /// any notification when the new page is the evidence page.
    /// </summary>
    public ShellPage SelectedPage
    {
        get => selectedPage;
        set
        {
            if (object.Equals(selectedPage, value))
            {
                return;
            }

            if (selectedPage is not null)
            {
                selectedPage.IsSelected = false;
            }

            selectedPage = value!;

            if (selectedPage is not null)
            {
                selectedPage.IsSelected = true;
            }

            if (IsEvidencePage)
            {
                RefreshEvidenceReviewAvailability();
            }

            OnPropertyChanged(nameof(SelectedPage));
            OnPropertyChanged(nameof(IsCustomerNotesPage));
            OnPropertyChanged(nameof(IsHomePage));
            OnPropertyChanged(nameof(IsEvidencePage));
            OnPropertyChanged(nameof(IsScanSetupPage));
            OnPropertyChanged(nameof(IsCommonRepairsPage));
            OnPropertyChanged(nameof(FooterSafetyMessage));
            OnPropertyChanged(nameof(IsChecksPage));
            OnPropertyChanged(nameof(IsResponsePage));
            OnPropertyChanged(nameof(IsImportExportPage));
            OnPropertyChanged(nameof(IsAppearancePage));
            OnPropertyChanged(nameof(IsSettingsPage));
            OnPropertyChanged(nameof(IsAboutPage));
            OnPropertyChanged(nameof(IsContentPaneVisible));
            OnPropertyChanged(nameof(IsLauncherDetailsHidden));
            OnPropertyChanged(nameof(LauncherDetailsToggleText));
        }
    }

    /// <summary>
    /// Each page flag is false when no page is selected, so at most the matching flag for the
    /// current page is true.
    /// </summary>
    public bool IsHomePage => SelectedPage?.IsHome == true;

    public bool IsEvidencePage => SelectedPage?.IsEvidence == true;

    public bool IsScanSetupPage => SelectedPage?.IsScanSetup == true;

    public bool IsCommonRepairsPage => SelectedPage?.IsCommonRepairs == true;

    public bool IsChecksPage => SelectedPage?.IsChecks == true;

    public bool IsResponsePage => SelectedPage?.IsResponse == true;

    public bool IsImportExportPage => SelectedPage?.IsImportExport == true;

    public bool IsAppearancePage => SelectedPage?.IsAppearance == true;

    public bool IsSettingsPage => SelectedPage?.IsSettings == true;

    public bool IsAboutPage => SelectedPage?.IsAbout == true;

    /// <summary>
    /// Both title bar colors are looked up from the theme service on each read, using the current
    /// theme mode and accent.
    /// </summary>
    public Color CurrentTitleBarColor => shellThemeService.GetTitleBarColor(SelectedThemeMode, SelectedAccentTheme);

    public Color CurrentTitleBarTextColor => shellThemeService.GetTitleBarTextColor(SelectedThemeMode, SelectedAccentTheme);

    /// <summary>
    /// The old tool is deselected before the new one is marked; Status changes only for a non-null
    /// tool, and RefreshSelectedToolEditor runs after the notifications.
    /// </summary>
    public LauncherTool? SelectedTool
    {
        get => selectedTool;
        set
        {
            if (object.Equals(selectedTool, value))
            {
                return;
            }

            if (selectedTool is not null)
            {
                selectedTool.IsSelected = false;
            }

            selectedTool = value;

            if (selectedTool is not null)
            {
                selectedTool.IsSelected = true;
                Status = $"Selected {selectedTool.Title}.";
            }

            OnPropertyChanged(nameof(SelectedTool));
            OnPropertyChanged(nameof(SelectedToolPathStatus));
            RefreshSelectedToolEditor();
        }
    }

    /// <summary>
    /// The old tool's PropertyChanged handler is detached before replacement, so a tool no longer
    /// being edited stops reaching OnEditingToolPropertyChanged; TrackEditingToolKind runs after
    /// the field holds the new tool.
    /// </summary>
    public LauncherTool? EditingTool
    {
        get => editingTool;
        private set
        {
            if (object.Equals(editingTool, value))
            {
                return;
            }

            if (editingTool is not null)
            {
                editingTool.PropertyChanged -= OnEditingToolPropertyChanged;
            }

            editingTool = value;
            TrackEditingToolKind();

            OnPropertyChanged(nameof(EditingTool));
            OnPropertyChanged(nameof(IsSelectedToolEditable));
            OnPropertyChanged(nameof(IsSelectedToolReadOnly));
            OnPropertyChanged(nameof(IsEditingGroup));
            OnPropertyChanged(nameof(IsEditingLaunchItem));
            OnPropertyChanged(nameof(IsEditingWindowsApp));
            OnPropertyChanged(nameof(IsEditingPathBrowseVisible));
            SyncSelectedWindowsAppPreset();
            RaiseEditCommandStates();
        }
    }

    public bool IsSelectedToolEditable => EditingTool is not null;

    public bool IsSelectedToolReadOnly => EditingTool is null;

    /// <summary>
    /// With no editing tool all kind flags are false; a group is not a launch item, a Windows app
    /// is a launch item without path browsing, and any other kind gets both.
    /// </summary>
    public bool IsEditingGroup => EditingTool?.Kind == LauncherItemKind.Group;

    public bool IsEditingLaunchItem => EditingTool is not null && EditingTool.Kind != LauncherItemKind.Group;

    public bool IsEditingWindowsApp => EditingTool?.Kind == LauncherItemKind.WindowsApp;

    public bool IsEditingPathBrowseVisible =>
        EditingTool is not null &&
        EditingTool.Kind != LauncherItemKind.Group &&
        EditingTool.Kind != LauncherItemKind.WindowsApp;

    /// <summary>
    /// A preset is applied only while a Windows app is being edited; choosing null clears the
    /// selection but leaves the tool's fields as they are.
    /// </summary>
    public WindowsAppPreset? SelectedWindowsAppPreset
    {
        get => selectedWindowsAppPreset;
        set
        {
            if (selectedWindowsAppPreset == value)
            {
                return;
            }

            selectedWindowsAppPreset = value;
            OnPropertyChanged(nameof(SelectedWindowsAppPreset));

            if (value is not null && IsEditingWindowsApp)
            {
                ApplyWindowsAppPreset(value);
            }
        }
    }

    /// <summary>
    /// The accent swatch is always refreshed, but the theme is re-applied only when the mode or the
    /// accent follows Windows, so fixed choices are left untouched.
    /// </summary>
    public void RefreshSystemTheme()
    {
        RefreshWindowsAccentSwatch();
        if (SelectedThemeMode == ThemeMode.FollowWindows || SelectedAccentTheme == AccentTheme.WindowsAccent)
        {
            ApplySelectedTheme();
        }
    }
}
