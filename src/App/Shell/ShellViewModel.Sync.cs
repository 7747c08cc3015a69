using System.ComponentModel;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using TechKit.App.Launcher;

namespace TechKit.App.Shell;

public sealed partial class ShellViewModel : INotifyPropertyChanged
{
    private void ExportConfig()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Export TechKit config",
            Filter = "TechKit config|techkit-tools.json|JSON files|*.json|All files|*.*",
            InitialDirectory = toolkitRootService.ToolkitRoot,
            FileName = "techkit-tools.json",
            DefaultExt = ".json"
        };

        if (dialog.ShowDialog(DialogOwner.Current) != true)
        {
            Status = "Export config cancelled.";
            return;
        }

        try
        {
            // The menu is written as it stands in memory, with the same format as the config file,
            // so the export can be imported on another TechKit.
            launcherConfigService.SaveToolsTo(dialog.FileName, ToolkitItems);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = "Could not export config: " + ex.Message;
            return;
        }

        Status = "Exported toolkit menu to " + dialog.FileName + ".";
    }

    /// <summary>
    /// Shows what a sync with the other copy would do. Nothing is copied or written.
    /// </summary>
    private void PreviewToolkitSync()
    {
        if (PlanToolkitSync() is not { } plan)
        {
            return;
        }

        var (otherRoot, comparison, toOther, fromOther) = plan;
        var preview = BuildToolkitSyncPreview(comparison, toOther, fromOther);
        var pathCount = comparison.ReferencedPortablePaths.Count;
        var paths = $"{pathCount} portable path{(pathCount == 1 ? "" : "s")}";
        TechKitMessageDialog.Show(DialogOwner.Current, "Sync preview",
            "This TechKit compared with " + otherRoot,
            preview.Length > 0
                ? preview + paths + " checked. Preview only; nothing was copied."
                : $"Both copies have every file this menu uses ({paths}), and the menus match.");
        Status = $"Sync preview: {toOther.Count} to copy to {otherRoot}, " +
            $"{fromOther.Count} to copy from it, {comparison.MissingBoth.Count} missing in both.";
    }

    /// <summary>
    /// Makes the other copy match this one: the files this menu uses that the other lacks are
    /// added there, and this menu replaces the other's. Files already on the other copy are never
    /// overwritten or deleted.
    /// </summary>
    private void SyncToolkitToOther()
    {
        if (PlanToolkitSync() is not { } plan)
        {
            return;
        }

        var (otherRoot, comparison, toOther, fromOther) = plan;
        var currentRoot = toolkitRootService.ToolkitRoot;
        if (TechKitMessageDialog.Show(DialogOwner.Current, "Sync to the other copy",
            $"Copy this menu and {toOther.Count} missing file{(toOther.Count == 1 ? "" : "s")} to {otherRoot}?",
            BuildToolkitSyncPreview(comparison, toOther, fromOther) +
            "The other copy's menu is replaced by this one. Files are only added; nothing on the other copy is overwritten or deleted.",
            MessageBoxButton.YesNo) != MessageBoxResult.Yes)
        {
            Status = "Sync cancelled.";
            return;
        }

        try
        {
            var copied = CopyPlannedFiles(currentRoot, otherRoot, toOther, _ => { });
            // As in a TechKit update, a clone of the menu is normalized so paths into this copy's
            // folder are written relative; the menu in use here is not changed.
            var tools = ToolkitItems.Select(CloneItem).ToList();
            ApplyPortablePathChanges(tools);
            launcherConfigService.SaveToolsTo(Path.Combine(otherRoot, "techkit-tools.json"), tools);
            Status = $"Synced to {otherRoot}: {copied} file{(copied == 1 ? "" : "s")} copied, menu replaced.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = "Sync to the other TechKit failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Copies from the other copy the files this menu uses that are missing here, with the rest
    /// of their tool folders. Existing files here are kept, and volatile files are skipped.
    /// </summary>
    private async Task CopyToolsFromOtherAsync()
    {
        var otherRoot = DetectOtherToolkitRoot();
        if (otherRoot is null)
        {
            return;
        }

        var currentRoot = toolkitRootService.ToolkitRoot;
        MissingToolFilePlan plan;
        try
        {
            plan = BuildMissingToolFilePlan(otherRoot, CompareToolkitWith(otherRoot));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = "Could not compare with the other TechKit: " + ex.Message;
            return;
        }

        var skipped = plan.SkippedVolatileFiles > 0
            ? $" {plan.SkippedVolatileFiles} log or temporary file{(plan.SkippedVolatileFiles == 1 ? "" : "s")} skipped."
            : "";
        if (plan.FilesToCopy.Count == 0)
        {
            Status = "No missing tool files to copy from " + otherRoot + "." + skipped;
            return;
        }

        if (TechKitMessageDialog.Show(DialogOwner.Current, "Copy tools from the other copy",
            $"Copy {plan.FilesToCopy.Count} missing file{(plan.FilesToCopy.Count == 1 ? "" : "s")} from {otherRoot}?",
            BuildGroupedPathPreview("Files to copy", plan.FilesToCopy) +
            (skipped.Length > 0 ? skipped.TrimStart() + Environment.NewLine + Environment.NewLine : "") +
            "Only files missing here are copied. The menu is not changed.",
            MessageBoxButton.YesNo) != MessageBoxResult.Yes)
        {
            Status = "Copy tools cancelled.";
            return;
        }

        IsBusy = true;
        BusyOverlayBlocksInput = true;
        BusyOverlayTitle = "Copying tools";
        BusyOverlayDetailText = "Preparing copy...";
        try
        {
            var copied = await Task.Run(() => CopyPlannedFiles(otherRoot, currentRoot, plan.FilesToCopy, UpdateBusyOverlayDetail));
            // Items whose files just arrived stop showing as missing.
            RefreshLauncherFileStateWhenReady();
            Status = $"Copied {copied} tool file{(copied == 1 ? "" : "s")} from {otherRoot}." + skipped;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = "Copy tools failed: " + ex.Message;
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
    /// Checks each portable path this menu uses against both roots, and compares the two menus
    /// item by item. When the other menu is missing or unreadable, the menus are not compared and
    /// ConfigCompareWarning says why.
    /// </summary>
    private ToolkitSyncComparison CompareToolkitWith(string otherRoot)
    {
        var currentRoot = toolkitRootService.ToolkitRoot;
        var referenced = GetReferencedPortablePaths(ToolkitItems)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Each path is looked up once on each copy.
        var found = referenced
            .Select(path => (Path: path, Here: ToolkitPathExists(currentRoot, path), There: ToolkitPathExists(otherRoot, path)))
            .ToList();
        var copyFromOther = found.Where(item => !item.Here && item.There).Select(item => item.Path).ToList();
        var copyToOther = found.Where(item => item.Here && !item.There).Select(item => item.Path).ToList();
        var missingBoth = found.Where(item => !item.Here && !item.There).Select(item => item.Path).ToList();
        var ownedFolderCopyToOther = GetOwnedFolderFiles(currentRoot, referenced)
            .Where(path => !IsVolatileToolFile(path) &&
                           !File.Exists(Path.Combine(otherRoot, path)) &&
                           !copyToOther.Contains(path, StringComparer.OrdinalIgnoreCase))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();

        IReadOnlyList<MenuSyncItem> menuOnlyInCurrent = [];
        IReadOnlyList<MenuSyncItem> menuOnlyInOther = [];
        var warning = "";
        var otherConfig = Path.Combine(otherRoot, "techkit-tools.json");
        if (!File.Exists(otherConfig))
        {
            warning = "The other copy has no techkit-tools.json, so the menus were not compared.";
        }
        else
        {
            try
            {
                var currentItems = GetMenuSyncItems(ToolkitItems, "").ToList();
                var otherItems = GetMenuSyncItems(launcherConfigService.LoadToolsFromFile(otherConfig), "").ToList();
                var currentKeys = currentItems.Select(item => item.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var otherKeys = otherItems.Select(item => item.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
                menuOnlyInCurrent = currentItems.Where(item => !otherKeys.Contains(item.Key)).ToList();
                menuOnlyInOther = otherItems.Where(item => !currentKeys.Contains(item.Key)).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                warning = "Could not read the other copy's menu, so the menus were not compared: " + ex.Message;
            }
        }

        return new ToolkitSyncComparison(referenced, copyFromOther, copyToOther, ownedFolderCopyToOther, missingBoth, menuOnlyInCurrent, menuOnlyInOther, warning);
    }

    /// <summary>
    /// Compares with the other copy and lists the files Sync would copy each way. Null when there
    /// is no other copy or the comparison fails; Status then says why.
    /// </summary>
    private (string OtherRoot, ToolkitSyncComparison Comparison, List<string> ToOther, IReadOnlyList<string> FromOther)? PlanToolkitSync()
    {
        var otherRoot = DetectOtherToolkitRoot();
        if (otherRoot is null)
        {
            return null;
        }

        try
        {
            var comparison = CompareToolkitWith(otherRoot);
            return (otherRoot, comparison, BuildSyncToOtherFiles(comparison), BuildMissingToolFilePlan(otherRoot, comparison).FilesToCopy);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = "Could not compare with the other TechKit: " + ex.Message;
            return null;
        }
    }

    /// <summary>
    /// The files Sync adds to the other copy: those of the paths found only here (none of them
    /// exists there), less volatile ones, plus this copy's tool-folder files the other lacks.
    /// </summary>
    private List<string> BuildSyncToOtherFiles(ToolkitSyncComparison comparison)
    {
        return ExpandToolkitFiles(toolkitRootService.ToolkitRoot, comparison.CopyToOther)
            .Where(path => !IsVolatileToolFile(path))
            .Concat(comparison.OwnedFolderCopyToOther)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The files to bring over are those of the paths found only on the other copy, plus the
    /// other copy's tool folders for every path this menu uses, less what already exists here.
    /// </summary>
    private MissingToolFilePlan BuildMissingToolFilePlan(string otherRoot, ToolkitSyncComparison comparison)
    {
        var currentRoot = toolkitRootService.ToolkitRoot;
        var missing = ExpandToolkitFiles(otherRoot, comparison.CopyFromOther)
            .Concat(GetOwnedFolderFiles(otherRoot, comparison.ReferencedPortablePaths))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(path => !File.Exists(Path.Combine(currentRoot, path)))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();
        return new MissingToolFilePlan(missing.Where(path => !IsVolatileToolFile(path)).ToList(), missing.Count(IsVolatileToolFile));
    }

    private static string BuildToolkitSyncPreview(ToolkitSyncComparison comparison, IReadOnlyList<string> copyToOther, IReadOnlyList<string> copyFromOther)
    {
        return BuildPreviewSection("Copy to the other copy", copyToOther) +
            BuildPreviewSection("Missing here, found on the other copy", copyFromOther) +
            BuildPreviewSection("Missing on both copies", comparison.MissingBoth) +
            BuildMenuPreviewSection("Menu items only in this copy", comparison.MenuOnlyInCurrent) +
            BuildMenuPreviewSection("Menu items only in the other copy", comparison.MenuOnlyInOther) +
            (comparison.ConfigCompareWarning.Length > 0 ? comparison.ConfigCompareWarning + Environment.NewLine + Environment.NewLine : "");
    }

    /// <summary>
    /// One entry per menu item, groups included, keyed by its place in the tree, its kind and its
    /// normalized path, so a moved, renamed or repointed item counts as different. Response
    /// shortcuts are left out because every load adds them.
    /// </summary>
    private IEnumerable<MenuSyncItem> GetMenuSyncItems(IEnumerable<LauncherTool> tools, string parentTitle)
    {
        foreach (var tool in tools.Where(tool => !tool.IsResponseShortcut))
        {
            var title = parentTitle.Length == 0 ? tool.Title.Trim() : parentTitle + " > " + tool.Title.Trim();
            var path = string.IsNullOrWhiteSpace(tool.Path) ? "" : NormalizeImportedPath(tool.Path);
            var detail = tool.IsGroup ? "group" : path.Length > 0 ? path : tool.Website ?? tool.Kind.ToString();
            yield return new MenuSyncItem($"{title}|{tool.Kind}|{path}", title, detail);

            foreach (var child in GetMenuSyncItems(tool.Children, title))
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// A path at least two levels down, such as Tools\Name\tool.exe or the folder Tools\Name,
    /// owns the folder Tools\Name, since a tool usually needs the files beside it. A file directly
    /// in a top-level folder owns nothing more than itself.
    /// </summary>
    private static IEnumerable<string> GetOwnedFolderFiles(string root, IEnumerable<string> referencedPaths)
    {
        var folders = referencedPaths
            .Select(path => path.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries))
            .Where(segments => segments.Length >= 2)
            .Select(segments => Path.Combine(segments[0], segments[1]))
            .Where(folder => Directory.Exists(Path.Combine(root, folder)))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        return ExpandToolkitFiles(root, folders);
    }

    /// <summary>
    /// A file gives itself and a folder gives every file below it, all relative to the root. A
    /// path that exists as neither gives nothing.
    /// </summary>
    private static IEnumerable<string> ExpandToolkitFiles(string root, IEnumerable<string> relativePaths)
    {
        foreach (var relativePath in relativePaths)
        {
            var fullPath = Path.GetFullPath(Path.Combine(root, relativePath));
            if (File.Exists(fullPath))
            {
                yield return Path.GetRelativePath(root, fullPath);
            }
            else if (Directory.Exists(fullPath))
            {
                foreach (var file in Directory.EnumerateFiles(fullPath, "*", SearchOption.AllDirectories))
                {
                    yield return Path.GetRelativePath(root, file);
                }
            }
        }
    }

    /// <summary>
    /// Logs, temporary files, crash dumps and Explorer's folder files change while tools run, so
    /// they are not carried from one copy to the other.
    /// </summary>
    private static bool IsVolatileToolFile(string relativePath)
    {
        var name = Path.GetFileName(relativePath);
        return name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase) ||
            Path.GetExtension(name).ToLowerInvariant() is ".log" or ".tmp" or ".temp" or ".dmp" or ".etl" or ".lock";
    }
}
