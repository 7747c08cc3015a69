/*
 * Reads the licensing settings from a JSON resource embedded in the assembly and checks them
 * before returning them. The service and checkout URLs must both be absolute HTTPS URLs with no
 * user info. The service URL must also have no query or fragment. The public key must be Base64
 * SubjectPublicKeyInfo for a 256-bit ECDSA key.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TechKit.Licensing;

internal sealed record LicenseConfiguration(Uri ServiceUrl, Uri CheckoutUrl, string PublicKey) {
    /// <summary>The service URL with one trailing slash; routes such as "trial" are appended.</summary>
    public string ApiBaseUrl => ServiceUrl.AbsoluteUri.TrimEnd('/') + "/";

    /// <summary>
    /// Returns null only when the resource is absent; a resource that is present but invalid throws
    /// instead.
    /// </summary>
    public static LicenseConfiguration? Load() {
        using Stream? stream = typeof(LicenseConfiguration).Assembly.GetManifestResourceStream(
            "TechKit.Licensing.Configuration.json");
        if (stream is null) { return null; }
        var configuration = JsonSerializer.Deserialize<LicenseConfiguration>(stream, LicenseProtocol.Json);
        // A query or fragment is refused because ApiBaseUrl appends route names to the service
        // URL.
        if (configuration is null || !IsHttps(configuration.ServiceUrl) ||
            !IsHttps(configuration.CheckoutUrl) ||
            configuration.ServiceUrl.Query.Length > 0 || configuration.ServiceUrl.Fragment.Length > 0) {
            throw new InvalidOperationException("The TechKit licensing configuration requires HTTPS service and checkout URLs.");
        }
        using var ecdsa = ECDsa.Create();
        // Invalid Base64 throws FormatException here.
        byte[] keyBytes = Convert.FromBase64String(configuration.PublicKey);
        ecdsa.ImportSubjectPublicKeyInfo(keyBytes, out int read);
        // A read count shorter than the buffer means extra bytes follow the key structure, and the
        // key is rejected.
        if (ecdsa.KeySize != 256 || read != keyBytes.Length) {
            throw new InvalidOperationException("The TechKit licensing configuration requires a P-256 public key.");
        }
        return configuration;
    }

    /// <summary>
    /// An empty UserInfo rejects URLs that carry credentials before the host.
    /// </summary>
    private static bool IsHttps(Uri? url) => url is { IsAbsoluteUri: true, Scheme: "https", UserInfo: "" };
}
