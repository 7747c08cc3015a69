namespace TechKit.App.Shell;

/// <summary>
/// A TechKit root that Update / Clone can copy from or to, as the Sync page lists it.
/// </summary>
public sealed record TechKitRootOption(string RootPath, string Role, DriveType DriveType, string VolumeLabel, bool IsCurrent, bool HasToolkitFiles)
{
    /// <summary>The text the Sync page's root lists show.</summary>
    public override string ToString() => string.IsNullOrWhiteSpace(VolumeLabel)
        ? $"{RootPath} ({Role})"
        : $"{RootPath} ({Role}, {VolumeLabel})";
}
