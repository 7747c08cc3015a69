/*
 * Holds the state behind the main window: the cached license display, the services that drive
 * launcher, evidence, scan-setup and theme work, the navigation pages, and the option lists and
 * commands that views bind to. The constructor does the wiring in a fixed order. It builds the
 * services that need the shared toolkit root service, reads the saved theme, accent and business
 * name, creates the pages and option collections, and creates every command. Then it applies the
 * theme, loads launcher tools and selects the Home page last. Command lambdas reach into methods
 * and properties of the same partial class, so the commands, the fields and the bound properties
 * all share one instance's state.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TechKit.App.CommonRepairs;
using TechKit.App.EvidenceReview;
using TechKit.App.Launcher;
using TechKit.App.Responsiveness;
using TechKit.App.ScanSetup;
using TechKit.App.Shell.WindowSettings;
using TechKit.App.Updates;
using TechKit.Licensing;

namespace TechKit.App.Shell;

public sealed partial class ShellViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Holds the default value of its type until RefreshLicenseDisplay assigns it; LicenseDetails
    /// reads this cached value rather than recomputing it.
    /// </summary>
    private LicenseDisplay licenseDisplay;

    /// <summary>
    /// Init-only, so it can be supplied only through an object initializer at construction; while
    /// it stays null, license refreshes do nothing and HasLicensing is false.
    /// </summary>
    internal ITechnicianLicense? Licensing { get; init; }

    /// <summary>
    /// Joins the cached state and detail with a bullet separator, for example a State of "Active"
    /// and a Detail of "Renews soon" give "Active • Renews soon".
    /// </summary>
    public string LicenseDetails =>
        $"{licenseDisplay.State} • {licenseDisplay.Detail}";

    // Recompute the cached license display and notify only on change.
    internal void RefreshLicenseDisplay()
    {
        // With no license source there is nothing to compute, so the cached display and both bound
        // properties are left untouched.
        if (Licensing == null)
        {
            return;
        }

        // The current UTC time is read on each call and passed in alongside the license, rather
        // than being stored.
        var next = LicenseDisplay.From(Licensing, DateTimeOffset.UtcNow);

        // An unchanged display raises no events, so calling this often does not make bindings on
        // WindowTitle and LicenseDetails re-read.
        if (next == licenseDisplay)
        {
            return;
        }

        // The field is assigned before the events are raised, so any handler that reads
        // WindowTitle or LicenseDetails during notification sees the new value.
        licenseDisplay = next;
        OnPropertyChanged(nameof(WindowTitle));
        OnPropertyChanged(nameof(LicenseDetails));
    }

    /// <summary>
    /// Lets views hide license UI when no license source was supplied.
    /// </summary>
    public bool HasLicensing => Licensing != null;

    public AppUpdateViewModel Updates { get; } = new();
    /// <summary>
    /// Persisted window settings; the constructor reads the saved theme mode, accent and business
    /// name from it.
    /// </summary>
    private readonly AppWindowSettingsService settingsService = new();
    /// <summary>
    /// The theme service is built around a Windows theme preference source and is applied once at
    /// the end of the constructor.
    /// </summary>
    private readonly ShellThemeService shellThemeService =
        new(new WindowsThemePreferenceService());
    private readonly ToolkitRootService toolkitRootService = new();
    /// <summary>
    /// These services take toolkitRootService as a constructor argument, and C# field initializers
    /// cannot read other instance fields, so they are assigned in the constructor instead of here.
    /// </summary>
    private readonly LauncherConfigService launcherConfigService;
    private readonly ToolLaunchService toolLaunchService;
    private readonly EvidenceCollectionService evidenceCollectionService;
    private readonly EvidenceAnalysisClient evidenceAnalysisClient = new(null);
    private readonly EvidenceReviewCredentialStore evidenceReviewCredentialStore = new();
    private readonly ScanSetupService scanSetupService;
    private readonly LauncherIconService launcherIconService;
    private readonly LauncherIconPickerService iconPickerService = new();
    private readonly FirstSetupCheckService firstSetupCheckService = new();
    /// <summary>
    /// Backing fields for the bindable properties defined elsewhere in this class; their starting
    /// values below are what the UI shows before any work runs.
    /// </summary>
    private ShellPage selectedPage;
    private LauncherTool? selectedTool;
    private LauncherTool? editingTarget;
    private LauncherTool? pendingAddTarget;
    private LauncherTool? editingTool;
    private LauncherItemKind? editingToolKind;
    private WindowsAppPreset? selectedWindowsAppPreset;
    private bool isPendingLauncherAdd;
    /// <summary>
    /// Replaced in the constructor by the saved business name, so this default is only seen if that
    /// assignment is skipped.
    /// </summary>
    private string businessName = "TechKit";
    private string status = "Ready";
    private ThemeMode selectedThemeMode;
    private AccentTheme selectedAccentTheme;
    private string evidenceStatus = "Ready to collect evidence.";
    private string evidenceAnalysisStatus = "Collect evidence, then run an AI review.";
    /// <summary>
    /// Starts with the shared prompt text defined in AddEvidenceReviewKeyMessage.
    /// </summary>
    private string evidenceReviewSetupMessage = AddEvidenceReviewKeyMessage;
    private string evidenceAnalysisText = "";
    private string followUpDraft = "";
    private string evidenceAnalysisTechnicianNotes = "";
    private string lastEvidenceAnalysisPath = "";
    private string offlineWindowsPath = "";
    private EvidenceCollectionMode selectedEvidenceMode;
    private EvidenceAnalysisModeOption selectedEvidenceAnalysisMode;
    private EvidenceConversation? evidenceConversation;
    private int evidenceCollectionVersion;
    private EvidenceScreenshot? followUpScreenshot;
    private string lastEvidenceJobFolder = "";
    private string lastEvidenceReportPath = "";
    private string lastEvidenceZipPath = "";
    private int missingPathCount;
    private bool isLauncherDetailsVisible;
    private bool areChecksRefreshing;
    private bool isCollectingEvidence;
    private bool isRunningEvidenceAnalysis;
    private bool isBusy;
    private bool busyOverlayBlocksInput;
    private bool isDeferredStartupComplete;
    private string busyOverlayTitle = "Working";
    private string busyOverlayDetailText = "";
    private string sidebarSearchText = "";
    private bool showHiddenLauncherItems;
    /// <summary>
    /// Starts as an empty array rather than null, so code enumerating the full tool list works
    /// before any tools are loaded.
    /// </summary>
    private IReadOnlyList<LauncherTool> allTools = Array.Empty<LauncherTool>();
    private TechKitRootOption? selectedTechKitUpdateSource;
    private TechKitRootOption? selectedTechKitUpdateDestination;
    /// <summary>
    /// Null when no collection is running; the cancel command uses a null-conditional call, so
    /// cancelling with no source is a no-op.
    /// </summary>
    private CancellationTokenSource? evidenceCollectionCancellation;
    private bool hasEvidenceWarnings;

    /// <summary>
    /// Every shows flag is false, and IsCustomerNotesPage recognises this page by reference
    /// identity rather than by its flags or title.
    /// </summary>
    public ShellPage CustomerNotesPage { get; } = new(
        "Customer Notes",
        showsLauncher: false,
        showsEvidenceCollection: false,
        showsScanSetup: false,
        showsRepair: false,
        showsChecks: false,
        showsImportExport: false,
        showsAppearance: false,
        showsAbout: false,
        showsResponse: false,
        showsSettings: false);
    /// <summary>
    /// Observable collections raise change notifications on add and remove, so bound lists update
    /// as items change without being replaced.
    /// </summary>
    public ObservableCollection<LauncherTool> ToolkitItems { get; } = new();
    public ObservableCollection<SidebarSearchResult> SidebarSearchResults { get; } = new();
    public ObservableCollection<TechKitRootOption> TechKitRootOptions { get; } = new();
    /// <summary>
    /// Created once and kept for the life of the view model; the constructor later hands it a
    /// delegate that reports whether checks are refreshing.
    /// </summary>
    public DesktopCheckViewModel DesktopCheck { get; } = new();
    /// <summary>
    /// Display strings offered as choices; PerformanceDuration defaults to the first one, "60
    /// seconds".
    /// </summary>
    public string[] PerformanceDurations { get; } =
        ["60 seconds", "5 minutes", "15 minutes", "30 minutes", "60 minutes",
         "Continuous until stopped"];
    /// <summary>
    /// Plain auto-property with no change notification, so a value set from code is not pushed to
    /// bindings. The same holds for the interval, test and marker selections below.
    /// </summary>
    public string PerformanceDuration { get; set; } = "60 seconds";
    /// <summary>
    /// Sample interval choices; the default of 2 is one of the listed values.
    /// </summary>
    public int[] PerformanceIntervals { get; } = [1, 2, 5, 10, 30, 60];
    public int PerformanceInterval { get; set; } = 2;
    /// <summary>
    /// "All" is the default and the first choice.
    /// </summary>
    public string[] AssessmentTests { get; } =
        ["All", "CPU", "Memory", "Disk", "Graphics", "Desktop"];
    public string AssessmentTest { get; set; } = "All";
    /// <summary>
    /// Marker labels to pick from; PerformanceMarker defaults to "Screen froze", which is in this
    /// list.
    /// </summary>
    public string[] PerformanceMarkers { get; } =
    [
        "Zoom meeting started",
        "Application window switched",
        "Screen froze",
        "Audio continued",
        "Application became unresponsive",
        "System recovered"
    ];
    public string PerformanceMarker { get; set; } = "Screen froze";
    /// <summary>
    /// Lists the four kinds an item can be edited into: group, tool, Windows app and folder.
    /// </summary>
    public ObservableCollection<LauncherItemKind> EditableItemKinds { get; } = new(
    [
        LauncherItemKind.Group,
        LauncherItemKind.Tool,
        LauncherItemKind.WindowsApp,
        LauncherItemKind.Folder
    ]);
    /// <summary>
    /// The backing field below starts at "Last 7 days", the first of these ranges.
    /// </summary>
    public string[] DiagnosticEventRanges { get; } =
        ["Last 7 days", "Last 30 days", "Since repair started"];
    private string diagnosticEventRange = "Last 7 days";
    public string DiagnosticRepairStart { get; set; } = "";
    /// <summary>
    /// The setter is private and raises no event itself, so any update must be announced separately
    /// for bindings to refresh.
    /// </summary>
    public string EvidenceTestResultsText { get; private set; } = "";
    /// <summary>
    /// Reused as the initial evidence review setup message.
    /// </summary>
    private const string AddEvidenceReviewKeyMessage =
        "Add an API key in Settings → AI Evidence Review to enable this feature.";

    /// <summary>
    /// Order matters here. Services are built first because later steps use them, and the saved
    /// settings are read before the theme is applied. The commands are created before the selection
    /// updates that come after them, and the Home page is selected only after the launcher tools
    /// have been loaded.
    /// </summary>
    public ShellViewModel()
    {
        // All of these share the same toolkitRootService instance, and the icon service also
        // receives the launch service built just above it.
        launcherConfigService = new LauncherConfigService(toolkitRootService);
        toolLaunchService = new ToolLaunchService(toolkitRootService);
        evidenceCollectionService = new EvidenceCollectionService(toolkitRootService);
        scanSetupService = new ScanSetupService(toolkitRootService);
        launcherIconService = new LauncherIconService(toolLaunchService, toolkitRootService);
        // Falls back to FollowWindows when the saved text is not a ThemeMode name, for example
        // "Dark" yields ThemeMode.Dark and "Blue" yields the fallback. Enum.TryParse also accepts
        // a numeric string even when it matches no named member.
        selectedThemeMode = Enum.TryParse(settingsService.LoadThemeMode(), out ThemeMode savedThemeMode)
            ? savedThemeMode
            : ThemeMode.FollowWindows;
        // Same parsing rule as the theme mode, with Green as the fallback accent.
        selectedAccentTheme = Enum.TryParse(settingsService.LoadAccentTheme(), out AccentTheme savedAccent)
            ? savedAccent
            : AccentTheme.Green;
        // Overwrites the field default with the saved value and applies no fallback here.
        businessName = settingsService.LoadBusinessName();

        // Each page built below sets exactly one shows flag to true, and that flag selects which
        // content area the page displays. Home shows only the launcher.
        HomePage = new ShellPage(
            "Home",
            showsLauncher: true,
            showsEvidenceCollection: false,
            showsScanSetup: false,
            showsRepair: false,
            showsChecks: false,
            showsImportExport: false,
            showsAppearance: false,
            showsAbout: false,
            showsResponse: false,
            showsSettings: false);
        EvidencePage = new ShellPage(
            "Evidence Collection",
            showsLauncher: false,
            showsEvidenceCollection: true,
            showsScanSetup: false,
            showsRepair: false,
            showsChecks: false,
            showsImportExport: false,
            showsAppearance: false,
            showsAbout: false,
            showsResponse: false,
            showsSettings: false);
        ScanSetupPage = new ShellPage(
            "Network Printer & Scan Setup",
            showsLauncher: false,
            showsEvidenceCollection: false,
            showsScanSetup: true,
            showsRepair: false,
            showsChecks: false,
            showsImportExport: false,
            showsAppearance: false,
            showsAbout: false,
            showsResponse: false,
            showsSettings: false);
        CommonRepairsPage = new ShellPage(
            "Common Repairs",
            showsLauncher: false,
            showsEvidenceCollection: false,
            showsScanSetup: false,
            showsRepair: true,
            showsChecks: false,
            showsImportExport: false,
            showsAppearance: false,
            showsAbout: false,
            showsResponse: false,
            showsSettings: false);
        // Created between the page definitions; the view model itself has no dependency on the
        // pages.
        CommonRepairs = new CommonRepairsViewModel();
        ChecksPage = new ShellPage(
            "Checks",
            showsLauncher: false,
            showsEvidenceCollection: false,
            showsScanSetup: false,
            showsRepair: false,
            showsChecks: true,
            showsImportExport: false,
            showsAppearance: false,
            showsAbout: false,
            showsResponse: false,
            showsSettings: false);
        ResponsePage = new ShellPage(
            "Response",
            showsLauncher: false,
            showsEvidenceCollection: false,
            showsScanSetup: false,
            showsRepair: false,
            showsChecks: false,
            showsImportExport: false,
            showsAppearance: false,
            showsAbout: false,
            showsResponse: true,
            showsSettings: false);
        // The delegate reads AreChecksRefreshing each time it is invoked, so the desktop check
        // sees the current refresh state rather than a value captured here.
        DesktopCheck.OtherChecksActive = () => AreChecksRefreshing;
        // The import/export page is titled "Sync" even though its flag is showsImportExport.
        ImportExportPage = new ShellPage(
            "Sync",
            showsLauncher: false,
            showsEvidenceCollection: false,
            showsScanSetup: false,
            showsRepair: false,
            showsChecks: false,
            showsImportExport: true,
            showsAppearance: false,
            showsAbout: false,
            showsResponse: false,
            showsSettings: false);
        AppearancePage = new ShellPage(
            "Appearance",
            showsLauncher: false,
            showsEvidenceCollection: false,
            showsScanSetup: false,
            showsRepair: false,
            showsChecks: false,
            showsImportExport: false,
            showsAppearance: true,
            showsAbout: false,
            showsResponse: false,
            showsSettings: false);
        SettingsPage = new ShellPage(
            "Settings",
            showsLauncher: false,
            showsEvidenceCollection: false,
            showsScanSetup: false,
            showsRepair: false,
            showsChecks: false,
            showsImportExport: false,
            showsAppearance: false,
            showsAbout: false,
            showsResponse: false,
            showsSettings: true);
        AboutPage = new ShellPage(
            "About",
            showsLauncher: false,
            showsEvidenceCollection: false,
            showsScanSetup: false,
            showsRepair: false,
            showsChecks: false,
            showsImportExport: false,
            showsAppearance: false,
            showsAbout: true,
            showsResponse: false,
            showsSettings: false);

        // One section holding 20 named first-setup check items.
        CheckSections = new ObservableCollection<FirstSetupCheckSection>
        {
            new(
                "First setup checks",
                new[]
                {
                    new FirstSetupCheckItem("Windows activation"),
                    new FirstSetupCheckItem("Windows Update"),
                    new FirstSetupCheckItem("Device Manager"),
                    new FirstSetupCheckItem("Microsoft Visual C++ runtime"),
                    new FirstSetupCheckItem("Drive health"),
                    new FirstSetupCheckItem("Free space"),
                    new FirstSetupCheckItem("Hiberfile"),
                    new FirstSetupCheckItem("Battery health"),
                    new FirstSetupCheckItem("Power mode"),
                    new FirstSetupCheckItem("Defender status"),
                    new FirstSetupCheckItem("Memory integrity"),
                    new FirstSetupCheckItem("BitLocker state"),
                    new FirstSetupCheckItem("Restore point"),
                    new FirstSetupCheckItem("Recovery environment"),
                    new FirstSetupCheckItem("Default browser"),
                    new FirstSetupCheckItem("Default PDF app"),
                    new FirstSetupCheckItem("OneDrive status"),
                    new FirstSetupCheckItem("Startup apps"),
                    new FirstSetupCheckItem("Services review"),
                    new FirstSetupCheckItem("XMP / DOCP / EXPO")
                })
        };

        // Three theme choices that correspond to the ThemeMode values parsed from settings above.
        ThemeModeOptions = new ObservableCollection<ThemeModeOption>
        {
            new(ThemeMode.FollowWindows, "Follow Windows", "Uses Windows app light/dark mode"),
            new(ThemeMode.Light, "Light", "Soft tinted shell surfaces"),
            new(ThemeMode.Dark, "Dark", "Calm dark neutral shell")
        };

        // Eight accent choices, each built through CreateAccentOption with its AccentTheme and
        // label.
        AccentThemeOptions = new ObservableCollection<AccentThemeOption>
        {
            CreateAccentOption(AccentTheme.Green, "Green/default"),
            CreateAccentOption(AccentTheme.WindowsAccent, "Follow Windows accent colour"),
            CreateAccentOption(AccentTheme.Pink, "Pink"),
            CreateAccentOption(AccentTheme.Blue, "Blue"),
            CreateAccentOption(AccentTheme.Teal, "Teal"),
            CreateAccentOption(AccentTheme.Purple, "Purple"),
            CreateAccentOption(AccentTheme.Orange, "Orange"),
            CreateAccentOption(AccentTheme.Neutral, "Neutral/grey")
        };
        WindowsAppPresets = CreateWindowsAppPresets();
        EvidenceModeOptions = new ObservableCollection<EvidenceCollectionModeOption>
        {
            new(EvidenceCollectionMode.ThisWindows, "This Windows", "Collect from the running Windows session"),
            new(EvidenceCollectionMode.SafeMode, "Safe Mode", "Use a smaller safe-mode friendly collection"),
            new(EvidenceCollectionMode.BlueScreen, "Blue Screen", "Collect minidumps, System log, WHEA events, and video driver details"),
            new(EvidenceCollectionMode.OfflineWindows, "Offline Windows", "Inspect a selected offline Windows folder")
        };
        // Each option carries an id string, a display name and a description; the ids differ from
        // the display names, for example "technician-triage" for "Technician triage".
        EvidenceAnalysisModeOptions = new ObservableCollection<EvidenceAnalysisModeOption>
        {
            new(
                "technician-triage",
                "Technician triage",
                "Short dot-point triage for likely issues, red flags, and next checks."),
            new(
                "repair-plan",
                "Repair plan",
                "Turn the evidence into a cautious step-by-step repair plan with safety checks first."),
            new(
                "customer-summary",
                "Customer summary",
                "Explain the findings in plain customer-friendly language without overclaiming."),
            new(
                "blue-screen",
                "Blue screen analysis",
                "Focus on crash dumps, WHEA, driver, storage, and event-log evidence."),
            new(
                "performance",
                "Performance review",
                "Focus on resource pressure, startup, storage, and responsiveness clues."),
            new(
                "windows-assessment",
                "Windows assessment",
                "Interpret WinSAT CPU, memory, disk, and graphics assessment output."),
            new(
                "upgrade-report",
                "Upgrade report",
                "Rank practical upgrade options using hardware summary and technician notes."),
            new(
                "offline-windows",
                "Offline Windows review",
                "Review offline Windows evidence while preserving read-only boundaries.")
        };
        // The default is the first option, "technician-triage". It is set on the field directly,
        // so no change event is raised during construction.
        selectedEvidenceAnalysisMode = EvidenceAnalysisModeOptions[0];

        // Parameters that are not a ShellPage are ignored, so a wrong binding parameter does
        // nothing instead of failing. The other pattern-matched commands below follow the same
        // rule.
        SelectPageCommand = new RelayCommand(parameter =>
        {
            if (parameter is ShellPage page)
            {
                SelectShellPage(page);
            }
        });
        // Unlike the guarded commands, this one forwards null when the parameter is not a
        // CommonRepairCategory.
        SelectCommonRepairCategoryCommand = new RelayCommand(parameter => SelectCommonRepairCategory(parameter as CommonRepairCategory));
        SelectCommonRepairActionCommand = new RelayCommand(parameter => { if (parameter is CommonRepairAction action) { SelectCommonRepairAction(action); } });
        // Goes through the SidebarSearchText property rather than the field, so the clear is
        // treated like any other text change.
        ClearSidebarSearchCommand = new RelayCommand(_ => SidebarSearchText = "");
        SelectThemeModeCommand = new RelayCommand(parameter =>
        {
            if (parameter is ThemeModeOption option)
            {
                SelectThemeMode(option);
            }
        });
        SelectAccentThemeCommand = new RelayCommand(parameter =>
        {
            if (parameter is AccentThemeOption option)
            {
                SelectAccentTheme(option);
            }
        });
        SelectToolCommand = new RelayCommand(parameter =>
        {
            if (parameter is LauncherTool tool)
            {
                ActivateTool(tool);
            }
        });
        // Enabled only for a LauncherTool whose IsLaunchable is true; any other parameter disables
        // the command.
        RunToolCommand = new RelayCommand(
            parameter => RunTool(parameter as LauncherTool, forceAdmin: false),
            parameter => parameter is LauncherTool tool && tool.IsLaunchable);
        // Also disabled for response shortcuts, so those can run only through the normal run
        // command.
        RunToolAsAdministratorCommand = new RelayCommand(
            parameter => RunTool(parameter as LauncherTool, forceAdmin: true),
            parameter => parameter is LauncherTool tool && tool.IsLaunchable && !tool.IsResponseShortcut);
        // Whitespace-only or empty paths disable the command, since there is no folder to open.
        OpenContainingFolderCommand = new RelayCommand(
            parameter => OpenContainingFolder(parameter as LauncherTool),
            parameter => parameter is LauncherTool tool
                && !string.IsNullOrWhiteSpace(tool.Path));
        RefreshToolsCommand = new RelayCommand(_ => LoadLauncherTools());
        // These add commands have no CanExecute, so they are always enabled, and they forward null
        // when the parameter is not a LauncherTool.
        AddFileCommand = new RelayCommand(parameter => AddFile(parameter as LauncherTool));
        AddWindowsAppCommand = new RelayCommand(parameter => AddWindowsApp(parameter as LauncherTool));
        AddFolderCommand = new RelayCommand(parameter => AddFolder(parameter as LauncherTool));
        AddGroupCommand = new RelayCommand(parameter => AddGroup(parameter as LauncherTool));
        // Remove and edit are blocked for response shortcuts and built-in items. The visibility
        // toggle below blocks only built-in items, so a response shortcut can still be hidden.
        RemoveItemCommand = new RelayCommand(
            parameter => RemoveItem(parameter as LauncherTool),
            parameter => parameter is LauncherTool tool && !tool.IsResponseShortcut && !IsBuiltInItem(tool));
        EditItemCommand = new RelayCommand(
            parameter => EditItem(parameter as LauncherTool),
            parameter => parameter is LauncherTool tool && !tool.IsResponseShortcut && !IsBuiltInItem(tool));
        ToggleLauncherItemVisibilityCommand = new RelayCommand(
            parameter => ToggleLauncherItemVisibility(parameter as LauncherTool),
            parameter => parameter is LauncherTool tool && !IsBuiltInItem(tool));
        // The save, cancel and browse edit commands are enabled only while EditingTool is
        // non-null, meaning an edit is in progress.
        SaveSelectedToolEditCommand = new RelayCommand(_ => SaveSelectedToolEdit(), _ => EditingTool != null);
        CancelSelectedToolEditCommand = new RelayCommand(_ => CancelSelectedToolEdit(), _ => EditingTool != null);
        BrowseSelectedToolPathCommand = new RelayCommand(_ => BrowseSelectedToolPath(), _ => EditingTool != null);
        BrowseSelectedToolWorkingDirectoryCommand = new RelayCommand(_ => BrowseSelectedToolWorkingDirectory(), _ => EditingTool != null);
        BrowseSelectedToolIconCommand = new RelayCommand(_ => BrowseSelectedToolIcon(), _ => EditingTool != null);
        ImportConfigCommand = new RelayCommand(_ => ImportConfig());
        ExportConfigCommand = new RelayCommand(_ => ExportConfig());
        NormalizePortablePathsCommand = new RelayCommand(_ => NormalizePortablePathsWithConfirmation());
        PreviewToolkitSyncCommand = new RelayCommand(_ => PreviewToolkitSync());
        SyncToolkitToOtherCommand = new RelayCommand(_ => SyncToolkitToOther());
        // Async work runs through an async lambda, and CanExecute disables the command while
        // IsBusy is true.
        CopyToolsFromOtherCommand = new RelayCommand(async _ => await CopyToolsFromOtherAsync(), _ => !IsBusy);
        RefreshTechKitRootsCommand = new RelayCommand(_ => RefreshTechKitRoots(), _ => !IsBusy);
        // Requires both an idle shell and CanUpdateTechKitDestination.
        UpdateTechKitDestinationCommand = new RelayCommand(async _ => await UpdateTechKitDestinationAsync(), _ => !IsBusy && CanUpdateTechKitDestination);
        SelectEvidenceModeCommand = new RelayCommand(parameter =>
        {
            if (parameter is EvidenceCollectionModeOption option)
            {
                SelectEvidenceMode(option);
            }
        });
        // The collect commands are disabled while a collection runs, and the cancel and marker
        // commands are enabled only then, so the two groups are never enabled together.
        CollectEvidenceCommand = new RelayCommand(
            async _ => await CollectEvidenceAsync(),
            _ => !IsCollectingEvidence);
        CancelEvidenceCollectionCommand = new RelayCommand(
            _ => evidenceCollectionCancellation?.Cancel(),
            _ => IsCollectingEvidence);
        CollectPerformanceEvidenceCommand = new RelayCommand(
            async _ => await CollectPerformanceEvidenceAsync(),
            _ => !IsCollectingEvidence);
        CollectPerformanceAssessmentCommand = new RelayCommand(
            async _ => await CollectPerformanceAssessmentAsync(),
            _ => !IsCollectingEvidence);
        // Only IO and invalid-operation failures are caught and shown in EvidenceStatus; any other
        // exception is not handled here.
        AddPerformanceMarkerCommand = new RelayCommand(
            _ =>
            {
                try
                {
                    evidenceCollectionService.AddPerformanceMarker(PerformanceMarker);
                }
                catch (Exception exception) when (exception is IOException or InvalidOperationException)
                {
                    EvidenceStatus = $"Could not save marker: {exception.Message}";
                }
            },
            _ => IsCollectingEvidence);
        BrowseOfflineWindowsPathCommand = new RelayCommand(_ => BrowseOfflineWindowsPath());
        // File.Exists returns false for a null or empty path rather than throwing, so the command
        // stays disabled until a report path is set. Directory.Exists behaves the same for the
        // folder command below.
        OpenEvidenceReportCommand = new RelayCommand(
            _ => OpenPath(LastEvidenceReportPath),
            _ => File.Exists(LastEvidenceReportPath));
        OpenEvidenceFolderCommand = new RelayCommand(
            _ => OpenPath(LastEvidenceJobFolder),
            _ => Directory.Exists(LastEvidenceJobFolder));
        DeletePerformanceTraceCommand = new RelayCommand(
            _ => DeletePerformanceTrace(),
            _ => IsEvidenceIdle);
        // The quick and full analysis commands differ only in the boolean passed to
        // RunEvidenceAnalysisAsync, and they share the CanRunEvidenceAnalysis condition.
        RunEvidenceAnalysisCommand = new RelayCommand(
            async _ => await RunEvidenceAnalysisAsync(false),
            _ => CanRunEvidenceAnalysis);
        RunFullEvidenceAnalysisCommand = new RelayCommand(
            async _ => await RunEvidenceAnalysisAsync(true),
            _ => CanRunEvidenceAnalysis);
        SendEvidenceFollowUpCommand = new RelayCommand(
            async _ => await SendEvidenceFollowUpAsync(),
            _ => CanSendEvidenceFollowUp);
        CopyEvidenceAnalysisCommand = new RelayCommand(
            _ => CopyEvidenceAnalysis(),
            _ => CanCopyEvidenceAnalysis);
        OpenEvidenceAnalysisCommand = new RelayCommand(
            _ => OpenPath(LastEvidenceAnalysisPath),
            _ => File.Exists(LastEvidenceAnalysisPath));
        ClearSessionChecksCommand = new RelayCommand(_ => ClearSessionChecks());
        ToggleLauncherDetailsCommand = new RelayCommand(_ => ToggleContentPane());
        // The targets are Windows Control Panel applets (.cpl), management console snap-ins (.msc)
        // and ms-settings URIs, all opened through OpenTarget.
        OpenSystemPropertiesCommand = new RelayCommand(_ => OpenTarget("sysdm.cpl"));
        OpenDeviceManagerCommand = new RelayCommand(_ => OpenTarget("devmgmt.msc"));
        OpenWindowsUpdateCommand = new RelayCommand(_ => OpenTarget("ms-settings:windowsupdate"));
        OpenActivationCommand = new RelayCommand(_ => OpenTarget("ms-settings:activation"));
        OpenPowerOptionsCommand = new RelayCommand(_ => OpenTarget("powercfg.cpl"));
        OpenStartupAppsCommand = new RelayCommand(_ => OpenTarget("ms-settings:startupapps"));
        OpenServicesCommand = new RelayCommand(_ => OpenTarget("services.msc"));
        // Disabled while a refresh is in progress, the same state the desktop check reads through
        // its delegate.
        RefreshChecksCommand = new RelayCommand(
            async _ => await RefreshChecksAsync(),
            _ => !AreChecksRefreshing);
        // These calls run after the option collections are built and the saved values are read.
        // The saved theme and accent are then applied to the shell once.
        UpdateThemeModeSelection();
        UpdateAccentSelection();
        UpdateEvidenceModeSelection();
        shellThemeService.Apply(selectedThemeMode, selectedAccentTheme);
        // The built-in tools are created before the user's launcher tools are loaded on the line
        // that follows the scan setup.
        BuiltInTools = CreateBuiltInTools();
        TrackLauncherGroupExpansion(BuiltInTools, true);
        // The scan setup view model receives the same scanSetupService instance that was built
        // with the shared root service.
        ScanSetup = new ScanSetupViewModel(scanSetupService);
        LoadLauncherTools();
        // Set through the property rather than the field, as the final step, so the Home page is
        // selected only after everything above exists.
        SelectedPage = HomePage;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Carries the theme mode and accent as a pair, so subscribers receive both values together.
    /// </summary>
    public event Action<ThemeMode, AccentTheme>? ThemeChanged;

    /// <summary>
    /// Compares by reference, so only this exact CustomerNotesPage instance counts, even if another
    /// page had the same title or flags.
    /// </summary>
    public bool IsCustomerNotesPage => ReferenceEquals(SelectedPage, CustomerNotesPage);

    /// <summary>
    /// The pages are get-only and assigned once in the constructor, so bindings to them never need
    /// change notifications.
    /// </summary>
    public ShellPage HomePage { get; }

    public ShellPage EvidencePage { get; }

    public ShellPage ScanSetupPage { get; }

    public ShellPage CommonRepairsPage { get; }

    public ShellPage ChecksPage { get; }

    public ShellPage ResponsePage { get; }

    public ShellPage ImportExportPage { get; }

    public ShellPage AppearancePage { get; }

    public ShellPage SettingsPage { get; }

    public ShellPage AboutPage { get; }

    /// <summary>
    /// Assigned once in the constructor; these option collections can change in content but are
    /// never replaced.
    /// </summary>
    public ObservableCollection<FirstSetupCheckSection> CheckSections { get; }

    public ObservableCollection<ThemeModeOption> ThemeModeOptions { get; }

    public ObservableCollection<AccentThemeOption> AccentThemeOptions { get; }

    public ObservableCollection<WindowsAppPreset> WindowsAppPresets { get; }

    public ObservableCollection<EvidenceCollectionModeOption> EvidenceModeOptions { get; }

    public ObservableCollection<EvidenceAnalysisModeOption> EvidenceAnalysisModeOptions { get; }

    public ObservableCollection<LauncherTool> BuiltInTools { get; }

    public CommonRepairsViewModel CommonRepairs { get; }

    public ScanSetupViewModel ScanSetup { get; }

    /// <summary>
    /// Every command is get-only and created once in the constructor, so views can bind to it
    /// without watching for replacement.
    /// </summary>
    public ICommand SelectPageCommand { get; }

    public ICommand SelectCommonRepairCategoryCommand { get; }

    public ICommand SelectCommonRepairActionCommand { get; }

    public ICommand ClearSidebarSearchCommand { get; }

    public ICommand SelectThemeModeCommand { get; }

    public ICommand SelectAccentThemeCommand { get; }

    public ICommand SelectToolCommand { get; }

    public ICommand RunToolCommand { get; }

    public ICommand RunToolAsAdministratorCommand { get; }

    public ICommand OpenContainingFolderCommand { get; }

    public ICommand RefreshToolsCommand { get; }

    public ICommand AddFileCommand { get; }

    public ICommand AddWindowsAppCommand { get; }

    public ICommand AddFolderCommand { get; }
}
