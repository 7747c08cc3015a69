/*
 * Judges whether a Before and an After desktop run may be compared, then writes the saved results
 * and builds the technician report and investigation prompts from one run and an optional Before
 * run. Compatibility collects reasons to refuse pairing, and Comparison and Findings only combine
 * totals when that list is empty. Completed is the shared test for a usable measurement. Missing
 * values stay null throughout and Number prints them as "Unavailable", never as zero.
 */
using System.IO;
using System.Text.Json;

namespace TechKit.App.Responsiveness;
public static class DesktopResults {
    /// <summary>
    /// Shared by result.json and selected-before.json; the activity lines in Report are serialized
    /// without these options, so they stay compact.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// The required task set; HasCurrentTaskSet compares it as a sorted sequence, so order is free
    /// but each id must appear exactly once.
    /// </summary>
    public static readonly string[] TaskIds = ["explorer.initial","notepad.initial","edge.initial",
        "explorer.repeat","notepad.repeat","edge.repeat","switch.explorer","switch.notepad","switch.edge"];
    /// <summary>
    /// Returns every refusal reason rather than stopping at the first; an empty list means the pair
    /// may be compared. The Before run comes first, and the classification check depends on that
    /// order.
    /// </summary>
    public static List<string> Compatibility(DesktopRun before, DesktopRun after) {
        var reasons = new List<string>();
        if (before.SelectedTestId != null || after.SelectedTestId != null)
            reasons.Add("Individual test/retry runs cannot be used for full-suite comparisons.");
        // A missing Before machine id refuses pairing even if the After id is also missing.
        if (string.IsNullOrEmpty(before.MachineId) || before.MachineId != after.MachineId) reasons.Add("Machine identity differs or is unavailable; pairing refused.");
        if (before.Classification != DesktopRun.BeforeRepair || after.Classification != DesktopRun.AfterRepair) reasons.Add("Select a Before repair run for an After repair result.");
        if (before.WorkloadVersion != after.WorkloadVersion) reasons.Add("Workload versions differ.");
        if (!HasCurrentTaskSet(before) || !HasCurrentTaskSet(after))
            reasons.Add("Task sets differ or contain missing/duplicate tasks.");
        // Both incomplete adds no reason; Comparison then leaves that task out of both totals.
        // Both completed also requires the same non-blank method.
        foreach (var id in TaskIds) {
            // FirstOrDefault takes the first match; duplicate ids are caught by the task-set check
            // above.
            var b = before.Tasks.FirstOrDefault(t=>t.Id==id); var a = after.Tasks.FirstOrDefault(t=>t.Id==id);
            bool bc = Completed(b), ac = Completed(a);
            if (bc != ac) reasons.Add($"{id}: incomplete in one run; combined waiting-time comparison withheld.");
            else if (bc && ac && (string.IsNullOrWhiteSpace(b!.Method) || b.Method != a!.Method)) reasons.Add($"{id}: measurement methods differ or are unavailable; combined waiting-time comparison withheld.");
        }
        if (!before.Tasks.Any(Completed) || !after.Tasks.Any(Completed)) reasons.Add("No comparable completed tasks.");
        return reasons;
    }
    /// <summary>
    /// For example, nine ids with explorer.initial twice and edge.repeat absent have the same
    /// count, but the sorted sequences differ, so this returns false.
    /// </summary>
    internal static bool HasCurrentTaskSet(DesktopRun run) => run.Tasks.Select(task => task.Id).Order().SequenceEqual(TaskIds.Order());
    /// <summary>
    /// Rejects null, any other status, a missing time, negatives, NaN and infinity; zero
    /// milliseconds counts as completed.
    /// </summary>
    public static bool Completed(Measurement? m) => m != null && m.Status == "Completed" && m.Milliseconds is double x && x >= 0 && double.IsFinite(x);
    /// <summary>
    /// Before 2000 and after 1500 gives 25; after 2500 gives -25. A Before of zero, a negative or
    /// NaN yields null, because !(NaN &gt; 0) is true.
    /// </summary>
    public static double? Reduction(double before, double after) => !(before > 0) ? null : (before - after) / before * 100;
    /// <summary>
    /// Skips nulls and non-finite values; when nothing remains it returns null instead of letting
    /// Average throw on an empty array.
    /// </summary>
    public static double? Mean(IEnumerable<double?> values) {
        var x = values.Where(v => v is { } n && double.IsFinite(n)).Select(v => v!.Value).ToArray();
        return x.Length == 0 ? null : x.Average();
    }
    /// <summary>
    /// Up to two decimals with trailing zeros dropped, so 3.5 with "%" becomes "3.5%".
    /// </summary>
    public static string Number(double? n, string unit = "") => n is null ? "Unavailable" : $"{n:0.##}{unit}";
    public static void Save(string directory, DesktopRun run, DesktopRun? before) {
        Directory.CreateDirectory(directory);
        // result.json is written to a temporary file and then moved over any existing file, so it
        // is replaced in one step. The text and HTML outputs are written directly.
        var json = Path.Combine(directory, "result.json"); var tmp = json + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(run, Json));
        File.Move(tmp, json, true);
        File.WriteAllText(Path.Combine(directory, "technician.txt"), Report(run, before));
        File.WriteAllText(Path.Combine(directory, "customer.html"), TechKit.App.Responsiveness.DesktopSummary.Html(run, before));
        if (before != null)
            File.WriteAllText(Path.Combine(directory, "selected-before.json"), JsonSerializer.Serialize(before, Json));
    }
    /// <summary>
    /// With no blockers, each task is either completed in both runs with the same method or
    /// incomplete in both, so bt and at sum the same tasks.
    /// </summary>
    public static string Comparison(DesktopRun run, DesktopRun? before) {
        if (before == null) return "No Before run selected.\n";
        var blockers = Compatibility(before, run);
        if (blockers.Count > 0) return string.Join("\n", blockers) + "\n";
        var bt=before.Tasks.Where(Completed).Sum(t=>t.Milliseconds!.Value); var at=run.Tasks.Where(Completed).Sum(t=>t.Milliseconds!.Value);
        // Taken from this run only; passing Compatibility guarantees the same tasks are incomplete
        // in the Before run.
        var excluded = string.Join(", ", run.Tasks.Where(t=>!Completed(t)).Select(t=>t.Id));
        return $"Combined measured waiting time ({run.Tasks.Count(Completed)} identical completed tasks): Before {bt/1000:0.00}s → After {at/1000:0.00}s.\nReduction in measured waiting time: {Number(Reduction(bt,at),"%")} (negative means regression).\n" +
            (excluded.Length > 0 ? $"INCOMPLETE COVERAGE: excluded from BOTH totals because neither run completed them: {excluded}. Individual failures remain in the technician report.\n" : "");
    }
    /// <summary>
    /// Sections appear in this order: summary, guide, run header, comparison, task table, baseline,
    /// storage, prompts, notes, process contributors, versions and Before-only warnings.
    /// </summary>
    public static string Report(DesktopRun run, DesktopRun? before) {
        var lines = new List<string> {DesktopSummary.Text(run,before),
            DesktopAssessment.Guide,
            $"{run.DisplayName}\nWorkload {run.WorkloadVersion}; machine {run.MachineId}; {run.WindowsBuild}; TechKit {run.ToolVersion}; {run.Power}", Comparison(run,before),
            "TASK / BEFORE ms / THIS RUN ms / STATUS / METHOD" };
        // Shows the mean of one baseline counter for each run; the Before column is Unavailable
        // when no Before run is selected.
        void Row(string label, Func<ResourceSample,double?> select)=>lines.Add($"{label}: {Number(before==null ? null : Mean(before.Baseline.Select(select)))} / {Number(Mean(run.Baseline.Select(select)))}");
        // Looser than Compatibility, since it checks only machine and workload. Per-task
        // reductions can therefore appear even when the combined total is withheld, as long as
        // both runs completed the task with the same non-blank method.
        bool comparable = before != null && !string.IsNullOrEmpty(run.MachineId) && before.MachineId == run.MachineId && before.WorkloadVersion == run.WorkloadVersion;
        foreach (var t in run.Tasks) { var m=before?.Tasks.FirstOrDefault(x=>x.Id==t.Id); var delta = comparable && Completed(t) && Completed(m) && !string.IsNullOrWhiteSpace(t.Method) && m!.Method == t.Method ? $"; waiting-time reduction {Number(Reduction(m.Milliseconds!.Value,t.Milliseconds!.Value),"%")}" : "";
            lines.Add($"{t.Id} / {Number(m?.Milliseconds)} / {Number(t.Milliseconds)} / {t.Status}{delta} / {t.Method}");
            if (t.TrialsMilliseconds != null) lines.Add("  Repeated action trials ms: " + string.Join(", ", t.TrialsMilliseconds.Select(x=>Number(x))));
        }
        lines.Add("\nBASELINE / BEFORE / THIS RUN (missing values stay unavailable)");
        Row("CPU average %",s=>s.CpuPercent); Row("Memory GiB",s=>s.MemoryGiB); Row("Memory % usable RAM",s=>s.MemoryPercent); Row("Available memory MiB",s=>s.AvailableMiB); Row("Commit %",s=>s.CommitPercent); Row("Pages input/s",s=>s.PagesInputPerSecond); Row("System disk active %",s=>s.DiskActivePercent); Row("Read MiB/s",s=>s.DiskReadMiBPerSecond); Row("Write MiB/s",s=>s.DiskWriteMiBPerSecond); Row("Read latency ms",s=>s.ReadLatencyMs); Row("Write latency ms",s=>s.WriteLatencyMs); Row("Disk queue",s=>s.QueueLength);
        // Max over nullable values returns null for an empty baseline, which prints as
        // Unavailable.
        lines.Add($"CPU peak %: {Number(run.Baseline.Max(s=>s.CpuPercent))}; samples {run.Baseline.Count} over configured {run.BaselineSeconds}s");
        lines.Add("\nSTORAGE / BEFORE / THIS RUN");
        // Storage rows are matched by id; a row missing from the Before run shows Unavailable.
        foreach (var t in run.Storage) { var m=before?.Storage.FirstOrDefault(x=>x.Id==t.Id);
            lines.Add($"{t.Id}: {Number(m?.Milliseconds)} / {Number(t.Milliseconds)} ms; {t.Bytes} bytes; {Number(t.MiBPerSecond)} MiB/s; {t.Status}; {t.Method}");
            if (t.Activity != null) lines.Add("  System-volume interval activity: " + JsonSerializer.Serialize(t.Activity));
            if (t.SourceActivity != null) lines.Add("  Source-volume interval activity: " + JsonSerializer.Serialize(t.SourceActivity)); }
        lines.Add($"Source {run.SourceVolume}, disk(s) [{string.Join(",",run.SourceDisks)}]; system {run.SystemVolume}, disk(s) [{string.Join(",",run.SystemDisks)}]");
        lines.Add("\nINVESTIGATION PROMPTS (not fault diagnoses)"); lines.AddRange(Findings(run,before));
        lines.AddRange(run.Notes);
        lines.Add("\nTop observed process contributors (process I/O includes cached, network and other devices; attribution to the system disk is NOT verified):");
        // Samples are grouped by pid and name together, so a reused pid under a new name forms a
        // separate entry. Entries are ranked by mean CPU, with null means sorting last, and the
        // top twelve are kept; memory is the peak across samples.
        foreach (var contributor in run.Baseline.SelectMany(s=>s.Processes).GroupBy(p=>(p.Pid,p.Name)).Select(g=>new{Key=g.Key,Cpu=Mean(g.Select(p=>p.CpuPercent)),Mem=g.Max(p=>p.MemoryGiB),Io=Mean(g.Select(p=>p.IoMiBPerSecond))}).OrderByDescending(p=>p.Cpu).Take(12))
            lines.Add($"{contributor.Key.Name} ({contributor.Key.Pid}): CPU {Number(contributor.Cpu)}%; peak working set {Number(contributor.Mem)} GiB; observed process I/O {Number(contributor.Io)} MiB/s");
        lines.Add("\nApp versions: " + string.Join("; ",run.AppVersions.Select(x=>x.Key+"="+x.Value)));
        if (before != null) {
            // App versions are compared as key-sorted pairs; any difference adds one warning that
            // also lists the Before environment.
            if (before.WindowsBuild != run.WindowsBuild || before.ToolVersion != run.ToolVersion || before.Power != run.Power || !before.AppVersions.OrderBy(x=>x.Key).SequenceEqual(run.AppVersions.OrderBy(x=>x.Key))) lines.Add($"Comparability warning: Windows/tool/app version or power conditions changed. Interpret timing changes in that context. Before environment: {before.WindowsBuild}; {before.ToolVersion}; {before.Power}; {string.Join("; ",before.AppVersions.Select(x=>x.Key+"="+x.Value))}");
            if (before.BaselineSeconds != run.BaselineSeconds) lines.Add("Baseline observation durations differ; baseline averages may reflect different activity windows.");
            if (before.ExtendedStorage != run.ExtendedStorage || before.SourceVolume != run.SourceVolume || !before.SourceDisks.SequenceEqual(run.SourceDisks) || !before.SystemDisks.SequenceEqual(run.SystemDisks)) lines.Add("Storage conditions differ (extended mode, source volume or disk mapping); storage rows are descriptive and not a controlled comparison.");
        }
        return string.Join("\n", lines);
    }
    public static IEnumerable<string> Findings(DesktopRun r, DesktopRun? before) {
        // Only Warning and High assessments become prompts; lower levels are omitted.
        foreach (var c in new[]{DesktopAssessment.Cpu(r),DesktopAssessment.Memory(r),DesktopAssessment.Disk(r)}) if (c.Level is DesktopAssessment.Level.Warning or DesktopAssessment.Level.High) yield return $"{c.Label}: {c.Reason}";
        if (r.BackgroundActivity) yield return "Settling could not establish a quiet background (activity or unavailable counters); inspect the recorded baseline and repeat after maintenance/startup activity has subsided.";
        foreach (var m in r.Tasks.Where(t=>!Completed(t))) yield return $"{m.Id}: {m.Status}; {m.Method}";
        foreach (var m in r.Tasks.Where(Completed)) { var rating=DesktopAssessment.Task(m); if (rating.Level is DesktopAssessment.Level.Warning or DesktopAssessment.Level.High) yield return $"{DesktopSummary.TaskName(m.Id)}: {rating.Label}; {rating.Reason}"; }
        // Needs at least three trials. For example, 180, 210 and 320 are flagged because 320 is at
        // least 200 and above 1.5×180=270. For 150, 160 and 220 the slowest does not exceed 225,
        // so nothing is flagged. The fastest value is floored at 1 ms.
        foreach (var m in r.Tasks.Where(t=>t.TrialsMilliseconds is { Count: >=3 })) { var x=m.TrialsMilliseconds!; if (x.Max()>=200 && x.Max()>Math.Max(1,x.Min())*1.5) yield return $"{m.Id}: inconsistent repeated action timings ({string.Join(", ",x.Select(v=>Number(v)))} ms); investigate background activity and repeat the check."; }
        // Regression is reported only for a compatible pair whose total completed time is higher
        // than the Before total.
        if (before!=null && Compatibility(before,r).Count==0 && r.Tasks.Where(Completed).Sum(x=>x.Milliseconds)>before.Tasks.Where(Completed).Sum(x=>x.Milliseconds)) yield return "Combined waiting time regressed; review individual tasks, app versions, power and background activity.";
        var read=r.Storage.FirstOrDefault(x=>x.Id=="source.read"); var write=r.Storage.FirstOrDefault(x=>x.Id=="system.write");
        // Applies only when source and system use disjoint disk sets and both transfers completed.
        // One side is flagged when its rate is under half the other's; for example, a read of 40
        // MiB/s against a write of 100 MiB/s triggers the source message.
        if (r.SourceDisks.Count>0 && r.SystemDisks.Count>0 && !r.SourceDisks.Intersect(r.SystemDisks).Any() && Completed(read) && Completed(write)) {
            if (read!.MiBPerSecond < write!.MiBPerSecond*.5) yield return "Source read was slower than system write; source-side bandwidth may limit copying. A slow USB device is not necessarily faulty. Consider the optional extended check.";
            if (write.MiBPerSecond < read.MiBPerSecond*.5) yield return "System write was slower than source read; destination-side bandwidth may limit copying. Consider the optional extended check and correlate activity/latency.";
        }
    }
}
