using System.Text.RegularExpressions;

namespace TechKit.App.ScanSetup;

/// <summary>
/// Input rules for the Scan Setup page. Each value is checked trimmed, as the page passes it on
/// trimmed. The rules are written out rather than left to Path or IPAddress, so they hold the same
/// on every platform.
/// </summary>
public static class ScanSetupValidation
{
    private static readonly Regex Ipv4 = new(@"^(25[0-5]|2[0-4][0-9]|1[0-9][0-9]|[1-9]?[0-9])(\.(25[0-5]|2[0-4][0-9]|1[0-9][0-9]|[1-9]?[0-9])){3}$");
    /// <summary>
    /// A drive letter, then at least one folder name: a drive root is never shared.
    /// </summary>
    private static readonly Regex LocalFolder = new(@"^[A-Za-z]:(\\[^\\/:*?""<>|\x00-\x1F]+)+\\?$");

    /// <summary>
    /// A unicast IPv4 address in dotted form: not 0.x, loopback, multicast or broadcast.
    /// </summary>
    public static bool IsValidPrinterIp(string value)
    {
        var ip = (value ?? "").Trim();
        if (!Ipv4.IsMatch(ip))
        {
            return false;
        }

        var first = int.Parse(ip[..ip.IndexOf('.')]);
        return first is > 0 and < 224 and not 127;
    }

    /// <summary>
    /// Windows local user names: at most 20 characters, none of "/\[]:;|=,+*?&lt;&gt;@, and not only
    /// dots and spaces.
    /// </summary>
    public static bool IsValidAccountName(string value)
    {
        var name = (value ?? "").Trim();
        return name.Length is > 0 and <= 20 &&
               name.Trim('.', ' ').Length > 0 &&
               !name.Any(c => char.IsControl(c) || "\"/\\[]:;|=,+*?<>@".Contains(c));
    }

    /// <summary>
    /// A fully qualified folder on a local drive (no UNC path), below the drive root. Folder names
    /// may not end with a dot or space, which also rules out . and .. segments.
    /// </summary>
    public static bool IsValidLocalFolderPath(string value)
    {
        var path = (value ?? "").Trim();
        return LocalFolder.IsMatch(path) &&
               path.Split('\\', StringSplitOptions.RemoveEmptyEntries).Skip(1).All(name => !name.EndsWith('.') && !name.EndsWith(' '));
    }

    /// <summary>
    /// SMB share names: at most 80 characters, none of "/\[]:|&lt;&gt;+=;,?*, and no trailing $, so
    /// hidden and administrative shares such as C$ or ADMIN$ can never be set up or removed here.
    /// </summary>
    public static bool IsValidShareName(string value)
    {
        var name = (value ?? "").Trim();
        return name.Length is > 0 and <= 80 &&
               !name.EndsWith('$') &&
               !name.Any(c => char.IsControl(c) || "\"/\\[]:|<>+=;,?*".Contains(c));
    }
}
