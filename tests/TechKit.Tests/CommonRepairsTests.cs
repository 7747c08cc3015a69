/*
 * Checks that the Common Repairs catalogue and its embedded PowerShell scripts agree, then runs
 * some of those scripts for real. RunThroughBootstrapAsync starts the process that
 * EmbeddedRepairScript.CreateStartInfo describes, points it at PowerShell 7, and hands it the
 * script text and parameters through SendAsync. Exit code and output then show how the script
 * itself handled its input.
 */
using System.Diagnostics;
using TechKit.App.CommonRepairs;
using TechKit.App.Launcher;
using Xunit;

namespace TechKit.Tests;

public class CommonRepairsTests
{
    [Fact]
    public void EveryBuiltInActionHasItsEmbeddedScript()
    {
        // Distinct reports a script shared by several actions only once, so the failure message
        // lists each missing resource a single time.
        var missing = CommonRepairsViewModel.BuiltInActions
            .Select(action => action.ScriptName)
            .Where(name => EmbeddedRepairScript.Read(name) is null)
            .Distinct()
            .ToList();

        Assert.Empty(missing);
    }

    [Fact]
    public void CatalogParametersDescribeEveryRegisteredAction()
    {
        // "/toolkit" only has to come back unchanged as AppRoot; no folder by that name is needed.
        var parameters = EmbeddedRepairScript.CatalogParameters("/toolkit", CommonRepairsViewModel.BuiltInActions);

        Assert.Equal("/toolkit", parameters["AppRoot"]);
        Assert.Equal(EmbeddedRepairScript.Names, parameters["EmbeddedScriptNames"]);
        // Each registered action becomes one dictionary of its properties, so the array length
        // must equal the number of built-in actions.
        var actions = Assert.IsType<Dictionary<string, object?>[]>(parameters["RegisteredActions"]);
        Assert.Equal(CommonRepairsViewModel.BuiltInActions.Count, actions.Length);
        var flushDns = actions.Single(action => (string?)action["Title"] == "Flush DNS");
        Assert.Equal("Invoke-FlushDns.ps1", flushDns["ScriptName"]);
        var chkdskFix = actions.Single(action => (string?)action["Title"] == "CHKDSK fix on reboot");
        Assert.Equal("DriveLetter", chkdskFix["TargetKind"]);
        Assert.Equal("custom dialog", chkdskFix["ConfirmationType"]);
        Assert.Equal(false, chkdskFix["IsReadOnly"]);
        Assert.Equal(true, actions.Single(action => (string?)action["Title"] == "CHKDSK dirty query")["IsReadOnly"]);
    }

    [Theory]
    [InlineData("Invoke-ChkdskScan.ps1", "DriveLetter", "", "Invalid drive letter ''.")]
    [InlineData("Invoke-DiskPartInspect.ps1", "Mode", "DetailVolume", "Mode DetailVolume needs a disk or volume number, not ''.")]
    public async Task AScriptRefusesAMissingTargetThroughTheBootstrap(string script, string parameter, string value, string refusal)
    {
        // The empty value is passed on as given, so the refusal has to come from the script's own
        // checks.
        var (exitCode, text) = await RunThroughBootstrapAsync(script, new() { [parameter] = value });

        Assert.NotEqual(0, exitCode);
        // The helper joins stdout and stderr, so the refusal is found whichever stream the script
        // writes it to.
        Assert.Contains(refusal, text);
    }

    [Fact]
    public async Task TheCatalogReportListsMenuToolsAndMarksMissingFilesThroughTheBootstrap()
    {
        var root = Directory.CreateTempSubdirectory("TechKit-catalog-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "Tools"));
            File.WriteAllText(Path.Combine(root, "Tools", "present.exe"), "");
            // Only present.exe is created on disk, so the report should mark only the second tool
            // as not found.
            new LauncherConfigService(new ToolkitRootService(root)).SaveTools(
                [new LauncherTool { Title = "Present tool", Path = "Tools/present.exe" }, new LauncherTool { Title = "Absent tool", Path = "Tools/absent.exe" }]);

            var (exitCode, text) = await RunThroughBootstrapAsync("Invoke-TechKitCatalogReport.ps1",
                EmbeddedRepairScript.CatalogParameters(root, CommonRepairsViewModel.BuiltInActions));

            Assert.Equal(0, exitCode);
            // TrimEntries also strips the '\r' left by CRLF line endings, so whole lines can be
            // compared.
            var lines = text.Split('\n', StringSplitOptions.TrimEntries);
            Assert.Contains("Present tool | Tools/present.exe", lines);
            Assert.Contains("Absent tool | Tools/absent.exe [not found]", lines);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    /// <summary>Runs an embedded script as the page does, with PowerShell 7 in place of Windows PowerShell.</summary>
    private static async Task<(int ExitCode, string Text)> RunThroughBootstrapAsync(string script, Dictionary<string, object?> parameters)
    {
        var startInfo = EmbeddedRepairScript.CreateStartInfo();
        startInfo.FileName = PowerShell.Path;
        // Keeps PowerShell 7 from adding colour escape codes, which would break the exact text
        // matches.
        startInfo.Environment["NO_COLOR"] = "1";
        using var process = Process.Start(startInfo)!;
        // Both streams are read before the script is sent, so a full pipe cannot stall the child
        // while the test waits for it.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();

        await EmbeddedRepairScript.SendAsync(process, EmbeddedRepairScript.Read(script)!, parameters);
        await process.WaitForExitAsync();

        // Stdout comes first and stderr after it; callers only search the combined text.
        return (process.ExitCode, await output + await error);
    }
}
