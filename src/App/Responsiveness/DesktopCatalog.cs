namespace TechKit.App.Responsiveness;

/// <summary>
/// The checks a technician can run one at a time, in the order a full run takes them: the storage
/// checks, then the desktop tasks. The picker shows ActivityTitle; the run is given Id.
/// </summary>
public static class DesktopCatalog
{
    public static IReadOnlyList<DesktopCatalogTest> Tests { get; } =
        [.. new[] { "source.read", "system.write", "folder.copy" }.Concat(DesktopResults.TaskIds).Select(id => new DesktopCatalogTest(id, DesktopSummary.TaskName(id)))];
}

public sealed record DesktopCatalogTest(string Id, string ActivityTitle);
