using System.Diagnostics;
using TechKit.App.CommonRepairs;
using Xunit;

namespace TechKit.Tests;

public class CommonRepairsTests
{
    [Fact]
    public void EveryBuiltInActionHasItsEmbeddedScript()
    {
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
        var parameters = EmbeddedRepairScript.CatalogParameters("/toolkit", CommonRepairsViewModel.BuiltInActions);

        Assert.Equal("/toolkit", parameters["AppRoot"]);
        Assert.Equal(EmbeddedRepairScript.Names, parameters["EmbeddedScriptNames"]);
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
    [InlineData("Invoke-ChkdskScan.ps1", "DriveLetter", "")]
    [InlineData("Invoke-DiskPartInspect.ps1", "Mode", "DetailVolume")]
    public async Task AScriptRefusesAMissingTargetThroughTheBootstrap(string script, string parameter, string value)
    {
        var startInfo = EmbeddedRepairScript.CreateStartInfo();
        startInfo.FileName = PowerShell.Path;
        startInfo.Environment["NO_COLOR"] = "1";
        using var process = Process.Start(startInfo)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();

        await EmbeddedRepairScript.SendAsync(process, EmbeddedRepairScript.Read(script)!, new() { [parameter] = value });
        await process.WaitForExitAsync();

        Assert.NotEqual(0, process.ExitCode);
        Assert.NotEmpty((await output + await error).Trim());
    }
}
