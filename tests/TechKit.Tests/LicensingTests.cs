/*
 * Tests how the technician licence handles refused activation, a refused trial and a stored
 * licence file that fails verification. The static constructor starts LicenseServer once before
 * any test in the class runs. Each test works in a fresh temporary folder from NewCopy, which
 * serves as the copy's root. UnsignedFile builds an entitlement file whose content parses but
 * whose signature cannot verify.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using TechKit.App.Launcher;
using TechKit.Licensing;
using TechKit.Stubs;
using Xunit;

namespace TechKit.Tests;

public class LicensingTests
{
    static LicensingTests()
    {
        // A stand-in started by hand from the README may already hold the port; it answers alike.
        try { LicenseServer.Start(); }
        catch (HttpListenerException) { }
    }

    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named folder with this prefix on each call.
    /// </summary>
    private static string NewCopy() => Directory.CreateTempSubdirectory("techkit-licensing-").FullName;

    /// <summary>A licence file in Keygen's layout around a licence payload, with a signature nobody made.</summary>
    private static string UnsignedFile(string header, string footer)
    {
        // The dates run from 2020 to 2099, so the payload is within its dates; the licence and
        // product ids are new GUIDs.
        var licence = JsonSerializer.Serialize(new
        {
            data = new
            {
                type = "licenses", id = Guid.NewGuid(), attributes = new { expiry = "2099-01-01T00:00:00Z" },
                relationships = new { product = new { data = new { type = "products", id = Guid.NewGuid() } } },
            },
            meta = new { issued = "2020-01-01T00:00:00Z", expiry = "2099-01-01T00:00:00Z" },
        });
        // The envelope names its algorithm, carries the payload as base64 in "enc", and uses 64
        // bytes, the Ed25519 signature length, all set to 1, as "sig".
        var envelope = JsonSerializer.Serialize(new
        {
            alg = "base64+ed25519",
            enc = Convert.ToBase64String(Encoding.UTF8.GetBytes(licence)),
            sig = Convert.ToBase64String(Enumerable.Repeat((byte)1, 64).ToArray()),
        });
        // The file is three lines joined with "\n": the header, the base64 of the envelope JSON,
        // and the footer.
        return header + "\n" + Convert.ToBase64String(Encoding.UTF8.GetBytes(envelope)) + "\n" + footer;
    }

    [Fact]
    public async Task ActivatingAKeyOnAPortableCopyIsRefusedAndTheCopyStaysNotActivated()
    {
        var licence = KeygenTechnicianLicense.Create(new ToolkitRootService(NewCopy()));

        // The key has spaces around it, so trimming of input is part of this path.
        await licence.Activate(" TK-TEST-KEY ");

        Assert.Equal("This licence key is invalid or has expired. Check the key and subscription.", licence.LastError);
        Assert.False(licence.CanRun);
        // The display state is taken at the current UTC time.
        Assert.Equal("Not activated", LicenseDisplay.From(licence, DateTimeOffset.UtcNow).State);
    }

    [Fact]
    public async Task StartingATrialOnAnInstalledCopyIsRefusedAndTheCopyCannotRun()
    {
        // The settings come from a resource embedded in the licensing assembly.
        using var stream = typeof(KeygenTechnicianLicense).Assembly.GetManifestResourceStream("TechKit.Licensing.KeygenSandbox.json")!;
        var settings = JsonSerializer.Deserialize<KeygenSettings>(stream, LicenseProtocol.Json)!;
        // The two factories return fixed 64-character strings, so the identity is the same on
        // every run.
        var licence = new KeygenTechnicianLicense(settings, new HttpClient(), TimeProvider.System, NewCopy(), true,
            () => new string('A', 64), () => new LicenseIdentity("desktop-" + new string('B', 64), true, "Bound to this technician PC.", true));

        await licence.StartTrial();

        // The licence dialog shows LastError as its status once the request ends.
        Assert.Equal("The 30-day trial has ended. Buy a licence or enter your key.", licence.LastError);
        Assert.False(licence.CanRun);
        Assert.False(licence.CanStartTrial);
    }

    [Fact]
    public void AStoredLicenceThatDoesNotVerifyGivesNoGrantButKeepsItsRefreshToken()
    {
        var root = NewCopy();
        // The file holds the unsigned entitlement next to a refresh token of "TKR-" plus 64
        // characters.
        File.WriteAllText(Path.Combine(root, KeygenTechnicianLicense.FileName), JsonSerializer.Serialize(new
        {
            entitlement = UnsignedFile("-----BEGIN TECHKIT ENTITLEMENT-----", "-----END TECHKIT ENTITLEMENT-----"),
            usbRefreshToken = "TKR-" + new string('a', 64),
        }));

        var licence = KeygenTechnicianLicense.Create(new ToolkitRootService(root));

        // No grant is produced from an entitlement that fails verification.
        Assert.Null(licence.Grant);
        Assert.False(licence.CanRun);
        Assert.StartsWith("The licence file cannot be verified for this edition.", licence.LastError);
        // The token was read from the file, so the copy can still refresh its licence.
        Assert.True(licence.CanCheckIn);
    }
}
