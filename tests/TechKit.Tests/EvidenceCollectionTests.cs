/*
 * Tests EvidenceCollectionService and WindowsTraceCapture where they meet files that PowerShell
 * scripts read or write. Markers added during a performance capture must read back through the
 * same lines the performance script uses. A kept trace must be found only inside a job folder, and
 * exporting it must update both the job's manifest and its zip. Private members, the markerFile
 * field and the AddTraceToJob method, are reached by reflection, so renaming them breaks these
 * tests.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using TechKit.App.Launcher;
using Xunit;

namespace TechKit.Tests;

public sealed class EvidenceCollectionTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("techkit-evidence-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public async Task AMarkerIsReadBackAsThePerformanceScriptReadsMarkersCsv()
    {
        // A running performance capture: RunAsync writes the header and sets markerFile, but it
        // stages the scripts with Windows-only security calls first, so the test does those two steps.
        var service = new EvidenceCollectionService(new ToolkitRootService(root));
        // The header must be exactly Time,Marker, because the script's Import-Csv reads the Time
        // and Marker columns by name.
        var markers = Path.Combine(root, "markers.csv");
        File.WriteAllText(markers, "Time,Marker\r\n");
        typeof(EvidenceCollectionService).GetField("markerFile", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(service, markers);
        // The script parses the time with the invariant culture; a Thai date (Buddhist calendar)
        // reads back only if the marker's time is written culture-free.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("th-TH");

        // The outer spaces, quotes and comma check that the marker is trimmed and CSV-quoted so it
        // reads back as one field.
        service.AddPerformanceMarker(" Zoom said \"reconnecting\", then froze ");

        // The lines Collect-PerformanceEvidence.ps1 uses to read each marker.
        var start = new ProcessStartInfo(PowerShell.Path)
        {
            RedirectStandardOutput = true,
            ArgumentList = { "-NoProfile", "-NonInteractive", "-Command", """
                foreach ($m in Import-Csv -LiteralPath $env:TECHKIT_MARKERS) {
                    $at = [DateTimeOffset]::Parse($m.Time, [Globalization.CultureInfo]::InvariantCulture).LocalDateTime
                    "$($at.ToString('o'))|$($m.Marker)"
                }
                """ }
        };
        // The CSV path reaches the script through an environment variable, not through its
        // arguments.
        start.Environment["TECHKIT_MARKERS"] = markers;
        using var process = Process.Start(start)!;
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();

        // Splitting into at most two parts keeps any '|' in the marker text inside the second
        // field.
        var fields = output.Trim().Split('|', 2);
        Assert.Equal("Zoom said \"reconnecting\", then froze", fields[1]);
        // A time written in the Thai calendar would land far outside this one-minute window, as
        // would one read back in the wrong offset.
        Assert.InRange(DateTimeOffset.Now - DateTimeOffset.Parse(fields[0]), TimeSpan.Zero, TimeSpan.FromMinutes(1));
    }

    [Fact]
    public void AKeptTraceIsFoundOnlyInAJobFolderAndItsExportIsAddedToTheManifestAndZip()
    {
        // Only folders under Evidence count as job folders; Other holds an identical trace file
        // that must be refused.
        var evidence = Path.Combine(root, "Evidence");
        var job = Directory.CreateDirectory(Path.Combine(evidence, "20250101-120000-ThisWindows")).FullName;
        var outside = Directory.CreateDirectory(Path.Combine(root, "Other")).FullName;
        foreach (var folder in new[] { job, outside })
            File.WriteAllText(Path.Combine(folder, WindowsTraceCapture.FileName), "trace");

        Assert.Equal(Path.Combine(job, WindowsTraceCapture.FileName), WindowsTraceCapture.GetRetainedTrace(evidence, Path.Combine(job, WindowsTraceCapture.FileName)).FullName);
        Assert.Throws<InvalidOperationException>(() => WindowsTraceCapture.GetRetainedTrace(evidence, Path.Combine(outside, WindowsTraceCapture.FileName)));

        // What the script leaves and the trace export adds.
        var manifestPath = Path.Combine(job, "evidence-manifest.json");
        // Stands in for the manifest the collection script leaves, with one collector already
        // listed.
        File.WriteAllText(manifestPath, """{ "Collectors": [ { "Name": "Blue screen", "Status": "Completed" } ] }""");
        var zip = Path.Combine(job, "Evidence.zip");
        // The zip starts out holding only the manifest, as the script leaves it.
        using (var created = ZipFile.Open(zip, ZipArchiveMode.Create))
            created.CreateEntryFromFile(manifestPath, "evidence-manifest.json");
        // The file the trace export writes into EvidenceFiles/WindowsTrace.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(job, "EvidenceFiles", "WindowsTrace")).FullName, "processes.csv"), "Image,CpuMs\r\n");

        // The arguments are the job folder, its zip, the status and the summary of the trace
        // collector.
        typeof(EvidenceCollectionService).GetMethod("AddTraceToJob", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [job, zip, "Completed", "Recorded 5 s of kernel activity."]);

        using var archive = ZipFile.OpenRead(zip);
        // The export is added to the zip beside the manifest, and the next assert shows that the
        // zipped manifest is replaced with the updated one.
        Assert.Equal(["EvidenceFiles/WindowsTrace/processes.csv", "evidence-manifest.json"], archive.Entries.Select(entry => entry.FullName).Order(StringComparer.Ordinal));
        Assert.Equal(File.ReadAllText(manifestPath), new StreamReader(archive.GetEntry("evidence-manifest.json")!.Open()).ReadToEnd());
        using var manifest = JsonDocument.Parse(File.ReadAllText(manifestPath));
        var collectors = manifest.RootElement.GetProperty("Collectors");
        // The trace is appended as a second collector after the existing one, carrying the status
        // that was passed in.
        Assert.Equal(["Blue screen", "Windows trace"], collectors.EnumerateArray().Select(collector => collector.GetProperty("Name").GetString()));
        Assert.Equal("Completed", collectors[1].GetProperty("Status").GetString());
    }
}
