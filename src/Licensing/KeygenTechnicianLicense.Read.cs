using System.IO;
using System.Text.Json;

namespace TechKit.Licensing;

internal sealed partial class KeygenTechnicianLicense
{
    /// <summary>
    /// Reads the licence file in a folder. It holds either an InstalledProof as JSON or, after a
    /// trial was copied to a portable copy, the bare certificate. DPAPI-protected fields are
    /// decrypted only when unprotect is set; otherwise they read as absent. The grant is that of a
    /// certificate this instance verifies, expired or not yet valid included, so the caller can
    /// tell those apart. A missing, unreadable or unverifiable file gives no grant.
    /// </summary>
    private StoredProof Read(string folder, bool unprotect)
    {
        var path = Path.Combine(folder, FileName);
        try
        {
            if (!File.Exists(path)) return new(null, null, null, false);
            var text = ReadFile(path);
            string? certificate, key = null;
            var isProtected = false;
            if (!text.TrimStart().StartsWith('{')) certificate = text;
            else
            {
                var proof = JsonSerializer.Deserialize<InstalledProof>(text, LicenseProtocol.Json);
                isProtected = proof?.ProtectedCertificate is not null;
                certificate = isProtected ? unprotect ? Unprotect(proof!.ProtectedCertificate) : null : proof?.Entitlement;
                key = unprotect && proof?.ProtectedKey is { } protectedKey ? Unprotect(protectedKey) : proof?.UsbRefreshToken;
                // Restores the USB fallback identity that Request stored, so a USB copy refreshes
                // its licence with the identity it was activated with.
                fallbackIdentity ??= proof?.FallbackIdentity;
            }
            var grant = certificate is null ? null : Inspect(certificate).Grant;
            return new(grant, key, certificate, isProtected);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            return new(null, null, null, false);
        }
    }

    private sealed record StoredProof(LicenseGrant? Grant, string? Key, string? Certificate, bool Protected);
}
