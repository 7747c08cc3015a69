using System.Text;

namespace TechKit.App.EvidenceReview;

/// <summary>
/// A review and its follow-ups, bound to the provider and workspace it started with. Messages
/// holds the whole history that is resent with each follow-up, the prompt first.
/// </summary>
internal sealed record EvidenceConversation(
    EvidenceReviewProvider Provider,
    string WorkspaceId,
    IReadOnlyList<EvidenceMessage> Messages,
    EvidenceAnalysisResult LastReply)
{
    /// <summary>
    /// The text shown and saved: the first reply, then each follow-up question and its answer. The
    /// prompt is left out. The transcript always ends with LastReply.Text.
    /// </summary>
    public string Transcript
    {
        get
        {
            var text = new StringBuilder();
            foreach (var message in Messages.Skip(1))
            {
                if (text.Length > 0) text.Append("\n\n");
                if (message.Role == "user")
                {
                    text.Append("---\n\nTechnician follow-up:");
                    if (message.Content.Length > 0) text.Append(' ').Append(message.Content);
                    if (message.Screenshot is not null) text.Append(" [screenshot attached]");
                    text.Append("\n\n").Append(Provider).Append(':');
                }
                else text.Append(message.Content);
            }
            return text.ToString();
        }
    }
}
