/*
 * Records for a chosen drive or user profile, each showing its Label when turned into text, plus
 * an enum of the kinds of target a repair can use.
 */
using System.Windows.Threading;

namespace TechKit.App.CommonRepairs;

public sealed record DriveTargetOption(string DriveLetter, string Label)
{
    public override string ToString() => Label;
}

public sealed record ProfileTargetOption(string ProfileName, string ProfilePath, string Label)
{
    public override string ToString() => Label;
}

public enum CommonRepairTargetKind
{
    None,
    DriveLetter,
    OfflineWindows,
    UserProfile,
    DiskNumber,
    VolumeNumber
}
