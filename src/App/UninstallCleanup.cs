/*
 * Removes TechKit's leftover files when the installed copy is uninstalled. Run requires a local
 * install and, when settings are also being removed, refuses while another process runs the
 * installed TechKit.exe. It then hands the config path, the per-user profile folder and an
 * optional licence factory to CleanFiles. CleanFiles holds an open handle on every folder it
 * touches, each parent before its child, through DirectoryLocks, and stops at any linked folder.
 * With a factory it deletes the config, profile settings and licensing folders; in every case it
 * clears hash-named icon caches and removes the profile if it is empty.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using TechKit.App.Launcher;
using TechKit.Licensing;

namespace TechKit.App;

internal static class UninstallCleanup
{
    /// <summary>
    /// Throws unless the toolkit is the local install; removeSettings decides whether settings and
    /// licence data go too or only icon caches.
    /// </summary>
    internal static void Run(ToolkitRootService toolkit, bool removeSettings)
    {
        if (!toolkit.IsLocalInstall)
            throw new InvalidOperationException("Uninstall cleanup applies only to the installed TechKit.");

        var profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TechKit");
        if (removeSettings)
        {
            var installed = Path.Combine(toolkit.ApplicationRoot, "TechKit.exe");
            // Each Process is disposed as it is checked; the current process is skipped, and a
            // process only blocks cleanup when its main module path matches the installed exe,
            // compared ignoring case.
            foreach (var process in System.Diagnostics.Process.GetProcessesByName("TechKit"))
                using (process)
                    if (process.Id != Environment.ProcessId && !process.HasExited
                        && string.Equals(process.MainModule?.FileName, installed, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Close the installed TechKit window and retry the uninstall.");
        }

        // The licence is built lazily inside CleanFiles, only once its folders are held open.
        CleanFiles(toolkit.ConfigPath, profile, removeSettings ? () => KeygenTechnicianLicense.Create(toolkit) : null);
    }

    /// <summary>
    /// The app root is taken from the folder containing menuPath; a non-null getLicence selects
    /// full settings removal.
    /// </summary>
    internal static void CleanFiles(string menuPath, string profile, Func<KeygenTechnicianLicense>? getLicence)
    {
        var appRoot = Path.GetDirectoryName(menuPath)!;
        using var locks = new DirectoryLocks();
        if (getLicence is not null)
        {
            // In full removal the app root must exist, while a missing profile only skips the
            // profile steps.
            if (!locks.Open(appRoot)) throw new DirectoryNotFoundException(appRoot);
            var profileExists = locks.Open(profile);
            var licensingDirectory = Path.Combine(profile, "Licensing");
            if (profileExists && locks.Open(licensingDirectory))
            {
                var licence = getLicence();
                if (locks.Open(licence.ActivationDirectory))
                {
                    var rejections = Path.Combine(licensingDirectory, "Rejections");
                    // Rejections is created if absent so it can be held open like its siblings
                    // before the licence removes its contents.
                    Directory.CreateDirectory(rejections);
                    locks.Open(rejections);
                    licence.RemoveForUninstall();
                    // Keep the locked parent links fail-closed if either folder unexpectedly has a preserved file.
                    locks.RemoveIfEmpty(licence.ActivationDirectory);
                    locks.RemoveIfEmpty(rejections);
                }
                locks.RemoveIfEmpty(licensingDirectory);
            }
            // File.Delete does not throw for a missing file, so absent settings files are simply
            // skipped.
            File.Delete(menuPath);
            if (profileExists)
                foreach (var name in new[] { "appsettings.json", "window-placement.xml", "evidence-review.credential" })
                    File.Delete(Path.Combine(profile, name));
        }

        // Icon caches are cleaned in both modes, and a missing cache folder is skipped.
        foreach (var directory in new[]
        {
            Path.Combine(appRoot, "Assets", "IconCache"),
            Path.Combine(profile, "IconCache")
        })
        {
            if (!locks.Open(directory)) continue;
            foreach (var file in Directory.EnumerateFiles(directory, "*.png"))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                // Only names of exactly 64 hex digits are deleted, so any other PNG stays and
                // keeps its folder from being removed.
                if (name.Length == 64 && name.All(Uri.IsHexDigit)) File.Delete(file);
            }
            locks.RemoveIfEmpty(directory);
        }
        // The profile is removed only when everything under it has already gone.
        if (locks.Open(profile)) locks.RemoveIfEmpty(profile);
    }

    /// <summary>
    /// Keeps one handle per folder, keyed by trimmed full path and ignoring case, and releases all
    /// of them on Dispose.
    /// </summary>
    private sealed class DirectoryLocks : IDisposable
    {
        private readonly Dictionary<string, SafeFileHandle> handles = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Opens every ancestor first, recursively; for C:\A\B it holds C:\, then C:\A, then
        /// C:\A\B. It returns true at once for a path already held, false when the path or an
        /// ancestor is missing, and throws on other errors.
        /// </summary>
        public bool Open(string path)
        {
            path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            if (handles.ContainsKey(path)) return true;
            var parent = Directory.GetParent(path);
            if (parent is not null && !Open(parent.FullName)) return false;
            // Access 0 requests no data access, and sharing omits Delete, so other handles cannot
            // delete or rename the folder while this one is held.
            var handle = CreateFileW(path, 0, FileShare.ReadWrite, nint.Zero,
                FileMode.Open, 0x02000000 | 0x00200000, nint.Zero);
            if (handle.IsInvalid)
            {
                var error = Marshal.GetLastWin32Error();
                handle.Dispose();
                // Only these two error codes mean a missing path; every other failure throws.
                if (error is 2 or 3) return false;
                throw new System.ComponentModel.Win32Exception(error, $"Could not open {path} for TechKit cleanup.");
            }
            // The handle is stored before the attribute check so Dispose still releases it if the
            // check throws.
            handles.Add(path, handle);
            var attributes = File.GetAttributes(path);
            if (!attributes.HasFlag(FileAttributes.Directory) || attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException($"TechKit cleanup stopped at a linked or redirected folder: {path}");
            return true;
        }

        public void Dispose()
        {
            foreach (var handle in handles.Values) handle.Dispose();
        }

        /// <summary>
        /// The folder must already be held; its own handle is released before the delete, which
        /// that handle would otherwise block, and a non-empty folder is left with its handle kept.
        /// </summary>
        public void RemoveIfEmpty(string path)
        {
            if (Directory.EnumerateFileSystemEntries(path).Any()) return;
            handles[path].Dispose();
            handles.Remove(path);
            Directory.Delete(path, false);
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFileW(string path, uint access, FileShare share,
            nint security, FileMode disposition, uint flags, nint template);
    }
}
