namespace TechKit.App.EvidenceReview;

/// <summary>
/// One reply from the provider, with its token counts when the provider reported them.
/// </summary>
internal sealed record EvidenceAnalysisResult(string Text, int? InputTokens, int? OutputTokens, int? TotalTokens)
{
    /// <summary>
    /// Set on the initial review when the reply does not follow the required report structure.
    /// </summary>
    public string? StructureWarning { get; init; }
}
