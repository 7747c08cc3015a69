/*
 * Tests CustomerFiles, which keeps per-customer notes and device reports under a kit root, and
 * CustomerSync, which merges two such roots. It also tests customer-name validation and the app's
 * update check, which reads a download page through EvidenceReviewTests.FakeHandler. Each test
 * gets its own temporary folder, deleted in Dispose, and Kit("A") and Kit("B") stand for two
 * separate kits.
 */
using System.Net;
using System.Net.Http;
using TechKit.App.Customers;
using TechKit.App.Updates;
using Xunit;

namespace TechKit.Tests;

public class CustomersTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("techkit-customers-").FullName;
    /// <summary>
    /// The "&lt;13&gt;" in the model checks that reports escape HTML.
    /// </summary>
    private static readonly DeviceSnapshot Snapshot = new("PC1", "Dell", "XPS <13>", "Windows 11 Pro", "26100.1", "Intel", "16 GB", "C:", "512 GB", "200 GB");

    public void Dispose() => Directory.Delete(root, true);

    private string Kit(string name) => Path.Combine(root, name);

    [Fact]
    public void ANoteIsSavedAndReadBackAsThePageShowsIt()
    {
        var files = new CustomerFiles(Kit("A"));
        files.Add("Alice");
        Assert.Equal(["Alice"], files.Customers());

        // The device name is padded with spaces and the third argument is empty; the asserts below
        // show that the file name and label then come from the first line of the note text.
        var path = files.SaveNote("Alice", " Printer ", "", "Cleared rollers\r\nTested", "Call back Friday");

        Assert.Equal(Path.Combine(files.Root, "Alice", "Notes"), Path.GetDirectoryName(path));
        Assert.EndsWith("_Cleared rollers.txt", path);
        var entry = Assert.Single(files.Entries("Alice", reports: false));
        Assert.Equal(path, entry.File);
        Assert.Equal("Cleared rollers", entry.Label);
        var lines = File.ReadAllLines(path);
        // The first line of the file is skipped. After it, the trimmed device line, the note split
        // at its CRLF into two lines, and the follow-up line appear, each block separated by a
        // blank line.
        Assert.Equal(["Device: Printer", "", "Cleared rollers", "Tested", "", "Follow-up: Call back Friday"], lines[1..]);
        // A note whose fields are blank or only a line break is refused, and the next assert shows
        // that nothing was written for it.
        Assert.Throws<ArgumentException>(() => files.SaveNote("Alice", "Printer", " ", "\r\n", ""));
        Assert.Single(files.Entries("Alice", reports: false));
    }

    [Fact]
    public void ADeviceReportIsSavedListedThenDeletedAndHidden()
    {
        var files = new CustomerFiles(Kit("A"));
        files.Add("Bob");

        var path = files.SaveReport("Bob", Snapshot, "XPS (PC1)");
        var report = Assert.Single(files.Entries("Bob", reports: true));
        Assert.Equal(path, report.File);
        Assert.Equal("XPS (PC1)", report.Label);
        // The model "XPS <13>" must appear as XPS &lt;13&gt; in the saved file.
        Assert.Contains("XPS &lt;13&gt;", File.ReadAllText(path));

        files.DeleteReport("Bob", report);

        Assert.False(File.Exists(path));
        Assert.Empty(files.Entries("Bob", reports: true));
        // Deleting a report records its id in the folder, and that record is what lets a later
        // sync carry the deletion to the other kit.
        Assert.True(CustomerFiles.Deleted(Path.GetDirectoryName(path)!, report.Id));
    }

    [Fact]
    public void SyncCopiesEachWayCarriesDeletionsAndKeepsConflictsOnBothSides()
    {
        var a = new CustomerFiles(Kit("A"));
        var b = new CustomerFiles(Kit("B"));
        var fromA = a.SaveNote("Alice", "Printer", "Paper jam", "", "");
        var reportA = a.SaveReport("Alice", Snapshot, "XPS");
        var fromB = b.SaveNote("Carol", "Laptop", "Slow", "", "");

        // A holds a note and a report for Alice and B holds a note for Carol, so three files cross
        // over and nothing conflicts yet.
        Assert.Equal("Customer files copied: 3. Conflicting versions kept: 0. Deleted report copies removed: 0.", CustomerSync.Run(Kit("A"), Kit("B")).Summary);
        Assert.True(File.Exists(fromA.Replace(Kit("A"), Kit("B"))));
        Assert.True(File.Exists(fromB.Replace(Kit("B"), Kit("A"))));

        b.DeleteReport("Alice", Assert.Single(b.Entries("Alice", reports: true)));
        // The copy of Alice's note in B is made to differ from A's, while B also deletes its copy
        // of the report.
        File.AppendAllText(fromA.Replace(Kit("A"), Kit("B")), "edited in B");
        var sync = CustomerSync.Run(Kit("A"), Kit("B"));

        // The edited note counts as one conflict, and the report deleted in B removes A's copy as
        // one deletion.
        Assert.Equal((1, 1), (sync.Conflicts, sync.Deleted));
        Assert.False(File.Exists(reportA));
        Assert.Empty(a.Entries("Alice", reports: true));
        // Both kits must end with the unchanged note and a "(conflict ...)" copy holding B's edit,
        // so neither version is lost.
        foreach (var side in new[] { a, b })
        {
            var notes = side.Entries("Alice", reports: false);
            Assert.Equal(2, notes.Count);
            var conflict = Assert.Single(notes, n => n.Label.StartsWith("Paper jam (conflict "));
            Assert.EndsWith("edited in B", File.ReadAllText(conflict.File));
            Assert.DoesNotContain("edited in B", File.ReadAllText(Assert.Single(notes, n => n.Label == "Paper jam").File));
        }
        // Syncing a kit with a folder inside itself is refused with an IOException.
        Assert.Throws<IOException>(() => CustomerSync.Run(Kit("A"), Path.Combine(Kit("A"), "Inner")));
    }

    /// <summary>
    /// The cases cover reserved device names, including one with an extension and one with a
    /// superscript digit, plus names with a trailing dot or a leading space.
    /// </summary>
    [Theory]
    [InlineData("CON")]
    [InlineData("com1.txt")]
    [InlineData("LPT²")]
    [InlineData("a.")]
    [InlineData(" x")]
    public void AReservedOrAlteredCustomerNameIsRefused(string name)
    {
        var files = new CustomerFiles(Kit("A"));

        Assert.Throws<ArgumentException>(() => files.Add(name));
        Assert.Empty(files.Customers());
    }

    /// <summary>
    /// The four cases are: one relative link to 2.5.0, so an update is available; one absolute link
    /// to 2.4.1, the running version, so there is none; two different versions, so no answer; and a
    /// redirect to another host, so no answer either.
    /// </summary>
    [Theory]
    [InlineData("<a href=\"/software/techkit/download/TechKit-Setup-2.5.0.exe\">", null, "2.5.0.0", true)]
    [InlineData("<a class=x href='https://harbortech.example/software/techkit/download/TechKit-Setup-2.4.1.exe'>", null, "2.4.1.0", false)]
    [InlineData("<a href=\"/software/techkit/download/TechKit-Setup-2.5.0.exe\"><a href=\"/software/techkit/download/TechKit-Setup-2.6.0.exe\">", null, null, false)]
    [InlineData("<a href=\"/software/techkit/download/TechKit-Setup-2.5.0.exe\">", "https://elsewhere.example/", null, false)]
    public async Task TheUpdateCheckReadsTheDownloadPage(string html, string? finalUri, string? latest, bool available)
    {
        var handler = new EvidenceReviewTests.FakeHandler();
        handler.Reply(HttpStatusCode.OK, html, finalUri);
        // The running version is fixed at 2.4.1, which the status texts below repeat.
        var model = new AppUpdateViewModel(new AppUpdateService(new HttpClient(handler)), new Version(2, 4, 1));
        AppUpdateResult? notified = null;
        model.UpdateAvailable += result => notified = result;

        await model.CheckAsync();

        var request = Assert.Single(handler.Sent).Request;
        // The check must fetch the download page itself and ask for no cached copy.
        Assert.Equal("https://harbortech.example/software/techkit/download/", request.RequestUri!.ToString());
        Assert.True(request.Headers.CacheControl!.NoCache);
        // UpdateAvailable fires only in the available case; otherwise notified stays null.
        Assert.Equal(available ? latest : null, notified?.LatestVersion?.ToString());
        Assert.StartsWith(available ? "TechKit 2.5.0 is available. You are running 2.4.1."
            : latest is null ? "Could not check for updates." : "You are running TechKit 2.4.1. No newer", model.Status);
        // Whatever the outcome, the command can run again once the check ends.
        Assert.True(model.CheckCommand.CanExecute(null));
    }
}
