/*
 * Holds the fixed time limits for each stage of a desktop run, plus helpers that build a per-task
 * limit from those stages.
 */
namespace TechKit.App.Responsiveness;

static class DesktopTimeouts
{
    internal static readonly TimeSpan Preparation = TimeSpan.FromMinutes(2);
    internal static readonly TimeSpan Storage = TimeSpan.FromMinutes(2);
    internal static readonly TimeSpan ExtendedStorage = TimeSpan.FromMinutes(3);
    internal static readonly TimeSpan FolderCopy = TimeSpan.FromMinutes(3);
    internal static readonly TimeSpan InitialReadiness = TimeSpan.FromSeconds(90);
    internal static readonly TimeSpan InteractionReadiness = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan SwitchReadiness = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan HelperOverhead = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan Run = TimeSpan.FromMinutes(35);

    /// <summary>
    /// folder.copy always gets FolderCopy, whatever `extended` is. Other storage ids get three
    /// minutes when extended and two otherwise.
    /// </summary>
    internal static TimeSpan StorageHelper(string id, bool extended) => id == "folder.copy" ? FolderCopy : extended ? ExtendedStorage : Storage;
    /// <summary>
    /// Adds the 30 s helper overhead to the stage limit: switch ids get 60 s, repeat ids 120 s
    /// (three 30 s interactions), and all other ids 120 s.
    /// </summary>
    internal static TimeSpan DesktopHelper(string id) => HelperOverhead + (
        id.StartsWith("switch.", StringComparison.Ordinal) ? SwitchReadiness :
        id.EndsWith(".repeat", StringComparison.Ordinal) ? InteractionReadiness * 3 :
        InitialReadiness);
}
