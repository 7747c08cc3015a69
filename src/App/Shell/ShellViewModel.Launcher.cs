/*
 * Manages the launcher menu shown in the shell. It loads the tool list from the config service,
 * rebuilds the sorted tree in ToolkitItems, and keeps sidebar search, icons, path statuses and the
 * selected item in step with that tree. Adding, editing, removing and regrouping change the tree
 * in place and then go through SaveAndReload, which writes the tree, reads it back from the file
 * and rebuilds. Edits work on a clone (EditingTool) of the real item (editingTarget). Adding a
 * Windows app holds pendingAddTarget and isPendingLauncherAdd until save or cancel. Icon and path
 * refresh waits until isDeferredStartupComplete is set.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using TechKit.App.CommonRepairs;
using TechKit.App.Launcher;
using TechKit.App.Responsiveness;
using TechKit.App.ScanSetup;

namespace TechKit.App.Shell;

public sealed partial class ShellViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Picks the preset whose Path equals the editor's Path, ignoring case, and falls back to
    /// Custom when none matches. For any kind other than WindowsApp the result stays null. It
    /// writes the backing field and raises the change itself, and does so only when the value
    /// actually differs.
    /// </summary>
    private void SyncSelectedWindowsAppPreset()
    {
        WindowsAppPreset? matchedPreset = null;
        if (EditingTool?.Kind == LauncherItemKind.WindowsApp)
        {
            // Presets with a blank Path can never match here, so they are reached only through the
            // Custom fallback.
            matchedPreset = WindowsAppPresets.FirstOrDefault(preset =>
                !string.IsNullOrWhiteSpace(preset.Path) &&
                preset.Path.Equals(EditingTool.Path, StringComparison.OrdinalIgnoreCase)) ?? WindowsAppPreset.Custom;

            // Copies the preset icon only when the editor has no icon, so an icon the user already
            // chose is kept.
            if (matchedPreset != WindowsAppPreset.Custom &&
                string.IsNullOrWhiteSpace(EditingTool.IconPath) &&
                !string.IsNullOrWhiteSpace(matchedPreset.IconPath))
            {
                EditingTool.IconPath = matchedPreset.IconPath;
            }
        }

        if (selectedWindowsAppPreset == matchedPreset)
        {
            return;
        }

        selectedWindowsAppPreset = matchedPreset;
        OnPropertyChanged(nameof(SelectedWindowsAppPreset));
    }

    /// <summary>
    /// Only the WindowsAccent option gets a new brush. It is built from the color the theme service
    /// reports now, and every other swatch keeps its brush.
    /// </summary>
    private void RefreshWindowsAccentSwatch()
    {
        foreach (var option in AccentThemeOptions)
        {
            if (option.Theme == AccentTheme.WindowsAccent)
            {
                option.SwatchBrush = new SolidColorBrush(shellThemeService.GetAccentPreviewColor(option.Theme));
            }
        }
    }

    /// <summary>
    /// The order matters: the tree is built first, then icons and statuses are refreshed, then the
    /// first visible launchable toolkit item is selected. Built-in tools are used only when the
    /// toolkit has none.
    /// </summary>
    private void LoadLauncherTools()
    {
        allTools = launcherConfigService.LoadTools();
        RebuildLauncherTree();
        RefreshLauncherFileStateWhenReady();
        SelectedTool = FirstVisibleLaunchable(ToolkitItems) ?? FirstVisibleLaunchable(BuiltInTools);
        Status = $"Loaded toolkit menu from {launcherConfigService.ConfigPath}.";
        OnPropertyChanged(nameof(PortableConfigPath));
        OnPropertyChanged(nameof(ToolkitRootPath));
        OnPropertyChanged(nameof(ToolkitRootSummary));
        OnPropertyChanged(nameof(ToolkitModeLabel));
        OnPropertyChanged(nameof(WindowTitle));
    }

    private void RebuildLauncherTree()
    {
        // Detaches the expansion handlers from the old items before clearing, so discarded items
        // stop saving expansion state.
        TrackLauncherGroupExpansion(ToolkitItems, track: false);
        ToolkitItems.Clear();
        // Top-level items sort by SortOrder, then Title; SortChildren applies the same order at
        // every depth.
        foreach (var tool in allTools.OrderBy(tool => tool.SortOrder).ThenBy(tool => tool.Title))
        {
            SortChildren(tool);
            ToolkitItems.Add(tool);
        }

        TrackLauncherGroupExpansion(ToolkitItems, track: true);
        // Search results hold references to tree items and commands bound to them, so they are
        // rebuilt whenever the tree is.
        RebuildSidebarSearchResults();
    }

    /// <summary>
    /// Always unsubscribes before it may subscribe, so repeated calls with track set never add the
    /// handler twice. Only items with children get the handler, and the walk covers every depth.
    /// </summary>
    private void TrackLauncherGroupExpansion(IEnumerable<LauncherTool> items, bool track)
    {
        foreach (var item in items)
        {
            item.PropertyChanged -= OnLauncherGroupPropertyChanged;
            if (track && item.HasChildren)
            {
                item.PropertyChanged += OnLauncherGroupPropertyChanged;
            }

            TrackLauncherGroupExpansion(item.Children, track);
        }
    }

    private void OnLauncherGroupPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(LauncherTool.IsExpanded) ||
            sender is not LauncherTool group)
        {
            return;
        }

        // Built-in groups are not part of the menu file, so their expansion goes to user settings
        // instead.
        if (IsBuiltInItem(group))
        {
            settingsService.SaveWindowsUtilitiesExpanded(group.IsExpanded);
            return;
        }

        try
        {
            // Writes the expansion state of the whole toolkit tree at once. A false result is
            // reported as the menu file having changed on disk.
            if (!launcherConfigService.TrySaveGroupExpansion(ToolkitItems))
            {
                Status = "The menu file changed. Reopen TechKit before saving group expansion.";
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Status = $"Could not save group expansion: {exception.Message}";
        }
    }

    private void RebuildSidebarSearchResults()
    {
        SidebarSearchResults.Clear();
        // Splits on spaces and drops empty entries. A box holding only spaces therefore gives no
        // terms and an empty result list, but the two visibility flags are still raised.
        var terms = SidebarSearchText.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (terms.Length == 0)
        {
            OnPropertyChanged(nameof(HasSidebarSearchResults));
            OnPropertyChanged(nameof(HasNoSidebarSearchResults));
            return;
        }

        // BuildSidebarSearchResults is lazy, so Take(60) stops the scan once 60 matches are found.
        // Later sources, such as repair actions, may then never be checked.
        foreach (var result in BuildSidebarSearchResults(terms).Take(60))
        {
            SidebarSearchResults.Add(result);
        }

        OnPropertyChanged(nameof(HasSidebarSearchResults));
        OnPropertyChanged(nameof(HasNoSidebarSearchResults));
    }

    /// <summary>
    /// Results come in a fixed order: toolkit tools, built-in tools, pages, repair categories, then
    /// repair actions. Each command lambda captures its own loop variable, so every result
    /// activates its own item.
    /// </summary>
    private IEnumerable<SidebarSearchResult> BuildSidebarSearchResults(IReadOnlyList<string> terms)
    {
        foreach (var tool in FlattenVisibleTools(ToolkitItems))
        {
            // Tags are joined into one field so a term can match any of them.
            if (MatchesTerms(terms, tool.Title, tool.Notes, tool.DisplayPath, string.Join(" ", tool.Tags)))
            {
                yield return new SidebarSearchResult(
                    tool.Title,
                    string.IsNullOrWhiteSpace(tool.Notes) ? tool.DisplayPath : tool.Notes,
                    "Tool",
                    tool.ResolvedIcon,
                    CreateSearchResultCommand(() => ActivateTool(tool)));
            }
        }

        foreach (var tool in FlattenVisibleTools(BuiltInTools))
        {
            if (MatchesTerms(terms, tool.Title, tool.Notes, tool.DisplayPath, string.Join(" ", tool.Tags)))
            {
                yield return new SidebarSearchResult(
                    tool.Title,
                    string.IsNullOrWhiteSpace(tool.Notes) ? tool.DisplayPath : tool.Notes,
                    "Built-in utility",
                    tool.ResolvedIcon,
                    CreateSearchResultCommand(() => ActivateTool(tool)));
            }
        }

        foreach (var page in CreateSearchablePages())
        {
            if (MatchesTerms(terms, page.Page.Title, page.Detail))
            {
                yield return new SidebarSearchResult(
                    page.Page.Title,
                    page.Detail,
                    "Page",
                    null,
                    CreateSearchResultCommand(() => SelectShellPage(page.Page)));
            }
        }

        foreach (var category in CommonRepairs.Categories)
        {
            // The constant "Common Repairs" is part of each category's searchable text, so a term
            // such as "repairs" matches every category.
            if (MatchesTerms(terms, category.Title, "Common Repairs"))
            {
                yield return new SidebarSearchResult(
                    category.Title,
                    "Common Repairs category",
                    "Repair category",
                    null,
                    CreateSearchResultCommand(() => SelectCommonRepairCategory(category)));
            }
        }

        foreach (var action in CommonRepairs.Actions)
        {
            // Actions are searched across title, detail, group, risk, duration and script name, so
            // a script file name also finds its action.
            if (MatchesTerms(terms, action.Title, action.Detail, action.Group, action.Risk, action.Duration, action.ScriptName))
            {
                yield return new SidebarSearchResult(
                    action.Title,
                    $"{action.Group} - {action.Detail}",
                    "Repair action",
                    null,
                    CreateSearchResultCommand(() => SelectCommonRepairAction(action)));
            }
        }
    }

    /// <summary>
    /// Wraps a result's action so the search box is cleared after the action runs.
    /// </summary>
    private ICommand CreateSearchResultCommand(Action action)
    {
        return new RelayCommand(_ =>
        {
            action();
            SidebarSearchText = string.Empty;
        });
    }

    /// <summary>
    /// A fixed list of pages and the detail text used both for matching and as the result's
    /// subtitle.
    /// </summary>
    private IEnumerable<(ShellPage Page, string Detail)> CreateSearchablePages()
    {
        yield return (CustomerNotesPage, "Customer notes, device reports and visit history.");
        yield return (EvidencePage, "Collect technician evidence and reports.");
        yield return (ScanSetupPage, "Network printer and scanner setup.");
        yield return (CommonRepairsPage, "Shared technician repair scripts.");
        yield return (ChecksPage, "First setup checks and system review.");
        yield return (ResponsePage, "Desktop responsiveness measurements and saved comparisons.");
        yield return (ImportExportPage, "Import, export, sync, and portable path tools.");
        yield return (AppearancePage, "Theme, accent, and business name settings.");
        yield return (SettingsPage, "Set the API key for OpenAI or Claude AI Evidence Review.");
        yield return (AboutPage, "TechKit version and information.");
    }

    /// <summary>
    /// Depth-first and pre-order, with a parent yielded before its children. A hidden item is
    /// skipped together with its whole subtree, and each level is sorted by SortOrder, then Title.
    /// </summary>
    private static IEnumerable<LauncherTool> FlattenVisibleTools(IEnumerable<LauncherTool> tools)
    {
        foreach (var tool in tools.Where(tool => !tool.IsHidden).OrderBy(tool => tool.SortOrder).ThenBy(tool => tool.Title))
        {
            yield return tool;
            foreach (var child in FlattenVisibleTools(tool.Children))
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// All terms must appear, ignoring case, somewhere in the joined fields. Terms never contain
    /// spaces and fields are joined with a space, so no term can match across two fields. Example:
    /// terms "disk" and "clean" match the title "Disk Cleanup", but "disk" and "zip" do not.
    /// </summary>
    private static bool MatchesTerms(IReadOnlyList<string> terms, params string[] values)
    {
        var haystack = string.Join(" ", values.Where(value => !string.IsNullOrWhiteSpace(value)));
        return terms.All(term => haystack.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Response shortcuts do not launch anything; they open the Response page in before-repair or
    /// after-repair mode. Every other tool goes to the launch service, and its result message
    /// becomes the status.
    /// </summary>
    private void RunTool(LauncherTool? tool, bool forceAdmin = false)
    {
        if (tool is null)
        {
            return;
        }

        SelectedTool = tool;
        if (tool.IsResponseShortcut)
        {
            // Any ResponseShortcut value other than BeforeRepair maps to AfterRepair.
            DesktopCheck.SelectShortcutMode(tool.ResponseShortcut == ResponseShortcutMode.BeforeRepair
                ? DesktopRun.BeforeRepair
                : DesktopRun.AfterRepair);
            SelectShellPage(ResponsePage);
            return;
        }

        var result = toolLaunchService.Run(tool, forceAdmin);
        Status = result.Message;
        OnPropertyChanged(nameof(SelectedToolPathStatus));
    }

    private void RefreshPathStatuses(IEnumerable<LauncherTool> tools)
    {
        // Stores the missing count that HasMissingPaths and MissingPathSummary read.
        missingPathCount = CountAndRefreshPathStatuses(tools);
        OnPropertyChanged(nameof(HasMissingPaths));
        OnPropertyChanged(nameof(MissingPathSummary));
    }

    private void RefreshLauncherFileState()
    {
        RefreshLauncherFileState(ToolkitItems);
        OnPropertyChanged(nameof(SelectedToolPathStatus));
    }

    private void RefreshLauncherFileState(IEnumerable<LauncherTool> tools)
    {
        // Icons are resolved before path statuses for the same set of tools.
        launcherIconService.ResolveIcons(tools);
        RefreshPathStatuses(tools);
    }

    /// <summary>
    /// Recomputes PathStatus and IsPathMissing for every visible item and returns how many are
    /// missing. Hidden items and all their descendants are neither checked nor counted, and keep
    /// whatever status they had before.
    /// </summary>
    private int CountAndRefreshPathStatuses(IEnumerable<LauncherTool> tools)
    {
        var missing = 0;
        foreach (var tool in tools)
        {
            if (tool.IsHidden)
            {
                continue;
            }

            tool.PathStatus = toolLaunchService.GetPathStatus(tool);
            tool.IsPathMissing = toolLaunchService.IsPathMissing(tool);
            if (tool.IsPathMissing)
            {
                missing++;
            }

            missing += CountAndRefreshPathStatuses(tool.Children);
        }

        return missing;
    }

    private void ActivateTool(LauncherTool tool)
    {
        // Leaving a pending Windows-app add before activating something else drops the unsaved
        // draft.
        if (isPendingLauncherAdd)
        {
            CancelSelectedToolEdit();
        }

        // A group titled "Checks", matched ignoring case, acts as a link to the Checks page rather
        // than a folder, and starts a refresh of the checks.
        if (tool.Kind == LauncherItemKind.Group && string.Equals(tool.Title, "Checks", StringComparison.OrdinalIgnoreCase))
        {
            SelectedTool = tool;
            SelectedPage = ChecksPage;
            IsLauncherDetailsVisible = true;
            RefreshChecksAsync();
            return;
        }

        // Response shortcuts go to RunTool before CloseContentPane, since RunTool switches to the
        // Response page itself.
        if (tool.IsResponseShortcut)
        {
            RunTool(tool);
            return;
        }

        CloseContentPane();
        // Items that cannot be launched, such as groups, are only selected.
        if (!tool.IsLaunchable)
        {
            SelectedTool = tool;
            return;
        }

        RunTool(tool);
    }

    private void OpenContainingFolder(LauncherTool? tool)
    {
        if (tool is null)
        {
            return;
        }

        SelectedTool = tool;
        var resolvedPath = toolLaunchService.ResolvePortablePath(tool.Path);
        // If the resolved path is a folder it is used as is; otherwise its parent is used.
        // Example: a path resolving to D:\Tools\app.exe gives D:\Tools.
        var folder = Directory.Exists(resolvedPath)
            ? resolvedPath
            : System.IO.Path.GetDirectoryName(resolvedPath) ?? "";

        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            Status = $"Containing folder is not available for {tool.Title}.";
            return;
        }

        // Explorer's /select option opens the parent folder with the resolved item highlighted.
        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = $"/select,\"{resolvedPath}\"",
            UseShellExecute = true
        });
        Status = $"Opened containing folder for {tool.Title}.";
    }

    /// <summary>
    /// Shell execute lets the system open the target with its default handler.
    /// </summary>
    private static void OpenTarget(string target)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = target,
            UseShellExecute = true
        });
    }

    private void ClearSessionChecks()
    {
        // Walks both the toolkit and built-in trees, hidden items included, because
        // ClearSessionChecks does not skip them.
        foreach (var tool in ToolkitItems.Concat(BuiltInTools))
        {
            ClearSessionChecks(tool);
        }

        Status = "Cleared session checkboxes.";
    }

    private static void ClearSessionChecks(LauncherTool tool)
    {
        tool.IsChecked = false;
        foreach (var child in tool.Children)
        {
            ClearSessionChecks(child);
        }
    }

    /// <summary>
    /// Replaces each Children collection with a new, sorted one instead of sorting in place, then
    /// repeats the step for every level below.
    /// </summary>
    private static void SortChildren(LauncherTool tool)
    {
        tool.Children = new ObservableCollection<LauncherTool>(
            tool.Children.OrderBy(child => child.SortOrder).ThenBy(child => child.Title));

        foreach (var child in tool.Children)
        {
            SortChildren(child);
        }
    }

    /// <summary>
    /// Depth-first, checking a parent before its children. Hidden items and their subtrees are
    /// skipped, response shortcuts are never chosen, and null comes back when nothing qualifies.
    /// </summary>
    private static LauncherTool? FirstVisibleLaunchable(IEnumerable<LauncherTool> tools)
    {
        foreach (var tool in tools)
        {
            if (tool.IsHidden)
            {
                continue;
            }

            if (tool.IsLaunchable && !tool.IsResponseShortcut)
            {
                return tool;
            }

            var child = FirstVisibleLaunchable(tool.Children);
            if (child is not null)
            {
                return child;
            }
        }

        return null;
    }

    private void AddFile(LauncherTool? target)
    {
        if (!CanMutateTarget(target))
        {
            return;
        }

        // The first filter limits the dialog to launchable types, and "All files" is offered as a
        // second choice. The dialog starts in the tools root, which EnsureToolsRoot provides.
        var dialog = new OpenFileDialog
        {
            Title = "Add file to TechKit",
            Filter = "Launchable files|*.exe;*.cmd;*.bat;*.ps1;*.msc;*.lnk;*.reg|All files|*.*",
            InitialDirectory = EnsureToolsRoot(),
            CheckFileExists = true
        };

        if (dialog.ShowDialog(DialogOwner.Current) != true)
        {
            Status = "Add file cancelled.";
            return;
        }

        // The display name comes from the file path. The stored Path goes through
        // MakePortablePath, and the item is placed after its future siblings.
        var tool = new LauncherTool
        {
            Title = LauncherDisplayNameService.FromFilePath(dialog.FileName),
            Kind = LauncherItemKind.Tool,
            BuiltInIcon = CreateTextIcon(LauncherDisplayNameService.FromFilePath(dialog.FileName)),
            Path = MakePortablePath(dialog.FileName),
            SortOrder = GetNextSortOrder(GetTargetChildren(target))
        };
        // The icon is resolved before the item is added, so it shows as soon as the tree is
        // rebuilt.
        launcherIconService.ResolveIcon(tool);
        AddItem(target, tool);
    }

    /// <summary>
    /// Nothing is saved here. It sets up a pending add that SaveSelectedToolEdit completes and
    /// CancelSelectedToolEdit discards. The title starts blank, so saving requires a name first.
    /// </summary>
    private void AddWindowsApp(LauncherTool? target)
    {
        if (!CanMutateTarget(target))
        {
            return;
        }

        pendingAddTarget = target;
        isPendingLauncherAdd = true;
        // Clearing editingTarget makes sure a later save cannot overwrite an existing item.
        editingTarget = null;
        SelectedTool = new LauncherTool
        {
            Title = "",
            Kind = LauncherItemKind.WindowsApp,
            BuiltInIcon = "Win",
            SortOrder = GetNextSortOrder(GetTargetChildren(target))
        };
        SelectedPage = HomePage;
        IsLauncherDetailsVisible = true;
        // The editor works on a clone, so the draft in SelectedTool is not changed while the user
        // types.
        EditingTool = CloneItem(SelectedTool);
        SelectedWindowsAppPreset = WindowsAppPreset.Custom;
        Status = "Choose a Windows app preset, then save.";
    }

    private void AddFolder(LauncherTool? target)
    {
        if (!CanMutateTarget(target))
        {
            return;
        }

        var dialog = new OpenFolderDialog
        {
            Title = "Add folder shortcut to TechKit",
            InitialDirectory = EnsureToolsRoot()
        };

        if (dialog.ShowDialog(DialogOwner.Current) != true)
        {
            Status = "Add folder cancelled.";
            return;
        }

        // The folder path is stored in portable form, and the display name comes from the folder
        // path.
        AddItem(target, new LauncherTool
        {
            Title = LauncherDisplayNameService.FromFolderPath(dialog.FolderName),
            Kind = LauncherItemKind.Folder,
            BuiltInIcon = "F",
            Path = MakePortablePath(dialog.FolderName),
            SortOrder = GetNextSortOrder(GetTargetChildren(target))
        });
    }

    private void AddGroup(LauncherTool? target)
    {
        if (!CanMutateTarget(target))
        {
            return;
        }

        // The group is edited in the dialog before it joins the tree, so cancelling leaves the
        // tree untouched.
        var group = new LauncherTool
        {
            Title = "New group",
            Kind = LauncherItemKind.Group,
            BuiltInIcon = "G",
            SortOrder = GetNextSortOrder(GetTargetChildren(target))
        };

        if (ShowEditDialog(group, "Add group") != true)
        {
            Status = "Add group cancelled.";
            return;
        }

        // The text icon is built from the final title the user entered, not from "New group".
        group.BuiltInIcon = CreateTextIcon(group.Title);
        AddItem(target, group);
    }

    private void AddItem(LauncherTool? target, LauncherTool item)
    {
        // The tree is changed first, and SaveAndReload then persists it and selects the new item
        // by title.
        GetTargetChildren(target).Add(item);
        SaveAndReload(item.Title, $"Added {item.Title}.");
    }

    private void EditItem(LauncherTool? item)
    {
        if (item is null)
        {
            Status = "Select an item to edit.";
            return;
        }

        // Response shortcuts and built-in items are not stored in the menu file, so they cannot be
        // edited.
        if (item.IsResponseShortcut || IsBuiltInItem(item))
        {
            Status = $"{item.Title} is a built-in utility and cannot be edited in the USB toolkit config.";
            return;
        }

        pendingAddTarget = null;
        isPendingLauncherAdd = false;
        SelectedTool = item;
        SelectedPage = HomePage;
        IsLauncherDetailsVisible = true;
        // Makes the editor a clone of the selected item.
        RefreshSelectedToolEditor();
        Status = $"Editing {item.Title}.";
    }

    private void RemoveItem(LauncherTool? item)
    {
        if (item is null)
        {
            Status = "Select an item to remove.";
            return;
        }

        if (item.IsResponseShortcut || IsBuiltInItem(item))
        {
            Status = $"{item.Title} is a built-in utility and cannot be removed from the USB toolkit config.";
            return;
        }

        // ContainsResponseShortcut searches all depths, so a shortcut nested several groups down
        // still blocks removing the group.
        if (item.Children.Any(ContainsResponseShortcut))
        {
            Status = "Move the Response shortcuts out of this group before removing it.";
            return;
        }

        if (TechKitMessageDialog.Show(
                DialogOwner.Current,
                "Remove launcher item",
                $"Remove {item.Title} from the TechKit menu?",
                "This only updates techkit-tools.json; it does not delete files from disk.",
                MessageBoxButton.YesNo) != MessageBoxResult.Yes)
        {
            Status = "Remove cancelled.";
            return;
        }

        // If RemoveFromTree finds nothing, nothing is saved and the status is left as it was.
        if (RemoveFromTree(ToolkitItems, item))
        {
            SaveAndReload(null, $"Removed {item.Title}.");
        }
    }

    private static bool ContainsResponseShortcut(LauncherTool item)
    {
        return item.IsResponseShortcut || item.Children.Any(ContainsResponseShortcut);
    }

    /// <summary>
    /// Flips IsHidden and saves right away without rebuilding the tree. On a write failure the flag
    /// is flipped back, so the tree matches the file again.
    /// </summary>
    private void ToggleLauncherItemVisibility(LauncherTool? item)
    {
        if (item is null || IsBuiltInItem(item))
        {
            return;
        }

        item.IsHidden = !item.IsHidden;
        try
        {
            launcherConfigService.SaveTools(ToolkitItems);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            item.IsHidden = !item.IsHidden;
            Status = $"Could not change visibility for {item.Title}: {exception.Message}";
            return;
        }
        // Keeps the open editor in step. Otherwise a later save of the clone would copy back the
        // old visibility.
        if (ReferenceEquals(item, editingTarget) && EditingTool is not null)
        {
            EditingTool.IsHidden = item.IsHidden;
        }

        // Search results skip hidden items, so they are rebuilt after any visibility change.
        RebuildSidebarSearchResults();
        RefreshLauncherFileStateWhenReady();
        Status = item.IsHidden
            ? $"Hid {item.Title}. Use Show hidden menu items to restore it."
            : $"Unhid {item.Title}.";
    }

    private bool? ShowEditDialog(LauncherTool item, string title)
    {
        // MakePortablePath is passed in so paths chosen in the dialog are stored in portable form.
        var dialog = new LauncherItemEditDialog(item, title, MakePortablePath)
        {
            Owner = DialogOwner.Current,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        return dialog.ShowDialog();
    }

    /// <summary>
    /// A null target means the top level of the toolkit and is always allowed. Any built-in target
    /// sets a status and is refused.
    /// </summary>
    private bool CanMutateTarget(LauncherTool? target)
    {
        if (target is not null && (target.Kind == LauncherItemKind.BuiltIn || IsBuiltInItem(target)))
        {
            Status = $"{target.Title} is a built-in utility. Add items under the USB toolkit instead.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Finds the collection a new item goes into. A group takes the item as a child. Any other item
    /// takes it as a sibling in its parent's collection, or at the top level when no parent is
    /// found. Example: targeting a tool inside group G adds the item to G.
    /// </summary>
    private ObservableCollection<LauncherTool> GetTargetChildren(LauncherTool? target)
    {
        if (target is null)
        {
            return ToolkitItems;
        }

        if (target.Kind == LauncherItemKind.Group)
        {
            return target.Children;
        }

        return FindParentChildren(ToolkitItems, target) ?? ToolkitItems;
    }

    private void SaveAndReload(string? selectTitle, string successStatus)
    {
        // Paths are normalized before writing, so the file holds them in portable form.
        NormalizePortablePaths(ToolkitItems);
        try
        {
            launcherConfigService.SaveTools(ToolkitItems);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The file is left as it was. The tree keeps the change, so a later save can still
            // write it; reloading here would show an empty menu when the drive is gone.
            Status = $"Could not save the menu: {exception.Message}";
            return;
        }

        // Reloads from the file after a successful write, so the rebuilt tree shows exactly what
        // was saved.
        allTools = launcherConfigService.LoadTools();
        RebuildLauncherTree();
        RefreshLauncherFileStateWhenReady();
        // Without a title, the first visible launchable item is selected. With a title, the first
        // match by title is chosen, with the same fallback.
        SelectedTool = selectTitle is null ? FirstVisibleLaunchable(ToolkitItems) : FindByTitle(ToolkitItems, selectTitle) ?? FirstVisibleLaunchable(ToolkitItems);
        Status = successStatus;
    }

    private void RefreshLauncherFileStateWhenReady()
    {
        // Icon and path refresh is skipped until deferred startup has completed.
        if (!isDeferredStartupComplete)
        {
            return;
        }

        RefreshLauncherFileState(ToolkitItems);
        OnPropertyChanged(nameof(SelectedToolPathStatus));
    }

    private void RefreshSelectedToolEditor()
    {
        // Only toolkit items get an editor. The clone keeps typed changes out of the tree until
        // they are saved.
        if (SelectedTool is { IsResponseShortcut: false } && !IsBuiltInItem(SelectedTool))
        {
            editingTarget = SelectedTool;
            EditingTool = CloneItem(SelectedTool);
        }
        else
        {
            editingTarget = null;
            EditingTool = null;
        }
    }

    private void TrackEditingToolKind()
    {
        // Remembers the current kind, so the handler can tell a real kind change from other
        // property changes.
        editingToolKind = EditingTool?.Kind;
        if (EditingTool is not null)
        {
            EditingTool.PropertyChanged += OnEditingToolPropertyChanged;
        }
    }

    private void OnEditingToolPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Ignores everything except a Kind change that differs from the remembered kind.
        if (e.PropertyName != nameof(LauncherTool.Kind) || EditingTool?.Kind == editingToolKind)
        {
            return;
        }

        editingToolKind = EditingTool?.Kind;
        OnPropertyChanged(nameof(IsEditingGroup));
        OnPropertyChanged(nameof(IsEditingLaunchItem));
        OnPropertyChanged(nameof(IsEditingWindowsApp));
        OnPropertyChanged(nameof(IsEditingPathBrowseVisible));
        // Switching to or from WindowsApp changes which preset applies, so the preset is matched
        // again.
        SyncSelectedWindowsAppPreset();
        RaiseEditCommandStates();
    }

    private void SaveSelectedToolEdit()
    {
        if (EditingTool is null)
        {
            Status = "Select a USB toolkit item to edit.";
            return;
        }

        // A blank or whitespace-only name is refused with a message box, and nothing is changed.
        if (string.IsNullOrWhiteSpace(EditingTool.Title))
        {
            TechKitMessageDialog.Show(DialogOwner.Current, "TechKit", "Name is required.", "", MessageBoxButton.OK);
            return;
        }

        // The trimmed title is used for the status text and for selecting the item after the
        // reload.
        var title = EditingTool.Title.Trim();
        if (isPendingLauncherAdd)
        {
            // Clones again so the editor object itself never becomes part of the tree.
            var item = CloneItem(EditingTool);
            // The sort order is computed again at save time, since siblings may have been added
            // after the draft was created.
            item.SortOrder = GetNextSortOrder(GetTargetChildren(pendingAddTarget));
            GetTargetChildren(pendingAddTarget).Add(item);
            pendingAddTarget = null;
            isPendingLauncherAdd = false;
            SaveAndReload(title, $"Added {title}.");
            return;
        }

        if (editingTarget is null)
        {
            Status = "Select a USB toolkit item to edit.";
            return;
        }

        // Copies the edited fields onto the real tree item, and SaveAndReload then persists it.
        CopyEditableFields(EditingTool, editingTarget);
        SaveAndReload(title, $"Updated {title}.");
    }

    /// <summary>
    /// A pending add drops the draft and moves the selection back to the first launchable item. An
    /// ordinary edit reloads the editor from a fresh clone of its target. With neither, only the
    /// status changes.
    /// </summary>
    private void CancelSelectedToolEdit()
    {
        if (isPendingLauncherAdd)
        {
            pendingAddTarget = null;
            isPendingLauncherAdd = false;
            SelectedTool = FirstVisibleLaunchable(ToolkitItems) ?? FirstVisibleLaunchable(BuiltInTools);
            EditingTool = null;
            Status = "Add Windows app cancelled.";
        }
        else if (editingTarget is not null)
        {
            EditingTool = CloneItem(editingTarget);
            Status = $"Cancelled edits for {editingTarget.Title}.";
        }
        else
        {
            Status = "No edit to cancel.";
        }
    }
}
