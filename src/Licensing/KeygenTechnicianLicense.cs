/*
 * Manages a technician licence for either the installed Desktop edition or a portable USB copy. It
 * verifies signed certificates with a paid-edition verifier and a trial verifier, and calls the
 * licensing service to start trials, activate, refresh and deactivate. Each service call goes
 * through Request, which blocks overlapping calls with IsWorking, posts JSON under /v3/, checks
 * the reply with Inspect, writes it through Save and reloads state with LoadState. A rejection is
 * recorded both as a marker in the edition directory and as a per-licence blocked file in a
 * separate rejection directory, and LoadState reads both back. Licence-file writes are serialised
 * across processes by a named mutex derived from the path, and every file is replaced by writing a
 * temporary file and moving it over the target.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using TechKit.App.Launcher;

namespace TechKit.Licensing;

internal sealed partial class KeygenTechnicianLicense : ITechnicianLicense
{
    /// <summary>
    /// Licence file inside the edition directory; Save, LoadState, Deactivate, CopyToPortable and
    /// uninstall cleanup all use this name.
    /// </summary>
    internal const string FileName = "techkit-technician.lic";
    /// <summary>
    /// Redirects are disabled, so a 3xx reply is not followed and later fails
    /// EnsureSuccessStatusCode as an HttpRequestException; replies are capped at 1 MiB and calls at
    /// 12 seconds.
    /// </summary>
    private static readonly HttpClient SharedHttp = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(12),
        MaxResponseContentBufferSize = 1024 * 1024,
    };
    private readonly KeygenSettings settings;
    /// <summary>
    /// The paid verifier checks against the Desktop or USB policy and the fingerprint; the trial
    /// verifier checks against the trial policy.
    /// </summary>
    private readonly KeygenLicenseFile paid;
    private readonly KeygenLicenseFile trial;
    private readonly HttpClient http;
    private readonly TimeProvider clock;
    private readonly bool installed;
    private readonly string directory;
    private readonly Func<string> installationId;
    /// <summary>
    /// Edition-wide rejection marker; installed and USB copies use different names, so both can
    /// live side by side.
    /// </summary>
    private string RejectedPath => Path.Combine(directory, installed ? "desktop-rejected" : "usb-rejected");
    /// <summary>
    /// Per-licence marker under rejectionDirectory, e.g. "usb-&lt;licence id&gt;.blocked". It is
    /// null while the grant has no licence id, so such a rejection lands only in RejectedPath.
    /// </summary>
    private string? LocalRejectedPath => Grant?.LicenceId is Guid identifier ? Path.Combine(rejectionDirectory, $"{EditionCode}-{identifier:D}.blocked") : null;
    /// <summary>
    /// IsRejected is set before any write, so CanRun turns false even if creating a directory or
    /// writing a marker then throws.
    /// </summary>
    private void RejectLocally()
    {
        IsRejected = true;
        if (LocalRejectedPath is { } globalPath)
        {
            Directory.CreateDirectory(rejectionDirectory);
            WriteFile(globalPath, "rejected");
        }
        Directory.CreateDirectory(directory);
        WriteFile(RejectedPath, "rejected");
    }
    /// <summary>
    /// Reminder keys already handed out by TakeReminder in this process, so each reminder appears
    /// once per expiry date.
    /// </summary>
    private readonly HashSet<string> reminders = [];
    private readonly Func<LicenseIdentity> identity;
    private readonly string rejectionDirectory;
    /// <summary>
    /// Refreshed from identity() at the start of every trial, activation and deactivation, so
    /// hardware changes are picked up before the service is called.
    /// </summary>
    private LicenseIdentity currentIdentity;
    /// <summary>
    /// USB-only identifier read from techkit-usb-identity; Fingerprint falls back to it when the
    /// hardware fingerprint is null.
    /// </summary>
    private string? fallbackIdentity;
    /// <summary>
    /// Earliest time HeartbeatDue can be true again; Request moves it one hour ahead on every
    /// attempt, successful or not.
    /// </summary>
    private DateTimeOffset nextAttempt;
    /// <summary>
    /// Makes the first heartbeat due whatever the grant's age; the first Request clears it.
    /// </summary>
    private bool firstCheck = true;
    /// <summary>
    /// Saved key or refresh token from the stored state; a non-empty value enables check-in, and
    /// with a paid Desktop grant also deactivation.
    /// </summary>
    private string? renewalKey;

    /// <summary>
    /// Optional delegates default to the installation-ID reader, a rejection folder under local
    /// application data, and the Desktop or USB identity. Settings are validated before either
    /// verifier is built, so bad settings throw and no instance is created.
    /// </summary>
    internal KeygenTechnicianLicense(KeygenSettings settings, HttpClient http, TimeProvider clock,
        string directory, bool installed, Func<string>? installationId = null,
        Func<LicenseIdentity>? identity = null, string? rejectionDirectory = null)
    {
        this.settings = settings;
        this.http = http;
        this.clock = clock;
        this.directory = directory;
        this.installed = installed;
        this.installationId = installationId ?? LicenseManager.ReadInstallationId;
        this.rejectionDirectory = rejectionDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TechKit", "Licensing", "Rejections");
        this.identity = identity ?? (installed ? LicenseIdentity.Desktop : () => LicenseIdentity.Usb(directory));
        this.currentIdentity = this.identity();
        // Both keys must decode to exactly 32 bytes; non-hex text already throws FormatException
        // inside Convert.FromHexString.
        var entitlementKey = Convert.FromHexString(settings.EntitlementPublicKey);
        var deactivationKey = Convert.FromHexString(settings.PublicKey);
        // Refuses missing or equal product and policy ids, an environment other than sandbox or
        // global, global without https or an account id, and a configured Desktop or USB policy id
        // that collides with another policy. Empty Desktop or USB ids pass here and are refused
        // later by ActivatePaid.
        if (entitlementKey.Length != 32 || deactivationKey.Length != 32 ||
            settings.ProductId == Guid.Empty || settings.PolicyId == Guid.Empty ||
            settings.TrialPolicyId == Guid.Empty || settings.PolicyId == settings.TrialPolicyId ||
            settings.Environment is not ("sandbox" or "global") ||
            settings.Environment == "global" && (settings.ServiceUrl.Scheme != "https" ||
                settings.AccountId == Guid.Empty) ||
            settings.DesktopPolicyId != Guid.Empty && (settings.DesktopPolicyId == settings.UsbPolicyId ||
                settings.DesktopPolicyId == settings.TrialPolicyId || settings.DesktopPolicyId == settings.PolicyId) ||
            settings.UsbPolicyId != Guid.Empty && (settings.UsbPolicyId == settings.TrialPolicyId ||
                settings.UsbPolicyId == settings.PolicyId) ||
            !TrustedUrl(settings.ServiceUrl) || !TrustedUrl(settings.CheckoutUrl))
            throw new InvalidDataException("Invalid public TechKit licensing settings.");
        // The fingerprint delegate reads Fingerprint lazily, so identity refreshes and a later
        // fallbackIdentity reach the verifier; only this verifier receives the deactivation key
        // and account id.
        paid = new KeygenLicenseFile(entitlementKey, settings.ProductId, installed ? settings.DesktopPolicyId : settings.UsbPolicyId,
            clock, true, EditionCode, settings.Environment,
            () => Fingerprint, deactivationKey, settings.AccountId);
        // Installed trials bind to the hardware fingerprint only when the identity is
        // hardware-bound, otherwise to null. USB copies pass no fingerprint delegate at all.
        trial = new KeygenLicenseFile(entitlementKey, settings.ProductId, settings.TrialPolicyId,
            clock, true, "trial", settings.Environment,
            installed ? () => currentIdentity.HardwareBound ? currentIdentity.Fingerprint : null : null);
        // Runs last, so Grant, IsRejected and renewalKey match the files on disk from the start.
        LoadState();
    }

    /// <summary>
    /// Accepts only absolute URLs without user info that use https, or http to a loopback host;
    /// http to any other host fails.
    /// </summary>
    private static bool TrustedUrl(Uri uri) => uri.IsAbsoluteUri && uri.UserInfo == "" &&
        (uri.Scheme == "https" || uri.Scheme == "http" && uri.IsLoopback);

    /// <summary>
    /// Settings come from an embedded resource. The --test-installed switch counts only when the
    /// service URL is loopback, so it has no effect against a remote service.
    /// </summary>
    internal static KeygenTechnicianLicense Create(ToolkitRootService root)
    {
        using var stream = typeof(KeygenTechnicianLicense).Assembly.GetManifestResourceStream(
            "TechKit.Licensing.KeygenSandbox.json")!;
        var settings = JsonSerializer.Deserialize<KeygenSettings>(stream, LicenseProtocol.Json)!;
        var installed = root.IsLocalInstall || settings.ServiceUrl.IsLoopback &&
            Environment.GetCommandLineArgs().Contains("--test-installed");
        // Installed copies keep state in a per-policy folder under local application data; USB
        // copies keep it in the application root on the drive.
        var directory = installed ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TechKit", "Licensing", settings.PolicyId.ToString("D")) : root.ApplicationRoot;
        return new KeygenTechnicianLicense(settings, SharedHttp, TimeProvider.System, directory, installed);
    }
    public LicenseGrant? Grant { get; private set; }
    public Uri CheckoutUrl => settings.CheckoutUrl;
    /// <summary>
    /// Needs no rejection and a current time within [IssuedAt, ExpiresAt). A clock set before
    /// IssuedAt also fails here, and ClockNeedsCheck reports that case separately.
    /// </summary>
    public bool CanRun => !IsRejected && Grant is { } entitlement &&
        clock.GetUtcNow() >= entitlement.IssuedAt && clock.GetUtcNow() < entitlement.ExpiresAt;
    public bool CanStartTrial => installed && Grant is null && !IsRejected;
    public bool CanActivate => true;
    public string Edition => installed ? "Desktop" : "USB";
    /// <summary>
    /// True with any non-empty saved key, or for an installed trial without one, which CheckIn
    /// renews through RequestTrial.
    /// </summary>
    public bool CanCheckIn => renewalKey is { Length: > 0 } || installed && Grant?.Kind == "trial";
    public bool ClockNeedsCheck => Grant is { } entitlement && clock.GetUtcNow() < entitlement.IssuedAt;
    public bool IsRejected { get; private set; }
    public string IdentityDetail => currentIdentity.Detail + (installed ? " Deactivate this PC before moving Desktop. If the old PC has failed, contact TechKit support for a slot reset." : "");
    public bool CanDeactivate => installed && renewalKey is not null && Grant?.Kind == "paid";
    private string? Fingerprint => currentIdentity.Fingerprint ?? fallbackIdentity;
    private string EditionCode => installed ? "desktop" : "usb";
    public bool IsWorking { get; private set; }
    public string? LastError { get; private set; }
    /// <summary>
    /// Apart from the nextAttempt back-off, a heartbeat is due on the first check, while the
    /// licence cannot run, or once the grant is a day old. E.g. a grant issued at 10:00 is due from
    /// 10:00 the next day, unless a failed attempt at 10:30 pushed nextAttempt to 11:30.
    /// </summary>
    public bool HeartbeatDue => CanCheckIn && !IsRejected && clock.GetUtcNow() >= nextAttempt &&
        (firstCheck || !CanRun || Grant is not null && clock.GetUtcNow() >= Grant.IssuedAt.AddDays(1));
    public Task StartTrial() => CanStartTrial ? RequestTrial() : Task.CompletedTask;
    private Task RequestTrial()
    {
        currentIdentity = identity();
        // Without a hardware-bound fingerprint no request is sent, so trials cannot be obtained
        // against a changeable identity.
        if (!currentIdentity.HardwareBound || Fingerprint is not string trialFingerprint)
        {
            LastError = "TechKit could not read a dependable PC hardware ID. Contact TechKit support to start or recover your original trial; no new trial was issued.";
            return Task.CompletedTask;
        }
        // When no installation id is available, the assignment inside Task.FromResult records the
        // error and an already completed task is returned.
        return installationId() is { } id ? Request("trial", new { installationId = id, fingerprint = trialFingerprint }, "trial") :
            Task.FromResult(LastError = "TechKit could not identify the technician installation for the trial.");
    }
    public Task Activate(string key) => ActivatePaid(key, false);
    /// <summary>
    /// With refresh true, the saved key goes to the refresh route as refreshToken (USB check-ins);
    /// otherwise it goes to activate as the key.
    /// </summary>
    private Task ActivatePaid(string key, bool refresh)
    {
        currentIdentity = identity();
        if ((installed ? settings.DesktopPolicyId : settings.UsbPolicyId) == Guid.Empty)
        {
            LastError = "Configure DesktopPolicyId and UsbPolicyId before edition activation. The old generic key must be replaced with separately issued Desktop and USB keys.";
            return Task.CompletedTask;
        }
        if (installed && Fingerprint is null)
        {
            LastError = "TechKit could not identify this PC. Contact support; no activation was transferred.";
            return Task.CompletedTask;
        }
        // A USB drive without a hardware fingerprint gets a random identity file, created once and
        // then read back, so later runs from the same drive reuse the same identity.
        if (!installed && currentIdentity.Fingerprint is null && fallbackIdentity is null)
        {
            try
            {
                Directory.CreateDirectory(directory);
                var path = Path.Combine(directory, "techkit-usb-identity");
                // CreateNew fails with IOException if the file appears between the Exists check
                // and the create, and that lands in the catch below.
                if (!File.Exists(path)) using (var create = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    using (var writer = new StreamWriter(create)) writer.Write($"uncounted-{LicenseIdentity.Hash(Guid.NewGuid().ToString("N"))}");
                var candidate = File.ReadAllText(path);
                if (!System.Text.RegularExpressions.Regex.IsMatch(candidate, "^uncounted-[A-F0-9]{64}$")) throw new InvalidDataException("Invalid USB identity");
                fallbackIdentity = candidate;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                LastError = "Cannot persist the uncounted USB identity. Make the drive writable and retry. Offline access is unchanged.";
                return Task.CompletedTask;
            }
        }
        // Both routes use kind "paid" and pass the key, so the 409 and 403 handling in Request can
        // compare it with renewalKey.
        return refresh ? Request("refresh", new { refreshToken = key, edition = EditionCode, fingerprint = Fingerprint, identifiable = currentIdentity.Identifiable }, "paid", key)
            : Request("activate", new { key, edition = EditionCode, fingerprint = Fingerprint, identifiable = currentIdentity.Identifiable }, "paid", key);
    }
    /// <summary>
    /// Only an installed paid licence with a saved key can deactivate. A network failure leaves the
    /// grant, key and file untouched.
    /// </summary>
    public async Task Deactivate()
    {
        if (!CanDeactivate || IsWorking) return;
        currentIdentity = identity();
        if (Fingerprint is not string fingerprint)
        {
            LastError = "Cannot identify this PC. Contact support for a reset.";
            return;
        }
        IsWorking = true; LastError = null;
        try
        {
            using var response = await http.PostAsJsonAsync(new Uri(settings.ServiceUrl.AbsoluteUri.TrimEnd('/') + "/v3/deactivate"),
                new { key = renewalKey!, edition = "desktop", fingerprint, identifiable = true });
            response.EnsureSuccessStatusCode();
            // The rejection markers are written before the file is deleted, so if the delete fails
            // the copy still cannot run.
            RejectLocally();
            File.Delete(Path.Combine(directory, FileName));
            Grant = null; renewalKey = null;
            LastError = "This PC is deactivated. You can now activate Desktop on another PC.";
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            LastError = "Deactivation was not confirmed. Reconnect and retry; if this PC has failed, contact TechKit support for a slot reset.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The server already released the slot, so the copy is blocked in memory even though
            // the licence file may remain.
            IsRejected = true;
            LastError = "The server slot was released, but local cleanup failed. Retry before closing TechKit.";
        }
        finally { IsWorking = false; }
    }

    /// <summary>
    /// Holds the licence-file mutex throughout. A trial file is simply deleted, while a paid one is
    /// removed only by a confirmed deactivation, which is detected by Deactivate having deleted the
    /// file.
    /// </summary>
    internal void RemoveForUninstall()
    {
        if (!installed) throw new InvalidOperationException("Cleanup requires the installed Desktop edition.");
        if (!Directory.Exists(directory)) return;
        var file = Path.Combine(directory, FileName);
        using var mutex = AcquireFileMutex(file);
        try
        {
            LoadState();
            if (File.Exists(file))
            {
                if (Grant?.Kind is "trial") File.Delete(file);
                else
                {
                    if (!CanDeactivate) throw new InvalidOperationException("TechKit could not verify the saved Desktop licence. Contact support for a slot reset before removing the activation.");
                    // Blocks until the asynchronous deactivation finishes; the mutex is released
                    // on this same thread in the finally block.
                    Task.Run(Deactivate).GetAwaiter().GetResult();
                    if (File.Exists(file)) throw new InvalidOperationException(LastError ?? "Desktop deactivation could not be confirmed.");
                }
            }
            // Also removes the marker that deactivation just wrote; the per-licence file under
            // rejectionDirectory stays.
            File.Delete(RejectedPath);
        }
        finally { mutex.ReleaseMutex(); }
    }

    internal string ActivationDirectory => directory;

    /// <summary>
    /// An installed copy re-runs activation with its saved key, and a USB copy refreshes with its
    /// saved token. Without a key, only an installed trial remains, which is renewed.
    /// </summary>
    public Task CheckIn()
    {
        if (!CanCheckIn) return Task.CompletedTask;
        if (renewalKey is { } key) return installed ? Activate(key) : ActivatePaid(key, true);
        return RequestTrial();
    }
    /// <summary>
    /// Returns immediately while another request runs. All failures are reported through LastError
    /// rather than thrown, except exception types not listed in the catches.
    /// </summary>
    private async Task Request(string route, object body, string kind, string? key = null)
    {
        if (IsWorking) return;
        IsWorking = true; LastError = null; firstCheck = false;
        nextAttempt = clock.GetUtcNow().AddHours(1);
        try
        {
            var uri = new Uri(settings.ServiceUrl.AbsoluteUri.TrimEnd('/') + "/v3/" + route);
            using var response = await http.PostAsJsonAsync(uri, body);
            // The saved licence is rejected only when an installed copy is checking in with its
            // own saved key, so typing a different key that conflicts does not block the existing
            // licence.
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                if (installed && key is not null && key.Trim() == renewalKey) RejectLocally();
                LastError = "The Desktop slot is occupied. Deactivate the old PC first. If it has failed, contact TechKit support for a slot reset. No activation was transferred.";
                return;
            }
            // A trial refusal always rejects locally; a paid one only when the refused key equals
            // the saved key.
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                if (kind == "trial" || key?.Trim() == renewalKey) RejectLocally();
                LastError = kind == "trial" ? "The 30-day trial has ended. Buy a licence or enter your key." :
                    "This licence key is invalid or has expired. Check the key and subscription.";
                return;
            }
            response.EnsureSuccessStatusCode();
            var rawReply = await response.Content.ReadAsStringAsync();
            // A paid reply is JSON holding the certificate and refresh token; a trial reply body
            // is the certificate itself.
            var paidReply = kind == "paid" ? JsonSerializer.Deserialize<PaidReply>(rawReply, LicenseProtocol.Json) : null;
            var file = paidReply?.Certificate ?? rawReply;
            // A USB paid activation needs a refresh token of "TKR-" followed by 64 lowercase hex
            // digits; it is checked before the certificate.
            if (!installed && kind == "paid" && !System.Text.RegularExpressions.Regex.IsMatch(paidReply?.RefreshToken ?? "", "^TKR-[a-f0-9]{64}$"))
            { LastError = "The service did not return a valid USB refresh credential."; return; }
            var (result, candidate) = Inspect(file, kind == "trial");
            // Tolerates small clock skew: a certificate issued up to 5 seconds ahead is
            // re-verified after waiting that long plus 20 ms, e.g. 3 s ahead gives a 3.02 s wait.
            // Any longer gap is reported as a clock problem.
            if (result == KeygenLicenseResult.NotYetValid && candidate is not null && candidate.Kind == kind)
            {
                var wait = candidate.IssuedAt - clock.GetUtcNow();
                if (wait <= TimeSpan.FromSeconds(5))
                {
                    // The delay runs on the injected TimeProvider, so tests with a fake clock
                    // control it.
                    if (wait > TimeSpan.Zero) await Task.Delay(wait + TimeSpan.FromMilliseconds(20), clock);
                    (result, candidate) = Inspect(file, kind == "trial");
                }
            }
            if (result == KeygenLicenseResult.NotYetValid)
            {
                LastError = "The returned licence starts in the future. Synchronise the Windows clock and try again.";
                return;
            }
            // The kind must also match, so a trial certificate from the activate route is refused.
            if (result != KeygenLicenseResult.Valid || candidate?.Kind != kind)
            {
                LastError = "TechKit could not verify the returned licence and its dates.";
                return;
            }
            // Installed copies store the key and certificate encrypted with DPAPI for the current
            // Windows user. USB copies store the plain certificate, fallback identity and refresh
            // token, so the drive works on other PCs.
            var proof = new InstalledProof(installed ? null : file,
                installed && key is not null ? Protect(key.Trim()) : null,
                null,
                null,
                !installed ? fallbackIdentity : null,
                installed ? Protect(file) : null,
                !installed ? paidReply?.RefreshToken : null);
            // If Save declines the write, the LoadState below reloads the existing file, so Grant
            // reflects the certificate that was kept.
            Save(directory, JsonSerializer.Serialize(proof, LicenseProtocol.Json), candidate, false);
            // Success clears both the edition marker and this licence's per-licence marker.
            File.Delete(RejectedPath);
            if (candidate.LicenceId is { } approvedLicence)
            {
                var global = Path.Combine(rejectionDirectory, $"{EditionCode}-{approvedLicence:D}.blocked");
                if (File.Exists(global)) File.Delete(global);
            }
            LoadState();
            // Reset explicitly after the reload, whatever LoadState derived from the markers.
            IsRejected = false;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            LastError = "TechKit could not reach the licensing service. If this PC is offline, try your phone’s hotspot or USB tethering. Otherwise, retry shortly.";
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or CryptographicException)
        {
            LastError = "TechKit could not write the licence file. Check the destination is writable and retry.";
        }
        catch (JsonException)
        {
            LastError = "TechKit could not read the licensing service reply.";
        }
        finally { IsWorking = false; }
    }
    /// <summary>
    /// The paid verifier goes first. WrongPolicy means the certificate belongs to another policy,
    /// so the trial verifier is tried and its grant is relabelled as a trial without a refresh
    /// token. Any other paid result is returned unchanged.
    /// </summary>
    private (KeygenLicenseResult Result, LicenseGrant? Grant) Inspect(string file, bool requireTrialBinding = false)
    {
        var result = paid.Verify(file, out var candidate);
        if (result == KeygenLicenseResult.WrongPolicy)
        {
            result = trial.Verify(file, out candidate, requireTrialBinding);
            if (candidate is not null) candidate = candidate with { Kind = "trial", RefreshToken = null };
        }
        return (result, candidate);
    }
    /// <summary>
    /// Sharing Read and Delete lets other readers and deletions proceed; files over 1 MiB are
    /// refused before their content is read.
    /// </summary>
    private static string ReadFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        if (stream.Length > 1024 * 1024) throw new InvalidDataException("Licence file is too large.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
    private static string Protect(string secret) =>
        Convert.ToBase64String(ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(secret), null, DataProtectionScope.CurrentUser));
    /// <summary>
    /// Returns null for invalid base64 or data that cannot be decrypted, e.g. a value protected by
    /// another Windows user.
    /// </summary>
    private static string? Unprotect(string? protectedValue)
    {
        if (protectedValue is null) return null;
        try
        {
            return System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(protectedValue), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException)
        {
            return null;
        }
    }
    /// <summary>
    /// Grant must be set before IsRejected, because LocalRejectedPath is built from the grant's
    /// licence id.
    /// </summary>
    private void LoadState()
    {
        var saved = Read(directory, installed);
        Grant = saved.Grant;
        IsRejected = File.Exists(RejectedPath) || LocalRejectedPath is { } globalPath && File.Exists(globalPath);
        renewalKey = saved.Key;
        // A licence file without a verifiable grant gets one of two messages, depending on whether
        // the verification library loads. Otherwise LastError is left as it was.
        if (Grant is null && File.Exists(Path.Combine(directory, FileName)))
            if (KeygenLicenseFile.VerificationAvailable(out _))
                LastError = $"The licence file cannot be verified for this edition. Check that this copy has the separately issued {Edition} licence. This message does not establish that the licence has expired.";
            else
                LastError = "TechKit cannot load its licence verification library. Check the Microsoft Visual C++ Runtime (x64) and restore the complete TechKit copy. This is not a licence-expiry result.";
    }
    private static Mutex AcquireFileMutex(string path)
    {
        // The name comes from a SHA-256 hash of the upper-cased path, so different casings of one
        // path share one mutex; the Local\ prefix limits it to the current session.
        var name = "Local\\TechKitKeygen-" + Convert.ToHexString(SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(path.ToUpperInvariant())));
        var mutex = new Mutex(false, name);
        try
        {
            // A timeout becomes IOException, which the callers' IO handlers report as a write
            // failure.
            if (!mutex.WaitOne(3000)) throw new IOException("Licence file is busy.");
            return mutex;
        }
        catch (AbandonedMutexException) { return mutex; }
        catch { mutex.Dispose(); throw; }
    }
    /// <summary>
    /// The temporary name is unique for each call, and File.Move with overwrite replaces the target
    /// in one step, so readers see either the old or the new content. The finally delete does
    /// nothing once the move has succeeded.
    /// </summary>
    private static void WriteFile(string path, string content)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, content);
            File.Move(temporary, path, overwrite: true);
        }
        finally { File.Delete(temporary); }
    }
    /// <summary>
    /// clone is true only for copies to another drive, and the existing state is then read as
    /// unprotected.
    /// </summary>
    private bool Save(string folder, string certificate, LicenseGrant grant, bool clone)
    {
        Directory.CreateDirectory(folder);
        var path = Path.GetFullPath(Path.Combine(folder, FileName));
        using var mutex = AcquireFileMutex(path);
        try
        {
            var existing = Read(folder, !clone);
            if (existing.Grant is { } current)
            {
                var sameLicence = current.LicenceId == grant.LicenceId;
                // Refused: any trial over a paid grant, and during a clone a different licence
                // over an unexpired paid one.
                var downgrade = current.Kind == "paid" && (grant.Kind == "trial" ||
                    clone && !sameLicence && current.ExpiresAt > clock.GetUtcNow());
                // During a clone of a trial over a trial, the write is refused when the existing
                // trial ends first, e.g. existing ends day 20 and incoming day 25, or when both
                // end together and the existing one is unprotected.
                var olderTrial = clone && current.Kind == "trial" && grant.Kind == "trial" &&
                    (current.ExpiresAt < grant.ExpiresAt || current.ExpiresAt == grant.ExpiresAt && !existing.Protected);
                // Rollback: for the same licence and kind over unprotected state, a certificate
                // issued earlier than the saved one is refused, e.g. saved day 10 and incoming day
                // 8.
                var rollback = sameLicence && !existing.Protected && current.Kind == grant.Kind &&
                    current.IssuedAt > grant.IssuedAt;
                if (downgrade || olderTrial || rollback) return false;
            }
            WriteFile(path, certificate);
            return true;
        }
        finally { mutex.ReleaseMutex(); }
    }
    /// <summary>
    /// Builds a USB-edition instance for another root with the default identity and rejection
    /// folder; the constructor loads that drive's state.
    /// </summary>
    internal KeygenTechnicianLicense ForUsb(string destinationRoot) => new(settings, http, clock, destinationRoot, false);
    /// <summary>
    /// Copies only a running trial, and only to a destination without a licence file or paid grant;
    /// returns whether the file was written.
    /// </summary>
    public bool CopyToPortable(string sourceRoot, bool sourceInstalled, string destinationRoot)
    {
        var destination = ForUsb(destinationRoot);
        if (destination.Grant?.Kind == "paid" || File.Exists(Path.Combine(destinationRoot, FileName))) return false;
        var source = Read(directory, installed);
        return source.Certificate is { } certificate && source.Grant is { Kind: "trial" } && CanRun
            && Save(destinationRoot, certificate, source.Grant, true);
    }
    /// <summary>
    /// Offers a reminder within 7 days of expiry. Trials switch from "trial-week" to "trial-final"
    /// at 1 day left, e.g. 30 hours left gives the week reminder and 6 hours later the final one.
    /// </summary>
    public string? TakeReminder()
    {
        if (!CanRun || Grant is not { } entitlement) return null;
        var remaining = entitlement.ExpiresAt - clock.GetUtcNow();
        if (remaining > TimeSpan.FromDays(7)) return null;
        var key = entitlement.Kind == "paid" ? "paid-check-in"
            : remaining <= TimeSpan.FromDays(1) ? "trial-final" : "trial-week";
        // The key includes the expiry ticks, so a renewal with a new expiry date re-arms the
        // reminders.
        return reminders.Add($"{key}:{entitlement.ExpiresAt.UtcTicks}") ? key : null;
    }

    /// <summary>
    /// JSON saved as the licence file by Request; there, ProtectedLegacyProof and UsbKey are always
    /// null.
    /// </summary>
    private sealed record InstalledProof(string? Entitlement, string? ProtectedKey, string? ProtectedLegacyProof,
        string? UsbKey = null, string? FallbackIdentity = null, string? ProtectedCertificate = null,
        string? UsbRefreshToken = null);

    /// <summary>
    /// Reply body of the paid routes.
    /// </summary>
    private sealed record PaidReply(string? Certificate, string? RefreshToken);
}
