using System.Security;
using System.Windows;
using Microsoft.Win32;

namespace TechKit.App.Shell;

/// <summary>
/// FollowWindows is member zero, so it is the default value.
/// </summary>
public enum ThemeMode { FollowWindows, Light, Dark }

public enum AccentTheme { Green, Pink, Blue, Teal, Purple, Orange, Neutral, WindowsAccent }
