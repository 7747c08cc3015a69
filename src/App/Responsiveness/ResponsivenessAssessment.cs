/*
 * Grades one desktop responsiveness run. Resource counters (CPU, disk, memory) are graded by
 * counting how many valid baseline samples cross amber or red thresholds. Timed tasks are first
 * screened by Operation and then graded on elapsed milliseconds. Category reduces a group of task
 * ratings to one rating using a fixed severity order. The trailing records describe worker
 * requests and responses, which can carry an optional owned window.
 */
namespace TechKit.App.Responsiveness;

public static class DesktopAssessment
{
    /// <summary>
    /// Each threshold is an inclusive lower bound. Resource thresholds are percentages and timing
    /// thresholds are milliseconds.
    /// </summary>
    public const double CpuAmber = 40.0, CpuRed = 80.0, DiskAmber = 70.0, DiskRed = 90.0, MemoryAmber = 85.0, MemoryRed = 95.0, LaunchAmberMs = 1500, LaunchRedMs = 3000, ActionAmberMs = 200, ActionRedMs = 1000;
    public const string Guide = "Reporting guides v1: CPU amber ≥40%, red ≥80%; disk active time amber ≥70%, red ≥90%. Memory amber ≥85%; red ≥95% plus available RAM <512 MiB, commit ≥95%, or page-ins ≥20/s in the same samples. Resource thresholds require at least 3 samples and 60% of the whole baseline; missing samples do not count as quiet. App opening: amber ≥1.5 s, red ≥3 s. Window switching and each repeated action: amber ≥200 ms, red ≥1 s; repeated groups use the slowest recorded trial. Green means below these guides, not a health certificate. Unavailable data is grey; failed/incomplete operations are labelled separately. Successful storage/preparation measurements have no universal speed grade.";
    public enum Level { Measured, Good, Warning, High, Failed, Unavailable }
    public sealed record Rating(Level Level, string Label, string Reason)
    {
        /// <summary>
        /// Measured and Unavailable both map to "neutral", and High and Failed share "bad".
        /// </summary>
        public string Css => Level switch { Level.Good => "ok", Level.Warning => "warn", Level.High or Level.Failed => "bad", _ => "neutral" };
    }

    /// <summary>
    /// Rejects null, NaN, infinities and negatives, so a missing reading never counts as a quiet
    /// zero.
    /// </summary>
    private static bool Valid(double? value) => value is { } v && double.IsFinite(v) && v >= 0;
    private static Rating Resource(DesktopRun run, Func<ResourceSample,double?> counter, Func<ResourceSample,bool> amber, Func<ResourceSample,bool> red, string warning, string high)
    {
        // For 10 samples, ceil(6.0) = 6 are needed; for 4 samples, ceil(2.4) = 3, which the floor
        // of 3 keeps. A baseline with fewer than 3 samples therefore always rates Unavailable.
        var needed = Math.Max(3, (int)Math.Ceiling(run.Baseline.Count * 0.6));
        if (run.Baseline.Count(s => Valid(counter(s))) < needed) return new(Level.Unavailable, "Insufficient data", "Not enough counter data to assess sustained activity; missing values are not treated as zero.");
        // Red is tested before amber, and both count matching samples anywhere in the baseline,
        // not a consecutive run. Example: with 10 samples, 5 red and 2 amber-only, the red count
        // of 5 is below 6, but those 5 red samples also meet amber, so the amber count of 7 gives
        // Warning.
        if (run.Baseline.Count(s => Valid(counter(s)) && red(s)) >= needed) return new(Level.High, "High activity / pressure", high);
        if (run.Baseline.Count(s => Valid(counter(s)) && amber(s)) >= needed) return new(Level.Warning, "Review", warning);
        return new(Level.Good, "Below alert thresholds", "No sustained reporting threshold was reached during this sample; this is not a health diagnosis.");
    }
    public static Rating Cpu(DesktopRun run) => Resource(run, s => s.CpuPercent, s => s.CpuPercent is >= CpuAmber, s => s.CpuPercent is >= CpuRed, "Sustained CPU activity observed. Review the top processes and repeat when background work settles.", "Sustained CPU activity observed at the red threshold. Background work may delay desktop tasks; review the top processes.");
    public static Rating Disk(DesktopRun run) => Resource(run, s => s.DiskActivePercent, s => s.DiskActivePercent is >= DiskAmber, s => s.DiskActivePercent is >= DiskRed, "Sustained system-disk activity observed. Review latency, queue and background processes.", "Sustained system-disk activity observed at the red threshold. The disk was busy; this does not establish a faulty drive.");
    /// <summary>
    /// Memory red needs at least 95% use plus at least one valid corroborating counter: under 512
    /// MiB available, commit of 95% or more, or 20 or more page-ins per second.
    /// </summary>
    public static Rating Memory(DesktopRun run) => Resource(run, s => s.MemoryPercent, s => s.MemoryPercent is >= MemoryAmber, s => s.MemoryPercent is >= MemoryRed && ((Valid(s.AvailableMiB) && s.AvailableMiB < 512) || (Valid(s.CommitPercent) && s.CommitPercent >= 95) || (Valid(s.PagesInputPerSecond) && s.PagesInputPerSecond >= 20)), "High RAM use persisted. Review available RAM, commit and paging; high use alone does not establish a problem.", "Repeated memory-pressure indicators: very high RAM use accompanied by low available memory, high commit or page-ins. Review processes and paging.");

    public static Rating Operation(Measurement? measurement)
    {
        // The Reason falls back to the measurement's Method text, or to a fixed note when nothing
        // was recorded.
        if (measurement is null || measurement.Status is "Not run" or "Unsupported" or "Cancelled") return new(Level.Unavailable, "Unavailable", measurement?.Method ?? "No measurement recorded.");
        // Any other status that DesktopResults.Completed does not accept is reported as Failed.
        if (!DesktopResults.Completed(measurement)) return new(Level.Failed, "Failed / incomplete", measurement.Method);
        return new(Level.Measured, "Measured", "Completed successfully; no universal speed threshold is applied.");
    }
    public static Rating Task(Measurement task)
    {
        var operation = Operation(task); if (operation.Level != Level.Measured) return operation;
        // Ids ending ".initial" use the launch thresholds, and every other id uses the action
        // thresholds.
        var ms = task.Milliseconds!.Value; bool launch = task.Id.EndsWith(".initial", StringComparison.Ordinal);
        // A repeat needs exactly three finite, non-negative trials and is graded on the slowest
        // one. For trials of 150, 180 and 240 ms, the value 240 meets the 200 ms amber guide and
        // gives Warning.
        if (task.Id.EndsWith(".repeat", StringComparison.Ordinal)) { if (task.TrialsMilliseconds is not { Count: 3 } || task.TrialsMilliseconds.Any(t => !double.IsFinite(t) || t < 0)) return new(Level.Unavailable, "Trial detail unavailable", "Total time was recorded, but three valid individual trials are required for a per-action speed classification."); ms = task.TrialsMilliseconds.Max(); }
        var amber = launch ? LaunchAmberMs : ActionAmberMs; var red = launch ? LaunchRedMs : ActionRedMs;
        var target = task.Id.EndsWith(".repeat", StringComparison.Ordinal) ? "Slowest individual action" : "Measured wait";
        if (ms >= red) return new(Level.High, "Slow", target + " reached the red timing guide; repeat to check whether the delay persists.");
        if (ms >= amber) return new(Level.Warning, "Noticeable wait", target + " reached the amber timing guide.");
        return new(Level.Good, "Within timing guide", target + " stayed below the amber timing guide.");
    }
    public static Rating Category(IEnumerable<Measurement> measurements)
    {
        var ratings = measurements.Select(Task).ToArray();
        // Returns the first rating at the most severe level present. Task never returns Measured,
        // so if no listed level matches, every rating is Good.
        foreach (var level in new[] { Level.Failed, Level.High, Level.Warning, Level.Unavailable })
            if (ratings.FirstOrDefault(r => r.Level == level) is { } found) return found;
        // An empty group yields Unavailable with "No measurement recorded."
        return ratings.Length == 0 ? Operation(null) : new(Level.Good, "Within timing guides", "All completed tasks in this category stayed below the amber timing guide.");
    }
}

public sealed record OwnedWindow(long Handle, int Pid, long StartTicks, string Kind, string Marker);
/// <summary>
/// Window defaults to null when the request carries no owned window.
/// </summary>
public sealed record WorkerRequest(string Operation, string Root, string Source, string Id, bool Extended, OwnedWindow? Window = null);
public sealed record WorkerResponse(Measurement Result, OwnedWindow? Window = null, string? Version = null);
