/*
 * Defines the records exchanged with the licensing service and kept locally, and signs and
 * verifies license grants. Sign serializes a grant to UTF-8 JSON with web defaults, then returns
 * those bytes in base64 alongside a base64 ECDSA SHA-256 signature over them. Verify checks that
 * signature with a SubjectPublicKeyInfo key before deserializing, then accepts only grants that
 * pass its product, version, lifetime and kind rules. StoredLicense.CanRun gates use on the
 * verified grant's time window.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TechKit.Licensing;

internal sealed record LicenseGrant(int Version, string Product, string Kind, DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt, string? RefreshToken)
{
    /// <summary>
    /// JsonIgnore keeps this out of the signed payload, so a grant returned by Verify always has it
    /// null.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset? LicenceEndsAt { get; init; }

    [JsonIgnore]
    public Guid? LicenceId { get; init; }
}

internal sealed record SignedLicense(string Payload, string Signature);

internal sealed record TrialRequest(string InstallationId);

internal sealed record ActivationRequest(string LicenseKey, string InstallationId);

internal sealed record HeartbeatRequest(string RefreshToken);

internal sealed record LicenseReply(string? Outcome, SignedLicense? License, string? Message);

internal sealed record StoredLicense(SignedLicense Signed, LicenseGrant Grant, bool Rejected = false)
{
    /// <summary>Set while a request runs. Not stored.</summary>
    public bool Checking { get; init; }

    /// <summary>The grant a heartbeat replaced. Not stored.</summary>
    public SignedLicense? Previous { get; init; }

    /// <summary>
    /// With IssuedAt 12:00, running is allowed from 11:55 up to, but not including, ExpiresAt;
    /// Rejected blocks it regardless.
    /// </summary>
    public bool CanRun(DateTimeOffset now) =>
        !Rejected && now >= Grant.IssuedAt - LicenseProtocol.ClockTolerance && now < Grant.ExpiresAt;
}

internal static class LicenseProtocol
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromDays(30);
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static SignedLicense Sign(LicenseGrant grant, ECDsa signer)
    {
        // The signature covers these exact bytes, so verification never depends on re-serializing
        // the grant.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(grant, Json);
        return new SignedLicense(Convert.ToBase64String(bytes),
            Convert.ToBase64String(signer.SignData(bytes, HashAlgorithmName.SHA256)));
    }

    public static LicenseGrant? Verify(SignedLicense? signed, byte[] publicKey)
    {
        // Length caps bound the work done before any decoding.
        if (signed?.Payload is null || signed.Signature is null ||
            signed.Payload.Length > 12_000 || signed.Signature.Length > 256)
            return null;
        // The filtered catch turns malformed base64, keys or JSON into null instead of an
        // exception.
        try
        {
            var payload = Convert.FromBase64String(signed.Payload);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);
            if (!ecdsa.VerifyData(payload, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256))
                return null;
            var grant = JsonSerializer.Deserialize<LicenseGrant>(payload, Json);
            // Trial grants must carry no refresh token and paid grants a non-blank one; any other
            // kind, or a window over 30 days, is refused.
            return grant is { Product: "TechKit", Version: 1 } && grant.IssuedAt < grant.ExpiresAt &&
                   grant.ExpiresAt - grant.IssuedAt <= Lifetime &&
                   grant.Kind switch { "trial" => grant.RefreshToken is null, "paid" => !string.IsNullOrWhiteSpace(grant.RefreshToken), _ => false }
                ? grant
                : null;
        }
        catch (Exception e) when (e is FormatException or CryptographicException or JsonException or ArgumentException)
        {
            return null;
        }
    }
}
