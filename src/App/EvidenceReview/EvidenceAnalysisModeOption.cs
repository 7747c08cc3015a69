namespace TechKit.App.EvidenceReview;

/// <summary>
/// One AI review mode: the key sent in the prompt and file name, with label and detail text for display.
/// </summary>
public sealed class EvidenceAnalysisModeOption(string key, string label, string detail)
{
    public string Key { get; } = key;
    public string Label { get; } = label;
    public string Detail { get; } = detail;
}
