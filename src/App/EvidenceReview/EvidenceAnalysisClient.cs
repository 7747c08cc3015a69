/*
 * Builds an AI review request from a collected evidence folder, sends it to the Claude or OpenAI
 * HTTP API, and turns the reply into a conversation that later questions extend.
 * CreateAnalysisAsync calls BuildPrompt, which joins embedded instructions, mode-specific
 * guidance, technician notes, a file manifest, the report's text without HTML, and optionally
 * capped raw evidence files; SendAsync then posts it through CreateRequest and parses the reply
 * with ReadResult. FollowUpAsync resends the whole history plus the new question, so each request
 * grows with the conversation. The embedded instructions resource feeds both the prompt and
 * ValidateDiagnosticReport, which checks that its numbered headings appear in order in the reply.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TechKit.App.EvidenceReview;

/// <summary>
/// The optional HttpClient replaces SharedHttpClient for every request this instance sends; when it
/// is null, all instances share the one static client.
/// </summary>
internal sealed class EvidenceAnalysisClient(HttpClient? httpClient = null)
{
    /// <summary>
    /// Sent as max_tokens to Claude and as max_output_tokens to OpenAI, so both providers get the
    /// same reply budget.
    /// </summary>
    private const int MaxOutputTokens = 6_000;
    /// <summary>
    /// Limit on the extracted report text; longer text is cut at this length and a truncation
    /// notice is appended.
    /// </summary>
    private const int MaxReportCharacters = 180_000;
    /// <summary>
    /// Only the first 120 files in sorted path order are listed in the manifest; the rest are
    /// counted in one summary line.
    /// </summary>
    private const int MaxManifestFiles = 120;
    /// <summary>
    /// Raw evidence limits: at most 30 files, each cut to 16,000 characters, and 120,000 characters
    /// in total before later files are skipped.
    /// </summary>
    private const int MaxRawEvidenceFiles = 30;
    private const int MaxRawEvidenceFileCharacters = 16_000;
    private const int MaxRawEvidenceTotalCharacters = 120_000;
    private const string OpenAiModel = "gpt-5.6-sol";
    private const string ClaudeModel = "claude-sonnet-5-5";
    /// <summary>
    /// Only files with these extensions are read as raw evidence; the comparer makes ".CSV" and
    /// ".csv" match alike.
    /// </summary>
    private static readonly HashSet<string> ReadableRawExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".csv", ".html", ".htm", ".json", ".jsonl", ".log", ".md", ".ps1", ".txt", ".xml"
    };
    /// <summary>
    /// Redirects are turned off, and the five-minute timeout leaves room for long model replies.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromMinutes(5)
    };

    /// <summary>
    /// Checks that the job folder and report exist, sends the built prompt as a single user
    /// message, and records a structure warning only for this first reply; follow-up replies are
    /// not checked.
    /// </summary>
    public async Task<EvidenceConversation> CreateAnalysisAsync(
        EvidenceReviewCredential credential,
        string jobFolder,
        string reportPath,
        string zipPath,
        EvidenceAnalysisModeOption mode,
        bool includeRawEvidence,
        string technicianNotes,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(jobFolder) || !Directory.Exists(jobFolder))
            throw new InvalidOperationException("Collect evidence before running AI Evidence Review.");
        if (string.IsNullOrWhiteSpace(reportPath) || !File.Exists(reportPath))
            throw new InvalidOperationException("The latest system-report.html could not be found.");
        var prompt = BuildPrompt(jobFolder, reportPath, zipPath, mode, includeRawEvidence, technicianNotes);
        EvidenceMessage[] messages = [new("user", prompt)];
        var result = await SendAsync(credential, messages, cancellationToken);
        // The reply is checked against the required section headings, and any problem is kept on
        // the result rather than thrown, so the text still reaches the technician.
        result = result with { StructureWarning = ValidateDiagnosticReport(result.Text) };
        // The conversation records provider and workspace so FollowUpAsync can refuse to continue
        // it with different credentials.
        return new EvidenceConversation(
            credential.Provider,
            credential.WorkspaceId,
            [.. messages, new EvidenceMessage("assistant", result.Text)],
            result);
    }

    /// <summary>
    /// Appends the question, and any screenshot, to the stored messages, resends the full history,
    /// and returns a copy of the conversation with the new reply; the conversation passed in is not
    /// changed.
    /// </summary>
    public async Task<EvidenceConversation> FollowUpAsync(
        EvidenceReviewCredential credential,
        EvidenceConversation conversation,
        string question,
        CancellationToken cancellationToken = default,
        EvidenceScreenshot? screenshot = null)
    {
        // A conversation begun on one provider or workspace cannot be continued on another; a new
        // review is required.
        if (credential.Provider != conversation.Provider || credential.WorkspaceId != conversation.WorkspaceId)
            throw new InvalidOperationException("The AI provider or workspace has changed. Start a new evidence review to use it.");
        // Either text or a screenshot must be supplied; a blank question with a screenshot is
        // still allowed.
        if (string.IsNullOrWhiteSpace(question) && screenshot is null)
            throw new InvalidOperationException("Enter a follow-up or attach a screenshot.");
        EvidenceMessage[] messages =
        [
            .. conversation.Messages,
            new("user", question.Trim(), screenshot)
        ];
        var result = await SendAsync(credential, messages, cancellationToken);
        return conversation with
        {
            Messages = [.. messages, new EvidenceMessage("assistant", result.Text)],
            LastReply = result
        };
    }

    /// <summary>
    /// Sends one request and returns the parsed reply; a non-success status throws before the body
    /// is read, and a body that is not valid JSON is rethrown as InvalidOperationException with the
    /// provider's name.
    /// </summary>
    private async Task<EvidenceAnalysisResult> SendAsync(
        EvidenceReviewCredential credential,
        EvidenceMessage[] messages,
        CancellationToken cancellationToken)
    {
        using var request = CreateRequest(credential, messages);
        // The injected client is used when given; otherwise the shared static client is used.
        using var response = await (httpClient ?? SharedHttpClient).SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(BuildErrorMessage(credential.Provider, response.StatusCode));

        try
        {
            await using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(responseStream, cancellationToken: cancellationToken);
            // ReadResult throws its own InvalidOperationException when no text is found; that
            // passes through, because only JsonException is caught here.
            return ReadResult(document.RootElement, credential.Provider);
        }
        catch (JsonException)
        {
            throw new InvalidOperationException($"{credential.Provider} returned an unreadable response.");
        }
    }

    /// <summary>
    /// Builds a provider-specific POST whose JSON body carries the model, token limit and messages,
    /// then adds bearer authentication for both providers.
    /// </summary>
    private static HttpRequestMessage CreateRequest(
        EvidenceReviewCredential credential,
        EvidenceMessage[] messages)
    {
        HttpRequestMessage request;
        if (credential.Provider == EvidenceReviewProvider.Claude)
        {
            // Claude always receives an array of role-based messages converted by
            // ToProviderMessage.
            request = new(HttpMethod.Post, "https://api.anthropic.com/v1/messages")
            {
                Content = JsonContent.Create(new
                {
                    model = ClaudeModel,
                    max_tokens = MaxOutputTokens,
                    messages = messages
                        .Select(m => m.ToProviderMessage(credential.Provider))
                        .ToArray()
                })
            };
            request.Headers.Add("anthropic-version", "2026-10-21");
            // The workspace header is sent only when a workspace ID was configured.
            if (credential.WorkspaceId.Length > 0)
                request.Headers.Add("anthropic-workspace-id", credential.WorkspaceId);
        }
        else
        {
            request = new(HttpMethod.Post, "https://api.openai.com/v1/responses")
            {
                Content = JsonContent.Create(new
                {
                    model = OpenAiModel,
                    input = messages.Length == 1 && messages[0].Screenshot is null
                        ? (object)messages[0].Content
                        : messages.Select(m => m.ToProviderMessage(credential.Provider)).ToArray(),
                    max_output_tokens = MaxOutputTokens
                })
            };
        }
        request.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", credential.ApiKey);
        return request;
    }

    /// <summary>
    /// Writes the analysis as a Markdown file in the job folder and returns its path; the name
    /// records depth, a sanitised mode key and a timestamp.
    /// </summary>
    public string SaveAnalysis(string jobFolder, string analysisText, EvidenceAnalysisModeOption mode, bool includeRawEvidence)
    {
        if (string.IsNullOrWhiteSpace(jobFolder) || !Directory.Exists(jobFolder))
            throw new InvalidOperationException("Evidence folder is not available.");
        if (string.IsNullOrWhiteSpace(analysisText))
            throw new InvalidOperationException("Run AI Evidence Review before saving.");

        // Runs of characters other than letters, digits and hyphens become one hyphen and end
        // hyphens are trimmed, so "Windows Assessment!" becomes "Windows-Assessment"; a key that
        // empties out falls back to "review".
        var safeMode = Regex.Replace(mode.Key, "[^A-Za-z0-9-]+", "-", RegexOptions.CultureInvariant).Trim('-');
        if (string.IsNullOrWhiteSpace(safeMode)) safeMode = "review";
        var depth = includeRawEvidence ? "full" : "summary";
        // The timestamp runs to seven fractional-second digits, so two saves in the same second
        // still get different names.
        var path = Path.Combine(jobFolder, $"ai-evidence-review-{depth}-{safeMode}-{DateTime.Now:yyyyMMdd-HHmmss-fffffff}.md");
        SaveTranscript(path, analysisText);
        return path;
    }

    /// <summary>
    /// Writes to a uniquely named temporary file beside the target, then moves it over the target,
    /// so an existing file is replaced only by a fully written one.
    /// </summary>
    internal static void SaveTranscript(string path, string transcript)
    {
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporaryPath, transcript.Trim() + Environment.NewLine, Encoding.UTF8);
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists and File.Delete does
            // nothing; after a failed write or move it removes the leftover.
            File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// Assembles the full first-turn prompt in a fixed order: embedded instructions, general rules,
    /// mode guidance, notes, output format, package metadata, manifests, report text and, when
    /// enabled, raw evidence.
    /// </summary>
    private static string BuildPrompt(
        string jobFolder,
        string reportPath,
        string zipPath,
        EvidenceAnalysisModeOption mode,
        bool includeRawEvidence,
        string technicianNotes)
    {
        var reportText = ReadReportText(reportPath);
        var manifest = BuildManifest(jobFolder);
        // When notes are blank, the prompt asks the model to request the missing context rather
        // than assume it.
        var notes = string.IsNullOrWhiteSpace(technicianNotes)
            ? "No technician notes were supplied. If use case, gaming needs, PSU size/model, budget, physical constraints, or answers to previous AI questions matter, ask for them explicitly."
            : technicianNotes.Trim();
        // The zip is only described by name and size; its contents are never sent.
        var zipMessage = File.Exists(zipPath)
            ? $"{Path.GetFileName(zipPath)} ({new FileInfo(zipPath).Length:N0} bytes) exists but is not uploaded as a zip."
            : "Evidence.zip was not found.";
        // Performance, assessment and upgrade modes always include raw evidence, whatever the
        // includeRawEvidence choice.
        var includeRaw = includeRawEvidence
            || IsPerformanceMode(mode)
            || IsAssessmentMode(mode)
            || IsUpgradeMode(mode);
        var rawEvidence = includeRaw ? BuildReadableRawEvidence(jobFolder, mode) : "";

        var prompt = new StringBuilder();
        // The instructions resource must be embedded in the assembly; without it the review cannot
        // start.
        using (var stream = typeof(EvidenceAnalysisClient).Assembly.GetManifestResourceStream("TechKit.Evidence.AI-analysis-instructions.txt")
            ?? throw new IOException("Missing shared diagnostic analysis instructions."))
        using (var reader = new StreamReader(stream))
            prompt.AppendLine(reader.ReadToEnd());
        prompt.AppendLine("You are assisting a Windows field technician reviewing a TechKit evidence report.");
        prompt.AppendLine("Use cautious, evidence-grounded language. Do not invent facts that are not present.");
        prompt.AppendLine("Write for quick field use: short bullets, plain language, and no repeated evidence.");
        prompt.AppendLine("Use the requested report format for the initial review. In later turns, answer the technician directly using the evidence and conversation so far.");
        prompt.AppendLine("Prioritise what matters. Omit normal/healthy findings unless they rule out a likely concern.");
        prompt.AppendLine("Do not recommend destructive actions without a backup or explicit technician confirmation.");
        prompt.AppendLine("If evidence is missing or inconclusive, say so.");
        prompt.AppendLine(includeRaw
            ? "This request includes the generated report plus selected readable raw evidence files. Binary/heavy files such as zip packages, dump files, and native event logs are intentionally not included."
            : "This is a summary review using the generated system report and file manifest only. If raw details are needed, say 'Run Full Evidence Review' and name the specific extra evidence that would help.");
        if (IsPerformanceMode(mode))
            prompt.AppendLine("Performance review requires the readable performance counter and process CSV files. If those files are missing, say that performance evidence must be collected again.");
        else if (IsAssessmentMode(mode))
            prompt.AppendLine("Windows assessment review requires the hardware summary, GPU details, WinSAT console log, and copied DataStore XML/results. Interpret this as a synthetic hardware capability check, not proof of normal real-world slowdown causes.");
        else if (IsUpgradeMode(mode))
            prompt.AppendLine("Upgrade review requires hardware details and technician notes. Do not invent PSU capacity, GPU clearance, customer use case, or budget. If those are missing, state assumptions or ask for them explicitly.");
        prompt.AppendLine();
        prompt.AppendLine($"Review mode: {mode.Label}");
        prompt.AppendLine(mode.Detail);
        prompt.AppendLine();
        prompt.AppendLine("Technician notes / missing context:");
        prompt.AppendLine(notes);
        prompt.AppendLine();
        prompt.AppendLine("Output format:");
        // This line refers the model to the numbered structure in the embedded instructions, which
        // ValidateDiagnosticReport later checks.
        prompt.AppendLine("Use the shared fourteen-section diagnostic report structure above. The selected mode changes emphasis, not required sections or the final Technician Action Summary.");
        prompt.AppendLine();
        prompt.AppendLine("Evidence package metadata:");
        prompt.AppendLine($"Job folder: {jobFolder}");
        prompt.AppendLine($"System report: {reportPath}");
        prompt.AppendLine($"Zip package: {zipMessage}");
        prompt.AppendLine();
        prompt.AppendLine("Evidence manifest:");
        prompt.AppendLine(manifest);
        // The collector's own manifest is optional; it is included only if present in the job
        // folder.
        var collectionManifestPath = Path.Combine(jobFolder, "evidence-manifest.json");
        if (File.Exists(collectionManifestPath))
        {
            prompt.AppendLine("Collector completeness manifest (read statuses before interpreting empty/missing evidence):");
            using var manifestReader = File.OpenText(collectionManifestPath);
            // At most 32,000 characters are read; if the stream is not at its end afterwards, a
            // notice tells the model the manifest was cut.
            var buffer = new char[32_000];
            var read = manifestReader.ReadBlock(buffer, 0, buffer.Length);
            prompt.Append(buffer, 0, read);
            if (!manifestReader.EndOfStream)
                prompt.AppendLine("[Collector manifest truncated; request remaining coverage before claiming complete review.]");
        }
        prompt.AppendLine();
        prompt.AppendLine("system-report.html extracted text:");
        prompt.AppendLine(reportText);
        if (includeRaw)
        {
            prompt.AppendLine();
            prompt.AppendLine("Selected readable raw evidence:");
            prompt.AppendLine(rawEvidence);
        }

        return prompt.ToString();
    }

    /// <summary>
    /// Returns null when the report passes, or a warning message otherwise. The required headings
    /// are every instructions line of the form "1. Heading"; each must be found, ignoring case,
    /// after the previous one, so headings that exist but appear out of order also fail.
    /// </summary>
    internal static string? ValidateDiagnosticReport(string text)
    {
        string[] required;
        using (var stream = typeof(EvidenceAnalysisClient).Assembly.GetManifestResourceStream("TechKit.Evidence.AI-analysis-instructions.txt"))
        using (var reader = new StreamReader(stream!))
            required = Regex.Matches(reader.ReadToEnd(), @"(?m)^\d+\. (.+)\r?$").Select(match => match.Groups[1].Value.Trim()).ToArray();
        var previous = -1;
        foreach (var heading in required)
        {
            // Searching from previous + 1 enforces order: if heading two appears only before
            // heading one, it is not found and the report fails.
            var index = text.IndexOf(heading, previous + 1, StringComparison.OrdinalIgnoreCase);
            if (index < 0) return "Required diagnostic sections are missing or out of order. Ask for a complete report with the final Technician Action Summary.";
            previous = index;
        }
        // The summary is everything after the last required heading. If that heading starts at
        // 5,000 and is 26 characters long, the summary begins at 5,026.
        var summary = text[(previous + required[^1].Length)..];
        // All four priority labels must appear somewhere in that summary, ignoring case; one
        // missing label yields the warning.
        if (new[] { "Critical", "High", "Medium", "Optional / Preventative Maintenance" }.Any(priority => !summary.Contains(priority, StringComparison.OrdinalIgnoreCase)))
            return "Technician Action Summary is missing required priorities. Ask for a complete prioritised checklist.";
        return null;
    }

    /// <summary>
    /// Converts report HTML to plain text: drops script and style blocks, turns closing block tags
    /// into line breaks, removes the remaining tags, decodes entities, squeezes spaces, then caps
    /// the length.
    /// </summary>
    private static string ReadReportText(string reportPath)
    {
        var html = File.ReadAllText(reportPath);
        var text = Regex.Replace(html, @"<(script|style)[\s\S]*?</\1>", " ",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Replacing closing block tags with line breaks before the general tag strip keeps
        // paragraphs, rows and list items on separate lines.
        text = Regex.Replace(text, @"</(p|div|section|article|tr|li|h[1-6])>", Environment.NewLine,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        text = Regex.Replace(text, @"<[^>]+>", " ", RegexOptions.CultureInvariant);
        // Decoding happens after tag removal, so encoded "&lt;...&gt;" in the report survives as
        // literal text instead of being stripped as a tag.
        text = System.Net.WebUtility.HtmlDecode(text);
        text = Regex.Replace(text, @"[ \t]+", " ", RegexOptions.CultureInvariant);
        // Three or more line breaks, including whitespace-only lines between them, collapse to a
        // single blank line.
        text = Regex.Replace(text, @"(\r?\n\s*){3,}", Environment.NewLine + Environment.NewLine, RegexOptions.CultureInvariant).Trim();
        if (text.Length <= MaxReportCharacters) return text;
        return text[..MaxReportCharacters] + Environment.NewLine + Environment.NewLine + "[Report truncated before sending to AI Evidence Review.]";
    }

    /// <summary>
    /// Lists relative paths and sizes for files in the job folder and subfolders; read or
    /// permission errors become a message in the prompt instead of failing the review.
    /// </summary>
    private static string BuildManifest(string jobFolder)
    {
        try
        {
            // Sorting before Take makes the chosen 120 files stable between runs.
            var files = Directory.EnumerateFiles(jobFolder, "*", SearchOption.AllDirectories)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .Take(MaxManifestFiles)
                .Select(path =>
                {
                    var relative = Path.GetRelativePath(jobFolder, path);
                    var info = new FileInfo(path);
                    return $"- {relative} ({info.Length:N0} bytes)";
                })
                .ToList();

            // The folder is enumerated a second time for the total; with 150 files the list shows
            // 120 entries plus "...and 30 more files".
            var allCount = Directory.EnumerateFiles(jobFolder, "*", SearchOption.AllDirectories).Count();
            if (allCount > files.Count) files.Add($"- ...and {allCount - files.Count:N0} more files");

            return files.Count == 0 ? "No files found in the evidence folder." : string.Join(Environment.NewLine, files);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "Could not read evidence manifest: " + ex.Message;
        }
    }

    /// <summary>
    /// Mode checks compare the option key, ignoring case, and drive both prompt wording and raw
    /// file ordering.
    /// </summary>
    private static bool IsPerformanceMode(EvidenceAnalysisModeOption mode)
        => string.Equals(mode.Key, "performance", StringComparison.OrdinalIgnoreCase);

    private static bool IsAssessmentMode(EvidenceAnalysisModeOption mode)
        => string.Equals(mode.Key, "windows-assessment", StringComparison.OrdinalIgnoreCase);

    private static bool IsUpgradeMode(EvidenceAnalysisModeOption mode)
        => string.Equals(mode.Key, "upgrade-report", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads text files under EvidenceFiles in priority order and joins them with relative-path
    /// headers, enforcing file-count, per-file and total limits; files left out for any reason are
    /// counted as skipped.
    /// </summary>
    private static string BuildReadableRawEvidence(string jobFolder, EvidenceAnalysisModeOption mode)
    {
        var evidenceDirectory = Path.Combine(jobFolder, "EvidenceFiles");
        if (!Directory.Exists(evidenceDirectory)) return "EvidenceFiles folder was not found.";

        var output = new StringBuilder();
        var included = 0;
        var totalCharacters = 0;
        var skipped = 0;
        var files = Directory.EnumerateFiles(evidenceDirectory, "*", SearchOption.AllDirectories)
            .OrderBy(path => GetRawEvidencePriority(path, mode))
            .ThenBy(path => path, StringComparer.OrdinalIgnoreCase);
        foreach (var path in files)
        {
            // Once either cap is hit, every remaining file is counted as skipped, whatever its
            // type.
            if (included >= MaxRawEvidenceFiles || totalCharacters >= MaxRawEvidenceTotalCharacters)
            {
                skipped++;
                continue;
            }
            if (!ReadableRawExtensions.Contains(Path.GetExtension(path)))
            {
                skipped++;
                continue;
            }

            string text;
            try
            {
                // HTML evidence passes through the same tag stripping as the main report; other
                // readable types are sent as read.
                text = Path.GetExtension(path).Equals(".html", StringComparison.OrdinalIgnoreCase)
                    || Path.GetExtension(path).Equals(".htm", StringComparison.OrdinalIgnoreCase)
                    ? ReadReportText(path)
                    : File.ReadAllText(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DecoderFallbackException)
            {
                skipped++;
                output.AppendLine($"[Skipped {Path.GetRelativePath(jobFolder, path)}: {ex.Message}]");
                continue;
            }
            text = text.Trim();
            if (text.Length == 0)
            {
                skipped++;
                continue;
            }
            // A 20,000-character file is cut to 16,000 characters and marked; the marker text then
            // counts toward the total.
            if (text.Length > MaxRawEvidenceFileCharacters)
                text = text[..MaxRawEvidenceFileCharacters] + Environment.NewLine + "[File truncated.]";

            // The last file that fits is cut to the space left, so the total stops near the limit;
            // the next pass sees the cap reached and skips the rest.
            var remaining = MaxRawEvidenceTotalCharacters - totalCharacters;
            if (text.Length > remaining)
                text = text[..remaining] + Environment.NewLine + "[Raw evidence total limit reached.]";

            output.AppendLine($"--- {Path.GetRelativePath(jobFolder, path)} ---");
            output.AppendLine(text);
            output.AppendLine();
            included++;
            totalCharacters += text.Length;
        }

        // With nothing included, the result is a single sentence explaining why, instead of an
        // empty section.
        if (included == 0)
            return skipped == 0 ? "No readable raw evidence files were found." : $"No readable raw evidence files were included. Skipped {skipped:N0} binary, empty, unreadable, or capped files.";
        if (skipped > 0)
            output.AppendLine($"[Skipped {skipped:N0} binary, empty, unreadable, or capped files.]");
        return output.ToString().Trim();
    }

    /// <summary>
    /// Returns a sort key where lower values are read first, so key files still fit under the raw
    /// caps. Collector status files come first at -8, then traces, reliability, test results, event
    /// groups and inventories; hardware summaries sit at 0 and 1, mode-specific files from 2 to 7,
    /// and all others at 100.
    /// </summary>
    private static int GetRawEvidencePriority(string path, EvidenceAnalysisModeOption mode)
    {
        var fileName = Path.GetFileName(path);
        if (fileName == "collection-status.json" || fileName == "provider-status.csv")
            return -8;
        if (IsPerformanceMode(mode) && (fileName == "top-private-memory-processes.csv"
            || fileName == "process-memory-guide.txt"))
            return -2;
        // The backslash means these path checks match Windows-style paths only.
        if (IsPerformanceMode(mode) && path.EndsWith("PerformanceSamples\\system.csv", StringComparison.OrdinalIgnoreCase))
            return -1;
        // Any file whose parent folder is named WindowsTrace gets this priority, whatever its own
        // name.
        if (string.Equals(Path.GetFileName(Path.GetDirectoryName(path)), "WindowsTrace",
            StringComparison.OrdinalIgnoreCase))
            return -7;
        if (fileName == "recurring-failures.csv"
            || path.EndsWith("Reliability\\summary.txt", StringComparison.OrdinalIgnoreCase))
            return -6;
        if (fileName == "test-results.json" || fileName == "collector-results.jsonl")
            return -5;
        if (path.EndsWith("TargetedEvents\\groups.csv", StringComparison.OrdinalIgnoreCase))
            return -4;
        if (fileName == "installed-programs.csv"
            || fileName == "software-inventory-coverage.txt"
            || fileName == "firmware-hardware-identification.csv")
            return -3;

        if (fileName.Equals("hardware-summary.txt", StringComparison.OrdinalIgnoreCase)) return 0;
        if (fileName.Equals("video-controllers.txt", StringComparison.OrdinalIgnoreCase)) return 1;
        if (IsPerformanceMode(mode))
        {
            if (fileName.Equals("performance-counters.csv", StringComparison.OrdinalIgnoreCase)) return 2;
            if (fileName.Equals("process-cpu-delta.csv", StringComparison.OrdinalIgnoreCase)) return 3;
            if (fileName.Equals("top-cpu-processes.csv", StringComparison.OrdinalIgnoreCase)) return 4;
            if (fileName.Equals("top-memory-processes.csv", StringComparison.OrdinalIgnoreCase)) return 5;
            if (fileName.Equals("collection-summary.txt", StringComparison.OrdinalIgnoreCase)) return 6;
            if (fileName.Equals("power-plan.txt", StringComparison.OrdinalIgnoreCase)) return 7;
        }
        if (IsAssessmentMode(mode))
        {
            if (fileName.Equals("winsat-formal.log", StringComparison.OrdinalIgnoreCase)) return 2;
            // In assessment mode every XML file ranks just below the WinSAT log, ahead of
            // name-matched assessment files.
            if (Path.GetExtension(path).Equals(".xml", StringComparison.OrdinalIgnoreCase)) return 3;
            if (fileName.Contains("assessment", StringComparison.OrdinalIgnoreCase) ||
                fileName.Contains("formal", StringComparison.OrdinalIgnoreCase) ||
                fileName.Contains("winsat", StringComparison.OrdinalIgnoreCase)) return 4;
        }
        if (IsUpgradeMode(mode))
        {
            if (fileName.Equals("memory-modules.txt", StringComparison.OrdinalIgnoreCase)) return 2;
            if (fileName.Equals("physical-disks.txt", StringComparison.OrdinalIgnoreCase) ||
                fileName.Equals("disk-drives.txt", StringComparison.OrdinalIgnoreCase)) return 3;
            if (fileName.Equals("collection-summary.txt", StringComparison.OrdinalIgnoreCase)) return 4;
            if (fileName.Contains("hardware", StringComparison.OrdinalIgnoreCase) ||
                fileName.Contains("memory", StringComparison.OrdinalIgnoreCase) ||
                fileName.Contains("disk", StringComparison.OrdinalIgnoreCase) ||
                fileName.Contains("storage", StringComparison.OrdinalIgnoreCase) ||
                fileName.Contains("video", StringComparison.OrdinalIgnoreCase) ||
                fileName.Contains("gpu", StringComparison.OrdinalIgnoreCase)) return 5;
        }
        return 100;
    }

    /// <summary>
    /// Builds the error shown to the technician: provider, numeric and named status, plus a hint
    /// for a few common statuses; other statuses get no hint.
    /// </summary>
    private static string BuildErrorMessage(EvidenceReviewProvider provider, System.Net.HttpStatusCode statusCode)
    {
        var help = statusCode switch
        {
            System.Net.HttpStatusCode.Unauthorized => " Check your API key in Settings.",
            System.Net.HttpStatusCode.RequestEntityTooLarge => " The conversation is too large to send. Start a new review or crop your attached screenshot.",
            System.Net.HttpStatusCode.BadRequest when provider == EvidenceReviewProvider.Claude => " Check the Claude workspace ID in Settings and confirm your API account has credits.",
            System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.NotFound => " Check model and workspace access in your provider account.",
            System.Net.HttpStatusCode.TooManyRequests => " Check your provider's API usage limits and billing.",
            _ => ""
        };
        return $"{provider} API request failed with HTTP {(int)statusCode} ({statusCode}).{help}";
    }

    /// <summary>
    /// Pulls reply text and token usage from a provider's JSON. Claude text comes from the content
    /// array; OpenAI uses output_text when non-blank, otherwise the content of each output item. A
    /// reply with no text throws, while missing usage just leaves the token counts null.
    /// </summary>
    internal static EvidenceAnalysisResult ReadResult(JsonElement root, EvidenceReviewProvider provider)
    {
        var isClaude = provider == EvidenceReviewProvider.Claude;
        var text = new StringBuilder();
        if (isClaude && root.TryGetProperty("content", out var contentArray) &&
            contentArray.ValueKind == JsonValueKind.Array)
        {
            AppendContentText(contentArray, text);
        }
        else if (!isClaude && root.TryGetProperty("output_text", out var outputText) &&
            outputText.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(outputText.GetString()))
        {
            text.Append(outputText.GetString());
        }
        else if (!isClaude && root.TryGetProperty("output", out var output) &&
            output.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in output.EnumerateArray())
            {
                if (item.TryGetProperty("content", out var content) &&
                    content.ValueKind == JsonValueKind.Array)
                {
                    AppendContentText(content, text);
                }
            }
        }

        var analysis = text.ToString().Trim();
        if (string.IsNullOrWhiteSpace(analysis))
            throw new InvalidOperationException($"The {provider} response did not include any readable output text.");

        // Usage is optional; without it the counts stay null but the text is still returned.
        if (!root.TryGetProperty("usage", out var usage) || usage.ValueKind != JsonValueKind.Object)
            return new EvidenceAnalysisResult(analysis, null, null, null);

        var inputTokens = TryGetInt32(usage, "input_tokens");
        var outputTokens = TryGetInt32(usage, "output_tokens");
        // OpenAI reports a total directly; for Claude it is summed, so 1,200 input and 800 output
        // give 2,000, and it stays null if either part is missing.
        var totalTokens = !isClaude
            ? TryGetInt32(usage, "total_tokens")
            : inputTokens is not null && outputTokens is not null ? inputTokens + outputTokens : null;
        return new EvidenceAnalysisResult(analysis, inputTokens, outputTokens, totalTokens);
    }

    /// <summary>
    /// Returns null when the property is absent, is not a number, or does not fit in an int, so odd
    /// usage data never throws.
    /// </summary>
    private static int? TryGetInt32(JsonElement element, string propertyName)
    {
        return element.TryGetProperty(propertyName, out var value) &&
            value.ValueKind == JsonValueKind.Number &&
            value.TryGetInt32(out var number)
                ? number
                : null;
    }

    /// <summary>
    /// Appends each non-blank text item, trimmed, with a blank line between items; items without a
    /// string text property, such as non-text blocks, are ignored.
    /// </summary>
    private static void AppendContentText(JsonElement content, StringBuilder builder)
    {
        foreach (var item in content.EnumerateArray())
        {
            if (!item.TryGetProperty("text", out var text) ||
                text.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(text.GetString()))
                continue;

            if (builder.Length > 0)
                builder.AppendLine().AppendLine();
            builder.Append(text.GetString()!.Trim());
        }
    }
}
