/*
 * Tests the desktop responsiveness check: grading of single tasks, CPU and memory, the headline,
 * rows, findings and report texts, before/after pairing, saving results, and keeping run history.
 * The constructor switches the current culture to invariant and Dispose restores it, so decimals
 * such as "3.45 s" are formatted with a dot. Run builds a complete run whose nine task times are
 * set by two numbers, and Sample builds resource samples for the baseline. Most tests change one
 * thing in such a run and check the level or text that results.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using TechKit.App.Responsiveness;
using Xunit;
using Level = TechKit.App.Responsiveness.DesktopAssessment.Level;

namespace TechKit.Tests;

public class ResponsivenessTests : IDisposable
{
    /// <summary>
    /// Field initialisers run before the constructor body, so this captures the caller's culture
    /// before it is replaced.
    /// </summary>
    private readonly CultureInfo culture = CultureInfo.CurrentCulture;

    public ResponsivenessTests() => CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

    public void Dispose() => CultureInfo.CurrentCulture = culture;

    /// <summary>
    /// A full run on machine "pc-1": each app opening takes initialMs, every other task otherMs,
    /// and each repeated group is three equal trials.
    /// </summary>
    private static DesktopRun Run(string classification, double initialMs, double otherMs) => new()
    {
        Classification = classification,
        MachineId = "pc-1",
        Status = "Completed",
        Tasks = [.. DesktopResults.TaskIds.Select(id => new Measurement(id, "Completed", id.EndsWith(".initial") ? initialMs : otherMs, "UIA",
            TrialsMilliseconds: id.EndsWith(".repeat") ? [otherMs / 3, otherMs / 3, otherMs / 3] : null))],
        Baseline = [.. Enumerable.Range(0, 3).Select(i => Sample(i, cpu: 10))],
    };

    /// <summary>
    /// Only seconds, CPU, memory and available memory vary between samples; the other fields are
    /// fixed.
    /// </summary>
    private static ResourceSample Sample(double seconds, double? cpu = 10, double memory = 50, double available = 4096) =>
        new(seconds, cpu, 4, memory, available, 40, 0, 5, 1, 1, 1, 1, 0.1, []);

    [Fact]
    public void BeforeAndAfterRunsOfOnePcAreReportedComparedAndGraded()
    {
        var before = Run(DesktopRun.BeforeRepair, 2000, 150);
        var after = Run(DesktopRun.AfterRepair, 1000, 75);
        // Linking BeforeRunId ties the after run to this before run.
        after.BeforeRunId = before.RunId;

        // The nine task ids include three openings, so the after run totals 3 × 1000 + 6 × 75 =
        // 3450 ms, shown as 3.45 s.
        Assert.Equal("Desktop waiting time: 3.45 s across 9/9 completed tasks", DesktopSummary.Headline(after));
        // An empty list means nothing blocks pairing these two runs.
        Assert.Empty(DesktopResults.Compatibility(before, after));
        // The before run totals 3 × 2000 + 6 × 150 = 6900 ms, and 3450 / 6900 gives the 50%
        // reduction.
        Assert.StartsWith("Combined measured waiting time (9 identical completed tasks): Before 6.90s → After 3.45s.\nReduction in measured waiting time: 50%",
            DesktopResults.Comparison(after, before));

        var opening = DesktopSummary.Rows(before, null).Single(row => row.Category == "Open apps and folder");
        // The three openings at 2000 ms each add up to 6 s, which grades as Warning.
        Assert.Equal((Level.Warning, "6 s · 3/3 completed"), (opening.Assessment!.Level, opening.Result));
        var reopened = DesktopSummary.Rows(after, before).Single(row => row.Category == "Open apps and folder");
        // The same row graded against the before run becomes Good once the time is halved.
        Assert.Equal(Level.Good, reopened.Assessment!.Level);
        Assert.Contains("Before 6 s → this run 3 s; waiting-time reduction 50%", reopened.Meaning);
        // A retry of edge.repeat that ended before its task: the eight tasks it did not select are
        // unavailable, the task it never reached is failed.
        var retry = Run(DesktopRun.BeforeRepair, 2000, 150);
        // Setting SelectedTestId marks the run as an individual retry.
        retry.SelectedTestId = "edge.repeat";
        retry.Tasks = [.. retry.Tasks.Select(task => task.Id == "edge.repeat" ? task with { Status = "Skipped", Milliseconds = null, Method = "Run ended before this task." } : task with { Status = "Not run", Milliseconds = null, Method = "Not selected for individual retry" })];
        // The last three rows are expected to read Unavailable, Failed, Unavailable: the skipped
        // edge.repeat row is Failed and the tasks that were not selected are Unavailable.
        Assert.Equal([Level.Unavailable, Level.Failed, Level.Unavailable], DesktopSummary.Rows(retry, null).TakeLast(3).Select(row => row.Assessment!.Level));
        Assert.Contains("Open sample folder: Noticeable wait", string.Join("\n", DesktopResults.Findings(before, null)));
        // Each report line reads id / before ms / after ms / status, then the reduction and the
        // method.
        Assert.Contains("explorer.initial / 2000 / 1000 / Completed; waiting-time reduction 50% / UIA", DesktopResults.Report(after, before));

        var folder = Path.Combine(Path.GetTempPath(), "TechKit-ResponsivenessTests-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Save takes the after run and the before run it was compared with, and writes four
            // files into the folder.
            DesktopResults.Save(folder, after, before);
            Assert.Equal(["customer.html", "result.json", "selected-before.json", "technician.txt"],
                Directory.EnumerateFiles(folder).Select(Path.GetFileName).Order());
            Assert.Contains("Desktop waiting time: 3.45 s across 9/9 completed tasks", File.ReadAllText(Path.Combine(folder, "customer.html")));
            // result.json must deserialise back to a run with the same RunId.
            Assert.Equal(after.RunId, System.Text.Json.JsonSerializer.Deserialize<DesktopRun>(File.ReadAllText(Path.Combine(folder, "result.json")))!.RunId);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void BundledSamplesExtractToTheVerifiedSet()
    {
        var folder = Path.Combine(Path.GetTempPath(), "TechKit-ResponsivenessTests-" + Guid.NewGuid().ToString("N"));
        try
        {
            DesktopWorkload.ExtractBundle(folder);
            // The count fixes how many files the bundled sample set must extract to.
            Assert.Equal(71, Directory.EnumerateFiles(folder).Count());
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Each level begins at its threshold, inclusive: edge.initial is Warning from 1500 ms and High
    /// from 3000 ms; switch.edge is Warning from 200 ms and High from 1000 ms.
    /// </summary>
    [Theory]
    [InlineData("edge.initial", 1499, Level.Good)]
    [InlineData("edge.initial", 1500, Level.Warning)]
    [InlineData("edge.initial", 3000, Level.High)]
    [InlineData("switch.edge", 199, Level.Good)]
    [InlineData("switch.edge", 200, Level.Warning)]
    [InlineData("switch.edge", 1000, Level.High)]
    public void TaskTimesAreGradedAtInclusiveThresholds(string id, double milliseconds, Level expected) =>
        Assert.Equal(expected, DesktopAssessment.Task(new Measurement(id, "Completed", milliseconds, "m")).Level);

    [Fact]
    public void RepeatedActionsAreGradedByTheSlowestOfThreeTrials()
    {
        // The grade comes from the slowest trial, 250 ms, rather than the 580 ms total.
        Assert.Equal(Level.Warning, DesktopAssessment.Task(new Measurement("notepad.repeat", "Completed", 580, "m", TrialsMilliseconds: [150, 180, 250])).Level);
        // Two trials instead of three leave the task Unavailable, even though it is Completed.
        Assert.Equal(Level.Unavailable, DesktopAssessment.Task(new Measurement("notepad.repeat", "Completed", 580, "m", TrialsMilliseconds: [290, 290])).Level);
        // A timed-out task with no time grades as Failed.
        Assert.Equal(Level.Failed, DesktopAssessment.Task(new Measurement("notepad.repeat", "Timed out", null, "m")).Level);
    }

    [Theory]
    [InlineData(6, 0, 10, Level.High)]
    [InlineData(5, 1, 10, Level.Warning)]
    [InlineData(0, 0, 10, Level.Good)]
    [InlineData(6, 0, 2, Level.Unavailable)]
    public void CpuNeedsSixOfTenSamplesOverAThreshold(int red, int amber, int count, Level expected)
    {
        // The first `red` samples read 85% CPU, the next `amber` read 50%, and the rest read 10%.
        var run = new DesktopRun { Baseline = [.. Enumerable.Range(0, count).Select(i => Sample(i, cpu: i < red ? 85 : i < red + amber ? 50 : 10))] };
        // Five at 85% plus one at 50% makes six over the lower threshold, so the result is
        // Warning; with only two samples the result is Unavailable.
        Assert.Equal(expected, DesktopAssessment.Cpu(run).Level);
    }

    [Fact]
    public void MissingSamplesDoNotCountAndHighMemoryIsRedOnlyUnderPressure()
    {
        // Six null CPU readings are not counted, leaving four samples at 85%, which gives
        // Unavailable rather than High.
        Assert.Equal(Level.Unavailable, DesktopAssessment.Cpu(new DesktopRun { Baseline = [.. Enumerable.Range(0, 10).Select(i => Sample(i, cpu: i < 6 ? null : 85))] }).Level);
        // 97% memory with 4096 available is Warning; the same load with only 300 available is
        // High.
        Assert.Equal(Level.Warning, DesktopAssessment.Memory(new DesktopRun { Baseline = [.. Enumerable.Range(0, 5).Select(i => Sample(i, memory: 97))] }).Level);
        Assert.Equal(Level.High, DesktopAssessment.Memory(new DesktopRun { Baseline = [.. Enumerable.Range(0, 5).Select(i => Sample(i, memory: 97, available: 300))] }).Level);
    }

    [Theory]
    [InlineData("usable", true)]
    [InlineData("failed", false)]
    [InlineData("after", false)]
    [InlineData("extended", false)]
    [InlineData("short baseline", false)]
    [InlineData("missing task", false)]
    [InlineData("no method", false)]
    [InlineData("nothing completed", false)]
    [InlineData("retry", false)]
    public void OnlyFinishedFullStandardBeforeRunsAreUsable(string change, bool usable)
    {
        // Each case changes one property of a complete, completed before run.
        var run = Run(DesktopRun.BeforeRepair, 2000, 150);
        switch (change)
        {
            case "failed": run.Status = "Failed"; break;
            case "after": run.Classification = DesktopRun.AfterRepair; break;
            case "extended": run.ExtendedStorage = true; break;
            // A BaselineSeconds of 10 counts as too short a baseline for the run to be usable.
            case "short baseline": run.BaselineSeconds = 10; break;
            case "missing task": run.Tasks.RemoveAt(0); break;
            // A blank method counts as having no measurement method.
            case "no method": run.Tasks[0] = run.Tasks[0] with { Method = " " }; break;
            case "nothing completed": run.Tasks = [.. run.Tasks.Select(task => task with { Status = "Skipped" })]; break;
            case "retry": run.SelectedTestId = "edge.repeat"; break;
        }

        Assert.Equal(usable, DesktopCheckViewModel.IsUsableBeforeRun(run));
    }

    [Fact]
    public void EachPickerTitleMapsToAnIdTheRunCompares()
    {
        var titles = DesktopCatalog.Tests.Select(test => test.ActivityTitle).ToArray();
        // Titles must be unique, so looking up a test by its title cannot find the wrong one.
        Assert.Equal(titles.Length, titles.Distinct().Count());
        // The picker lists three storage tests first, then the nine compared task ids in
        // DesktopResults order.
        Assert.Equal(["source.read", "system.write", "folder.copy", .. DesktopResults.TaskIds], titles.Select(title => DesktopCatalog.Tests.FirstOrDefault(test => test.ActivityTitle == title)?.Id));
        // "All" gives no id, whether it has no catalog entry or an entry without an id.
        Assert.Null(DesktopCatalog.Tests.FirstOrDefault(test => test.ActivityTitle == "All")?.Id);
    }

    [Theory]
    [InlineData("machine", "Machine identity differs or is unavailable; pairing refused.")]
    [InlineData("retry", "Individual test/retry runs cannot be used for full-suite comparisons.")]
    [InlineData("incomplete", "edge.repeat: incomplete in one run; combined waiting-time comparison withheld.")]
    [InlineData("method", "edge.repeat: measurement methods differ or are unavailable; combined waiting-time comparison withheld.")]
    public void PairingIsRefusedWhenRunsAreNotComparable(string change, string reason)
    {
        var before = Run(DesktopRun.BeforeRepair, 2000, 150);
        var after = Run(DesktopRun.AfterRepair, 1000, 75);
        // Each case changes one thing on the after run, most of them on its edge.repeat task.
        var index = after.Tasks.FindIndex(task => task.Id == "edge.repeat");
        switch (change)
        {
            case "machine": after.MachineId = "pc-2"; break;
            case "retry": after.SelectedTestId = "edge.repeat"; break;
            case "incomplete": after.Tasks[index] = after.Tasks[index] with { Status = "Timed out" }; break;
            case "method": after.Tasks[index] = after.Tasks[index] with { Method = "other" }; break;
        }

        Assert.Contains(reason, DesktopResults.Compatibility(before, after));
        // Once a reason is listed, the comparison text leaves out the combined waiting-time
        // figure.
        Assert.DoesNotContain("Combined measured waiting time", DesktopResults.Comparison(after, before));
    }

    [Fact]
    public void HistoryMergeKeepsExistingRunsAndNewestFirstOrder()
    {
        // Each new run has its own RunId, so the ids below tell the runs apart.
        DesktopRun a = new(), b = new(), c = new(), d = new();
        var existing = new ObservableCollection<DesktopRun> { b, a };

        // Incoming runs arrive newest first; b and a come in as new objects that only share their
        // RunIds.
        DesktopCheckViewModel.MergeHistory(existing, [new() { RunId = d.RunId }, c, new() { RunId = b.RunId }, new() { RunId = a.RunId }]);
        Assert.Equal([d.RunId, c.RunId, b.RunId, a.RunId], existing.Select(run => run.RunId));
        // Runs already in the list keep their object, so b is reused rather than replaced.
        Assert.Same(b, existing[2]);

        // Runs absent from the incoming list are removed, leaving only c.
        DesktopCheckViewModel.MergeHistory(existing, [c]);
        Assert.Equal([c.RunId], existing.Select(run => run.RunId));
    }
}
