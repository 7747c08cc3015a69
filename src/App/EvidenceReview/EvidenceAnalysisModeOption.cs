namespace TechKit.App.EvidenceReview;

/// <summary>
/// One AI review mode: the key picks the mode's own evidence and instructions and names the saved
/// file; the label and detail are shown in the picker and stated in the prompt.
/// </summary>
public sealed class EvidenceAnalysisModeOption(string key, string label, string detail)
{
    public string Key { get; } = key;
    public string Label { get; } = label;
    public string Detail { get; } = detail;
}
