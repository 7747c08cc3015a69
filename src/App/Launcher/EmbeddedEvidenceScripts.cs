/*
 * Copies the evidence PowerShell scripts embedded in the assembly into a new temporary folder with
 * restricted access, and recognises launcher commands that point at loose copies of those scripts.
 * Stage creates the folder and writes every script in Names, GetPath locates a staged script, and
 * Dispose deletes the folder. MatchLauncherCommand is static and does not depend on staging.
 */
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace TechKit.App.Launcher;

internal sealed class EmbeddedEvidenceScripts : IDisposable
{
    private const string Prefix = "TechKit.Evidence.";
    private const string WinRe = "Invoke-WinReStatus.ps1";
    /// <summary>
    /// Both alternatives fill the same "path" group, so quoted and unquoted paths read alike;
    /// "prefix" and "options" keep the text around the path.
    /// </summary>
    private const string Standalone = @"^(?<prefix>\s*-NoProfile\s+-ExecutionPolicy\s+Bypass\s+-File\s+)(?:""(?<path>[^""]+)""|(?<path>[^\s""]+))(?<options>\s.*)?$";
    /// <summary>
    /// Resource names under Prefix with the prefix removed, plus WinRe, which Stage reads from the
    /// CommonRepairs prefix instead, sorted ignoring case.
    /// </summary>
    private static readonly string[] Names = typeof(EmbeddedEvidenceScripts).Assembly.GetManifestResourceNames()
        .Where(name => name.StartsWith(Prefix, StringComparison.Ordinal)).Select(name => name[Prefix.Length..])
        .Append(WinRe).Order(StringComparer.OrdinalIgnoreCase).ToArray();
    /// <summary>
    /// Only these scripts can be matched, and each must also be in Names for IsLooseCopy to accept
    /// it.
    /// </summary>
    private static readonly HashSet<string> StandaloneNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Collect-SystemEvidence.ps1", "Collect-PerformanceEvidence.ps1", "Collect-UserProfileEvidence.ps1",
        "Export-RecentEventLogs.ps1", "List-RunningProcesses.ps1", "Collect-ShadowCopyEvidence.ps1"
    };
    private readonly DirectoryInfo directory;
    private EmbeddedEvidenceScripts(DirectoryInfo directory) => this.directory = directory;

    public static IReadOnlyList<string> ScriptNames => Names;
    public static string PowerShellPath => Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");

    /// <summary>
    /// Accepts only a relative path whose folder is exactly Scripts\Evidence, ignoring case, and
    /// whose file is a known script; an absolute path never passes.
    /// </summary>
    public static bool IsLooseCopy(string path) => string.Equals(Path.GetDirectoryName(path), Path.Combine("Scripts", "Evidence"), StringComparison.OrdinalIgnoreCase)
        && Names.Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase);

    public static EmbeddedEvidenceScripts Stage()
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        SecurityIdentifier administrators = new(WellKnownSidType.BuiltinAdministratorsSid, null);
        bool administrator = new WindowsPrincipal(identity).IsInRole(administrators);
        // The ?? sits inside the false branch, so only a non-administrator can hit this error;
        // administrators get a folder owned by the Administrators group under Windows\Temp.
        SecurityIdentifier owner = administrator ? administrators : identity.User
            ?? throw new IOException("Cannot determine the script runner's Windows user.");
        string root = administrator
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp")
            : Path.GetTempPath();
        DirectoryInfo directory = new(Path.Combine(root, "TechKit-Evidence-" + Guid.NewGuid().ToString("N")));
        DirectorySecurity security = new();
        security.SetOwner(owner);
        // The folder inherits nothing from its parent, so only the rules added below grant access;
        // Distinct avoids a duplicate rule if the owner is LocalSystem.
        security.SetAccessRuleProtection(true, false);
        foreach (SecurityIdentifier principal in new[] { owner, new(WellKnownSidType.LocalSystemSid, null) }.Distinct())
            security.AddAccessRule(new(principal, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        // S-1-3-4 is the Owner Rights SID; because the rule is inherit-only, it applies only to
        // items created inside, where it limits the owner's implied rights to reading permissions.
        security.AddAccessRule(new(new SecurityIdentifier("S-1-3-4"), FileSystemRights.ReadPermissions,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly, AccessControlType.Allow));
        directory.Create(security);
        EmbeddedEvidenceScripts scripts = new(directory);
        // If any script fails to copy, Dispose deletes the partly filled folder before the
        // exception is rethrown; CreateNew makes an existing file fail rather than be overwritten.
        try
        {
            Assembly assembly = typeof(EmbeddedEvidenceScripts).Assembly;
            foreach (string name in Names)
            {
                string resource = name == WinRe ? "TechKit.CommonRepairs." + name : Prefix + name;
                using Stream input = assembly.GetManifestResourceStream(resource)
                    ?? throw new IOException("TechKit is missing its embedded Evidence script " + name + ".");
                using FileStream output = File.Open(scripts.GetPath(name), FileMode.CreateNew);
                input.CopyTo(output);
            }
            return scripts;
        }
        catch { scripts.Dispose(); throw; }
    }

    public string GetPath(string name) => Path.Combine(directory.FullName, name);

    public static Match MatchLauncherCommand(string fileName, string arguments, ToolkitRootService root)
    {
        if (!fileName.Equals("powershell.exe", StringComparison.OrdinalIgnoreCase)
            && !fileName.Equals(PowerShellPath, StringComparison.OrdinalIgnoreCase))
            return Match.Empty;
        Match match = Regex.Match(arguments, Standalone, RegexOptions.IgnoreCase);
        // A failed regex match is returned unchanged, and its Success is false, just like
        // Match.Empty.
        if (!match.Success)
            return match;
        string script = match.Groups["path"].Value;
        if (!StandaloneNames.Contains(Path.GetFileName(script)))
            return Match.Empty;
        // A leading .\ or ./ is stripped. An absolute path is made relative to each root, so
        // C:\Kit\Scripts\Evidence\X.ps1 with root C:\Kit becomes Scripts\Evidence\X.ps1.
        if (!Path.IsPathFullyQualified(script))
            return IsLooseCopy(script.StartsWith(@".\", StringComparison.Ordinal) || script.StartsWith("./", StringComparison.Ordinal) ? script[2..] : script) ? match : Match.Empty;
        return IsLooseCopy(Path.GetRelativePath(root.ToolkitRoot, script)) || IsLooseCopy(Path.GetRelativePath(root.ApplicationRoot, script))
            ? match : Match.Empty;
    }

    public void Dispose()
    {
        // Errors are ignored, so a folder that is locked, missing or denied stays in place and
        // disposal does not throw.
        try
        {
            directory.Delete(true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
