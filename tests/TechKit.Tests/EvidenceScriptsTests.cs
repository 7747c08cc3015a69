/*
 * Checks that the evidence scripts the app runs are embedded and will run under Windows PowerShell
 * 5.1. Names called through Run-Sibling, together with the standalone scripts, must appear in
 * EmbeddedEvidenceScripts.ScriptNames, and each listed name must be a resource under the Evidence
 * or CommonRepairs prefix. Every .ps1 resource must be pure ASCII and must parse without errors or
 * newer syntax; ParseCheck reports both kinds of problem as output lines.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using TechKit.App.Launcher;
using Xunit;

namespace TechKit.Tests;

public class EvidenceScriptsTests
{
    /// <summary>
    /// The app assembly that holds the embedded scripts.
    /// </summary>
    private static readonly Assembly Program = typeof(EmbeddedEvidenceScripts).Assembly;

    /// <summary>
    /// Parses every file in $env:TECHKIT_SCRIPTS and prints parse errors and syntax that Windows
    /// PowerShell 5.1 lacks (?:, ??, ??=, ?. and &amp;&amp; / || chains).
    /// </summary>
    private const string ParseCheck = """
        foreach ($file in Get-ChildItem -LiteralPath $env:TECHKIT_SCRIPTS) {
            $tokens = $null; $errors = $null
            $ast = [System.Management.Automation.Language.Parser]::ParseFile($file.FullName, [ref]$tokens, [ref]$errors)
            foreach ($e in $errors) { "$($file.Name):$($e.Extent.StartLineNumber): $($e.Message)" }
            $newer = $ast.FindAll({ param($n)
                $n -is [System.Management.Automation.Language.TernaryExpressionAst] -or $n -is [System.Management.Automation.Language.PipelineChainAst] -or
                ($n -is [System.Management.Automation.Language.BinaryExpressionAst] -and $n.Operator -eq 'QuestionQuestion') -or
                ($n -is [System.Management.Automation.Language.AssignmentStatementAst] -and $n.Operator -eq 'QuestionQuestionEquals') -or
                ($n -is [System.Management.Automation.Language.MemberExpressionAst] -and $n.NullConditional) }, $true)
            foreach ($n in $newer) { "$($file.Name):$($n.Extent.StartLineNumber): not in Windows PowerShell 5.1: $($n.Extent.Text)" }
        }
        """;

    [Fact]
    public void EveryScriptTheCollectionNamesIsStagedFromAnEmbeddedResource()
    {
        using var stream = Program.GetManifestResourceStream("TechKit.Evidence.Collect-SystemEvidence.ps1");
        Assert.NotNull(stream);
        // The service runs Collect-SystemEvidence.ps1, which runs its siblings from the staging
        // folder; launcher entries run the six standalone scripts.
        var siblings = Regex.Matches(new StreamReader(stream).ReadToEnd(), @"Run-Sibling '([^']+)'").Select(match => match.Groups[1].Value).ToList();
        // Confirms that the regex finds sibling calls at all, so an empty match list cannot pass
        // the next check by default.
        Assert.Contains("Invoke-WinReStatus.ps1", siblings);
        string[] standalone = ["Collect-SystemEvidence.ps1", "Collect-PerformanceEvidence.ps1", "Collect-UserProfileEvidence.ps1",
            "Export-RecentEventLogs.ps1", "List-RunningProcesses.ps1", "Collect-ShadowCopyEvidence.ps1"];
        // Except leaves any called or standalone name that ScriptNames lacks.
        Assert.Empty(siblings.Concat(standalone).Except(EmbeddedEvidenceScripts.ScriptNames));

        // Stage copies each listed name, and throws when one has no resource.
        var resources = Program.GetManifestResourceNames();
        // A script may be embedded under either prefix.
        Assert.All(EmbeddedEvidenceScripts.ScriptNames, name =>
            Assert.True(resources.Contains("TechKit.Evidence." + name) || resources.Contains("TechKit.CommonRepairs." + name), name + " is not embedded."));
    }

    [Fact]
    public async Task EveryEmbeddedScriptIsAsciiAndParsesForWindowsPowerShell()
    {
        var folder = Directory.CreateTempSubdirectory("techkit-scripts-").FullName;
        try
        {
            // Every .ps1 resource is checked, not only the names in ScriptNames.
            var names = Program.GetManifestResourceNames().Where(name => name.EndsWith(".ps1", StringComparison.Ordinal)).ToList();
            Assert.Contains("TechKit.Evidence.Collect-SystemEvidence.ps1", names);
            foreach (var name in names)
            {
                using var stream = Program.GetManifestResourceStream(name)!;
                using var copy = new MemoryStream();
                stream.CopyTo(copy);
                // Windows PowerShell 5.1 reads a file without a byte order mark in the ANSI code page.
                Assert.True(copy.ToArray().All(value => value < 0x80), name + " is not ASCII.");
                // Files keep their full resource names, so scripts from both prefixes cannot
                // overwrite each other.
                File.WriteAllBytes(Path.Combine(folder, name), copy.ToArray());
            }

            // The helper script passed in ParseCheck parses the files, and the syntax the parser
            // accepts but Windows PowerShell 5.1 lacks has to be searched for in the resulting
            // AST.
            var start = new ProcessStartInfo(PowerShell.Path)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                ArgumentList = { "-NoProfile", "-NonInteractive", "-Command", ParseCheck }
            };
            start.Environment["TECHKIT_SCRIPTS"] = folder;
            start.Environment["NO_COLOR"] = "1";
            using var process = Process.Start(start)!;
            // Stderr is read alongside stdout so neither pipe can fill and stall the process.
            var error = process.StandardError.ReadToEndAsync();
            var output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();

            // Any line of output is a failure, and the assert message then lists every problem
            // found.
            Assert.Equal("", (output + await error).Trim());
            Assert.Equal(0, process.ExitCode);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
