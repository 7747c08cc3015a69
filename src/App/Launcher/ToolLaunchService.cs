using System.ComponentModel;
using System.Diagnostics;

namespace TechKit.App.Launcher;

/// <summary>
/// Starts launcher items and reports whether their paths exist. Relative paths are portable: they
/// resolve against the toolkit root, wherever the drive is mounted.
/// </summary>
internal sealed class ToolLaunchService(ToolkitRootService root)
{
    /// <summary>Windows' answer when the user declines the elevation prompt.</summary>
    private const int ErrorCancelled = 1223;

    public LaunchResult Run(LauncherTool tool, bool forceAdmin)
    {
        if (tool.IsResponseShortcut || !tool.IsLaunchable)
            return LaunchResult.Fail($"{tool.Title} has no path or website to launch.");
        if (IsPathMissing(tool))
            return LaunchResult.Fail($"{tool.Title} cannot start: {ResolvePortablePath(tool.Path)} was not found.");

        if (string.IsNullOrWhiteSpace(tool.Path))
            return Start(tool, new ProcessStartInfo { FileName = tool.Website.Trim(), UseShellExecute = true }, null, $"Opened {tool.Title}.");

        var resolved = ResolvePortablePath(tool.Path);
        var (fileName, arguments) = GetCommand(resolved, tool.Arguments);
        var start = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            UseShellExecute = true,
            WorkingDirectory = GetWorkingDirectory(tool, resolved)
        };

        // Folders and links open in Explorer or their handler; elevation applies to programs only.
        var isFolder = tool.Kind == LauncherItemKind.Folder || Directory.Exists(resolved);
        var runsElevated = (forceAdmin || tool.RunAsAdministrator) && !isFolder && !IsLink(resolved);
        if (runsElevated)
            start.Verb = "runas";
        var started = isFolder ? $"Opened {tool.Title}." : runsElevated ? $"Started {tool.Title} as administrator." : $"Started {tool.Title}.";

        var match = EmbeddedEvidenceScripts.MatchLauncherCommand(fileName, arguments, root);
        if (!match.Success)
            return Start(tool, start, null, started);

        // One of the standalone Evidence scripts: the copy embedded in TechKit runs instead of the
        // loose file, from a freshly staged folder that is deleted when PowerShell exits.
        EmbeddedEvidenceScripts scripts;
        try
        {
            scripts = EmbeddedEvidenceScripts.Stage();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return LaunchResult.Fail($"Could not prepare {tool.Title}: {exception.Message}");
        }
        var script = scripts.GetPath(Path.GetFileName(match.Groups["path"].Value));
        start.FileName = EmbeddedEvidenceScripts.PowerShellPath;
        start.Arguments = $"{match.Groups["prefix"].Value}\"{script}\"{match.Groups["options"].Value}";
        if (string.IsNullOrWhiteSpace(tool.WorkingDirectory))
            start.WorkingDirectory = root.ToolkitRoot;
        return Start(tool, start, scripts, started);
    }

    /// <summary>
    /// A short line for the details pane: what the item opens and whether its file or folder is
    /// there.
    /// </summary>
    public string GetPathStatus(LauncherTool tool)
    {
        if (tool.IsResponseShortcut)
            return "Opens the Response page.";
        if (tool.IsGroup)
            return "Group";
        if (string.IsNullOrWhiteSpace(tool.Path))
            return string.IsNullOrWhiteSpace(tool.Website) ? "No path set." : $"Website: {tool.Website.Trim()}";

        var resolved = ResolvePortablePath(tool.Path);
        if (IsEmbeddedEvidenceScript(tool, resolved, out var name))
            return $"Runs TechKit's built-in copy of {name}.";
        if (IsLink(resolved))
            return $"Windows link: {resolved}";
        if (!Path.IsPathFullyQualified(resolved))
            return tool.Kind == LauncherItemKind.WindowsApp
                ? $"Windows app: {resolved}"
                : $"Found by Windows when launched: {resolved}";
        if (Directory.Exists(resolved))
            return $"Folder found: {resolved}";
        return File.Exists(resolved) ? $"Found: {resolved}" : $"Missing: {resolved}";
    }

    /// <summary>
    /// True only for a file or folder path that names its place (absolute, or relative to the
    /// toolkit) and is not there. Bare names, links and the embedded Evidence scripts are never
    /// missing.
    /// </summary>
    public bool IsPathMissing(LauncherTool tool)
    {
        if (tool.IsResponseShortcut || tool.IsGroup || string.IsNullOrWhiteSpace(tool.Path))
            return false;
        var resolved = ResolvePortablePath(tool.Path);
        return Path.IsPathFullyQualified(resolved) &&
            !File.Exists(resolved) && !Directory.Exists(resolved) &&
            !IsEmbeddedEvidenceScript(tool, resolved, out _);
    }

    /// <summary>
    /// Environment variables are expanded. A relative path with a folder in it, or a bare name
    /// that exists in the toolkit root, becomes a full path under the toolkit root. Anything else
    /// (a full path, a link, a bare name such as cmd.exe for Windows to find) is returned as it is.
    /// </summary>
    public string ResolvePortablePath(string path)
    {
        var expanded = Environment.ExpandEnvironmentVariables(path?.Trim() ?? "");
        if (!ToolkitRootService.LooksLikeRelativePath(expanded))
            return expanded;
        var underRoot = Path.GetFullPath(Path.Combine(root.ToolkitRoot, expanded));
        return expanded.IndexOfAny(['\\', '/']) >= 0 || File.Exists(underRoot) || Directory.Exists(underRoot)
            ? underRoot
            : expanded;
    }

    /// <summary>
    /// Snap-ins open in mmc.exe and Control Panel items in control.exe, which both elevate; a
    /// PowerShell script runs in Windows PowerShell rather than opening in an editor.
    /// </summary>
    private static (string FileName, string Arguments) GetCommand(string resolved, string? arguments)
    {
        var extra = string.IsNullOrWhiteSpace(arguments) ? "" : " " + arguments.Trim();
        return (IsLink(resolved) ? "" : Path.GetExtension(resolved).ToLowerInvariant()) switch
        {
            ".msc" => ("mmc.exe", $"\"{resolved}\"{extra}"),
            ".cpl" => ("control.exe", $"\"{resolved}\"{extra}"),
            ".ps1" => (EmbeddedEvidenceScripts.PowerShellPath, $"-NoProfile -ExecutionPolicy Bypass -File \"{resolved}\"{extra}"),
            _ => (resolved, extra.TrimStart())
        };
    }

    private string GetWorkingDirectory(LauncherTool tool, string resolved)
    {
        if (!string.IsNullOrWhiteSpace(tool.WorkingDirectory))
            return ResolvePortablePath(tool.WorkingDirectory);
        return Path.IsPathFullyQualified(resolved) && File.Exists(resolved) ? Path.GetDirectoryName(resolved) ?? "" : "";
    }

    private bool IsEmbeddedEvidenceScript(LauncherTool tool, string resolved, out string name)
    {
        var (fileName, arguments) = GetCommand(resolved, tool.Arguments);
        var match = EmbeddedEvidenceScripts.MatchLauncherCommand(fileName, arguments, root);
        name = match.Success ? Path.GetFileName(match.Groups["path"].Value) : "";
        return match.Success;
    }

    /// <summary>A URL or a Windows URI such as ms-settings:windowsupdate or shell:startup.</summary>
    private static bool IsLink(string value) => value.IndexOf(':') > 1 && !Path.IsPathFullyQualified(value);

    private static LaunchResult Start(LauncherTool tool, ProcessStartInfo start, EmbeddedEvidenceScripts? staged, string started)
    {
        try
        {
            var process = Process.Start(start);
            if (staged is not null && process is not null)
            {
                // Subscribed before events are enabled, so a quick exit still deletes the folder.
                process.Exited += (_, _) => { staged.Dispose(); process.Dispose(); };
                process.EnableRaisingEvents = true;
            }
            else
            {
                staged?.Dispose();
                process?.Dispose();
            }
            return LaunchResult.Ok(started);
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == ErrorCancelled)
        {
            staged?.Dispose();
            return LaunchResult.Fail($"{tool.Title} was not started: the administrator prompt was cancelled.");
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException)
        {
            staged?.Dispose();
            return LaunchResult.Fail($"Could not start {tool.Title}: {exception.Message}");
        }
    }
}
