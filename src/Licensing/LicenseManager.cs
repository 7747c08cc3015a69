using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using TechKit.App.Launcher;

namespace TechKit.Licensing;

/// <summary>Product-wide licence authority used by launch, runner, and Tools.</summary>
internal sealed class LicenseManager : ITechnicianLicense
{
    internal const string OfflineMessage = "No internet detected. Please connect to the internet using your phone’s hotspot or USB tethering to continue.";
    internal const string UnavailableMessage = "TechKit could not reach the licensing service. If this PC is offline, try your phone’s hotspot or USB tethering. Otherwise, retry shortly.";
    /// <summary>
    /// With redirects disabled, a 3xx reply keeps its Location header and is refused in Send.
    /// Response bodies are also capped at 32 KB.
    /// </summary>
    private static readonly HttpClient SharedHttp = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(25), MaxResponseContentBufferSize = 32 * 1024
    };
    private readonly LicenseConfiguration configuration;
    private readonly HttpClient http;
    private readonly string directory;
    private readonly bool isInstalled;
    private readonly Func<string?> installationId;
    private readonly TimeProvider clock;
    private readonly byte[] publicKey;
    private readonly LicenseStore store;
    private readonly DateTimeOffset openedAt;
    private readonly long openedTimestamp;
    private StoredLicense? current;
    private DateTimeOffset? lastAttempt;
    private readonly HashSet<string> shownReminders = [];

    /// <summary>Creates a manager only when this build contains the configured public licence key.</summary>
    public static LicenseManager? Create(ToolkitRootService root)
    {
        var configuration = LicenseConfiguration.Load();
        if (configuration is null) return null;
        var manager = new LicenseManager(configuration, SharedHttp, root.IsLocalInstall ? InstalledDirectory : root.ApplicationRoot,
            root.IsLocalInstall, ReadInstallationId, TimeProvider.System);
        manager.Load();
        return manager;
    }

    /// <summary>Initialises the manager with isolated configuration, storage, and verifier implementations.</summary>
    public LicenseManager(LicenseConfiguration configuration, HttpClient http, string directory, bool isInstalled,
        Func<string?> installationId, TimeProvider clock)
    {
        this.configuration = configuration; this.http = http; this.directory = directory; this.isInstalled = isInstalled;
        this.installationId = installationId; this.clock = clock;
        publicKey = Convert.FromBase64String(configuration.PublicKey);
        store = new(Convert.FromBase64String(configuration.PublicKey));
        // Now takes the later of the wall clock and the open time plus monotonic elapsed time.
        // Opened at 10:00 with the clock set back to 09:00 two hours later, Now still reports
        // 12:00.
        openedAt = clock.GetUtcNow();
        openedTimestamp = clock.GetTimestamp();
    }

    /// <summary>Installed-edition running time, safe against local clock rollback.</summary>
    public DateTimeOffset Now { get { var local = clock.GetUtcNow(); var progressed = openedAt + clock.GetElapsedTime(openedTimestamp); return local > progressed ? local : progressed; } }
    /// <summary>Direct purchase page shared by the test and release configurations.</summary>
    public Uri CheckoutUrl => configuration.CheckoutUrl;
    /// <summary>Last verified grant available to Tools.</summary>
    public LicenseGrant? Grant => current?.Grant;
    /// <summary>A trial, valid paid grant, or unexpired offline heartbeat is usable.</summary>
    public bool CanRun => current?.CanRun(Now) ?? false;
    /// <summary>True for an installed edition with no valid trial or activated licence.</summary>
    public bool CanStartTrial => isInstalled && current is null;
    /// <summary>True only in the installed edition, even while a trial or activation is already valid.</summary>
    public bool CanActivate => isInstalled;
    /// <summary>True only for a valid paid licence.</summary>
    public bool CanCheckIn => Grant?.Kind == "paid";
    /// <summary>True when the most recent server response rejected the stored licence.</summary>
    public bool IsRejected => current?.Rejected ?? false;
    /// <summary>True when current system time is earlier than the grant's accepted issue time.</summary>
    public bool ClockNeedsCheck => Grant is { } grant && Now < grant.IssuedAt - LicenseProtocol.ClockTolerance;
    /// <summary>Indicates an ordinary heartbeat, trial, or activation request is running.</summary>
    public bool IsWorking { get; private set; }
    /// <summary>Calm message from the most recent licensing attempt.</summary>
    public string? LastError { get; private set; }

    /// <summary>Loads the stored grant without contacting the licensing worker.</summary>
    public void Load() => current = store.Read(directory);

    /// <summary>True when launch/Tools should attempt an ordinary 24-hour paid heartbeat.</summary>
    public bool HeartbeatDue
    {
        get
        {
            var grant = Grant;
            // A paid grant issued Monday 08:00 is due from Tuesday 08:00, or at once if it can no
            // longer run. After an attempt at 08:01 the next is allowed at 08:06.
            if (grant?.Kind == "paid" && !IsRejected && (!CanRun || Now >= grant.IssuedAt.AddDays(1)) &&
                (lastAttempt is null || Now >= lastAttempt.Value.AddMinutes(5))) return true;
            return false;
        }
    }

    /// <summary>Registers this installed edition for its one restartable 31-day trial.</summary>
    public Task StartTrial() => !CanStartTrial ? Task.CompletedTask : WithInstallationId(id => Send("trial", new TrialRequest(id), "trial"));

    /// <summary>Submits a valid customer licence key entered locally by the technician.</summary>
    public Task Activate(string key) =>
        !CanActivate ? Task.CompletedTask : WithInstallationId(id => Send("activate", new ActivationRequest(key.Trim(), id), "paid"));

    /// <summary>Revalidates the stored paid grant and extends only valid, unrejected cached grants.</summary>
    public Task CheckIn() { var stored = current; var refreshToken = stored?.Grant?.RefreshToken; return refreshToken is null ? Task.CompletedTask : Send("heartbeat", new HeartbeatRequest(refreshToken), "paid", stored); }

    /// <summary>Copies only a valid portable grant to new portable media, without modifying the source.</summary>
    public bool CopyToPortable(string sourceRoot, bool sourceInstalled, string destinationRoot) =>
        store.Copy(sourceInstalled ? InstalledDirectory : sourceRoot, destinationRoot, Now);

    /// <summary>Once per license interval, gives Tools Admin a stable calm reminder event to surface.</summary>
    public string? TakeReminder()
    {
        if (!CanRun || Grant is not { } grant) return null;
        var remaining = grant.ExpiresAt - Now;
        // The switch takes the first matching arm, so the one-day trial check must stay above the
        // seven-day one.
        var item = grant.Kind switch
        {
            "trial" when remaining <= TimeSpan.FromDays(1) => "trial-final",
            "trial" when remaining <= TimeSpan.FromDays(7) => "trial-week",
            "paid" when remaining <= TimeSpan.FromDays(7) => "paid-check-in",
            _ => null
        };
        if (item is null) return null;
        // Including the expiry ticks in the key means a renewed grant with a new expiry earns
        // fresh reminders.
        var key = $"{item}:{grant.ExpiresAt.UtcTicks}";
        if (!shownReminders.Add(key)) return null;
        // The durable copy protects against a technician repeatedly closing and reopening Tools Admin.
        var path = Path.Combine(directory, "techkit-license-reminder");
        // Only the last reminder key is kept, and files of 128 bytes or more are not read. A
        // failed write still shows the reminder for this session.
        try { var file = new FileInfo(path); if (file.Exists && file.Length < 128 && File.ReadAllText(path) == key) return null; File.WriteAllText(path, key); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return item;
    }

    private Task WithInstallationId(Func<string, Task> send)
    {
        var id = installationId();
        if (id is not null) return send(id);
        // No request is sent without an ID. The caller sees only LastError.
        LastError = "TechKit could not read the Windows installation ID.";
        return Task.CompletedTask;
    }

    private async Task Send<T>(string route, T request, string expectedKind, StoredLicense? checking = null)
    {
        // A second request while one is running returns at once without changing LastError.
        if (IsWorking) return;
        IsWorking = true; LastError = null; if (current is not null) current = current with { Checking = true };
        // Trial and activation attempts are stamped before sending, while heartbeats are stamped
        // in finally. This makes the five-minute heartbeat spacing count from the end of the
        // attempt.
        if (checking is null) lastAttempt = Now;
        try
        {
            using var response = await http.PostAsJsonAsync(configuration.ApiBaseUrl + route, request, LicenseProtocol.Json);
            // A redirect or a declared body over 16 KB is refused. A body without a declared
            // length is still limited by the 32 KB client buffer.
            if (response.Headers.Location is not null || response.Content.Headers.ContentLength > 16 * 1024)
                throw new HttpRequestException("Unexpected response shape.");
            var reply = await response.Content.ReadFromJsonAsync<LicenseReply>(LicenseProtocol.Json);
            if (reply is null) throw new HttpRequestException("Empty response.");
            switch (reply.Outcome)
            {
                case "activated":
                    var grant = LicenseProtocol.Verify(reply.License, publicKey);
                    // A reply must carry a grant signed by the configured key and of the requested
                    // kind. A paid grant arriving from the trial route is refused.
                    if (grant is null || grant.Kind != expectedKind) { LastError = UnavailableMessage; return; }
                    var stored = new StoredLicense(reply.License!, grant);
                    // Heartbeat results record the grant they replace in Previous.
                    store.Save(directory, checking is null ? stored : stored with { Previous = checking.Signed });
                    // Reloading from disk matters because the store may refuse the merge, for
                    // example for an older IssuedAt. Current then reflects the file, not the
                    // reply.
                    Load(); LastError = null; break;
                case "rejected":
                    // Only a heartbeat rejection marks the stored grant. A rejected trial or
                    // activation leaves storage untouched.
                    if (checking is not null) store.Reject(directory, checking);
                    // A server message is shown only when it is 1 to 500 characters long.
                    Load(); LastError = reply.Message is { Length: > 0 and <= 500 } message ? message : "This licence could not be accepted."; break;
                default: LastError = UnavailableMessage; break;
            }
        }
        catch (OperationCanceledException ex) when (ex.CancellationToken.IsCancellationRequested) { throw; }
        catch (OperationCanceledException) { LastError = UnavailableMessage; }
        catch (HttpRequestException ex) when (ex.StatusCode is null)
        {
            // A null StatusCode means no HTTP response arrived, so the adapter state decides
            // between the offline and the unavailable message.
            LastError = NetworkInterface.GetIsNetworkAvailable() ? UnavailableMessage : OfflineMessage;
        }
        catch (HttpRequestException) { LastError = UnavailableMessage; }
        catch (IOException) { LastError = UnavailableMessage; }
        catch (JsonException) { LastError = UnavailableMessage; }
        catch (NotSupportedException) { LastError = UnavailableMessage; }
        catch (ObjectDisposedException) { LastError = UnavailableMessage; }
        finally
        {
            IsWorking = false;
            if (current is not null) current = current with { Checking = false };
            if (checking is not null) lastAttempt = Now;
        }
    }

    /// <summary>Reads the installed MachineGuid through an absolute registry path, ignoring registry redirection.</summary>
    internal static string? ReadInstallationId()
    {
        try
        {
            // The 64-bit view makes a 32-bit process read the real key instead of the redirected
            // one.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // Only a prefixed hash of a well-formed GUID is returned. A malformed value gives
            // null.
            return key?.GetValue("MachineGuid") is string value && Guid.TryParse(value, out var guid)
                ? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"TechKit.Licensing.v1:{guid:D}"))) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return null; }
    }

    private static string InstalledDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TechKit", "Licensing");
}

/// <summary>Protected per-user trial file and USB mirror with monotonic merge and copy rules.</summary>
internal sealed class LicenseStore
{
    private sealed record LicenseFile(SignedLicense License, bool Rejected);
    private const string FileName = "techkit-license.json";
    private readonly byte[] publicKey;
    public LicenseStore(byte[] publicKey) => this.publicKey = publicKey;

    /// <summary>Reads and verifies one stored grant, deliberately ignoring the file's wall-clock timestamp.</summary>
    public StoredLicense? Read(string directory)
    {
        try
        {
            var file = new FileInfo(Path.Combine(directory, FileName));
            // Allow saves to go through the same licensing lock instead of failing on a concurrent reader.
            using var stream = File.Open(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            // A file over 16 KB is treated as absent rather than as an error.
            if (stream.Length > 16 * 1024) return null;
            var file_ = JsonSerializer.Deserialize<LicenseFile>(stream, LicenseProtocol.Json);
            // A file that fails signature verification is treated the same as a missing file. The
            // Rejected flag sits outside the signed license.
            var grant = LicenseProtocol.Verify(file_?.License, publicKey);
            return grant is null ? null : new StoredLicense(file_!.License, grant, file_.Rejected);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>
    /// Nothing stored accepts any grant. A paid grant is never replaced by a trial. Under the same
    /// refresh token, a grant with an earlier IssuedAt than the stored one is refused.
    /// </summary>
    public void Save(string directory, StoredLicense? license) => Update(directory, current => current is null ? license
        : current.Grant.Kind == "paid" && license!.Grant.Kind == "trial" ? null
        : current.Grant.RefreshToken == license!.Grant.RefreshToken && current.Grant.IssuedAt > license.Grant.IssuedAt ? null : license);

    /// <summary>
    /// The mark applies only while the stored license still equals the one that was checked. A
    /// grant saved meanwhile by another window stays unmarked.
    /// </summary>
    public void Reject(string directory, StoredLicense license) => Update(directory, current => current?.Signed == license.Signed ? current with { Rejected = true } : null);

    /// <summary>Copies a valid grant without modifying the source, preserving the 31-day trial ceiling both ways.</summary>
    public bool Copy(string sourceDirectory, string destinationDirectory, DateTimeOffset now)
    {
        var source = Read(sourceDirectory);
        // Destination trial expiring on the 20th: a source trial expiring on the 25th is refused,
        // one expiring on the 15th is copied, and a paid grant always replaces it. A paid
        // destination never takes a trial. Under the same token it takes only a newer issue, and
        // under a different token only once it can no longer run.
        return source is not null && source.CanRun(now) && Update(destinationDirectory, existing =>
            existing is null ? source : existing.Grant.Kind == "trial"
                ? (source.Grant.Kind == "paid" || source.Grant.ExpiresAt < existing.Grant.ExpiresAt ? source : null)
                : source.Grant.Kind != "paid" ? null
                : source.Grant.RefreshToken == existing.Grant.RefreshToken
                    ? (source.Grant.IssuedAt > existing.Grant.IssuedAt ? source : null)
                    : (!existing.CanRun(now) ? source : null));
    }

    /// <summary>Applies only monotonic merge rules while locking the destination against other TechKit windows.</summary>
    private bool Update(string directory, Func<StoredLicense?, StoredLicense?> change)
    {
        var file = Path.GetFullPath(Path.Combine(directory, FileName));
        // The name hashes the upper-cased full path, so paths differing only in case share one
        // lock and the name holds no backslashes.
        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(file.ToUpperInvariant())));
        using var mutex = new Mutex(false, @"Local\TechKitLicense-" + name);
        // A three-second wait that times out surfaces as IOException. An abandoned mutex still
        // grants ownership, so the update proceeds.
        try { if (!mutex.WaitOne(TimeSpan.FromSeconds(3))) throw new IOException("The TechKit license is being updated by another window."); }
        catch (AbandonedMutexException) { }
        try
        {
            // Reading inside the lock lets the merge rule see the latest file written by any
            // window.
            var next = change(Read(directory));
            if (next is null) return false;
            Directory.CreateDirectory(directory);
            // Writing to a unique temporary file and then moving it means readers see either the
            // old or the new file, never a partial one. The finally deletes only a leftover
            // temporary file.
            var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                var bytes = JsonSerializer.SerializeToUtf8Bytes(new LicenseFile(next.Signed, next.Rejected), LicenseProtocol.Json);
                File.WriteAllBytes(temporary, bytes);
                File.Move(temporary, file, overwrite: true);
            }
            finally { File.Delete(temporary); }
            return true;
        }
        finally { mutex.ReleaseMutex(); }
    }
}
