/*
 * Immutable outcome of an evidence collection run: status flags, exit code, produced paths and
 * captured output, with strings defaulting to empty.
 */
namespace TechKit.App.Launcher;

public sealed class EvidenceCollectionResult
{
    public bool Succeeded { get; init; }
    public bool WasCancelled { get; init; }
    public bool HasWarnings { get; init; }
    public int ExitCode { get; init; }
    public string JobFolder { get; init; } = "";
    public string ReportPath { get; init; } = "";
    public string ZipPath { get; init; } = "";
    public string Output { get; init; } = "";
    public string Error { get; init; } = "";
}
