namespace TechKit.App.Responsiveness
{
    /// <summary>
    /// Process-level sample.
    /// </summary>
    public sealed record ProcessSample(int Pid, string Name, double? CpuPercent, double? MemoryGiB, double? IoMiBPerSecond);
}
