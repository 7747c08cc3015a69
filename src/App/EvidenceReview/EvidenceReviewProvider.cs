using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TechKit.App.EvidenceReview;

/// <summary>
/// The AI service that receives the collected evidence.
/// </summary>
internal enum EvidenceReviewProvider
{
    OpenAI,
    Claude
}
