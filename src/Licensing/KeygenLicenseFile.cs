/*
 * Verifies signed licence files offline and reports each outcome as a KeygenLicenseResult rather
 * than an exception. VerifyBesideApplication reads a size-capped file from the application folder
 * and hands its text to Verify. Verify strips the text armour, decodes a base64 JSON envelope,
 * checks an Ed25519 detached signature through libsodium, then decodes the signed payload and
 * checks its type, product and policy, optional edition and fingerprint binding, optional machine
 * certificate and timestamps. Constructor arguments pick the armour and signing prefix
 * (entitlement) and switch the optional checks on. Parse failures become InvalidFile and native
 * load failures become VerificationUnavailable.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace TechKit.Licensing;

/// <summary>Offline verifier for Keygen's Ed25519 base64 license files.</summary>
internal sealed class KeygenLicenseFile(byte[] publicKey, Guid productId, Guid policyId, TimeProvider clock,
        bool entitlement = false, string? edition = null, string? environment = null,
        Func<string>? fingerprint = null, byte[]? machinePublicKey = null, Guid accountId = default)
{
    /// <summary>
    /// Name of the licence file looked up beside the application; the startup messages also show it
    /// to the user.
    /// </summary>
    internal const string FileName = "techkit-sandbox.lic";
    internal const string LegacyHeader = "-----BEGIN LICENSE FILE-----";
    const string LegacyFooter = "-----END LICENSE FILE-----";
    const string EntitlementHeader = "-----BEGIN TECHKIT ENTITLEMENT-----";
    const string EntitlementFooter = "-----END TECHKIT ENTITLEMENT-----";
    /// <summary>
    /// One mebibyte (1,048,576). It caps the licence file's length in bytes and the embedded
    /// machine certificate's length in characters.
    /// </summary>
    const int MaxFileBytes = 1024 * 1024;

    /// <summary>
    /// Native libraries are searched only in the assembly's own directory. In libsodium,
    /// sodium_init returns 0 on first setup, 1 if already set up and -1 on failure, so any
    /// non-negative value means success.
    /// </summary>
    [DllImport("libsodium.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "sodium_init", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
    static extern int InitializeSodium();

    /// <summary>
    /// libsodium returns 0 only when the 64-byte signature is valid for the message under the
    /// 32-byte public key.
    /// </summary>
    [DllImport("libsodium.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "crypto_sign_verify_detached", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
    static extern int VerifyDetached(byte[] signature, byte[] message, ulong messageLength, byte[] key);

    /// <summary>
    /// Probes the native library by initialising it. Load and entry-point failures are caught, and
    /// their exception message is passed out as the detail.
    /// </summary>
    internal static bool VerificationAvailable(out string detail)
    {
        try
        {
            if (InitializeSodium() >= 0) { detail = "Licence verifier available."; return true; }
            detail = "The native licence verifier could not initialise.";
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            detail = ex.Message;
        }
        return false;
    }

    /// <summary>
    /// FileNotFoundException and DirectoryNotFoundException derive from IOException, so the
    /// missing-file catch must stay ahead of the general I/O catch.
    /// </summary>
    internal KeygenLicenseResult VerifyBesideApplication(string applicationRoot)
    {
        try
        {
            using var stream = File.OpenRead(Path.Combine(applicationRoot, FileName));
            // Length is checked before reading so an oversized file is never loaded into memory.
            if (stream.Length > MaxFileBytes) return KeygenLicenseResult.InvalidFile;
            using var reader = new StreamReader(stream);
            return Verify(reader.ReadToEnd());
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return KeygenLicenseResult.MissingFile;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return KeygenLicenseResult.UnreadableFile; }
    }

    /// <summary>
    /// Discards the grant and leaves trial binding optional.
    /// </summary>
    KeygenLicenseResult Verify(string file) { return Verify(file, out _); }

    internal KeygenLicenseResult Verify(string file, out LicenseGrant? grant, bool requireTrialBinding = false)
    {
        grant = null;
        string header = entitlement ? EntitlementHeader : LegacyHeader;
        string footer = entitlement ? EntitlementFooter : LegacyFooter;
        // Trimming lets surrounding whitespace and line breaks pass the exact StartsWith and
        // EndsWith checks.
        file = file.Trim();
        if (!file.StartsWith(header, StringComparison.Ordinal) || !file.EndsWith(footer, StringComparison.Ordinal))
            return KeygenLicenseResult.InvalidFile;

        try
        {
            // The base64 between the armour lines may contain line breaks, which
            // Convert.FromBase64String skips.
            using var document = JsonDocument.Parse(Convert.FromBase64String(file[header.Length..^footer.Length]));
            var root = document.RootElement;
            if (root.GetProperty("alg").GetString() != "base64+ed25519" ||
                root.GetProperty("enc").GetString() is not { Length: > 0 } encoded)
                return KeygenLicenseResult.InvalidFile;

            var signature = root.GetProperty("sig").GetBytesFromBase64();
            // The signed bytes are the mode prefix plus the still-encoded payload text, so a
            // signature made over one prefix does not verify in the other mode.
            var signingData = Encoding.UTF8.GetBytes((entitlement ? "techkit-entitlement/v1/" : "license/") + encoded);
            // Lengths are checked first because the native call reads a fixed 64 signature bytes
            // and 32 key bytes.
            if (signature.Length != 64 || publicKey.Length != 32) return KeygenLicenseResult.InvalidSignature;
            if (InitializeSodium() < 0) return KeygenLicenseResult.VerificationUnavailable;
            if (VerifyDetached(signature, signingData, (ulong)signingData.Length, publicKey) != 0)
                return KeygenLicenseResult.InvalidSignature;

            // The payload is decoded only after its signature has verified.
            using var licenseDocument = JsonDocument.Parse(Convert.FromBase64String(encoded));
            var data = licenseDocument.RootElement.GetProperty("data");
            if (data.GetProperty("type").GetString() != "licenses") return KeygenLicenseResult.InvalidFile;
            var relationships = data.GetProperty("relationships");
            if (!MatchesRelationship(relationships, "product", "products", productId)) return KeygenLicenseResult.WrongProduct;
            if (!MatchesRelationship(relationships, "policy", "policies", policyId)) return KeygenLicenseResult.WrongPolicy;
            var outerMeta = licenseDocument.RootElement.GetProperty("meta");
            // Once an edition is configured, the outer meta must repeat both edition and
            // environment exactly. A null environment matches only a JSON null or an absent-string
            // value.
            if (edition is not null && (!outerMeta.TryGetProperty("edition", out var outerEdition) || outerEdition.GetString() != edition ||
                !outerMeta.TryGetProperty("environment", out var outerEnvironment) || outerEnvironment.GetString() != environment))
                return KeygenLicenseResult.InvalidFile;
            if (edition is not null && edition == "desktop")
            {
                // A desktop licence needs a fingerprint callback, and its value must equal the
                // signed fingerprint.
                var expectedFingerprint = fingerprint?.Invoke();
                if (expectedFingerprint is null || !outerMeta.TryGetProperty("fingerprint", out var outerFingerprint) ||
                    outerFingerprint.GetString() != expectedFingerprint)
                    return KeygenLicenseResult.InvalidFile;
            }
            if (edition is not null && edition == "trial")
            {
                // A trial fingerprint counts as present only if the property exists and is not
                // JSON null. It is mandatory only when requireTrialBinding is set.
                bool present = outerMeta.TryGetProperty("trialFingerprint", out var outerTrialFingerprint) &&
                               outerTrialFingerprint.ValueKind != JsonValueKind.Null;
                if (requireTrialBinding && !present) return KeygenLicenseResult.InvalidFile;
                if (present)
                {
                    var trialFingerprint = outerTrialFingerprint.GetString();
                    // A present trial fingerprint must be the desktop- prefix followed by 64
                    // uppercase hex digits. If a callback is supplied, it must also equal the
                    // callback's value.
                    if (trialFingerprint is null || !Regex.IsMatch(trialFingerprint, "^desktop-[A-F0-9]{64}$") ||
                        (fingerprint is not null && fingerprint() != trialFingerprint))
                        return KeygenLicenseResult.InvalidFile;
                }
            }
            // Every configured edition except trial must carry a non-empty machineId GUID and a
            // non-blank fingerprint, which VerifyMachineEvidence later compares.
            if (edition is not null && edition != "trial" &&
                (!outerMeta.TryGetProperty("machineId", out var outerMachine) || !outerMachine.TryGetGuid(out var machineId) ||
                 machineId == Guid.Empty || !outerMeta.TryGetProperty("fingerprint", out var outerFingerprintPair) ||
                 string.IsNullOrWhiteSpace(outerFingerprintPair.GetString())))
                return KeygenLicenseResult.InvalidFile;
            var attributes = data.GetProperty("attributes");
            // issued and expiry bound the file itself, while licenceExpiry is the end of the
            // underlying licence.
            var issued = ReadUtcTimestamp(outerMeta.GetProperty("issued"));
            var expiry = ReadUtcTimestamp(outerMeta.GetProperty("expiry"));
            var licenceExpiry = ReadUtcTimestamp(attributes.GetProperty("expiry"));
            if (expiry <= issued) return KeygenLicenseResult.InvalidFile;
            // The machine certificate narrows the window to the overlap of both. For example, a
            // file valid for hours 0–720 and a machine valid for hours 240–1200 give a window of
            // hours 240–720.
            if (machinePublicKey is not null)
            {
                if (!VerifyMachineEvidence(outerMeta, data, out var machineIssued, out var machineExpiry))
                    return KeygenLicenseResult.InvalidFile;
                if (machineIssued > issued) issued = machineIssued;
                if (machineExpiry < expiry) expiry = machineExpiry;
                if (expiry <= issued) return KeygenLicenseResult.InvalidFile;
            }
            // A non-boolean suspended value throws InvalidOperationException, which ends as
            // InvalidFile.
            if (attributes.TryGetProperty("suspended", out var suspended) && suspended.GetBoolean()) return KeygenLicenseResult.InvalidFile;
            Guid? licenceId = data.TryGetProperty("id", out var idProperty) && idProperty.TryGetGuid(out var parsedLicenceId) &&
                              parsedLicenceId != Guid.Empty ? parsedLicenceId : null;
            // Entitlement files must name a licence id and carry no key. They also may not outlast
            // the licence, and their window may not exceed LicenseProtocol.Lifetime.
            if (entitlement && (licenceId is null || attributes.TryGetProperty("key", out _) || expiry > licenceExpiry ||
                               expiry - issued > LicenseProtocol.Lifetime))
                return KeygenLicenseResult.InvalidFile;
            var key = attributes.TryGetProperty("key", out var keyAttribute) ? keyAttribute.GetString() : null;
            // The grant ends at the earlier of the file expiry and the licence expiry. It is
            // assigned before the clock check, so callers receive it even for time-based failures.
            grant = new LicenseGrant(1, "TechKit", "paid", issued,
                expiry < licenceExpiry ? expiry : licenceExpiry, key)
            { LicenceEndsAt = licenceExpiry, LicenceId = licenceId };
            // Checks run in order, so a time past both expiries reports FileExpired rather than
            // LicenseExpired.
            var now = clock.GetUtcNow();
            return now < issued ? KeygenLicenseResult.NotYetValid
                 : now >= expiry ? KeygenLicenseResult.FileExpired
                 : now >= licenceExpiry ? KeygenLicenseResult.LicenseExpired
                 : KeygenLicenseResult.Valid;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException or KeyNotFoundException)
        {
            // Missing properties, wrong JSON kinds, bad base64 and non-UTC timestamps all land
            // here.
            return KeygenLicenseResult.InvalidFile;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            return KeygenLicenseResult.VerificationUnavailable;
        }
    }

    /// <summary>
    /// Checks the machine certificate embedded in the outer meta against machinePublicKey. It is
    /// called only from Verify after libsodium has been initialised, and its parse exceptions
    /// propagate to Verify's catch clauses. On success it outputs the certificate's own validity
    /// window.
    /// </summary>
    bool VerifyMachineEvidence(JsonElement outerMeta, JsonElement licence,
        out DateTimeOffset issued, out DateTimeOffset expiry)
    {
        issued = expiry = default;
        var text = (outerMeta.GetProperty("machineCertificate").GetString() ?? "").Trim();
        const string header = "-----BEGIN MACHINE FILE-----", footer = "-----END MACHINE FILE-----";
        if (text.Length > MaxFileBytes || !text.StartsWith(header, StringComparison.Ordinal) ||
            !text.EndsWith(footer, StringComparison.Ordinal)) return false;
        using var document = JsonDocument.Parse(Convert.FromBase64String(text[header.Length..^footer.Length]));
        var root = document.RootElement;
        if (root.GetProperty("alg").GetString() != "base64+ed25519") return false;
        var encoded = root.GetProperty("enc").GetString();
        var signature = root.GetProperty("sig").GetBytesFromBase64();
        // The machine signature covers the machine/ prefix plus the encoded payload text.
        var signed = Encoding.UTF8.GetBytes("machine/" + encoded!);
        if (machinePublicKey!.Length != 32 || signature.Length != 64 ||
            VerifyDetached(signature, signed, (ulong)signed.Length, machinePublicKey) != 0) return false;
        using var machineDocument = JsonDocument.Parse(Convert.FromBase64String(encoded!));
        var machine = machineDocument.RootElement.GetProperty("data");
        // The signed machine must be the same id and fingerprint that the licence's outer meta
        // claims.
        if (machine.GetProperty("type").GetString() != "machines" ||
            machine.GetProperty("id").GetGuid() != outerMeta.GetProperty("machineId").GetGuid() ||
            machine.GetProperty("attributes").GetProperty("fingerprint").GetString() !=
                outerMeta.GetProperty("fingerprint").GetString()) return false;
        var relationships = machine.GetProperty("relationships");
        var environmentValue = outerMeta.GetProperty("environmentId");
        // For a non-global environment, environmentId must be a non-empty GUID matching the
        // machine's environment relationship. For global, both environmentId and the relationship
        // data must be JSON null.
        bool envOk = environment != "global"
            ? environmentValue.TryGetGuid(out var environmentId) && environmentId != Guid.Empty &&
              MatchesRelationship(relationships, "environment", "environments", environmentId)
            : environmentValue.ValueKind == JsonValueKind.Null &&
              relationships.TryGetProperty("environment", out var environmentRelationship) &&
              environmentRelationship.GetProperty("data").ValueKind == JsonValueKind.Null;
        if (!envOk || !MatchesRelationship(relationships, "product", "products", productId) ||
            !MatchesRelationship(relationships, "license", "licenses", licence.GetProperty("id").GetGuid()) ||
            (accountId != Guid.Empty && !MatchesRelationship(relationships, "account", "accounts", accountId)))
            return false;
        // A certificate that also embeds licence records is rejected.
        if (machineDocument.RootElement.TryGetProperty("included", out var included) &&
            included.EnumerateArray().Any(item => item.GetProperty("type").GetString() == "licenses")) return false;
        var meta = machineDocument.RootElement.GetProperty("meta");
        issued = ReadUtcTimestamp(meta.GetProperty("issued"));
        expiry = ReadUtcTimestamp(meta.GetProperty("expiry"));
        // ttl must be positive, within Lifetime, and exactly equal to expiry minus issued. For
        // example, issued at 10:00Z and expiring at 11:00Z require a ttl of 3600.
        return meta.GetProperty("ttl").TryGetInt64(out var ttl) &&
               ttl > 0 && ttl <= (long)LicenseProtocol.Lifetime.TotalSeconds &&
               expiry > issued && expiry - issued == TimeSpan.FromSeconds(ttl);
    }

    /// <summary>
    /// Accepts only strings ending in Z or +00:00. A non-string throws InvalidOperationException
    /// and any other text throws FormatException, and Verify treats both as InvalidFile.
    /// </summary>
    static DateTimeOffset ReadUtcTimestamp(JsonElement element) => element.GetString() is { } text &&
        (text.EndsWith('Z') || text.EndsWith("+00:00", StringComparison.Ordinal)) && element.TryGetDateTimeOffset(out var value)
            ? value : throw new FormatException();

    /// <summary>
    /// Fails when the relationship or its data is missing or null, when the type differs, or when
    /// the id is not the expected GUID.
    /// </summary>
    static bool MatchesRelationship(JsonElement relationships, string name, string type, Guid expectedId) =>
        relationships.TryGetProperty(name, out var relationship) && relationship.TryGetProperty("data", out var id) &&
        id.ValueKind == JsonValueKind.Object && id.GetProperty("type").GetString() == type &&
        id.GetProperty("id").TryGetGuid(out var actual) && actual == expectedId;
}
