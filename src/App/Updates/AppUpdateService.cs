/*
 * Checks whether a newer TechKit is published by downloading one fixed download page and reading
 * the installer links in it. The request runs under a 10-second deadline and a 256 KiB size cap,
 * and redirects are not followed. Network failures, timeouts, oversized bodies, redirects and
 * ambiguous pages all give the same Unavailable result instead of an exception. Cancellation by
 * the caller's own token still propagates. A test client can be injected; otherwise one shared
 * client is used.
 */
using System.Net.Http;
using System.Text.RegularExpressions;

namespace TechKit.App.Updates;

internal sealed record AppUpdateResult(
    Version? LatestVersion, bool UpdateAvailable, string Message);

internal sealed class AppUpdateService
{
    /// <summary>
    /// When null, the shared client is used.
    /// </summary>
    private readonly HttpClient? client;
    internal static readonly Uri DownloadPage = new("https://harbortech.example/software/techkit/download/");
    private const int MaximumPageBytes = 256 * 1024;
    /// <summary>
    /// Automatic redirects are off, so a 3xx reply reaches the status check as a failure.
    /// </summary>
    private static readonly HttpClient SharedClient = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    public AppUpdateService(HttpClient? client = null)
    {
        this.client = client;
    }

    internal async Task<AppUpdateResult> CheckAsync(
        Version installedVersion, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // The linked source adds the internal 10-second deadline on top of the caller's token.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, DownloadPage);
            request.Headers.CacheControl = new() { NoCache = true };
            // ResponseHeadersRead lets the body be streamed and capped, not buffered whole.
            using var response = await (client ?? SharedClient)
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return Unavailable();
            // The website must return the static page directly. A redirect could turn this into
            // arbitrary HTML navigation, so treat it as an unavailable website.
            if (response.RequestMessage?.RequestUri is { } finalUri && finalUri != DownloadPage)
                return Unavailable();
            // A declared length over the cap fails early; a missing length is checked during the
            // read loop.
            if (response.Content.Headers.ContentLength is > MaximumPageBytes) return Unavailable();
            await using var stream = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
            using var bytes = new MemoryStream();
            var buffer = new byte[8192];
            while (await stream.ReadAsync(buffer, deadline.Token).ConfigureAwait(false) is var read and > 0)
            {
                // The cap counts bytes actually read, so a body that streams past 262144 bytes is
                // rejected partway through.
                if (bytes.Length + read > MaximumPageBytes) return Unavailable();
                bytes.Write(buffer, 0, read);
            }
            var html = System.Text.Encoding.UTF8.GetString(bytes.ToArray());
            return InterpretPage(html, installedVersion);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return Unavailable();
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException
            or RegexMatchTimeoutException)
        {
            return Unavailable();
        }
    }

    /// <summary>
    /// Matches anchor tags whose href, relative or on the site host, points to a TechKit-Setup
    /// installer with a three- or four-part version. The page must name exactly one distinct
    /// version after normalization.
    /// </summary>
    internal static AppUpdateResult InterpretPage(string html, Version installedVersion)
    {
        var versions = Regex.Matches(
                html,
                @"<a\b[^>]*\bhref\s*=\s*[""'](?:https://harbortech\.example)?/software/techkit/download/TechKit-Setup-(?<version>[0-9]+\.[0-9]+\.[0-9]+(?:\.[0-9]+)?)\.exe[""'][^>]*>",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                TimeSpan.FromSeconds(1))
            .Select(match => Version.TryParse(match.Groups["version"].Value, out var version)
                ? Normalize(version) : null)
            .Where(version => version is not null)
            .Distinct()
            .ToArray();
        // No installer link, or two different versions, makes the page unusable.
        if (versions.Length != 1) return Unavailable();

        var latest = versions[0]!;
        installedVersion = Normalize(installedVersion);
        var isNewer = latest > installedVersion;
        return new AppUpdateResult(
            latest,
            isNewer,
            isNewer
                ? $"TechKit {DisplayVersion(latest)} is available. You are running {DisplayVersion(installedVersion)}."
                : $"You are running TechKit {DisplayVersion(installedVersion)}. No newer version is published on the download page.");
    }

    private static string DisplayVersion(Version version) => version.ToString(version.Revision > 0 ? 4 : 3);

    private static Version Normalize(Version version) => new(
        version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));

    private static AppUpdateResult Unavailable() => new(
        null,
        false,
        "Could not check for updates. You may be offline, or the website's release information is unavailable. Try again later or open the download page.");
}
