/*
 * Decides at startup whether the application may launch. It reads a hex public key, a product id
 * and a policy id from an embedded JSON resource and builds a legacy-mode verifier on the system
 * clock. It then checks the licence file beside the application. Only a Valid result returns true;
 * any other outcome shows a dialog explaining the failure and returns false.
 */
using System.Text.Json;
using System.Windows;

namespace TechKit.Licensing;

/// <summary>Isolated startup trust path for the legacy sandbox licence.</summary>
internal static class KeygenSandboxStartup
{
    public static bool AllowLaunch(string applicationRoot)
    {
        string message;
        try
        {
            // The resource name is resolved relative to this type's namespace. A missing resource
            // throws FormatException and so reports the configuration message.
            using var resource = typeof(KeygenSandboxStartup).Assembly
                .GetManifestResourceStream(typeof(KeygenSandboxStartup), "KeygenSandbox.json") ?? throw new FormatException();
            using var options = JsonDocument.Parse(resource);
            // A null key string becomes empty, giving a zero-length key that the length check
            // rejects.
            var publicKey = Convert.FromHexString(options.RootElement.GetProperty("publicKey").GetString() ?? "");
            var productId = options.RootElement.GetProperty("productId").GetGuid();
            var policyId = options.RootElement.GetProperty("policyId").GetGuid();
            if (publicKey.Length != 32 || productId == Guid.Empty || policyId == Guid.Empty) throw new FormatException();
            // No edition, fingerprint or machine key is passed, so only the signature, product,
            // policy and time checks apply.
            var verifier = new KeygenLicenseFile(publicKey, productId, policyId, TimeProvider.System);
            var result = verifier.VerifyBesideApplication(applicationRoot);
            if (result == KeygenLicenseResult.Valid) return true;
            // InvalidFile and any other unlisted result fall through to the default message.
            message = result switch
            {
                KeygenLicenseResult.MissingFile => $"Copy {KeygenLicenseFile.FileName} beside TechKit.exe.",
                KeygenLicenseResult.UnreadableFile => $"TechKit could not read {KeygenLicenseFile.FileName}.",
                KeygenLicenseResult.InvalidSignature => "The sandbox licence signature could not be verified.",
                KeygenLicenseResult.VerificationUnavailable => "The sandbox verification library could not load. Copy the complete test build to the USB.",
                KeygenLicenseResult.WrongProduct => "The sandbox licence belongs to a different Keygen product.",
                KeygenLicenseResult.WrongPolicy => "The sandbox licence belongs to a different Keygen policy.",
                KeygenLicenseResult.NotYetValid => "The sandbox checkout date is in the future. Check the Windows clock.",
                KeygenLicenseResult.FileExpired => "The sandbox licence file has expired. Check out a fresh file in Keygen.",
                KeygenLicenseResult.LicenseExpired => "The underlying sandbox licence has expired. Use an active licence and check out a fresh file.",
                _ => "The sandbox licence file is invalid. Use an unencrypted Ed25519 licence file from Keygen.",
            };
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException or KeyNotFoundException)
        {
            message = "This portable test build needs a Keygen Ed25519 public key, product ID and policy ID embedded at build time.";
        }
        // Reached for every failure, whether from the licence check or from configuration.
        TechKit.App.Shell.TechKitMessageDialog.Show(null, "TechKit Keygen Sandbox", message, "", MessageBoxButton.OK);
        return false;
    }
}
