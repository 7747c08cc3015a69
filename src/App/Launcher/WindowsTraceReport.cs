/*
 * Turns an ETW trace file into per-image CPU and disk usage for a window of at most 600 seconds. A
 * first pass over the file records, by time, which owner id each thread id had and which image
 * name each owner id had. A second pass cuts scheduled time into per-core slices and counts disk
 * completions. Each slice or completion is credited to an image through those histories, both in
 * total and per whole second. The results go to processes.csv, timeline.csv and capture.json, and
 * warnings mark the capture as partial.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
namespace TechKit.App.Launcher;
internal static class WindowsTraceReport
{
    /// <summary>
    /// One second in the 100-nanosecond units that ToFileTimeUtc returns.
    /// </summary>
    const long Second = 10_000_000;
    static readonly Guid ProcessProvider = new("3d6fa8d0-fe05-11d0-9dda-00c04fd7ba7c"), ThreadProvider = new("3d6fa8d1-fe05-11d0-9dda-00c04fd7ba7c"),
        DiskProvider = new("3d6fa8d4-fe05-11d0-9dda-00c04fd7ba7c");
    sealed record Lifetime<T>(long Start, T Value) { public long End = long.MaxValue; }
    sealed class IdHistory<T>
    {
        readonly Dictionary<int, List<Lifetime<T>>> entries = new();
        /// <summary>
        /// Opcode 1 always opens a new lifetime at the event time. Opcode 2 closes the current
        /// lifetime. Any other opcode opens one only if the last lifetime has already ended.
        /// Example: (1, 100, A), then (2, 500), then (3, 700, B) gives A over 100..500 and B from
        /// 500 onward. A continued lifetime keeps its first value.
        /// </summary>
        public void Observe(int id, byte opcode, long time, T value)
        {
            if (!entries.TryGetValue(id, out var history)) entries.Add(id, history = []);
            var continues = opcode != 1 && history.Count > 0 && history[^1].End >= time;
            if (!continues)
            {
                if (history.Count > 0 && history[^1].End == long.MaxValue) history[^1].End = time;
                var start = opcode == 1 ? time : history.Count > 0 ? history[^1].End : 0;
                history.Add(new(start, value));
            }
            if (opcode == 2) history[^1].End = time;
        }
        public T Lookup(int id, long time, T fallback)
        {
            if (!entries.TryGetValue(id, out var history)) return fallback;
            // Newest lifetimes are searched first and both ends are inclusive, so at a boundary
            // time the later lifetime wins.
            for (var i = history.Count - 1; i >= 0; i--) if (history[i].Start <= time && time <= history[i].End) return history[i].Value;
            return fallback;
        }
    }
    sealed class Activity
    {
        public long CpuTicks, Reads, Writes, ReadBytes, WriteBytes;
        public void Disk(bool read, uint bytes)
        {
            if (read) { Reads++; ReadBytes += bytes; } else { Writes++; WriteBytes += bytes; }
        }
    }
    static Activity For(Dictionary<string, Activity> table, string image)
    {
        if (!table.TryGetValue(image, out var value)) table.Add(image, value = new());
        return value;
    }
    static string Csv(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
    static string Number(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    internal static void Export(string etl, string folder, DateTime startUtc, DateTime stopUtc, CancellationToken token)
    {
        var start = startUtc.ToFileTimeUtc();
        var stop = stopUtc.ToFileTimeUtc();
        // Times are compared as FILETIME ticks, so the window must be more than zero and at most
        // 6,000,000,000 ticks.
        if (stop <= start || stop - start > 600 * Second) throw new InvalidDataException("Invalid trace observation window.");
        var threads = new IdHistory<int>();
        var images = new IdHistory<string>();
        var header = EtwFile.Read(etl, (in EtwFile.Record record) =>
        {
            if (record.Opcode is < 1 or > 4) return;
            if (record.Provider == ThreadProvider && record.Version >= 1 && record.Length >= 8)
                threads.Observe(record.Int32(4), record.Opcode, record.Time, record.Int32(0));
            if (record.Provider == ProcessProvider && record.Version >= 2 && record.Length >= record.PointerSize + 4)
                images.Observe(record.Int32(record.PointerSize), record.Opcode, record.Time, EtwFile.ImageName(in record));
        }, token);
        // The window may extend one second past either end of the trace. A processor count of zero
        // is rejected here because Percent divides by it.
        if (header.Processors == 0 || start < header.StartTime - Second || stop > header.EndTime + Second)
            throw new InvalidDataException("The observation window falls outside the trace.");
        var totals = new Dictionary<string, Activity>(StringComparer.OrdinalIgnoreCase);
        // This rounds up, so 2.5 seconds gives 3 buckets and the last one is shorter.
        var seconds = (int)((stop - start + Second - 1) / Second);
        var timeline = Enumerable.Range(0, seconds).Select(_ => new Dictionary<string, Activity>(StringComparer.OrdinalIgnoreCase)).ToArray();
        var cores = new Dictionary<int, (int Thread, long Time)>();
        long firstSwitch = long.MaxValue, switches = 0;
        string ImageAt(int tid, long time)
        {
            var owner = threads.Lookup(tid, time, -1);
            // Owner 4 without a recorded image is reported as System. An unknown thread looks up
            // owner -1 and falls back to Unknown image.
            return images.Lookup(owner, time, owner == 4 ? "System" : "Unknown image");
        }
        void Slice(int tid, long from, long until)
        {
            from = Math.Max(from, start);
            until = Math.Min(until, stop);
            if (from >= until || tid == 0) return;
            // The whole slice is credited to the image that owned the thread at the slice's
            // midpoint.
            var image = ImageAt(tid, from + (until - from) / 2);
            For(totals, image).CpuTicks += until - from;
            // Splits the clipped slice at second boundaries. From 0.7 s to 1.2 s, bucket 0 gets
            // 3,000,000 ticks and bucket 1 gets 2,000,000.
            while (from < until)
            {
                var second = (int)((from - start) / Second);
                var boundary = Math.Min(until, start + (second + 1) * Second);
                For(timeline[second], image).CpuTicks += boundary - from;
                from = boundary;
            }
        }
        EtwFile.Read(etl, (in EtwFile.Record record) =>
        {
            if (record.Provider == ThreadProvider && record.Opcode == 36 && record.Length >= 8)
            {
                var core = (record.Flags & 0x200) == 0 ? record.Processor & 0xff : record.Processor;
                firstSwitch = Math.Min(firstSwitch, record.Time);
                if (record.Time >= start && record.Time < stop) switches++;
                // The field at offset 4 must match the thread last recorded on this core before
                // the time since then is charged to it. The field at offset 0 becomes the core's
                // new thread.
                if (cores.TryGetValue(core, out var previous) && previous.Thread == record.Int32(4)) Slice(previous.Thread, previous.Time, record.Time);
                cores[core] = (record.Int32(0), record.Time);
            }
            else if (record.Time >= start && record.Time < stop && record.Provider == DiskProvider && record.Opcode is 10 or 11 && record.Length >= 12)
            {
                var threadOffset = 32 + 2 * record.PointerSize;
                // Newer versions carry the requesting thread in the payload after two pointers.
                // Otherwise the event's own thread is used.
                var requestor = record.Version >= 3 && record.Length >= threadOffset + 4 ? record.Int32(threadOffset) : record.Thread;
                var image = ImageAt(requestor, record.Time);
                var bytes = unchecked((uint)record.Int32(8));
                For(totals, image).Disk(record.Opcode == 10, bytes);
                // The bucket index is in range because the time was already checked against
                // [start, stop).
                For(timeline[(int)((record.Time - start) / Second)], image).Disk(record.Opcode == 10, bytes);
            }
        }, token);
        // Threads still on a core when the trace ends are charged up to stop.
        foreach (var core in cores.Values) Slice(core.Thread, core.Time, stop);
        Directory.CreateDirectory(folder);
        var sorted = totals.OrderByDescending(p => p.Value.CpuTicks).ThenByDescending(p => p.Value.ReadBytes).ToArray();
        // Time is divided by capacity across all processors: 4 seconds of CPU over 2 seconds on 4
        // processors is 50.
        double Percent(long ticks, long duration) => 100.0 * ticks / duration / header.Processors;
        // With no switch records there is no CPU coverage, so the column is left empty rather than
        // showing 0.
        string Utilization(long ticks, long duration) => switches == 0 ? "" : Number(Percent(ticks, duration));
        string Processes(KeyValuePair<string, Activity> p) => string.Join(",", Csv(p.Key), Number(p.Value.CpuTicks / 10_000.0),
            Utilization(p.Value.CpuTicks, stop - start), p.Value.Reads, p.Value.ReadBytes, p.Value.Writes, p.Value.WriteBytes);
        File.WriteAllLines(Path.Combine(folder, "processes.csv"), new[] { "Image,CpuMs,CpuPercent,Reads,ReadBytes,Writes,WriteBytes" }.Concat(sorted.Select(Processes)));
        using (var writer = File.CreateText(Path.Combine(folder, "timeline.csv")))
        {
            writer.WriteLine("Second,DurationMs,CpuPercent,Reads,ReadBytes,Writes,WriteBytes,TopCpuImage,TopReadImage,TopWriteImage");
            for (var second = 0; second < seconds; second++)
            {
                var rows = timeline[second];
                // When no image has a positive value, FirstOrDefault yields a null key and the
                // column becomes an empty quoted string.
                string Top(Func<Activity, long> metric) => Csv(rows.Where(p => metric(p.Value) > 0).OrderByDescending(p => metric(p.Value)).FirstOrDefault().Key ?? "");
                // Each bucket is one second long, except the last, which holds the remainder: in a
                // 2.5-second window the last bucket is 5,000,000 ticks, or 500 ms.
                long duration = Math.Min(Second, stop - start - second * Second);
                writer.WriteLine(string.Join(",", second, Number(duration / 10_000.0), Utilization(rows.Values.Sum(p => p.CpuTicks), duration),
                    rows.Values.Sum(p => p.Reads), rows.Values.Sum(p => p.ReadBytes), rows.Values.Sum(p => p.Writes), rows.Values.Sum(p => p.WriteBytes),
                    Top(p => p.CpuTicks), Top(p => p.ReadBytes), Top(p => p.WriteBytes)));
            }
        }
        var warnings = new List<string>();
        if (header.EventsLost > 0 || header.BuffersLost > 0) warnings.Add("Windows reported lost events or buffers.");
        // Coverage counts as late when the first switch record comes more than one second after
        // the window starts.
        if (switches == 0 || firstSwitch > start + Second) warnings.Add("CPU coverage is missing or starts late. Treat totals as partial.");
        if (sorted.All(p => p.Value.Reads + p.Value.Writes == 0)) warnings.Add("No disk completions were observed.");
        // Any warning changes the status to Partial. TopReader is null when no image read any
        // bytes.
        File.WriteAllText(Path.Combine(folder, "capture.json"), JsonSerializer.Serialize(new
        {
            Status = warnings.Count == 0 ? "Completed" : "Partial", RequestedStartUtc = startUtc, RequestedStopUtc = stopUtc,
            DurationSeconds = (stop - start) / (double)Second, header.Processors, EventsLost = header.EventsLost,
            BuffersLost = header.BuffersLost, Warnings = warnings,
            CpuUtilizationPercent = switches == 0 ? (double?)null : Math.Round(Percent(totals.Values.Sum(p => p.CpuTicks),
                stop - start), 2),
            TopReader = sorted.Where(p => p.Value.ReadBytes > 0).OrderByDescending(p => p.Value.ReadBytes).FirstOrDefault().Key,
            TotalReadBytes = totals.Values.Sum(p => p.ReadBytes), TotalWriteBytes = totals.Values.Sum(p => p.WriteBytes),
            Interpretation = "CPU is scheduled time across logical processors. Disk bytes are completed physical I/O. Instances are grouped by executable name. Unknown image means ownership could not be resolved."
        }, new JsonSerializerOptions { WriteIndented = true }));
    }
}
