using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;

namespace TechKit.App.Launcher;

/// <summary>
/// Picks a group's icon with Windows' own Change Icon dialog, starting from the group's current
/// icon or from the stock icons in imageres.dll. The result keeps %SystemRoot% as the dialog
/// gives it, so a Windows icon works on every PC the kit is plugged into.
/// </summary>
internal sealed class LauncherIconPickerService
{
    private const string DefaultIconFile = @"%SystemRoot%\System32\imageres.dll";

    /// <summary>Returns "path" or "path,index", or null when the dialog is cancelled.</summary>
    public string? PickGroupIcon(Window owner, string? current)
    {
        var location = IconLocation.Parse(current ?? "");
        var file = new StringBuilder(location?.Path ?? DefaultIconFile, 1024);
        var index = location?.Index ?? 0;
        if (PickIconDlg(new WindowInteropHelper(owner).Handle, file, (uint)file.Capacity, ref index) == 0)
            return null;
        var path = file.ToString();
        return index == 0 ? path : IconLocation.Format(path, index);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int PickIconDlg(IntPtr owner, StringBuilder iconPath, uint capacity, ref int iconIndex);
}
