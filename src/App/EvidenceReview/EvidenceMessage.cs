namespace TechKit.App.EvidenceReview;

/// <summary>
/// One turn of a review conversation ("user" or "assistant"), with an optional screenshot.
/// </summary>
internal sealed record EvidenceMessage(string Role, string Content, EvidenceScreenshot? Screenshot = null)
{
    /// <summary>
    /// The turn in the provider's input format: an OpenAI Responses input item or an Anthropic
    /// Messages message. Plain text is sent as a string; a screenshot makes the content a list of
    /// parts, the text part left out when the question is blank.
    /// </summary>
    public object ToProviderMessage(EvidenceReviewProvider provider)
    {
        if (Screenshot is null) return new { role = Role, content = Content };
        var parts = new List<object>();
        if (provider == EvidenceReviewProvider.Claude)
        {
            parts.Add(new
            {
                type = "image",
                source = new { type = "base64", media_type = Screenshot.MediaType, data = Convert.ToBase64String(Screenshot.Data) }
            });
            if (Content.Length > 0) parts.Add(new { type = "text", text = Content });
        }
        else
        {
            if (Content.Length > 0) parts.Add(new { type = "input_text", text = Content });
            parts.Add(new
            {
                type = "input_image",
                image_url = $"data:{Screenshot.MediaType};base64,{Convert.ToBase64String(Screenshot.Data)}"
            });
        }
        return new { role = Role, content = parts };
    }
}
