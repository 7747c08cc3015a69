using Microsoft.Win32;

namespace TechKit.App.Launcher;

/// <summary>
/// Where this copy of TechKit lives. The folder that holds TechKit.exe is both the application
/// root and the toolkit root: the menu, Tools, Scripts, Evidence and Customers sit beside it.
/// </summary>
internal sealed class ToolkitRootService
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private readonly Lazy<bool> isLocalInstall;

    /// <summary>The running copy.</summary>
    public ToolkitRootService()
        : this(AppContext.BaseDirectory)
    {
    }

    /// <summary>The copy whose TechKit.exe sits in the given folder.</summary>
    public ToolkitRootService(string root)
    {
        ApplicationRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        isLocalInstall = new(() => RegisteredInstallRoot is { } registered &&
            IsUnderRoot(ApplicationRoot, registered) && IsUnderRoot(registered, ApplicationRoot));
    }

    /// <summary>
    /// The InstallLocation of the uninstall entry the installer wrote, in either registry view;
    /// null when TechKit is not installed, or off Windows.
    /// </summary>
    public static string? RegisteredInstallRoot
    {
        get
        {
            if (!OperatingSystem.IsWindows())
                return null;
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var uninstall = machine.OpenSubKey(UninstallKey);
                if (uninstall is null)
                    continue;
                foreach (var name in uninstall.GetSubKeyNames())
                {
                    using var entry = uninstall.OpenSubKey(name);
                    if (entry?.GetValue("DisplayName") is string displayName &&
                        displayName.Equals("TechKit", StringComparison.OrdinalIgnoreCase) &&
                        entry.GetValue("InstallLocation") is string location && !string.IsNullOrWhiteSpace(location))
                        return Path.TrimEndingDirectorySeparator(location.Trim().Trim('"'));
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Whether this copy is the registered install. The registry is read on first use, so a copy
    /// made only for its paths never reads it.
    /// </summary>
    public bool IsLocalInstall => isLocalInstall.Value;

    public string ApplicationRoot { get; }

    public string ToolkitRoot => ApplicationRoot;

    public string ConfigPath => Path.Combine(ApplicationRoot, "techkit-tools.json");

    public string ToolsRoot => Path.Combine(ToolkitRoot, "Tools");

    public string ModeLabel => IsLocalInstall ? "Local install" : "Portable";

    public string RootDriveDescription
    {
        get
        {
            var drive = Path.GetPathRoot(ToolkitRoot);
            if (string.IsNullOrEmpty(drive))
                return "unknown drive";
            try
            {
                var type = new DriveInfo(drive).DriveType switch
                {
                    DriveType.Removable => "removable drive",
                    DriveType.Fixed => "fixed drive",
                    DriveType.Network => "network drive",
                    DriveType.CDRom => "optical drive",
                    _ => "drive"
                };
                return $"{type} {drive.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)}";
            }
            catch (ArgumentException)
            {
                return drive;
            }
        }
    }

    /// <summary>
    /// A fully qualified path under this toolkit becomes relative to it. With mapOtherCopyPaths,
    /// as for an imported menu, a path into another copy's TechKit folder becomes relative too.
    /// Anything else (a bare name, a URL, an environment path, a path elsewhere) is returned trimmed.
    /// </summary>
    public string MakeToolkitRelativePath(string path, bool mapOtherCopyPaths)
    {
        var trimmed = path.Trim();
        if (!Path.IsPathFullyQualified(trimmed))
            return trimmed;
        if (IsUnderRoot(trimmed, ToolkitRoot))
        {
            var relative = Path.GetRelativePath(ToolkitRoot, trimmed);
            return relative == "." ? trimmed : relative;
        }
        if (mapOtherCopyPaths)
        {
            var segments = trimmed.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var index = Array.FindLastIndex(segments, segment => segment.Equals("TechKit", StringComparison.OrdinalIgnoreCase));
            if (index > 0 && index < segments.Length - 1)
                return Path.Combine(segments[(index + 1)..]);
        }
        return trimmed;
    }

    /// <summary>
    /// A path that names a file or folder relative to the toolkit: not rooted, not a URL or a
    /// shell or settings link, and not an environment-variable path.
    /// </summary>
    public static bool LooksLikeRelativePath(string path)
    {
        var trimmed = path.Trim();
        return trimmed.Length > 0 &&
            !Path.IsPathRooted(trimmed) &&
            !trimmed.StartsWith('%') &&
            !trimmed.Contains("://", StringComparison.Ordinal) &&
            !(trimmed.IndexOf(':') > 1);
    }

    /// <summary>
    /// True when the path is the root itself or lies below it, compared as full paths without
    /// letter case, on whole folder names.
    /// </summary>
    public static bool IsUnderRoot(string path, string root)
    {
        try
        {
            var fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return fullPath.Equals(fullRoot, StringComparison.OrdinalIgnoreCase) ||
                fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }
}
