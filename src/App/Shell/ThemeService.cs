using System.Security;
using System.Windows;
using Microsoft.Win32;

namespace TechKit.App.Shell;

/// <summary>
/// FollowWindows is member zero, so it is the default value.
/// </summary>
public enum ThemeMode { FollowWindows, Light, Dark }

public enum AccentTheme { Green, Pink, Blue, Teal, Purple, Orange, Neutral, WindowsAccent }

/// <summary>
/// Reads the current user's Windows app theme and accent colour. Each Try method gives false when
/// Windows does not record the value or it cannot be read.
/// </summary>
public sealed class WindowsThemePreferenceService
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const string AccentKey = @"Software\Microsoft\Windows\DWM";

    public bool TryGetUseDarkAppMode(out bool useDarkAppMode)
    {
        useDarkAppMode = false;
        if (ReadDword(PersonalizeKey, "AppsUseLightTheme") is not int light)
        {
            return false;
        }

        useDarkAppMode = light == 0;
        return true;
    }

    /// <summary>
    /// The DWM accent is stored as 0xAABBGGRR; the alpha is dropped.
    /// </summary>
    public bool TryGetAccentColor(out System.Windows.Media.Color color)
    {
        color = default;
        if (ReadDword(AccentKey, "AccentColor") is not int value)
        {
            return false;
        }

        color = System.Windows.Media.Color.FromRgb((byte)value, (byte)(value >> 8), (byte)(value >> 16));
        return true;
    }

    private static int? ReadDword(string keyPath, string valueName)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(keyPath);
            return key?.GetValue(valueName) is int value ? value : null;
        }
        catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }
}
