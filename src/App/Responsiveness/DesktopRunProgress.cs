namespace TechKit.App.Responsiveness;

/// <summary>
/// How the Response page presents the current stage of a run. The spinner stands still while the
/// storage checks, settling, baseline and desktop tasks are measured, so its animation adds no load
/// to what is being timed. The default value, before any stage is described, does not animate.
/// </summary>
public readonly record struct DesktopRunProgress(bool Animate)
{
    static readonly string[] Measured = ["Storage:", "Settling", "Baseline", "Everyday desktop tasks", "Desktop task"];

    /// <summary>
    /// The stage is read from the prefix of the coordinator's status text, for example
    /// "Baseline: 20s (approximately 1 sample/second)…".
    /// </summary>
    public static DesktopRunProgress Describe(string status, string selectedTest, TimeSpan stageElapsed) =>
        new(!Measured.Any(stage => status.StartsWith(stage, StringComparison.Ordinal)));
}
