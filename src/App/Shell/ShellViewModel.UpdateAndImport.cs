/*
 * Backs the shell's tool editor browse actions, the discovery and update or cloning of TechKit
 * roots, and launcher menu import. RefreshTechKitRoots fills TechKitRootOptions from
 * FindTechKitRootOptions and picks source and destination. UpdateTechKitDestinationAsync builds a
 * plan through GetFilesToCopy and NeedsCopy, confirms it, and runs ExecuteTechKitUpdate off the UI
 * thread before licence check-in and a refresh. ImportConfig loads a menu file, confirms it,
 * optionally normalizes its paths, saves it and reloads the tree. These methods share EditingTool,
 * the root selections, the busy overlay properties and Status.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Shell;
using Microsoft.Win32;
using TechKit.App.CommonRepairs;
using TechKit.App.Customers;
using TechKit.App.Launcher;
using TechKit.App.ScanSetup;
using TechKit.Licensing;

namespace TechKit.App.Shell;

public sealed partial class ShellViewModel : INotifyPropertyChanged
{
    private void BrowseSelectedToolPath()
    {
        // Every browse action needs an item open in the editor; with none, the command does
        // nothing.
        if (EditingTool is null)
        {
            return;
        }

        if (EditingTool.Kind == LauncherItemKind.Folder)
        {
            var selected = SelectFolder("Select folder shortcut target", EnsureToolsRoot());
            if (selected is not null)
            {
                EditingTool.Path = MakePortablePath(selected);
            }

            return;
        }

        // A Windows app target is an alias or URI rather than a file on disk, so no dialog opens;
        // only a hint is shown in Status.
        if (EditingTool.Kind == LauncherItemKind.WindowsApp)
        {
            Status = "Type a Windows app alias or URI, for example SnippingTool.exe or ms-screenclip:.";
            return;
        }

        // Other kinds pick a file. The dialog starts in the tools root, which EnsureToolsRoot
        // creates first so the folder exists.
        var dialog = new OpenFileDialog
        {
            Title = "Select application, file, or script",
            Filter = "Launchable files|*.exe;*.cmd;*.bat;*.ps1;*.msc;*.lnk;*.reg|All files|*.*",
            InitialDirectory = EnsureToolsRoot(),
            CheckFileExists = true
        };

        if (dialog.ShowDialog(DialogOwner.Current) == true)
        {
            EditingTool.Path = MakePortablePath(dialog.FileName);
            // A title is filled in from the file name only when the user left it blank, so a title
            // typed by hand is never overwritten.
            if (string.IsNullOrWhiteSpace(EditingTool.Title))
            {
                EditingTool.Title = LauncherDisplayNameService.FromFilePath(dialog.FileName);
            }
        }
    }

    private void BrowseSelectedToolWorkingDirectory()
    {
        if (EditingTool is null)
        {
            return;
        }

        var selected = SelectFolder("Select working directory", EnsureToolsRoot());
        if (selected is not null)
        {
            EditingTool.WorkingDirectory = MakePortablePath(selected);
        }
    }

    private void BrowseSelectedToolIcon()
    {
        if (EditingTool is null)
        {
            return;
        }

        // Group icons come from the icon picker, and its result is stored unchanged. Other kinds
        // pick an icon file whose path goes through MakePortablePath.
        if (EditingTool.Kind == LauncherItemKind.Group)
        {
            var selected = iconPickerService.PickGroupIcon(DialogOwner.Current, EditingTool.IconPath);
            if (selected is not null)
            {
                EditingTool.IconPath = selected;
            }

            return;
        }

        var picked = PickIconFile();
        if (picked is not null)
        {
            EditingTool.IconPath = MakePortablePath(picked);
        }
    }

    /// <summary>
    /// Returns the chosen folder, or null when the dialog is cancelled. A null initialDirectory
    /// falls back to the tools root.
    /// </summary>
    private string? SelectFolder(string title, string? initialDirectory = null)
    {
        var dialog = new OpenFolderDialog
        {
            Title = title,
            InitialDirectory = initialDirectory ?? EnsureToolsRoot()
        };

        return dialog.ShowDialog(DialogOwner.Current) == true ? dialog.FolderName : null;
    }

    private string? PickIconFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select icon",
            Filter = "Icon sources|*.ico;*.png;*.jpg;*.jpeg;*.exe;*.dll|All files|*.*",
            InitialDirectory = EnsureToolsRoot(),
            CheckFileExists = true
        };

        return dialog.ShowDialog(DialogOwner.Current) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Creates the tools folder if it is missing, which does nothing when it already exists, and
    /// returns its path for use as a dialog start folder.
    /// </summary>
    private string EnsureToolsRoot()
    {
        Directory.CreateDirectory(toolkitRootService.ToolsRoot);
        return toolkitRootService.ToolsRoot;
    }

    /// <summary>
    /// Makes WPF re-query CanExecute for the editor commands after EditingTool changes. Only
    /// commands that are RelayCommand instances get refreshed.
    /// </summary>
    private void RaiseEditCommandStates()
    {
        (SaveSelectedToolEditCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CancelSelectedToolEditCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (BrowseSelectedToolPathCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (BrowseSelectedToolWorkingDirectoryCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (BrowseSelectedToolIconCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    private void RaiseEvidenceCommandStates()
    {
        // These two commands are called directly, without the RelayCommand cast the others need.
        SendEvidenceFollowUpCommand?.RaiseCanExecuteChanged();
        DeletePerformanceTraceCommand?.RaiseCanExecuteChanged();
        (CopyToolsFromOtherCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CollectEvidenceCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CancelEvidenceCollectionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (AddPerformanceMarkerCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CollectPerformanceEvidenceCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CollectPerformanceAssessmentCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (OpenEvidenceReportCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (OpenEvidenceFolderCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (RunEvidenceAnalysisCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (RunFullEvidenceAnalysisCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CopyEvidenceAnalysisCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (OpenEvidenceAnalysisCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// CopyToolsFromOtherCommand is refreshed here and in RaiseEvidenceCommandStates, because both
    /// groups of state affect it.
    /// </summary>
    private void RaiseTechKitUpdateCommandStates()
    {
        (RefreshTechKitRootsCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (UpdateTechKitDestinationCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CopyToolsFromOtherCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    private void RefreshTechKitRoots()
    {
        // The previous selections are kept as paths, because Clear below discards the option
        // objects they point to.
        var previousSource = SelectedTechKitUpdateSource?.RootPath;
        var previousDestination = SelectedTechKitUpdateDestination?.RootPath;
        var currentRoot = FormatDirectoryRoot(toolkitRootService.ToolkitRoot);

        TechKitRootOptions.Clear();
        // The scan can return one folder more than once, for example the current root and a
        // drive's TechKit folder. Grouping by normalized path, ignoring case, keeps one entry per
        // folder and prefers the entry marked current. The list is then ordered current first,
        // then by role, then by path.
        foreach (var option in FindTechKitRootOptions()
                     .GroupBy(option => FormatDirectoryRoot(option.RootPath), StringComparer.OrdinalIgnoreCase)
                     .Select(group => group.OrderByDescending(option => option.IsCurrent).First())
                     .OrderByDescending(option => option.IsCurrent)
                     .ThenBy(option => option.Role, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(option => option.RootPath, StringComparer.OrdinalIgnoreCase))
        {
            TechKitRootOptions.Add(option);
        }

        // The source falls back in order: the previous source if it still exists, then the running
        // root, then the first option.
        SelectedTechKitUpdateSource = FindRootOption(previousSource) ??
            TechKitRootOptions.FirstOrDefault(option => string.Equals(FormatDirectoryRoot(option.RootPath), currentRoot, StringComparison.OrdinalIgnoreCase)) ??
            TechKitRootOptions.FirstOrDefault();
        // The destination is restored when possible. Otherwise it is chosen automatically only
        // when exactly one option differs from the source. With two or more candidates it stays
        // null, so the user has to pick.
        SelectedTechKitUpdateDestination = FindRootOption(previousDestination);
        if (SelectedTechKitUpdateDestination is null)
        {
            var destinationOptions = TechKitRootOptions
                .Where(option => !ReferenceEquals(option, SelectedTechKitUpdateSource))
                .ToList();
            SelectedTechKitUpdateDestination = destinationOptions.Count == 1 ? destinationOptions[0] : null;
        }

        Status = TechKitRootOptions.Count == 0
            ? "No TechKit roots found."
            : $"Found {TechKitRootOptions.Count} TechKit root{(TechKitRootOptions.Count == 1 ? "" : "s")}.";
    }

    private TechKitRootOption? FindRootOption(string? rootPath)
    {
        // A blank or null path matches nothing. Non-blank paths are normalized and compared
        // without case.
        if (string.IsNullOrWhiteSpace(rootPath))
        {
            return null;
        }

        var normalized = FormatDirectoryRoot(rootPath);
        return TechKitRootOptions.FirstOrDefault(option => string.Equals(FormatDirectoryRoot(option.RootPath), normalized, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Yields candidates lazily and may yield the same folder more than once. RefreshTechKitRoots
    /// removes the duplicates.
    /// </summary>
    private IEnumerable<TechKitRootOption> FindTechKitRootOptions()
    {
        var currentRoot = FormatDirectoryRoot(toolkitRootService.ToolkitRoot);

        // The running root is listed only when it holds both TechKit.exe and the menu file. Its
        // role reflects whether it is a local install.
        if (LooksLikeTechKitRoot(currentRoot))
        {
            yield return CreateTechKitRootOption(
                currentRoot,
                toolkitRootService.IsLocalInstall ? "Local install" : "Portable TechKit",
                currentRoot,
                hasToolkitFiles: true);
        }

        // Installed candidates are always listed as "Local install", even when their files are
        // missing; hasToolkitFiles records whether they are present.
        foreach (var installedRoot in GetInstalledToolkitRootCandidates())
        {
            yield return CreateTechKitRootOption(
                installedRoot,
                "Local install",
                currentRoot,
                hasToolkitFiles: LooksLikeTechKitRoot(installedRoot));
        }

        // Each ready drive is checked for a TechKit folder at its root, for example E:\TechKit.
        foreach (var drive in DriveInfo.GetDrives().Where(drive => drive.IsReady))
        {
            var candidate = Path.Combine(drive.RootDirectory.FullName, "TechKit");
            // The system drive is the path root of the system folder, with "C:\\" as the fallback
            // when no root can be read.
            var isSystemDrive = string.Equals(
                FormatDirectoryRoot(drive.RootDirectory.FullName),
                FormatDirectoryRoot(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)) ?? "C:\\"),
                StringComparison.OrdinalIgnoreCase);
            if (LooksLikeTechKitRoot(candidate))
            {
                yield return CreateTechKitRootOption(
                    candidate,
                    IsInstalledToolkitRoot(candidate) ? "Local install" : "Portable TechKit",
                    currentRoot,
                    hasToolkitFiles: true);
                // A drive that already holds a TechKit root is not offered again as a new
                // destination.
                continue;
            }

            // An empty drive folder is offered as a new portable destination only when it is not
            // an installed root, not the current root, not on the system drive, and not on a
            // CD-ROM or network drive.
            if (!IsInstalledToolkitRoot(candidate) &&
                !string.Equals(FormatDirectoryRoot(candidate), currentRoot, StringComparison.OrdinalIgnoreCase) &&
                !isSystemDrive &&
                drive.DriveType is not (DriveType.CDRom or DriveType.Network))
            {
                yield return CreateTechKitRootOption(
                    candidate,
                    "New portable destination",
                    currentRoot,
                    hasToolkitFiles: false);
            }
        }
    }

    /// <summary>
    /// A folder counts as a TechKit root only when both the executable and techkit-tools.json exist
    /// in it.
    /// </summary>
    private static bool LooksLikeTechKitRoot(string root)
    {
        return File.Exists(Path.Combine(root, "TechKit.exe")) &&
               File.Exists(Path.Combine(root, "techkit-tools.json"));
    }

    /// <summary>
    /// Builds a root option with drive type and volume label. Drive lookup errors leave
    /// DriveType.Unknown and an empty label instead of failing the scan.
    /// </summary>
    private static TechKitRootOption CreateTechKitRootOption(
        string root,
        string role,
        string currentRoot,
        bool hasToolkitFiles)
    {
        var normalizedRoot = FormatDirectoryRoot(root);
        var driveType = DriveType.Unknown;
        var volumeLabel = "";

        try
        {
            var pathRoot = Path.GetPathRoot(normalizedRoot);
            if (!string.IsNullOrWhiteSpace(pathRoot))
            {
                var drive = new DriveInfo(pathRoot);
                driveType = drive.DriveType;
                // A drive that is not ready reports no label, because reading VolumeLabel would
                // need the volume to be ready.
                volumeLabel = drive.IsReady ? drive.VolumeLabel : "";
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
        }

        // IsCurrent compares the normalized root before the trailing separator is trimmed, so the
        // stored RootPath loses its trailing separator but the current check does not.
        return new TechKitRootOption(normalizedRoot.TrimEnd(Path.DirectorySeparatorChar), role, driveType, volumeLabel, string.Equals(normalizedRoot, currentRoot, StringComparison.OrdinalIgnoreCase), hasToolkitFiles);
    }

    private async Task UpdateTechKitDestinationAsync()
    {
        // The guard also covers CanUpdateTechKitDestination, whose rules live elsewhere; its
        // message assumes the usual cause, source and destination being the same.
        if (!CanUpdateTechKitDestination || SelectedTechKitUpdateSource is null || SelectedTechKitUpdateDestination is null)
        {
            Status = "Choose different source and destination TechKit roots.";
            return;
        }

        var sourceRoot = FormatDirectoryRoot(SelectedTechKitUpdateSource.RootPath);
        var destinationRoot = FormatDirectoryRoot(SelectedTechKitUpdateDestination.RootPath);
        TechKitUpdatePlan plan;
        try
        {
            // The plan is built before confirmation so the dialog can show the file counts. A
            // missing source exe or menu throws InvalidOperationException, which ends up in Status
            // here.
            plan = BuildTechKitUpdatePlan(sourceRoot, destinationRoot);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.Text.Json.JsonException)
        {
            Status = "Could not prepare TechKit update: " + ex.Message;
            return;
        }

        // The licence note appears only for a portable destination while a licence is loaded.
        // Anything but Yes cancels without touching any file.
        if (TechKitMessageDialog.Show(DialogOwner.Current, "Update / Clone TechKit",
            $"Update the destination TechKit from the selected source?",
            $"Source:{Environment.NewLine}{sourceRoot}{Environment.NewLine}{Environment.NewLine}Destination:{Environment.NewLine}{destinationRoot}{Environment.NewLine}{Environment.NewLine}TechKit.exe: {(plan.CopyExe ? "copy/update" : "already current")}{Environment.NewLine}Menu config: replace with normalized source config{Environment.NewLine}Tools files to copy/update: {plan.ToolFiles.Count}{Environment.NewLine}Scripts files to copy/update: {plan.ScriptFiles.Count}{Environment.NewLine}Config files to copy/update: {plan.ConfigFiles.Count}{Environment.NewLine}" +
            (Licensing != null && !IsInstalledToolkitRoot(destinationRoot)
                ? "USB activation is preserved. The remaining trial may be copied. Enter a separately issued USB key after sync; Desktop credentials stay on the PC." + Environment.NewLine
                : "") +
            Environment.NewLine +
            "Customer folders sync both ways, including attachments and device report deletions. " +
                "Conflicting files are kept under separate names.",
            MessageBoxButton.YesNo) != MessageBoxResult.Yes)
        {
            Status = "TechKit update cancelled.";
            return;
        }

        // The overlay blocks input during the copy. The finally block resets every overlay field,
        // whether the update succeeds, fails or throws an exception type not caught here.
        IsBusy = true;
        BusyOverlayBlocksInput = true;
        BusyOverlayTitle = "Updating TechKit";
        BusyOverlayDetailText = "Preparing TechKit update...";
        try
        {
            // The copy runs on a worker thread. Progress messages go through
            // UpdateBusyOverlayDetail to the overlay text.
            var result = await Task.Run(() => ExecuteTechKitUpdate(plan, message => UpdateBusyOverlayDetail(message)));
            if (Licensing is KeygenTechnicianLicense licence && !IsInstalledToolkitRoot(destinationRoot))
            {
                // The destination drive checks its own licence in; when it cannot run
                // or holds no paid grant, the technician is asked for its key.
                var usb = licence.ForUsb(destinationRoot);
                // Check-in runs only when the USB licence allows it. The dialog then opens if the
                // drive still cannot run or its grant kind is not "paid".
                if (usb.CanCheckIn) await usb.CheckIn();
                if (!usb.CanRun || usb.Grant?.Kind != "paid")
                    new LicenseDialog(DialogOwner.Current, usb, null, null, true).ShowDialog();
            }
            // Roots are rescanned because a new portable destination now has toolkit files. The
            // launcher reloads only when the destination is the running root, whose menu was just
            // replaced.
            RefreshTechKitRoots();
            if (string.Equals(destinationRoot, FormatDirectoryRoot(toolkitRootService.ToolkitRoot), StringComparison.OrdinalIgnoreCase))
            {
                LoadLauncherTools();
            }

            Status =
                $"Updated TechKit: exe {(result.ExeCopied ? "copied" : "current")}, tools {result.ToolFilesCopied}, scripts {result.ScriptFilesCopied}, config files {result.ConfigFilesCopied}, menu replaced." +
                (result.LicenseCopied ? " USB license copied." : "") +
                " " + result.Customers.Summary;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.Text.Json.JsonException)
        {
            Status = "TechKit update failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            BusyOverlayBlocksInput = false;
            BusyOverlayTitle = "Working";
            BusyOverlayDetailText = "";
        }
    }

    /// <summary>
    /// Throws InvalidOperationException when the source lacks TechKit.exe or techkit-tools.json.
    /// Each list holds paths relative to the source root.
    /// </summary>
    private TechKitUpdatePlan BuildTechKitUpdatePlan(string sourceRoot, string destinationRoot)
    {
        var sourceExe = Path.Combine(sourceRoot, "TechKit.exe");
        var sourceMenu = Path.Combine(sourceRoot, "techkit-tools.json");
        if (!File.Exists(sourceExe))
        {
            throw new InvalidOperationException("Source TechKit.exe was not found: " + sourceExe);
        }

        if (!File.Exists(sourceMenu))
        {
            throw new InvalidOperationException("Source techkit-tools.json was not found: " + sourceMenu);
        }

        var destinationExe = Path.Combine(destinationRoot, "TechKit.exe");
        // Detects whether the source is the folder this process runs from, because only then are
        // loose script copies filtered out below.
        var sourceIsRunningBuild = string.Equals(
            sourceRoot,
            FormatDirectoryRoot(AppContext.BaseDirectory),
            StringComparison.OrdinalIgnoreCase);
        // ToList fixes each list now, so the counts in the confirmation match what is copied
        // later, apart from files that disappear in the meantime.
        return new TechKitUpdatePlan(
            sourceRoot,
            destinationRoot,
            NeedsCopy(sourceExe, destinationExe),
            GetFilesToCopy(sourceRoot, destinationRoot, "Tools").ToList(),
            // Loose copies of embedded scripts in the running build are not copied to another root.
            GetFilesToCopy(sourceRoot, destinationRoot, "Scripts")
                .Where(path => !sourceIsRunningBuild || (!EmbeddedRepairScript.IsLooseCopy(path)
                    && !EmbeddedEvidenceScripts.IsLooseCopy(path) && !ScanSetupService.IsLooseWorkerCopy(path)))
                .ToList(),
            GetFilesToCopy(sourceRoot, destinationRoot, "Config").ToList());
    }

    /// <summary>
    /// Runs on a worker thread and reports progress through report. The order is folders, exe,
    /// optional files, planned files, menu, licence, shortcut, then customer sync.
    /// </summary>
    private TechKitUpdateResult ExecuteTechKitUpdate(TechKitUpdatePlan plan, Action<string> report)
    {
        // CreateDirectory leaves existing folders alone, so these calls are harmless on an
        // existing root and build the layout on a new one.
        Directory.CreateDirectory(plan.DestinationRoot);
        Directory.CreateDirectory(Path.Combine(plan.DestinationRoot, "Tools"));
        Directory.CreateDirectory(Path.Combine(plan.DestinationRoot, "Scripts"));
        Directory.CreateDirectory(Path.Combine(plan.DestinationRoot, "Evidence"));

        var exeCopied = false;
        if (plan.CopyExe)
        {
            var sourceExe = Path.Combine(plan.SourceRoot, "TechKit.exe");
            var destinationExe = Path.Combine(plan.DestinationRoot, "TechKit.exe");
            report("Copying TechKit.exe to " + destinationExe);
            File.Copy(sourceExe, destinationExe, overwrite: true);
            exeCopied = true;
        }

        // The optional files, DesktopSamples and Assets are worked out at run time rather than
        // planned. They are copied but not counted in the result.
        var optionalFiles = new[] { "libsodium.dll", "libsodium-LICENSE.txt", "TechKit-EULA.txt" }
            .Where(file => File.Exists(Path.Combine(plan.SourceRoot, file)) &&
                           NeedsCopy(Path.Combine(plan.SourceRoot, file), Path.Combine(plan.DestinationRoot, file)))
            .Concat(GetFilesToCopy(plan.SourceRoot, plan.DestinationRoot, "DesktopSamples"))
            .Concat(GetFilesToCopy(plan.SourceRoot, plan.DestinationRoot, "Assets"))
            .ToList();
        CopyPlannedFiles(plan.SourceRoot, plan.DestinationRoot, optionalFiles, report);

        var toolFilesCopied = CopyPlannedFiles(plan.SourceRoot, plan.DestinationRoot, plan.ToolFiles, report);
        var scriptFilesCopied = CopyPlannedFiles(plan.SourceRoot, plan.DestinationRoot, plan.ScriptFiles, report);
        var configFilesCopied = CopyPlannedFiles(plan.SourceRoot, plan.DestinationRoot, plan.ConfigFiles, report);

        report("Replacing destination menu config");
        // The source menu is cloned and its paths normalized before it is saved over the
        // destination menu, so the destination gets a rewritten copy, not the raw file.
        var sourceTools = launcherConfigService.LoadToolsFromFile(Path.Combine(plan.SourceRoot, "techkit-tools.json"))
            .Select(CloneItem)
            .ToList();
        ApplyPortablePathChanges(sourceTools);
        launcherConfigService.SaveToolsTo(Path.Combine(plan.DestinationRoot, "techkit-tools.json"), sourceTools);

        // The licence is copied only for a portable destination while a licence is loaded. Because
        // of short-circuiting, CopyToPortable is not called otherwise.
        var licenseCopied = Licensing != null && !IsInstalledToolkitRoot(plan.DestinationRoot)
            && Licensing.CopyToPortable(plan.SourceRoot, IsInstalledToolkitRoot(plan.SourceRoot), plan.DestinationRoot);

        // A portable target gets its own launcher shortcut on its drive.
        if (!IsInstalledToolkitRoot(plan.DestinationRoot))
        {
            // No shortcut is written when DestinationDrive returns null.
            var drive = PortableShortcut.DestinationDrive(plan.DestinationRoot);
            if (drive is not null)
            {
                report("Creating the TechKit shortcut in " + drive);
                PortableShortcut.Write(drive);
            }
        }
        report("Syncing customer folders in both directions");
        // Customer sync runs last and its summary is added to Status by the caller.
        var customers = CustomerSync.Run(plan.SourceRoot, plan.DestinationRoot);
        return new TechKitUpdateResult(exeCopied, toolFilesCopied, scriptFilesCopied, configFilesCopied, licenseCopied, customers);
    }

    /// <summary>
    /// Returns how many files were actually copied. Planned files whose source has since
    /// disappeared are skipped silently, so the count can be lower than the list length.
    /// </summary>
    private static int CopyPlannedFiles(string sourceRoot, string destinationRoot, IReadOnlyList<string> relativePaths, Action<string> report)
    {
        var copied = 0;
        foreach (var relativePath in relativePaths)
        {
            var sourceFile = Path.Combine(sourceRoot, relativePath);
            var destinationFile = Path.Combine(destinationRoot, relativePath);
            if (!File.Exists(sourceFile))
            {
                continue;
            }

            // The destination folder is created first, because a nested relative path such as
            // Tools\sub\a.exe may point into a folder that does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(destinationFile)!);
            report("Copying " + relativePath);
            File.Copy(sourceFile, destinationFile, overwrite: true);
            copied++;
        }

        return copied;
    }

    /// <summary>
    /// Lazily yields paths relative to sourceRoot, which keep the folder prefix, for example
    /// Tools\x\a.exe. A missing source folder yields nothing.
    /// </summary>
    private static IEnumerable<string> GetFilesToCopy(string sourceRoot, string destinationRoot, string folderName)
    {
        var sourceFolder = Path.Combine(sourceRoot, folderName);
        if (!Directory.Exists(sourceFolder))
        {
            yield break;
        }

        foreach (var sourceFile in Directory.EnumerateFiles(sourceFolder, "*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(sourceRoot, sourceFile);
            var destinationFile = Path.Combine(destinationRoot, relativePath);
            if (NeedsCopy(sourceFile, destinationFile))
            {
                yield return relativePath;
            }
        }
    }

    /// <summary>
    /// Copy is needed when the destination is missing, the sizes differ, or the source is more than
    /// one second newer. For example, source 10:00:02 against destination 10:00:00.5 copies because
    /// 10:00:02 is later than 10:00:01.5. Source 10:00:01 does not copy. An older source of the
    /// same size is never copied.
    /// </summary>
    private static bool NeedsCopy(string sourceFile, string destinationFile)
    {
        if (!File.Exists(destinationFile))
        {
            return true;
        }

        var source = new FileInfo(sourceFile);
        var destination = new FileInfo(destinationFile);
        return source.Length != destination.Length || source.LastWriteTimeUtc > destination.LastWriteTimeUtc.AddSeconds(1);
    }

    private void ImportConfig()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Import TechKit config",
            Filter = "TechKit config|techkit-tools.json|JSON files|*.json|All files|*.*",
            CheckFileExists = true,
            InitialDirectory = toolkitRootService.ToolkitRoot,
            FileName = "techkit-tools.json"
        };

        // Cancelling either dialog leaves the current menu untouched.
        if (dialog.ShowDialog(DialogOwner.Current) != true)
        {
            Status = "Import config cancelled.";
            return;
        }

        IReadOnlyList<LauncherTool> importedTools;
        try
        {
            // A read or parse failure is shown in Status and nothing changes.
            importedTools = launcherConfigService.LoadToolsFromFile(dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            Status = "Could not import config: " + ex.Message;
            return;
        }

        if (TechKitMessageDialog.Show(DialogOwner.Current, "Import launcher config",
            "Replace this TechKit menu with " + Path.GetFileName(dialog.FileName) + "?",
            "This updates " + launcherConfigService.ConfigPath + "; it does not delete files from disk.",
            MessageBoxButton.YesNo) != MessageBoxResult.Yes)
        {
            Status = "Import config cancelled.";
            return;
        }

        // Lists the path rewrites without applying them, so the user can see them first. The
        // preview shows at most eight; with 11 changes it shows eight and "...and 3 more."
        var changes = GetPortablePathChanges(importedTools).ToList();
        if (changes.Count > 0)
        {
            var preview = string.Join(Environment.NewLine, changes.Take(8).Select(change => $"{change.ItemTitle} {change.FieldName}: {change.OldValue} -> {change.NewValue}"));
            var suffix = changes.Count > 8 ? $"{Environment.NewLine}...and {changes.Count - 8} more." : "";
            if (TechKitMessageDialog.Show(DialogOwner.Current, "Normalize imported paths",
                $"Normalize {changes.Count} portable path{(changes.Count == 1 ? "" : "s")} before saving this import?",
                $"{preview}{suffix}{Environment.NewLine}{Environment.NewLine}This only rewrites config paths. It does not copy, delete, or move tools.",
                MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // Declining normalization still saves the import, with its paths as they were.
                ApplyPortablePathChanges(importedTools);
            }
        }

        try
        {
            // Saving replaces the active menu config. A save failure ends the import before any
            // in-memory state is rebuilt.
            launcherConfigService.SaveTools(importedTools);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = "Could not save the imported menu: " + ex.Message;
            return;
        }

        // The menu is reloaded from disk instead of using importedTools, so the UI shows what was
        // actually saved. The first visible launchable item in the toolkit tree is then selected,
        // falling back to the built-in tools.
        allTools = launcherConfigService.LoadTools();
        RebuildLauncherTree();
        RefreshLauncherFileStateWhenReady();
        SelectedTool = FirstVisibleLaunchable(ToolkitItems) ?? FirstVisibleLaunchable(BuiltInTools);
        Status = "Imported toolkit menu from " + dialog.FileName + ".";
    }
}
