/*
 * Tests EvidenceAnalysisClient against the OpenAI Responses and Anthropic Messages request and
 * reply formats without any network. FakeHandler records each request with its body and answers
 * with queued replies. Reply shapes text the way each provider returns it, and CompleteReport
 * builds text that passes the structure check. Review writes a small system report into the job
 * folder and starts a first analysis, and the follow-up tests then continue that conversation.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using TechKit.App.EvidenceReview;
using Xunit;

namespace TechKit.Tests;

public class EvidenceReviewTests : IDisposable
{
    /// <summary>
    /// Each test gets its own job folder, deleted in Dispose.
    /// </summary>
    private readonly string job = Directory.CreateTempSubdirectory("techkit-review-").FullName;
    private readonly FakeHandler handler = new();
    /// <summary>
    /// The mode id appears in the saved analysis file name.
    /// </summary>
    private static readonly EvidenceAnalysisModeOption Triage = new("technician-triage", "Technician triage", "Short triage.");

    public void Dispose() => Directory.Delete(job, true);

    /// <summary>
    /// Answers each request with the next queued reply and keeps what was sent.
    /// </summary>
    internal sealed class FakeHandler : HttpMessageHandler
    {
        public Queue<HttpResponseMessage> Replies { get; } = new();
        /// <summary>
        /// The body is read as a string while the request is being sent, so tests can parse it
        /// later.
        /// </summary>
        public List<(HttpRequestMessage Request, string Body)> Sent { get; } = [];

        /// <summary>
        /// A final address stands for a redirect the client followed.
        /// </summary>
        public void Reply(HttpStatusCode status, string body, string? finalUri = null)
        {
            var response = new HttpResponseMessage(status) { Content = new StringContent(body) };
            // The client can read the final address from the response's RequestMessage, so the
            // update test can feign a redirect to another host.
            if (finalUri is not null) response.RequestMessage = new HttpRequestMessage(HttpMethod.Get, finalUri);
            Replies.Enqueue(response);
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Sent.Add((request, request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken)));
            // Dequeue throws when no reply is left, so an unexpected extra request makes the test
            // fail.
            return Replies.Dequeue();
        }
    }

    /// <summary>
    /// A reply with every section the instructions number, in order, and all the priorities.
    /// </summary>
    private static string CompleteReport()
    {
        // The section headings are read from the same embedded instructions the client sends, so
        // the reply follows any change to them.
        using var stream = typeof(EvidenceAnalysisClient).Assembly.GetManifestResourceStream("TechKit.Evidence.AI-analysis-instructions.txt")!;
        // Multiline mode matches each "N. Heading" line, and the optional \r handles CRLF files.
        var headings = Regex.Matches(new StreamReader(stream).ReadToEnd(), @"(?m)^\d+\. (.+?)\r?$").Select(m => m.Groups[1].Value).ToList();
        Assert.Equal("Technician Action Summary", headings[^1]);
        // Each heading becomes a "## heading" section with one bullet, followed by a line for
        // every priority level.
        return string.Join("\n", headings.Select(h => "## " + h + "\n- ok")) + "\nCritical: none\nHigh: none\nMedium: none\nOptional / Preventative Maintenance: clean fans";
    }

    /// <summary>
    /// Claude replies carry text blocks and report only input and output tokens; OpenAI replies
    /// nest output_text in a message and also give total_tokens.
    /// </summary>
    private static string Reply(EvidenceReviewProvider provider, string text) => provider == EvidenceReviewProvider.Claude
        ? JsonSerializer.Serialize(new { content = new[] { new { type = "text", text } }, usage = new { input_tokens = 10, output_tokens = 5 } })
        : JsonSerializer.Serialize(new { output = new[] { new { type = "message", content = new[] { new { type = "output_text", text } } } }, usage = new { input_tokens = 10, output_tokens = 5, total_tokens = 15 } });

    /// <summary>
    /// Evidence.zip is only named here and is never created.
    /// </summary>
    private Task<EvidenceConversation> Review(EvidenceReviewCredential credential)
    {
        File.WriteAllText(Path.Combine(job, "system-report.html"), "<html><body><h1>Report</h1><p>Disk C: 95% full</p></body></html>");
        return new EvidenceAnalysisClient(new HttpClient(handler)).CreateAnalysisAsync(
            credential, job, Path.Combine(job, "system-report.html"), Path.Combine(job, "Evidence.zip"), Triage, false, "Slow at start-up");
    }

    [Theory]
    [InlineData("OpenAI", "https://api.openai.com/v1/responses", "")]
    [InlineData("Claude", "https://api.anthropic.com/v1/messages", "ws-1")]
    public async Task AFirstReviewIsSentParsedAndSavedInTheJob(string providerName, string url, string workspace)
    {
        var provider = Enum.Parse<EvidenceReviewProvider>(providerName);
        var report = CompleteReport();
        handler.Reply(HttpStatusCode.OK, Reply(provider, report));

        var conversation = await Review(new EvidenceReviewCredential(provider, "sk-test", workspace));

        var (request, body) = Assert.Single(handler.Sent);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal(url, request.RequestUri!.ToString());
        // Both providers are expected to send the key as a Bearer token.
        Assert.Equal("Bearer sk-test", request.Headers.Authorization!.ToString());
        using var json = JsonDocument.Parse(body);
        var prompt = provider == EvidenceReviewProvider.Claude
            ? json.RootElement.GetProperty("messages")[0].GetProperty("content").GetString()!
            : json.RootElement.GetProperty("input").GetString()!;
        Assert.StartsWith("TechKit diagnostic analysis instructions", prompt);
        Assert.Contains("Disk C: 95% full", prompt);
        Assert.Contains("Slow at start-up", prompt);
        // The prompt lists each attached file by name, followed by an opening parenthesis.
        Assert.Contains("- system-report.html (", prompt);
        if (provider == EvidenceReviewProvider.Claude)
        {
            // The workspace header is sent only to Claude, and only when a workspace is given.
            Assert.Equal("ws-1", request.Headers.GetValues("anthropic-workspace-id").Single());
            Assert.Equal("user", json.RootElement.GetProperty("messages")[0].GetProperty("role").GetString());
        }
        else Assert.False(request.Headers.Contains("anthropic-workspace-id"));

        Assert.Null(conversation.LastReply.StructureWarning);
        // The Claude reply has no total, yet 15 is expected, so the client adds 10 input and 5
        // output tokens.
        Assert.Equal(15, conversation.LastReply.TotalTokens);
        // For a first review, the transcript is the reply text alone.
        Assert.Equal(report, conversation.Transcript);
        var client = new EvidenceAnalysisClient(new HttpClient(handler));
        var saved = client.SaveAnalysis(job, conversation.Transcript, Triage, includeRawEvidence: false);
        // The file name holds the mode id, then a date, a time and seven more digits.
        Assert.Matches(@"ai-evidence-review-summary-technician-triage-\d{8}-\d{6}-\d{7}\.md$", saved);
        Assert.Equal(report, File.ReadAllText(saved).Trim());
    }

    [Fact]
    public async Task AFollowUpResendsTheHistoryAndRewritesTheTranscript()
    {
        // Two replies are queued: the first answers Review and the second answers the follow-up.
        var credential = new EvidenceReviewCredential(EvidenceReviewProvider.Claude, "sk-test", "");
        handler.Reply(HttpStatusCode.OK, Reply(EvidenceReviewProvider.Claude, CompleteReport()));
        handler.Reply(HttpStatusCode.OK, Reply(EvidenceReviewProvider.Claude, "Replace the disk first."));
        var client = new EvidenceAnalysisClient(new HttpClient(handler));
        var first = await Review(credential);
        var path = client.SaveAnalysis(job, first.Transcript, Triage, false);

        // The question is trimmed before it is sent.
        var next = await client.FollowUpAsync(credential, first, "  What first?  ");
        EvidenceAnalysisClient.SaveTranscript(path, next.Transcript);

        using var json = JsonDocument.Parse(handler.Sent[1].Body);
        var messages = json.RootElement.GetProperty("messages").EnumerateArray().ToList();
        // The follow-up resends the whole history: the first prompt, the first reply, then the new
        // question.
        Assert.Equal(["user", "assistant", "user"], messages.Select(m => m.GetProperty("role").GetString()));
        Assert.Equal(first.LastReply.Text, messages[1].GetProperty("content").GetString());
        Assert.Equal("What first?", messages[2].GetProperty("content").GetString());
        // Four messages: the three sent plus the new reply.
        Assert.Equal(4, next.Messages.Count);
        Assert.EndsWith("Replace the disk first.", next.Transcript);
        Assert.StartsWith(first.Transcript, next.Transcript);
        // SaveTranscript rewrites the file saved earlier, which must now hold the question and end
        // with the new reply.
        Assert.Contains("What first?", File.ReadAllText(path));
        Assert.EndsWith("Replace the disk first.", File.ReadAllText(path).Trim());
        // A credential with another workspace id is refused for this conversation.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.FollowUpAsync(credential with { WorkspaceId = "other" }, next, "again"));
    }

    [Theory]
    [InlineData("OpenAI")]
    [InlineData("Claude")]
    public async Task AScreenshotFollowUpIsSentAsAnImagePart(string providerName)
    {
        var provider = Enum.Parse<EvidenceReviewProvider>(providerName);
        var credential = new EvidenceReviewCredential(provider, "sk-test", "");
        handler.Reply(HttpStatusCode.OK, Reply(provider, CompleteReport()));
        handler.Reply(HttpStatusCode.OK, Reply(provider, "That is a disk error."));
        var client = new EvidenceAnalysisClient(new HttpClient(handler));

        // Bytes 01 02 03 encode in base64 as "AQID", which both formats below must carry.
        await client.FollowUpAsync(credential, await Review(credential), "", screenshot: new EvidenceScreenshot([1, 2, 3], "image/png"));

        using var json = JsonDocument.Parse(handler.Sent[1].Body);
        // With an empty question, the third message holds only the image part.
        var part = json.RootElement.GetProperty(provider == EvidenceReviewProvider.Claude ? "messages" : "input")[2].GetProperty("content").EnumerateArray().Single();
        if (provider == EvidenceReviewProvider.Claude)
        {
            Assert.Equal("image", part.GetProperty("type").GetString());
            // Claude takes the image as a base64 source block with its media type.
            Assert.Equal("""{"type":"base64","media_type":"image/png","data":"AQID"}""", part.GetProperty("source").GetRawText());
        }
        else
        {
            Assert.Equal("input_image", part.GetProperty("type").GetString());
            // OpenAI takes the image as a data URI in image_url.
            Assert.Equal("data:image/png;base64,AQID", part.GetProperty("image_url").GetString());
        }
    }

    [Fact]
    public async Task AReplyMissingASectionCarriesAStructureWarning()
    {
        // Renaming one numbered section leaves it missing from the reply.
        handler.Reply(HttpStatusCode.OK, Reply(EvidenceReviewProvider.OpenAI, CompleteReport().Replace("Storage and File System", "Disks")));

        var conversation = await Review(new EvidenceReviewCredential(EvidenceReviewProvider.OpenAI, "sk-test", ""));

        Assert.StartsWith("Required diagnostic sections are missing", conversation.LastReply.StructureWarning);
    }

    [Fact]
    public async Task AnErrorStatusIsReportedToTheCaller()
    {
        // A 401 reply must become a message naming the provider, the status and where to fix the
        // key.
        handler.Reply(HttpStatusCode.Unauthorized, "{}");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Review(new EvidenceReviewCredential(EvidenceReviewProvider.OpenAI, "bad", "")));

        Assert.Equal("OpenAI API request failed with HTTP 401 (Unauthorized). Check your API key in Settings.", error.Message);
    }
}
