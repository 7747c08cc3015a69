using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TechKit.App.Launcher;

/// <summary>
/// Gives launcher items their images: a picture file named by IconPath, an icon extracted from
/// IconPath's "path,index", or the icon of the item's own file. Items without one keep their text
/// badge (ResolvedIcon null); folders keep the themed folder glyph. Extracted icons are cached as
/// PNG files named by a 64-hex-digit hash, beside TechKit in Assets\IconCache, or under
/// %LOCALAPPDATA%\TechKit\IconCache where that folder cannot be written.
/// </summary>
internal sealed class LauncherIconService(ToolLaunchService launchService, ToolkitRootService root)
{
    private const uint ShgfiIcon = 0x100;
    private const uint ShgfiLargeIcon = 0x0;
    private static readonly string[] PictureExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".ico"];

    private readonly string[] cacheDirectories =
    [
        Path.Combine(root.ApplicationRoot, "Assets", "IconCache"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TechKit", "IconCache")
    ];

    public void ResolveIcons(IEnumerable<LauncherTool> tools)
    {
        foreach (var tool in tools)
        {
            ResolveIcon(tool);
            ResolveIcons(tool.Children);
        }
    }

    public void ResolveIcon(LauncherTool tool)
    {
        try
        {
            tool.ResolvedIcon = LoadIcon(tool);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException
            or ArgumentException or ExternalException or InvalidOperationException)
        {
            tool.ResolvedIcon = null;
        }
    }

    private ImageSource? LoadIcon(LauncherTool tool)
    {
        var location = IconLocation.Parse(tool.IconPath);
        if (location is not null)
        {
            if (Uri.TryCreate(location.Path, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
                return new BitmapImage(uri);
            var iconFile = launchService.ResolvePortablePath(location.Path);
            if (!File.Exists(iconFile))
                return null;
            return PictureExtensions.Contains(Path.GetExtension(iconFile), StringComparer.OrdinalIgnoreCase) && location.Index == 0
                ? LoadPicture(iconFile)
                : Cached(iconFile, location.Index, ExtractIndexed);
        }

        // Groups show their IconPath only, and folders keep the themed folder glyph.
        if (tool.IsGroup || tool.IsFolder || tool.IsResponseShortcut || string.IsNullOrWhiteSpace(tool.Path))
            return null;
        var file = launchService.ResolvePortablePath(tool.Path);
        return Path.IsPathFullyQualified(file) && File.Exists(file) ? Cached(file, 0, ExtractAssociated) : null;
    }

    /// <summary>
    /// The cache name hashes the file's full path, the index, its size and its write time, so a
    /// replaced tool gets a fresh icon.
    /// </summary>
    private ImageSource? Cached(string file, int index, Func<string, int, BitmapSource?> extract)
    {
        var info = new FileInfo(file);
        var key = $"{info.FullName.ToUpperInvariant()}|{index}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        var name = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key))) + ".png";
        foreach (var directory in cacheDirectories)
        {
            var cached = Path.Combine(directory, name);
            if (File.Exists(cached))
                return LoadPicture(cached);
        }

        var image = extract(file, index);
        if (image is null)
            return null;
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        foreach (var directory in cacheDirectories)
        {
            try
            {
                Directory.CreateDirectory(directory);
                using var output = File.Create(Path.Combine(directory, name));
                encoder.Save(output);
                break;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // An installed copy cannot write beside itself; the next folder is in the profile.
            }
        }
        return image;
    }

    private static BitmapImage LoadPicture(string file)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // Loaded at once, so the file is not held open.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(file);
        image.EndInit();
        image.Freeze();
        return image;
    }

    private static BitmapSource? ExtractIndexed(string file, int index)
    {
        var large = new IntPtr[1];
        return ExtractIconExW(file, index, large, null, 1) > 0 ? FromIcon(large[0]) : null;
    }

    private static BitmapSource? ExtractAssociated(string file, int index)
    {
        var info = new ShFileInfo();
        return SHGetFileInfoW(file, 0, ref info, (uint)Marshal.SizeOf<ShFileInfo>(), ShgfiIcon | ShgfiLargeIcon) != IntPtr.Zero
            ? FromIcon(info.hIcon)
            : null;
    }

    private static BitmapSource? FromIcon(IntPtr icon)
    {
        if (icon == IntPtr.Zero)
            return null;
        try
        {
            var image = Imaging.CreateBitmapSourceFromHIcon(icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            image.Freeze();
            return image;
        }
        finally
        {
            DestroyIcon(icon);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileInfo
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconExW(string file, int index, IntPtr[]? large, IntPtr[]? small, uint count);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfoW(string path, uint attributes, ref ShFileInfo info, uint size, uint flags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);
}
