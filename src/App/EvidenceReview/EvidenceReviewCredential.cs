namespace TechKit.App.EvidenceReview;

/// <summary>
/// The saved API key, its provider, and the Claude workspace ID ("" when none is set).
/// </summary>
internal sealed record EvidenceReviewCredential(EvidenceReviewProvider Provider, string ApiKey, string WorkspaceId);
