using System.Globalization;

namespace TechKit.App.Launcher;

/// <summary>
/// An icon reference as Windows writes it: "path,index", where the index picks an icon inside an
/// .exe or .dll (negative for a resource id). A bare path means index 0.
/// </summary>
internal sealed record IconLocation(string Path, int Index)
{
    /// <summary>
    /// Text after the last comma counts as the index only when it is a whole number, so a path
    /// with commas in it stays whole. Blank text, or a blank path, gives null.
    /// </summary>
    public static IconLocation? Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var text = value.Trim();
        var index = 0;
        var comma = text.LastIndexOf(',');
        // A failed TryParse leaves index 0.
        if (comma >= 0 && int.TryParse(text[(comma + 1)..].Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out index))
            text = text[..comma];
        var path = text.Trim().Trim('"').Trim();
        return path.Length == 0 ? null : new IconLocation(path, index);
    }

    public static string Format(string path, int index) => $"{path},{index.ToString(CultureInfo.InvariantCulture)}";
}
