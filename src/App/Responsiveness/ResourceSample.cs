using System.Collections.Generic;

namespace TechKit.App.Responsiveness
{
    /// <summary>
    /// One resource sample. Null values mean the source was unavailable.
    /// </summary>
    public sealed record ResourceSample(
        double Seconds,
        double? CpuPercent, double? MemoryGiB, double? MemoryPercent,
        double? AvailableMiB, double? CommitPercent, double? PagesInputPerSecond,
        double? DiskActivePercent, double? DiskReadMiBPerSecond, double? DiskWriteMiBPerSecond,
        double? ReadLatencyMs, double? WriteLatencyMs, double? QueueLength,
        List<ProcessSample> Processes);
}
