namespace TechKit.App.Shell;

/// <summary>Menu titles for files and folders the technician adds to the launcher.</summary>
internal static class LauncherDisplayNameService
{
    /// <summary>The file name without its extension, with underscores read as spaces: "Crystal_Disk.exe" gives "Crystal Disk".</summary>
    public static string FromFilePath(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path).Replace('_', ' ').Trim();
        return name.Length > 0 ? name : Path.GetFileName(path);
    }

    /// <summary>The folder's own name; a drive root keeps its path, such as "E:\".</summary>
    public static string FromFolderPath(string path)
    {
        var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)).Trim();
        return name.Length > 0 && !name.EndsWith(':') ? name : path.Trim();
    }
}
