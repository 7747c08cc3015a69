/*
 * Manages the shell view model's toolkit paths and its editable launcher tree. One part finds a
 * single counterpart TechKit copy: an installed copy, or a portable copy at a drive root. Another
 * part finds which configured paths point into the toolkit's sync folders. A third rewrites item
 * paths to toolkit-relative form, after a Yes/No preview when the user asks. The rest edits the
 * tree in memory: clone, copy edited fields, find, remove, and drag-and-drop with sort-order
 * reindexing. It also builds the fixed Windows utilities group. The members share ToolkitItems,
 * BuiltInTools, Status and toolkitRootService, and results are persisted through SaveAndReload.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using TechKit.App.Launcher;
using TechKit.App.Shell.WindowSettings;

namespace TechKit.App.Shell;

public sealed partial class ShellViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Returns the one counterpart copy, or null with Status explaining why. When IsLocalInstall is
    /// false, the counterpart is an installed copy. Otherwise it is a portable copy found at a
    /// drive root. Zero or several candidates both give null, so the caller never has to choose
    /// between copies.
    /// </summary>
    private string? DetectOtherToolkitRoot()
    {
        if (!toolkitRootService.IsLocalInstall)
        {
            // ToList runs the lazy candidate iterator only once, so its file-existence checks are
            // not repeated by Count and the indexer.
            var installedRoots = GetInstalledToolkitRootCandidates().ToList();

            if (installedRoots.Count == 0)
            {
                Status = "No local TechKit installation found.";
                return null;
            }

            if (installedRoots.Count > 1)
            {
                Status = "Multiple installed TechKit folders found; remove extras before previewing sync: " +
                    string.Join(", ", installedRoots);
                return null;
            }

            return installedRoots[0];
        }

        // The current root is normalized the same way as each candidate, so "E:\TechKit" and
        // "E:\TechKit\" compare equal.
        var currentRoot = FormatDirectoryRoot(toolkitRootService.ToolkitRoot);
        // Only drives that are ready are probed. Only a "TechKit" folder directly under a drive
        // root counts, and it needs both TechKit.exe and techkit-tools.json. The running copy and
        // any installed copy are excluded, so neither is offered as its own portable counterpart.
        var roots = DriveInfo.GetDrives()
            .Where(drive => drive.IsReady)
            .Select(drive => Path.Combine(drive.RootDirectory.FullName, "TechKit"))
            .Where(root =>
                File.Exists(Path.Combine(root, "TechKit.exe")) &&
                File.Exists(Path.Combine(root, "techkit-tools.json")) &&
                !string.Equals(FormatDirectoryRoot(root), currentRoot, StringComparison.OrdinalIgnoreCase) &&
                !IsInstalledToolkitRoot(root))
            .ToList();

        if (roots.Count == 0)
        {
            Status = "No portable TechKit found.";
            return null;
        }

        if (roots.Count > 1)
        {
            Status = "Multiple portable TechKit folders found; remove extras before previewing sync: " + string.Join(", ", roots);
            return null;
        }

        return roots[0];
    }

    /// <summary>
    /// Compares both sides in their FormatDirectoryRoot form and ignores case, so differences in
    /// trailing separators or letter case do not hide a match.
    /// </summary>
    private static bool IsInstalledToolkitRoot(string root)
    {
        return GetInstalledToolkitRootCandidates()
            .Any(installedRoot => string.Equals(
                FormatDirectoryRoot(installedRoot),
                FormatDirectoryRoot(root),
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Yields candidates lazily in a fixed order: first the registered install root, but only if
    /// TechKit.exe is present there. After that it yields a "TechKit" folder under each Program
    /// Files location that contains TechKit.exe. Paths may repeat across calls but not within one
    /// enumeration.
    /// </summary>
    private static IEnumerable<string> GetInstalledToolkitRootCandidates()
    {
        var registered = ToolkitRootService.RegisteredInstallRoot;
        if (registered is not null && File.Exists(Path.Combine(registered, "TechKit.exe")))
        {
            yield return registered;
        }

        // Blank results are dropped, and Distinct stops the same folder being probed twice when
        // both special folders resolve to one path.
        var programRoots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        }.Where(root => !string.IsNullOrWhiteSpace(root)).Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (var programRoot in programRoots)
        {
            var candidate = Path.Combine(programRoot!, "TechKit");
            // Skips the registered root here because it was already yielded above.
            if (string.Equals(candidate, registered, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (File.Exists(Path.Combine(candidate, "TechKit.exe")))
            {
                yield return candidate;
            }
        }
    }

    /// <summary>
    /// Flattens the whole item tree depth-first and returns toolkit-relative paths taken from each
    /// item's Path, WorkingDirectory and icon file. Duplicates are not removed.
    /// </summary>
    private IEnumerable<string> GetReferencedPortablePaths(IEnumerable<LauncherTool> tools)
    {
        foreach (var tool in tools)
        {
            foreach (var path in GetReferencedPortablePaths(tool))
            {
                yield return path;
            }
        }
    }

    private IEnumerable<string> GetReferencedPortablePaths(LauncherTool tool)
    {
        if (TryGetPortableReference(tool.Path, out var toolPath) && toolPath is not null)
        {
            yield return toolPath;
        }

        if (TryGetPortableReference(tool.WorkingDirectory, out var workingDirectory) && workingDirectory is not null)
        {
            yield return workingDirectory;
        }

        // Only the file part of the icon location is checked. The icon index does not matter when
        // deciding what to sync.
        if (!string.IsNullOrWhiteSpace(tool.IconPath))
        {
            var icon = IconLocation.Parse(tool.IconPath);
            if (icon is not null && TryGetPortableReference(icon.Path, out var iconPath) && iconPath is not null)
            {
                yield return iconPath;
            }
        }

        // Children are visited after the item's own fields, so a group's references come before
        // those of its members.
        foreach (var child in tool.Children)
        {
            foreach (var path in GetReferencedPortablePaths(child))
            {
                yield return path;
            }
        }
    }

    /// <summary>
    /// Accepts a value only if it becomes a relative path inside one of the whitelisted top-level
    /// folders. Blank values, Windows system paths, fully qualified results, results that do not
    /// look relative, and results starting with ".." are all rejected. For example,
    /// "..\Other\x.exe" fails on the ".." test, and "%WinDir%\notepad.exe" fails before it is
    /// normalized.
    /// </summary>
    private bool TryGetPortableReference(string? value, out string? relativePath)
    {
        relativePath = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();
        // System references are checked before normalizing, so a Windows path is never passed to
        // the mapping step. They are checked again afterwards in case normalization produced one.
        if (IsWindowsSystemReference(trimmed))
        {
            return false;
        }

        var normalized = NormalizeImportedPath(trimmed);

        if (Path.IsPathFullyQualified(normalized) ||
            !ToolkitRootService.LooksLikeRelativePath(normalized) ||
            normalized.StartsWith("..", StringComparison.Ordinal) ||
            IsWindowsSystemReference(normalized) ||
            !IsToolkitSyncCandidate(normalized))
        {
            return false;
        }

        relativePath = normalized;
        return true;
    }

    /// <summary>
    /// Case-insensitive whitelist of the first path segment. "tools\a\a.exe" qualifies, but
    /// "Downloads\a.exe" does not.
    /// </summary>
    private static bool IsToolkitSyncCandidate(string relativePath)
    {
        var firstSegment = GetFirstPathSegment(relativePath);

        return firstSegment.Equals("Tools", StringComparison.OrdinalIgnoreCase) ||
            firstSegment.Equals("Config", StringComparison.OrdinalIgnoreCase) ||
            firstSegment.Equals("Evidence", StringComparison.OrdinalIgnoreCase) ||
            firstSegment.Equals("Scripts", StringComparison.OrdinalIgnoreCase) ||
            firstSegment.Equals("Customers", StringComparison.OrdinalIgnoreCase) ||
            firstSegment.Equals("Notes", StringComparison.OrdinalIgnoreCase) ||
            firstSegment.Equals("Jobs", StringComparison.OrdinalIgnoreCase) ||
            firstSegment.Equals("Backups", StringComparison.OrdinalIgnoreCase) ||
            firstSegment.Equals("WDC", StringComparison.OrdinalIgnoreCase) ||
            firstSegment.Equals("Windows_Repair_Toolbox", StringComparison.OrdinalIgnoreCase) ||
            firstSegment.Equals("Windows Repair Toolbox", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Works in two stages. The first is a literal test for environment-variable prefixes that name
    /// the Windows folder. The second expands variables and, if the result is fully qualified,
    /// tests whether it lies under the Windows special folder. A relative path such as
    /// "Tools\x.exe" returns false.
    /// </summary>
    private static bool IsWindowsSystemReference(string path)
    {
        var trimmed = path.Trim();
        if (trimmed.StartsWith("%SystemRoot%", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("%WinDir%", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("%SystemDrive%\\Windows", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("%SystemDrive%/Windows", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var expanded = Environment.ExpandEnvironmentVariables(trimmed);
        if (!Path.IsPathFullyQualified(expanded))
        {
            return false;
        }

        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        return !string.IsNullOrWhiteSpace(windows) && ToolkitRootService.IsUnderRoot(expanded, windows);
    }

    /// <summary>
    /// Leading separators are removed first, so "\Tools\x.exe" gives "Tools". A path with no
    /// separator is returned whole, and an empty string gives an empty string.
    /// </summary>
    private static string GetFirstPathSegment(string path)
    {
        var trimmed = path.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var separatorIndex = trimmed.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]);
        return separatorIndex < 0 ? trimmed : trimmed[..separatorIndex];
    }

    /// <summary>
    /// The combined path is resolved to an absolute path, and the check succeeds for either a file
    /// or a directory.
    /// </summary>
    private static bool ToolkitPathExists(string toolkitRoot, string relativePath)
    {
        var fullPath = Path.GetFullPath(Path.Combine(toolkitRoot, relativePath));
        return File.Exists(fullPath) || Directory.Exists(fullPath);
    }

    /// <summary>
    /// Returns "" for an empty list so callers can concatenate sections freely. Otherwise it shows
    /// at most 8 indented paths; for 11 paths that is 8 lines plus "...and 3 more". The section
    /// ends with a blank line to separate it from the next one.
    /// </summary>
    private static string BuildPreviewSection(string title, IReadOnlyList<string> paths)
    {
        if (paths.Count == 0)
        {
            return "";
        }

        var shown = string.Join(Environment.NewLine, paths.Take(8).Select(path => "  " + path));
        var suffix = paths.Count > 8 ? $"{Environment.NewLine}  ...and {paths.Count - 8} more" : "";
        return $"{title}:{Environment.NewLine}{shown}{suffix}{Environment.NewLine}{Environment.NewLine}";
    }

    /// <summary>
    /// Summarizes paths by first folder instead of listing them. The largest groups come first, and
    /// ties are ordered by name. For example, 5 paths under Tools and 2 under Config give "Tools:
    /// 5" then "Config: 2". At most 8 groups are shown.
    /// </summary>
    private static string BuildGroupedPathPreview(string title, IReadOnlyList<string> paths)
    {
        if (paths.Count == 0)
        {
            return "";
        }

        var groups = paths.GroupBy(GetFirstPathSegment, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .Select(group => $"  {group.Key}: {group.Count()}")
            .ToList();

        // Grouping is done again here only to count distinct folders. A generic "more folders"
        // line is added when there are more than 8.
        var more = paths.GroupBy(GetFirstPathSegment, StringComparer.OrdinalIgnoreCase).Count() > 8
            ? Environment.NewLine + "  ...and more folders"
            : "";
        return $"{title}:{Environment.NewLine}{string.Join(Environment.NewLine, groups)}{more}{Environment.NewLine}{Environment.NewLine}";
    }

    /// <summary>
    /// Same layout and 8-item limit as BuildPreviewSection, but each line shows a menu item's title
    /// and detail.
    /// </summary>
    private static string BuildMenuPreviewSection(string title, IReadOnlyList<MenuSyncItem> items)
    {
        if (items.Count == 0)
        {
            return "";
        }

        var shown = string.Join(Environment.NewLine, items.Take(8).Select(item => $"  {item.Title} - {item.Detail}"));
        var suffix = items.Count > 8 ? $"{Environment.NewLine}  ...and {items.Count - 8} more" : "";
        return $"{title}:{Environment.NewLine}{shown}{suffix}{Environment.NewLine}{Environment.NewLine}";
    }

    private static string FormatDirectoryRoot(string directory)
    {
        // Gives a full path with exactly one trailing separator, so "C:\TechKit" and
        // "C:\TechKit\\" both become "C:\TechKit\". A relative input is resolved against the
        // current directory.
        return Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// Differs from NormalizeImportedPath only in passing mapOtherCopyPaths as false.
    /// NormalizePortablePaths uses it.
    /// </summary>
    private string MakePortablePath(string path)
    {
        return toolkitRootService.MakeToolkitRelativePath(path, mapOtherCopyPaths: false);
    }

    /// <summary>
    /// Passes mapOtherCopyPaths as true. The reference scan, the change preview and the applied
    /// rewrite all use it, so the applied rewrite matches what was previewed.
    /// </summary>
    private string NormalizeImportedPath(string path)
    {
        return toolkitRootService.MakeToolkitRelativePath(path, mapOtherCopyPaths: true);
    }

    private void NormalizePortablePathsWithConfirmation()
    {
        // The changes are collected once, and that one list supplies both the count and the
        // preview lines.
        var changes = GetPortablePathChanges(ToolkitItems).ToList();
        if (changes.Count == 0)
        {
            Status = "No absolute toolkit paths need normalizing.";
            return;
        }

        var preview = string.Join(Environment.NewLine, changes
            .Take(8)
            .Select(change => $"{change.ItemTitle} {change.FieldName}: {change.OldValue} -> {change.NewValue}"));
        var suffix = changes.Count > 8 ? $"{Environment.NewLine}...and {changes.Count - 8} more." : "";
        // The dialog shows up to 8 "title field: old -> new" lines and the config file name.
        // Nothing is changed unless the user answers Yes.
        var result = TechKitMessageDialog.Show(
            DialogOwner.Current,
            "Normalize toolkit paths",
            $"Normalize {changes.Count} toolkit path{(changes.Count == 1 ? "" : "s")} in {Path.GetFileName(launcherConfigService.ConfigPath)}?",
            $"{preview}{suffix}{Environment.NewLine}{Environment.NewLine}This only rewrites config paths. It does not copy, delete, or move tools.",
            MessageBoxButton.YesNo);

        if (result != MessageBoxResult.Yes)
        {
            Status = "Normalize paths cancelled.";
            return;
        }

        // Applies the rewrite to the live items and then persists it. The same count used in the
        // question goes into the status text.
        ApplyPortablePathChanges(ToolkitItems);
        SaveAndReload(SelectedTool?.Title, $"Normalized {changes.Count} toolkit path{(changes.Count == 1 ? "" : "s")}.");
    }

    /// <summary>
    /// Walks the tree in the same order as GetReferencedPortablePaths, but returns before/after
    /// pairs for every field whose normalized form differs, whichever folder it is in.
    /// </summary>
    private IEnumerable<PathNormalizationChange> GetPortablePathChanges(IEnumerable<LauncherTool> tools)
    {
        foreach (var tool in tools)
        {
            foreach (var change in GetPortablePathChanges(tool))
            {
                yield return change;
            }
        }
    }

    private IEnumerable<PathNormalizationChange> GetPortablePathChanges(LauncherTool tool)
    {
        if (TryGetPathChange(tool.Title, "Path", tool.Path, out var pathChange) && pathChange is not null)
        {
            yield return pathChange;
        }

        if (TryGetPathChange(tool.Title, "Working directory", tool.WorkingDirectory, out var workingDirectoryChange) && workingDirectoryChange is not null)
        {
            yield return workingDirectoryChange;
        }

        if (!string.IsNullOrWhiteSpace(tool.IconPath))
        {
            var icon = IconLocation.Parse(tool.IconPath);
            if (icon is not null && TryGetPathChange(tool.Title, "Icon", icon.Path, out var iconPathChange) && iconPathChange is not null)
            {
                // The icon index is kept. Index 0 is written as a bare path, and any other index
                // is written through IconLocation.Format. OldValue is replaced with the full icon
                // string, so the preview shows exactly what the config holds.
                var newIconValue = icon.Index == 0
                    ? iconPathChange.NewValue
                    : IconLocation.Format(iconPathChange.NewValue, icon.Index);

                yield return iconPathChange with { OldValue = tool.IconPath, NewValue = newIconValue };
            }
        }

        foreach (var child in tool.Children)
        {
            foreach (var change in GetPortablePathChanges(child))
            {
                yield return change;
            }
        }
    }

    /// <summary>
    /// Comparing with the trimmed original and ignoring case means whitespace or letter case alone
    /// never counts as a change. OldValue still records the untrimmed text.
    /// </summary>
    private bool TryGetPathChange(string itemTitle, string fieldName, string? value, out PathNormalizationChange? change)
    {
        change = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = NormalizeImportedPath(value);
        if (string.Equals(value.Trim(), normalized, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        change = new PathNormalizationChange(itemTitle, fieldName, value, normalized);
        return true;
    }

    /// <summary>
    /// Changes items in place, recursively. It rewrites every non-blank Path, WorkingDirectory and
    /// icon path with the same normalization the preview used.
    /// </summary>
    private void ApplyPortablePathChanges(IEnumerable<LauncherTool> tools)
    {
        foreach (var tool in tools)
        {
            if (!string.IsNullOrWhiteSpace(tool.Path))
            {
                tool.Path = NormalizeImportedPath(tool.Path);
            }

            if (!string.IsNullOrWhiteSpace(tool.WorkingDirectory))
            {
                tool.WorkingDirectory = NormalizeImportedPath(tool.WorkingDirectory);
            }

            if (!string.IsNullOrWhiteSpace(tool.IconPath))
            {
                var icon = IconLocation.Parse(tool.IconPath);
                if (icon is not null)
                {
                    var normalizedPath = NormalizeImportedPath(icon.Path);
                    // Keeps the icon index in the same way as the preview step.
                    tool.IconPath = icon.Index == 0 ? normalizedPath : IconLocation.Format(normalizedPath, icon.Index);
                }
            }

            ApplyPortablePathChanges(tool.Children);
        }
    }

    /// <summary>
    /// Same in-place walk as ApplyPortablePathChanges, but it uses MakePortablePath and writes a
    /// nonzero icon index as "path,index".
    /// </summary>
    private void NormalizePortablePaths(IEnumerable<LauncherTool> tools)
    {
        foreach (var tool in tools)
        {
            if (!string.IsNullOrWhiteSpace(tool.Path))
            {
                tool.Path = MakePortablePath(tool.Path);
            }

            if (!string.IsNullOrWhiteSpace(tool.WorkingDirectory))
            {
                tool.WorkingDirectory = MakePortablePath(tool.WorkingDirectory);
            }

            if (!string.IsNullOrWhiteSpace(tool.IconPath))
            {
                var icon = IconLocation.Parse(tool.IconPath);
                if (icon is not null)
                {
                    var normalizedPath = MakePortablePath(icon.Path);
                    tool.IconPath = icon.Index == 0 ? normalizedPath : $"{normalizedPath},{icon.Index}";
                }
            }

            NormalizePortablePaths(tool.Children);
        }
    }

    /// <summary>
    /// Makes a deep copy of the tree. Tags gets a new array, and Children gets a new collection of
    /// recursively cloned items, so editing the copy's lists leaves the original tree alone.
    /// </summary>
    private static LauncherTool CloneItem(LauncherTool item)
    {
        return new LauncherTool
        {
            Title = item.Title,
            Kind = item.Kind,
            ResponseShortcut = item.ResponseShortcut,
            BuiltInIcon = item.BuiltInIcon,
            IconPath = item.IconPath,
            Path = item.Path,
            Arguments = item.Arguments,
            WorkingDirectory = item.WorkingDirectory,
            Website = item.Website,
            RunAsAdministrator = item.RunAsAdministrator,
            IsHidden = item.IsHidden,
            IsExpanded = item.IsExpanded,
            Notes = item.Notes,
            SortOrder = item.SortOrder,
            Tags = item.Tags.ToArray(),
            Children = new ObservableCollection<LauncherTool>(item.Children.Select(CloneItem))
        };
    }

    /// <summary>
    /// Copies only the user-editable fields, trimmed, and turns blank optional fields into null.
    /// ResponseShortcut, IsExpanded, SortOrder, Tags and Children are not copied, so the target
    /// keeps its position, tags and subtree.
    /// </summary>
    private static void CopyEditableFields(LauncherTool source, LauncherTool target)
    {
        target.Title = source.Title.Trim();
        target.Kind = source.Kind;
        // A blank BuiltInIcon falls back to letters derived from the title, for example "Disk
        // Cleanup" gives "DC".
        target.BuiltInIcon = string.IsNullOrWhiteSpace(source.BuiltInIcon) ? CreateTextIcon(source.Title) : source.BuiltInIcon.Trim();
        target.IconPath = NormalizeOptional(source.IconPath);
        target.Path = source.Path.Trim();
        target.Arguments = NormalizeOptional(source.Arguments);
        target.WorkingDirectory = NormalizeOptional(source.WorkingDirectory);
        target.Website = NormalizeOptional(source.Website);
        target.Notes = NormalizeOptional(source.Notes);
        target.RunAsAdministrator = source.RunAsAdministrator;
        target.IsHidden = source.IsHidden;
    }

    /// <summary>
    /// "  " becomes null and " a " becomes "a".
    /// </summary>
    private static string? NormalizeOptional(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Tries the current level first and then recurses. It stops after the first removal and
    /// returns false if the target is nowhere in the tree.
    /// </summary>
    private static bool RemoveFromTree(ObservableCollection<LauncherTool> items, LauncherTool target)
    {
        if (items.Remove(target))
        {
            return true;
        }

        foreach (var item in items)
        {
            if (RemoveFromTree(item.Children, target))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Pre-order search ignoring case: an item is tested before its children. When titles repeat,
    /// the first match found wins.
    /// </summary>
    private static LauncherTool? FindByTitle(IEnumerable<LauncherTool> items, string title)
    {
        foreach (var item in items)
        {
            if (item.Title.Equals(title, StringComparison.OrdinalIgnoreCase))
            {
                return item;
            }

            var child = FindByTitle(item.Children, title);
            if (child is not null)
            {
                return child;
            }
        }

        return null;
    }

    /// <summary>
    /// The second test also covers the built-in group itself, whose Kind is Group rather than
    /// BuiltIn.
    /// </summary>
    private bool IsBuiltInItem(LauncherTool item) => item.Kind == LauncherItemKind.BuiltIn || ContainsReference(BuiltInTools, item);

    /// <summary>
    /// Matches by object identity rather than equality, and searches the whole subtree.
    /// </summary>
    private static bool ContainsReference(IEnumerable<LauncherTool> items, LauncherTool target)
    {
        foreach (var item in items)
        {
            if (ReferenceEquals(item, target) || ContainsReference(item.Children, target))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the collection that directly holds the target: the root list or some item's
    /// Children. It returns null when the target is not in that tree.
    /// </summary>
    private static ObservableCollection<LauncherTool>? FindParentChildren(ObservableCollection<LauncherTool> items, LauncherTool target)
    {
        foreach (var item in items)
        {
            if (ReferenceEquals(item, target))
            {
                return items;
            }

            var parent = FindParentChildren(item.Children, target);
            if (parent is not null)
            {
                return parent;
            }
        }

        return null;
    }

    /// <summary>
    /// Decides whether a drag is valid. Built-in items and items outside the editable tree can
    /// never move. Each drop mode then adds its own rule.
    /// </summary>
    public bool CanDropLauncherTool(LauncherTool source, LauncherTool? target, LauncherDropMode dropMode)
    {
        if (IsBuiltInItem(source))
        {
            return false;
        }

        var sourceParent = FindParentChildren(ToolkitItems, source);
        if (sourceParent is null)
        {
            return false;
        }

        if (dropMode == LauncherDropMode.RootEnd)
        {
            // RootEnd is allowed unless the source is already the last root item. With root [A,
            // B], dropping B gives false, dropping A gives true, and dropping an item from inside
            // a group also gives true.
            return !ReferenceEquals(sourceParent, ToolkitItems) || ToolkitItems.LastOrDefault() is not { } lastItem || !ReferenceEquals(lastItem, source);
        }

        // Refuses a drop onto a descendant of the source. Moving a group inside its own subtree
        // would detach that subtree from the tree.
        if (target is null || ReferenceEquals(source, target) || IsBuiltInItem(target) || ContainsReference(source.Children, target))
        {
            return false;
        }

        return dropMode switch
        {
            LauncherDropMode.Into => target.Kind == LauncherItemKind.Group && !ReferenceEquals(sourceParent, target.Children),
            LauncherDropMode.Before or LauncherDropMode.After => FindParentChildren(ToolkitItems, target) is not null,
            _ => false
        };
    }

    /// <summary>
    /// Moves the item only after CanDropLauncherTool agrees, and reports refusals through Status.
    /// </summary>
    public bool DropLauncherTool(LauncherTool source, LauncherTool? target, LauncherDropMode dropMode)
    {
        if (!CanDropLauncherTool(source, target, dropMode))
        {
            Status = "Drop USB toolkit items onto groups, item positions, or the USB toolkit list.";
            return false;
        }

        var sourceParent = FindParentChildren(ToolkitItems, source);
        if (sourceParent is null)
        {
            Status = source.Title + " is not in the editable USB toolkit.";
            return false;
        }

        ObservableCollection<LauncherTool> destination;
        int insertIndex;
        string targetLabel;

        if (dropMode == LauncherDropMode.RootEnd)
        {
            destination = ToolkitItems;
            insertIndex = ToolkitItems.Count;
            targetLabel = "USB toolkit";
        }
        else if (target is not null && dropMode == LauncherDropMode.Into)
        {
            destination = target.Children;
            insertIndex = target.Children.Count;
            targetLabel = target.Title;
        }
        else if (target is not null)
        {
            // Before and After insert next to the target in the target's own parent collection.
            destination = FindParentChildren(ToolkitItems, target) ?? ToolkitItems;
            var targetIndex = destination.IndexOf(target);
            insertIndex = dropMode == LauncherDropMode.After ? targetIndex + 1 : targetIndex;
            targetLabel = target.Title;
        }
        else
        {
            return false;
        }

        // Removing the item first shifts later siblings left, so a forward move within the same
        // list must lower the index. Example: in [A, B, C, D], dropping A After C gives
        // insertIndex 3. Since oldIndex 0 is less than 3, it becomes 2, and the result is [B, C,
        // A, D].
        var oldIndex = sourceParent.IndexOf(source);
        sourceParent.Remove(source);
        if (ReferenceEquals(sourceParent, destination) && oldIndex >= 0 && oldIndex < insertIndex)
        {
            insertIndex--;
        }

        // Clamping keeps Insert within range whatever index was computed.
        insertIndex = Math.Clamp(insertIndex, 0, destination.Count);
        destination.Insert(insertIndex, source);

        // Both affected lists are renumbered so their SortOrder values follow the new visual
        // order.
        ReindexSortOrder(sourceParent);
        if (!ReferenceEquals(sourceParent, destination))
        {
            ReindexSortOrder(destination);
        }

        SaveAndReload(source.Title, $"Moved {source.Title} near {targetLabel}.");
        return true;
    }

    /// <summary>
    /// Renumbers in collection order as 10, 20, 30 and so on. The gaps of 10 leave room for later
    /// insertions.
    /// </summary>
    private static void ReindexSortOrder(IEnumerable<LauncherTool> items)
    {
        var order = 10;
        foreach (var item in items)
        {
            item.SortOrder = order;
            order += 10;
        }
    }

    /// <summary>
    /// Returns the largest sort order plus 10, or 10 for an empty list. For example, orders [10,
    /// 20, 35] give 45.
    /// </summary>
    private static int GetNextSortOrder(IEnumerable<LauncherTool> items) => items.Any() ? items.Max(item => item.SortOrder) + 10 : 10;

    /// <summary>
    /// Each call builds new instances: one group whose expanded state is read from settings,
    /// holding BuiltIn entries with sort orders 10 to 150.
    /// </summary>
    private ObservableCollection<LauncherTool> CreateBuiltInTools()
    {
        return
        [
            new LauncherTool
            {
                Title = "Windows utilities",
                Kind = LauncherItemKind.Group,
                IsExpanded = settingsService.LoadWindowsUtilitiesExpanded(),
                BuiltInIcon = "Win",
                SortOrder = 10,
                Children =
                [
                    BuiltIn("System info", "I", "msinfo32.exe", 10, "Open Microsoft System Information."),
                    BuiltIn("Network info", "IP", "cmd.exe", 20, "Open IP configuration in Command Prompt.", "/k ipconfig /all"),
                    BuiltIn("Device Manager", "D", "devmgmt.msc", 30, "Open Device Manager."),
                    BuiltIn("Disk Management", "DS", "diskmgmt.msc", 40, "Open Disk Management."),
                    BuiltIn("Services", "S", "services.msc", 50, "Open Services."),
                    BuiltIn("Event Viewer", "E", "eventvwr.msc", 60, "Open Event Viewer."),
                    BuiltIn("Create restore point", "RP", "SystemPropertiesProtection.exe", 70, "Open System Protection to create a restore point."),
                    BuiltIn("Control Panel", "CP", "control.exe", 80, "Open Control Panel."),
                    BuiltIn("Security and Maintenance", "SM", "control.exe", 90, "Open the Control Panel Security and Maintenance page.", "/name Microsoft.ActionCenter"),
                    BuiltIn("Storage Sense", "St", "ms-settings:storagesense", 100, "Open Windows Storage Sense settings."),
                    BuiltIn("Disk Cleanup", "DC", "cleanmgr.exe", 110, "Open Disk Cleanup as administrator.", null, runAsAdministrator: true),
                    BuiltIn("Windows Update", "WU", "ms-settings:windowsupdate", 120, "Open Windows Update settings."),
                    BuiltIn("Snipping Tool", "Sn", "SnippingTool.exe", 130, "Open Snipping Tool."),
                    BuiltIn("Command Prompt", ">", "cmd.exe", 140, "Open Command Prompt."),
                    BuiltIn("PowerShell", "PS", "powershell.exe", 150, "Open Windows PowerShell.")
                ]
            }
        ];
    }

    /// <summary>
    /// Every item made here has Kind BuiltIn, so IsBuiltInItem is true for it and it cannot be
    /// dragged.
    /// </summary>
    private static LauncherTool BuiltIn(string title, string icon, string path, int sortOrder, string notes, string? arguments = null, bool runAsAdministrator = false)
    {
        return new LauncherTool
        {
            Title = title,
            Kind = LauncherItemKind.BuiltIn,
            BuiltInIcon = icon,
            Path = path,
            Arguments = arguments,
            RunAsAdministrator = runAsAdministrator,
            Notes = notes,
            SortOrder = sortOrder
        };
    }

    /// <summary>
    /// Blank gives "?". Two or more space-separated words give the first letter of the first two,
    /// so "Windows utilities backup" gives "WU". One word gives its first two letters in upper
    /// case, so "tools" gives "TO". A single character gives that character in upper case.
    /// </summary>
    private static string CreateTextIcon(string title)
    {
        var trimmed = title.Trim();
        if (trimmed.Length == 0)
        {
            return "?";
        }

        var words = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length >= 2)
        {
            return string.Concat(words.Take(2).Select(word => char.ToUpperInvariant(word[0])));
        }

        return trimmed.Length == 1 ? trimmed.ToUpperInvariant() : trimmed[..2].ToUpperInvariant();
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters can call this without
    /// arguments.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// One pending rewrite shown in the confirmation preview. The icon case uses a with-expression
    /// to replace OldValue and NewValue.
    /// </summary>
    private sealed record PathNormalizationChange(string ItemTitle, string FieldName, string OldValue, string NewValue);
}
