namespace TechKit.App.Shell;

/// <summary>
/// A Windows app the editor can fill in for a new launcher item. Custom leaves the fields to the
/// technician.
/// </summary>
public sealed record WindowsAppPreset(string Name, string Path, string Description, string? IconPath = null, string? Arguments = null)
{
    public static WindowsAppPreset Custom { get; } = new("Custom", "", "Enter the app's path yourself.");

    public override string ToString() => Name;
}
