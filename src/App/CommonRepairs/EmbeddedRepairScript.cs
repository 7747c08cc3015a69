/*
 * Runs repair scripts embedded in the assembly as .ps1 resources through the system's Windows
 * PowerShell. Names lists those scripts by their short names, and Read fetches one by that short
 * name. A caller starts a process from CreateStartInfo, then calls SendAsync, which sends the
 * script text and its parameters as one JSON object on standard input. The bootstrap command
 * inside PowerShell rebuilds a script block from that text and runs it with the parameters
 * splatted. CatalogParameters builds a parameter set describing the embedded scripts and the given
 * registered actions.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace TechKit.App.CommonRepairs;

internal static class EmbeddedRepairScript
{
    private const string ResourcePrefix = "TechKit.CommonRepairs.";
    /// <summary>
    /// Waits for all of standard input before parsing, and silences progress output while the JSON
    /// is read. Any failure is written as an error record and ends with exit code 1; success ends
    /// with 0.
    /// </summary>
    private const string Bootstrap = """
try {
    $originalProgress = $ProgressPreference
    $ProgressPreference = 'SilentlyContinue'
    $request = [Console]::In.ReadToEnd() | ConvertFrom-Json -ErrorAction Stop
    $ProgressPreference = $originalProgress
    $parameters = @{}
    foreach ($parameter in $request.Parameters.PSObject.Properties) {
        $parameters[$parameter.Name] = $parameter.Value
    }
    $repair = [scriptblock]::Create($request.Script)
    & $repair @parameters
    exit 0
}
catch {
    Write-Error -ErrorRecord $_
    exit 1
}
""";

    /// <summary>
    /// Computed once, when the type is first used. A resource named with the prefix followed by
    /// Fix.ps1 appears here as Fix.ps1, and the list is sorted ignoring case.
    /// </summary>
    public static string[] Names { get; } = typeof(EmbeddedRepairScript).Assembly
        .GetManifestResourceNames()
        .Where(name => name.StartsWith(ResourcePrefix, StringComparison.Ordinal)
            && name.EndsWith(".ps1", StringComparison.Ordinal))
        .Select(name => name[ResourcePrefix.Length..])
        .Order(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    public static string? Read(string name)
    {
        using var stream = typeof(EmbeddedRepairScript).Assembly
            .GetManifestResourceStream(ResourcePrefix + name);
        // Null means no resource has exactly the prefix plus this short name.
        if (stream == null) return null;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// True only for a file sitting directly in Scripts\CommonRepairs whose name matches an
    /// embedded script, ignoring case. A matching file in a subfolder below it gives false.
    /// </summary>
    public static bool IsLooseCopy(string relativePath)
        => string.Equals(
               Path.GetDirectoryName(relativePath),
               Path.Combine("Scripts", "CommonRepairs"),
               StringComparison.OrdinalIgnoreCase)
           && Names.Contains(Path.GetFileName(relativePath),
               StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// SendAsync writes to the redirected standard input. The encoding writes no byte-order mark,
    /// so the stream begins with the JSON text itself.
    /// </summary>
    public static ProcessStartInfo CreateStartInfo() => new()
    {
        FileName = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        StandardInputEncoding = new UTF8Encoding(false),
        ArgumentList = { "-NoProfile", "-Command", Bootstrap }
    };

    public static async Task SendAsync(
        Process process,
        string script,
        Dictionary<string, object?> parameters)
    {
        var request = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["Script"] = script,
            ["Parameters"] = parameters
        });
        // Disposing the writer closes standard input, which lets the bootstrap's ReadToEnd return;
        // without that, the script would never start.
        using var input = process.StandardInput;
        await input.WriteAsync(request);
    }

    public static Dictionary<string, object?> CatalogParameters(
        string appRoot,
        IEnumerable<CommonRepairAction> actions)
    {
        // TargetKind is sent as its enum name. ConfirmationType is none for a blank Confirmation
        // and custom dialog otherwise. IsReadOnly is true only when Risk equals Read-only,
        // ignoring case.
        return new Dictionary<string, object?>
        {
            ["AppRoot"] = appRoot,
            ["EmbeddedScriptNames"] = Names,
            ["EmbeddedEvidenceScriptNames"] = Launcher.EmbeddedEvidenceScripts.ScriptNames,
            ["RegisteredActions"] = actions.Select(action => new Dictionary<string, object?>
            {
                ["Group"] = action.Group,
                ["Title"] = action.Title,
                ["ScriptName"] = action.ScriptName,
                ["TargetKind"] = action.TargetKind.ToString(),
                ["RequiresAdministrator"] = action.RequiresAdministrator,
                ["Risk"] = action.Risk,
                ["ConfirmationType"] = string.IsNullOrWhiteSpace(action.Confirmation)
                    ? "none"
                    : "custom dialog",
                ["IsReadOnly"] = action.Risk.Equals(
                    "Read-only",
                    StringComparison.OrdinalIgnoreCase)
            }).ToArray()
        };
    }
}
