using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace TechKit.App.Responsiveness;

/// <summary>
/// Creates a run's temporary folder, the counterpart of DesktopWorkload.DeleteOwnedTree.
/// </summary>
public static class DesktopRunDirectory
{
    const int UserName = 5, DomainName = 7;
    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "WTSQuerySessionInformationW")]
    static extern bool WTSQuerySessionInformation(nint server, int session, int infoClass, out nint buffer, out int bytes);
    [DllImport("wtsapi32.dll")]
    static extern void WTSFreeMemory(nint memory);

    /// <summary>
    /// Makes a new &lt;tempRoot&gt;\TechKit-Desktop-&lt;runId&gt; whose only access, inherited by
    /// everything created inside, is full control for the run user, the user signed in to this
    /// session (whose shell starts the test apps), SYSTEM and Administrators. An existing folder or
    /// a reparse point is refused. .owner holds exactly runId.
    /// </summary>
    public static string Create(string tempRoot, string runId)
    {
        var root = Path.Combine(tempRoot, "TechKit-Desktop-" + runId);
        if (Directory.Exists(root) || File.Exists(root))
            throw new IOException("The run folder already exists; ownership cannot be established.");
        using var identity = WindowsIdentity.GetCurrent();
        var principals = new List<SecurityIdentifier> { new(WellKnownSidType.LocalSystemSid, null), new(WellKnownSidType.BuiltinAdministratorsSid, null) };
        if (identity.User is { } user) principals.Add(user);
        if (SessionUser() is { } shellUser) principals.Add(shellUser);
        var security = new DirectorySecurity();
        // Windows\Temp entries are not inherited, so only the rules below apply.
        security.SetAccessRuleProtection(true, false);
        foreach (var principal in principals.Distinct())
            security.AddAccessRule(new(principal, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        new DirectoryInfo(root).Create(security);
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("The run folder is a reparse point; ownership cannot be established.");
        File.WriteAllText(Path.Combine(root, ".owner"), runId);
        return root;
    }

    /// <summary>
    /// Null when no user is signed in to this process's session or the name cannot be resolved.
    /// </summary>
    static SecurityIdentifier? SessionUser()
    {
        string? Query(int infoClass)
        {
            // -1 is WTS_CURRENT_SESSION on the local server (handle 0).
            if (!WTSQuerySessionInformation(0, -1, infoClass, out var buffer, out _)) return null;
            try { return Marshal.PtrToStringUni(buffer); }
            finally { WTSFreeMemory(buffer); }
        }

        var name = Query(UserName);
        if (string.IsNullOrEmpty(name)) return null;
        try { return (SecurityIdentifier)new NTAccount(Query(DomainName) ?? "", name).Translate(typeof(SecurityIdentifier)); }
        catch (IdentityNotMappedException) { return null; }
    }
}
