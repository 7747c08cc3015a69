/*
 * Writes a TechKit.lnk at a drive root that targets TechKit\TechKit.exe on the same drive.
 * DestinationDrive picks that root from the toolkit folder, or returns null when the folder layout
 * or drive type doesn't qualify.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace TechKit.App.Launcher;

internal static class PortableShortcut
{
    internal static void Write(string driveRoot)
    {
        var path = Path.Combine(driveRoot, "TechKit.lnk");
        // The shortcut is saved under a unique temporary name, then moved over TechKit.lnk, so a
        // failed save never replaces an existing shortcut.
        var temporaryPath = Path.Combine(driveRoot, $"TechKit.{Guid.NewGuid():N}.lnk");

        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell", throwOnError: true);
            dynamic shell = Activator.CreateInstance(shellType);
            dynamic shortcut = shell.CreateShortcut(temporaryPath);
            shortcut.TargetPath = Path.Combine(driveRoot, "TechKit", "TechKit.exe");
            shortcut.Description = "Open TechKit from this drive";
            shortcut.Save();
            File.Move(temporaryPath, path, overwrite: true);
        }
        catch (COMException exception)
        {
            throw new IOException("Windows could not create the USB shortcut.", exception);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, and File.Delete doesn't
            // throw for a missing file.
            File.Delete(temporaryPath);
        }
    }

    internal static string DestinationDrive(string toolkitDirectory)
    {
        var directory = new DirectoryInfo(toolkitDirectory);
        var parent = directory.Parent;
        var root = directory.Root;

        // For example, D:\TechKit passes, D:\Tools\TechKit fails because its parent isn't the
        // root, and C:\TechKit fails when Windows runs from C:.
        if (!directory.Name.Equals("TechKit", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(parent?.FullName, root.FullName, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(root.FullName, Path.GetPathRoot(Environment.SystemDirectory), StringComparison.OrdinalIgnoreCase))
            return null;

        var driveType = new DriveInfo(root.FullName).DriveType;
        // Network, optical and other drive types yield null.
        return driveType is DriveType.Removable or DriveType.Fixed ? root.FullName : null;
    }
}
