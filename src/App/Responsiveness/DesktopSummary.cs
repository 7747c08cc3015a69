/*
 * Builds the desktop responsiveness report as plain text and as a standalone HTML page from a
 * DesktopRun and an optional earlier run. Rows is the shared core: it turns baseline samples,
 * preparation, storage measurements and grouped desktop tasks into category rows, each with a
 * result, an explanation and an optional rating from DesktopAssessment. Text and Html both call
 * Headline and Rows, then add DesktopResults' comparison; Html also lists every expected task, the
 * findings and the full technical report. Durations go through Seconds, and every dynamic string
 * in the HTML goes through H before it is written.
 */
using System.Net;
using System.Text;

namespace TechKit.App.Responsiveness;

public static class DesktopSummary
{
    static string N(double? value, string unit = "") => DesktopResults.Number(value, unit);
    /// <summary>
    /// Values strictly between 0 and 1000 stay in milliseconds (e.g. 450 gives " ms"). Null gives
    /// "Unavailable". Anything else, including 0, negatives and 1000 or more, is divided by 1000
    /// and shown in seconds (e.g. 2500 becomes 2.5 " s").
    /// </summary>
    static string Seconds(double? ms) => ms is > 0 and < 1000 ? N(ms, " ms") : ms is null ? "Unavailable" : N(ms / 1000, " s");

    /// <summary>
    /// Maps the fixed task ids to display labels. An unknown id is returned unchanged, so new ids
    /// still show up, just without a friendly name.
    /// </summary>
    public static string TaskName(string id) => id switch
    {
        "explorer.initial" => "Open sample folder",
        "notepad.initial" => "Open text document",
        "edge.initial" => "Open local web page",
        "explorer.repeat" => "Select files (3 actions)",
        "notepad.repeat" => "Move text caret (3 actions)",
        "edge.repeat" => "Run page button (3 actions)",
        "switch.explorer" => "Switch to folder",
        "switch.notepad" => "Switch to document",
        "switch.edge" => "Switch to browser",
        "source.read" => "Read source samples",
        "system.write" => "Write system-drive test file",
        "folder.copy" => "Copy and set up test folder",
        _ => id
    };

    /// <summary>
    /// Sums only completed tasks and shows coverage against the full expected list, e.g. 7 of
    /// DesktopResults.TaskIds. With no completed tasks it returns a fixed "unavailable" line
    /// instead of a zero total.
    /// </summary>
    public static string Headline(DesktopRun run)
    {
        var completed = run.Tasks.Where(DesktopResults.Completed).ToArray();
        return completed.Length == 0 ? "Desktop waiting time: unavailable — no completed tasks" :
            $"Desktop waiting time: {Seconds(completed.Sum(t => t.Milliseconds))} across {completed.Length}/{DesktopResults.TaskIds.Length} completed tasks";
    }

    public sealed record Row(string Category, string Result, string Meaning, DesktopAssessment.Rating? Assessment = null);

    /// <summary>
    /// Row order is fixed: three baseline resource rows, then observation window, preparation,
    /// three storage rows and three desktop categories. `before` only adds comparison text to the
    /// desktop categories.
    /// </summary>
    public static List<Row> Rows(DesktopRun run, DesktopRun? before)
    {
        var rows = new List<Row>();
        var cpu = DesktopResults.Mean(run.Baseline.Select(s => s.CpuPercent));
        var mem = DesktopResults.Mean(run.Baseline.Select(s => s.MemoryPercent));
        var disk = DesktopResults.Mean(run.Baseline.Select(s => s.DiskActivePercent));
        var cpuA = DesktopAssessment.Cpu(run);
        var memA = DesktopAssessment.Memory(run);
        var diskA = DesktopAssessment.Disk(run);
        // DefaultIfEmpty gives Max a value to work on even when no baseline samples were recorded.
        rows.Add(new("Before desktop tasks · CPU", "Average " + N(cpu, "%") + "; peak " + N(run.Baseline.Select(s => s.CpuPercent).DefaultIfEmpty().Max(), "%"), cpuA.Reason, cpuA));
        // AvailableMiB is averaged and divided by 1024 so it is shown in GiB beside used memory.
        rows.Add(new("Before desktop tasks · Memory", $"{N(DesktopResults.Mean(run.Baseline.Select(s => s.MemoryGiB)), " GiB")} used ({N(mem, "%")}); {N(DesktopResults.Mean(run.Baseline.Select(s => s.AvailableMiB)) / 1024, " GiB")} available", memA.Reason, memA));
        rows.Add(new("Before desktop tasks · Disk", $"Active {N(disk, "%")}; read {N(DesktopResults.Mean(run.Baseline.Select(s => s.DiskReadMiBPerSecond)), " MiB/s")}; write {N(DesktopResults.Mean(run.Baseline.Select(s => s.DiskWriteMiBPerSecond)), " MiB/s")}", diskA.Reason + " Active time is disk activity, not disk space used.", diskA));
        // The explanation has three cases: no samples, background activity flagged, or a quiet
        // settle reached before the baseline.
        rows.Add(new("Observation window", $"{run.Baseline.Count} samples; configured {run.BaselineSeconds} s; settling {N(run.SettlingSeconds, " s")}", run.Baseline.Count == 0 ? "No baseline recorded." : run.BackgroundActivity ? "A quiet background could not be established; activity or missing counters may affect timings." : "Quiet settling gate reached before the baseline. Baseline was collected after folder preparation/storage, before opening test apps."));
        // Preparation can be null, and then the row says it was not timed. Seconds(null) then
        // shows "Unavailable".
        rows.Add(new("Prepare and verify source samples", Seconds(run.Preparation?.Milliseconds), run.Preparation is null ? "This report has no preparation timing (older run or preparation not reached)." : run.Preparation.Status + ". Creates missing source samples and verifies them; existing samples are reused. This is separate from copying the test folder.", DesktopAssessment.Operation(run.Preparation)));
        // Storage rows are looked up by id in a fixed order. A missing measurement shows "Not
        // run", and an incomplete one shows its status and method instead of timings.
        foreach (var id in new[] { "source.read", "system.write", "folder.copy" })
        {
            var m = run.Storage.FirstOrDefault(t => t.Id == id);
            // Bytes are divided by 1048576.0 to get MiB, e.g. 52428800 bytes shows 50 MiB. The
            // completed folder.copy row gets its own note because a copy has no calibrated normal
            // range.
            rows.Add(new(TaskName(id), m is null ? "Not run" : !DesktopResults.Completed(m) ? m.Status : $"{Seconds(m.Milliseconds)} · {N(m.MiBPerSecond, " MiB/s")} · {N(m.Bytes / 1048576.0, " MiB")}", m is null ? "No measurement recorded." : !DesktopResults.Completed(m) ? m.Method : id == "folder.copy" ? "Copy completed and the test folder was ready. No calibrated normal-speed range is available; compare like-for-like runs. This includes mixed small files and per-file flushes." : "Completed successfully. A short defined transfer is not a sustained drive-speed rating or a drive-health test.", DesktopAssessment.Operation(m)));
        }
        // Tasks are grouped by substring, not by prefix or suffix alone: ".initial" and ".repeat"
        // match the ends of ids, and "switch." matches their start.
        foreach (var (name, suffix) in new[] { ("Open apps and folder", ".initial"), ("Use already-open apps", ".repeat"), ("Switch between windows", "switch.") })
        {
            var ids = DesktopResults.TaskIds.Where(id => id.Contains(suffix, StringComparison.Ordinal)).ToArray();
            // Only completed tasks count toward the category total. Expected tasks that are
            // missing or failed lower the completed count instead of adding zero.
            var done = run.Tasks.Where(t => ids.Contains(t.Id) && DesktopResults.Completed(t)).ToArray();
            var result = done.Length == 0 ? "Unavailable" : $"{Seconds(done.Sum(t => t.Milliseconds))} · {done.Length}/{ids.Length} completed";
            var meaning = suffix == ".repeat" ? "Total of three actions per app; individual trials are in the technical details." : "Sum of measured readiness waits; excludes helper startup, settling and baseline.";
            // Compares only when an earlier run exists, Compatibility reports no differences, and
            // this category has at least one completed task.
            if (before is not null && DesktopResults.Compatibility(before, run).Count == 0 && done.Length > 0)
            {
                // The earlier total is limited to the ids completed in this run, so both sums
                // cover the same tasks.
                var oldMs = before.Tasks.Where(t => done.Any(d => d.Id == t.Id)).Sum(t => t.Milliseconds!.Value);
                var newMs = done.Sum(t => t.Milliseconds!.Value);
                meaning += $" Before {Seconds(oldMs)} → this run {Seconds(newMs)}; waiting-time reduction {N(DesktopResults.Reduction(oldMs, newMs), "%")} (negative means slower).";
            }
            // Passes one entry per expected id, null where the run has no such task, so the rating
            // can see gaps in coverage.
            var catAssessment = DesktopAssessment.Category(ids.Select(id => run.Tasks.FirstOrDefault(t => t.Id == id)));
            rows.Add(new(name, result, meaning + " " + catAssessment.Reason, catAssessment));
        }
        return rows;
    }

    /// <summary>
    /// Plain-text version: the headline, a fixed disclaimer, then each row separated by a blank
    /// line with its rating label in brackets, and the comparison at the end.
    /// </summary>
    public static string Text(DesktopRun run, DesktopRun? before) => Headline(run) + "\nMeasured waiting time, not an overall computer score. Missing tasks are excluded, not counted as zero.\n\n" + string.Join("\n\n", Rows(run, before).Select(r => r.Category + ": " + r.Result + (r.Assessment is null ? "" : " [" + r.Assessment.Label + "]") + "\n" + r.Meaning)) + "\n\n" + DesktopResults.Comparison(run, before);

    public static string Html(DesktopRun run, DesktopRun? before)
    {
        // The page is self-contained: styles are inline and nothing else is loaded, so the saved
        // HTML or a printout stays readable. Print rules hide the button and keep cards from
        // splitting across pages.
        var sb = new StringBuilder("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>Desktop responsiveness report</title>\n<style>body{font:16px/1.5 system-ui,sans-serif;color:#172c31;background:#f3f6f5;margin:0}main{max-width:1080px;margin:auto;padding:28px}h1{font-size:30px;margin:0}h2{font-size:21px;margin-top:30px}.card{background:white;border:1px solid #d8e2de;border-radius:12px;padding:22px;margin:18px 0}.headline{font-size:25px;font-weight:650;color:#172c31}.muted{color:#4e6266}table{border-collapse:collapse;width:100%;text-align:left}th,td{padding:12px 10px;border-bottom:1px solid #e0e7e4;vertical-align:top}th{background:#edf4f0}td:first-child{font-weight:600;width:25%}td:nth-child(2){width:25%}pre{white-space:pre-wrap;overflow-wrap:anywhere;font:13px/1.5 ui-monospace,monospace}button{font:inherit;border:1px solid #a9c9bd;border-radius:8px;padding:8px 16px;background:#e5f2eb;cursor:pointer}summary{cursor:pointer;font-weight:600}.scroll{overflow-x:auto}@media print{body{background:white}main{padding:0}button{display:none}.card{break-inside:avoid}th{background:white}}@media(max-width:650px){main{padding:16px}th,td{padding:8px;font-size:14px}.headline{font-size:21px}}</style></head><body><main>\n<h1>Desktop responsiveness</h1>");
        sb.Append("<style>.badge{display:inline-block;font-size:13px;font-weight:700;border:1px solid currentColor;border-radius:5px;padding:2px 7px;margin-bottom:5px}.ok{color:#155b38}.warn{color:#754800}.bad{color:#a11220}.neutral{color:#526269}tr.warn td{background:#fff8e8}tr.bad td{background:#fff0f1}tr.bad td:nth-child(2){color:#a11220;font-weight:700}tr.warn td:nth-child(2){color:#754800;font-weight:700}@media print{.badge{background:white}}</style>");
        sb.Append($"<p class='muted'>{H(run.Timestamp.ToString("g"))} · {H(run.Classification)} · {H(run.Status)}</p><button onclick='window.print()'>Print / save PDF</button>");
        sb.Append($"<section class='card'><div class='headline'>{H(Headline(run))}</div><p>Measured waiting time, not an overall computer score. Missing tasks are excluded, not counted as zero. Compare totals only when task coverage and measurement methods match.</p><p style='white-space:pre-wrap'>{H(DesktopResults.Comparison(run, before))}</p></section>");
        sb.Append("<details class='card'><summary>Colour guide and reporting thresholds</summary><p>" + H(DesktopAssessment.Guide) + "</p></details>");
        sb.Append("<h2>Category summary</h2><div class='scroll'><table><thead><tr><th>Category</th><th>Measured result</th><th>What it means</th></tr></thead><tbody>");
        // The row class comes from the rating's Css, with "neutral" when a row has no rating. The
        // CSS above uses it to tint warn and bad rows.
        foreach (var r in Rows(run, before)) sb.Append($"<tr class='{r.Assessment?.Css ?? "neutral"}'><td>{H(r.Category)}</td><td>{Badge(r.Assessment)}<br>{H(r.Result)}</td><td>{H(r.Meaning)}</td></tr>");
        sb.Append("</tbody></table></div><h2>Individual desktop tasks</h2><div class='scroll'><table><thead><tr><th>Task</th><th>Time / status</th><th>Coverage</th></tr></thead><tbody>");
        // Iterates the expected ids, not run.Tasks, so every task gets a row even if it was never
        // recorded ("Not run").
        foreach (var id in DesktopResults.TaskIds)
        {
            var t = run.Tasks.FirstOrDefault(t => t.Id == id); var a = DesktopAssessment.Task(t);
            sb.Append($"<tr class='{a.Css}'><td>{H(TaskName(id))}</td><td>{Badge(a)}<br>{H(DesktopResults.Completed(t) ? Seconds(t!.Milliseconds) : t?.Status ?? "Not run")}</td><td>{H(a.Reason)} {H(DesktopResults.Completed(t) ? "Included in measured waiting time" : t?.Method ?? "No measurement recorded")}</td></tr>");
        }
        sb.Append("</tbody></table></div><h2>Points to review</h2><ul>");
        var findings = DesktopResults.Findings(run, before).ToArray();
        foreach (var f in findings) sb.Append($"<li>{H(f)}</li>");
        // When there are no findings, a fixed item is written so the list is never empty and the
        // report does not read as a clean bill of health.
        if (findings.Length == 0) sb.Append("<li>No investigation flags from the recorded checks. This does not certify hardware health or rule out other problems.</li>");
        sb.Append($"</ul><details class='card'><summary>Technical measurements, methods and cleanup notes</summary><pre>{H(DesktopResults.Report(run, before))}</pre></details><p class='muted'>Short local workloads can be affected by caches, shared source/system disks, background work and app versions. A single copy time has no universal normal range. Resource flags are investigation prompts, not diagnoses.</p></main></body></html>");
        return sb.ToString();
    }
    /// <summary>
    /// Null becomes an empty string before encoding, so callers can pass optional fields directly.
    /// </summary>
    internal static string H(string? text) => WebUtility.HtmlEncode(text ?? "");

    /// <summary>
    /// Returns an empty string for a null rating. The trailing space separates the badge from the
    /// text after it.
    /// </summary>
    internal static string Badge(DesktopAssessment.Rating? rating) => rating is null ? "" : $"<span class='badge {rating.Css}'>{H(rating.Label)}</span> ";
}
