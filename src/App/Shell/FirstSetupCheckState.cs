/*
 * States a first-setup check can be in, with Pending as the default.
 */
namespace TechKit.App.Shell;

public enum FirstSetupCheckState
{
    Pending,
    Ok,
    ActionNeeded,
    Manual,
    Unknown,
    Error
}
