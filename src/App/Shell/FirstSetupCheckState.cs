using System.Security.Principal;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Interop;
using TechKit.App.ScanSetup;

namespace TechKit.App.Shell;

/// <summary>
/// Pending is member zero, so a new check state starts as Pending.
/// </summary>
public enum FirstSetupCheckState
{
    Pending,
    Ok,
    ActionNeeded,
    Manual,
    Unknown,
    Error
}
