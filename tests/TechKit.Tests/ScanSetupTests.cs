/*
 * Tests the input rules for network scan setup, how output from the PowerShell worker is read into
 * typed results, and where the worker and the technician log live. The validation tests pair one
 * accepted value with rejected values, passing each rejected value as the failure message.
 * ReadResult is fed raw stdout and stderr text, covering success, a reported failure, a crashed
 * worker and truncated JSON.
 */
using TechKit.App.Launcher;
using TechKit.App.ScanSetup;
using Xunit;

namespace TechKit.Tests;

public class ScanSetupTests
{
    [Fact]
    public void PrinterIpMustBeAUnicastDottedIpv4Address()
    {
        // Spaces around the address are accepted.
        Assert.True(ScanSetupValidation.IsValidPrinterIp(" 192.168.1.20 "));
        // Rejected: an address with too few octets, an octet above 255, a leading zero, a host
        // name, non-ASCII digits, a 0 first octet, loopback, multicast and broadcast.
        foreach (var bad in new[] { "", "192.168.1", "192.168.1.256", "192.168.01.20", "printer.local", "\u0661.2.3.4", "1.2.3.\u0664", "0.1.2.3", "127.0.0.1", "224.0.0.1", "255.255.255.255" })
        {
            Assert.False(ScanSetupValidation.IsValidPrinterIp(bad), bad);
        }
    }

    [Fact]
    public void AccountNameFollowsWindowsLocalUserRules()
    {
        Assert.True(ScanSetupValidation.IsValidAccountName("EpsonScan"));
        // Rejected: an empty or blank name, a name of only dots, 21 characters, and names with a
        // backslash, @ or *.
        foreach (var bad in new[] { "", "   ", "...", new string('a', 21), @"PC\Scan", "scan@home", "a*b" })
        {
            Assert.False(ScanSetupValidation.IsValidAccountName(bad), bad);
        }
    }

    [Fact]
    public void FolderMustBeBelowALocalDriveRoot()
    {
        Assert.True(ScanSetupValidation.IsValidLocalFolderPath(@"C:\Scans\Office"));
        // Rejected: a drive root, a bare drive, a relative path, a UNC path, a path with "..", a
        // "|" character, and a doubled separator.
        foreach (var bad in new[] { "", @"C:\", "C:", "Scans", @"\\server\Scans", @"C:\Scans\..", @"C:\Sc|ans", @"C:\\Scans" })
        {
            Assert.False(ScanSetupValidation.IsValidLocalFolderPath(bad), bad);
        }
    }

    [Fact]
    public void ShareNameRejectsHiddenAndAdministrativeShares()
    {
        Assert.True(ScanSetupValidation.IsValidShareName("Scans"));
        // Rejected: a name ending in $, a slash, a comma, and 81 characters.
        foreach (var bad in new[] { "", "C$", "ADMIN$", "Sc/ans", "a,b", new string('s', 81) })
        {
            Assert.False(ScanSetupValidation.IsValidShareName(bad), bad);
        }
    }

    [Fact]
    public void WorkerPreflightJsonIsReadIntoTheResultTypes()
    {
        // A WARNING line comes before the JSON, so ReadResult must find the JSON line inside mixed
        // output.
        const string output = """
            WARNING: something the cmdlets printed
            {"Succeeded":true,"Error":"","Data":{"ComputerName":"PC1","IPv4Address":"192.168.1.50","SubnetMask":"255.255.255.0","NetworkCategory":"Private","IsArm64":true,"InspectState":{"Account":{"Exists":true,"Enabled":true,"PasswordNeverExpires":false},"Share":{"Exists":true,"Path":"C:\\Scans","PathMatches":true,"HasChangePermission":true,"FolderHasModifyPermission":true},"FolderExists":true,"FolderHasModifyPermission":true,"NetworkCategory":"Private","NetworkInterfaceAlias":"Ethernet \u00e9"},"PortResults":[{"Name":"Ping","Succeeded":true},{"Name":"HTTP 80","Succeeded":false}]}}
            """;

        var result = ScanSetupService.ReadResult<ScanSetupPreflight>(output, "");

        // The JSON's nested objects and arrays are mapped onto ScanSetupPreflight and its child
        // types.
        Assert.True(result.Succeeded);
        var data = result.Data!;
        Assert.Equal("192.168.1.50", data.IPv4Address);
        Assert.True(data.IsArm64);
        Assert.False(data.InspectState!.Account!.PasswordNeverExpires);
        Assert.Equal(@"C:\Scans", data.InspectState.Share!.Path);
        Assert.Equal("Ethernet é", data.InspectState.NetworkInterfaceAlias);
        Assert.Equal(["Ping", "HTTP 80"], data.PortResults.Select(port => port.Name));
        Assert.False(data.PortResults[1].Succeeded);
    }

    [Fact]
    public void WorkerFailuresBecomeTheStepError()
    {
        // When the worker reports a failure, its Error text becomes the result's error unchanged.
        var failed = ScanSetupService.ReadResult<ScanSetupRemoval>("""{"Succeeded":false,"Error":"Run TechKit as administrator for this step.","Data":null}""", "");
        Assert.False(failed.Succeeded);
        Assert.Equal("Run TechKit as administrator for this step.", failed.Error);

        // With stdout empty, the first non-blank line of stderr becomes the error and the "+
        // CategoryInfo" line after it is dropped.
        var crashed = ScanSetupService.ReadResult<ScanSetupRemoval>("", "\nConvertFrom-Json : Invalid JSON primitive\n+ CategoryInfo ...");
        Assert.False(crashed.Succeeded);
        Assert.Equal("ConvertFrom-Json : Invalid JSON primitive", crashed.Error);

        // Truncated JSON gives a failed result with a fixed message prefix instead of an
        // exception.
        var garbled = ScanSetupService.ReadResult<ScanSetupRemoval>("{\"Succeeded\":tru", "");
        Assert.False(garbled.Succeeded);
        Assert.StartsWith("The scan setup worker returned an unreadable result", garbled.Error);
    }

    [Fact]
    public void TheWorkerIsEmbeddedAndOnlyItsLooseCopyIsLeftOutOfKitCopies()
    {
        // The worker ships as a resource in the application assembly.
        Assert.Contains("TechKit.ScanSetup.Invoke-ScanSetupWorker.ps1", typeof(ScanSetupService).Assembly.GetManifestResourceNames());
        // The folder and file names match without regard to case, but only for Scripts/ScanSetup
        // itself: a different file name or a deeper folder does not match.
        Assert.True(ScanSetupService.IsLooseWorkerCopy(Path.Combine("Scripts", "scansetup", "INVOKE-SCANSETUPWORKER.ps1")));
        Assert.False(ScanSetupService.IsLooseWorkerCopy(Path.Combine("Scripts", "ScanSetup", "Other.ps1")));
        Assert.False(ScanSetupService.IsLooseWorkerCopy(Path.Combine("Scripts", "ScanSetup", "Old", "Invoke-ScanSetupWorker.ps1")));
    }

    [Fact]
    public void TechnicianLogIsWrittenIntoTheToolkitEvidenceFolder()
    {
        var root = Directory.CreateTempSubdirectory("TechKit-scan-").FullName;
        try
        {
            // WriteTechnicianLog writes the text it is given to a new file and returns that file's
            // path.
            var path = new ScanSetupService(new ToolkitRootService(root)).WriteTechnicianLog("TechKit Network Printer & Scan Setup");

            // The log goes under Evidence/ScanSetup inside the toolkit root.
            Assert.Equal(Path.Combine(root, "Evidence", "ScanSetup"), Path.GetDirectoryName(path));
            Assert.Equal("TechKit Network Printer & Scan Setup", File.ReadAllText(path));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
