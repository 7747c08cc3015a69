namespace TechKit.App.Shell;

/// <summary>
/// A TechKit root that Update / Clone can copy from or to, as the Sync page lists it.
/// </summary>
public sealed record TechKitRootOption(string RootPath, string Role, DriveType DriveType, string VolumeLabel, bool IsCurrent, bool HasToolkitFiles)
{
    public string DisplayName => string.IsNullOrWhiteSpace(VolumeLabel)
        ? $"{RootPath} ({Role})"
        : $"{RootPath} ({Role}, {VolumeLabel})";

    public override string ToString() => DisplayName;
}
