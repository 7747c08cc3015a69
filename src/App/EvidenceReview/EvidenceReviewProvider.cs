/*
 * Names the providers that evidence review can use, one value for each.
 */
namespace TechKit.App.EvidenceReview;

internal enum EvidenceReviewProvider
{
    OpenAI,
    Claude
}
