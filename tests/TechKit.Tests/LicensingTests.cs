using System.Globalization;
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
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

    private static string NewCopy() => Directory.CreateTempSubdirectory("techkit-licensing-").FullName;

    /// <summary>A licence file in Keygen's layout around a licence payload, with a signature nobody made.</summary>
    private static string UnsignedFile(string header, string footer)
    {
        var licence = JsonSerializer.Serialize(new
        {
            data = new
            {
                type = "licenses", id = Guid.NewGuid(), attributes = new { expiry = "2099-01-01T00:00:00Z" },
                relationships = new { product = new { data = new { type = "products", id = Guid.NewGuid() } } },
            },
            meta = new { issued = "2020-01-01T00:00:00Z", expiry = "2099-01-01T00:00:00Z" },
        });
        var envelope = JsonSerializer.Serialize(new
        {
            alg = "base64+ed25519",
            enc = Convert.ToBase64String(Encoding.UTF8.GetBytes(licence)),
            sig = Convert.ToBase64String(Enumerable.Repeat((byte)1, 64).ToArray()),
        });
        return header + "\n" + Convert.ToBase64String(Encoding.UTF8.GetBytes(envelope)) + "\n" + footer;
    }

    [Fact]
    public async Task ActivatingAKeyOnAPortableCopyIsRefusedAndTheCopyStaysNotActivated()
    {
        var licence = KeygenTechnicianLicense.Create(new ToolkitRootService(NewCopy()));

        await licence.Activate(" TK-TEST-KEY ");

        Assert.Equal("This licence key is invalid or has expired. Check the key and subscription.", licence.LastError);
        Assert.False(licence.CanRun);
        Assert.Equal("Not activated", LicenseDisplay.From(licence, DateTimeOffset.UtcNow).State);
    }

    [Fact]
    public void AStoredLicenceThatDoesNotVerifyGivesNoGrant()
    {
        var root = NewCopy();
        File.WriteAllText(Path.Combine(root, KeygenTechnicianLicense.FileName),
            JsonSerializer.Serialize(new { entitlement = UnsignedFile("-----BEGIN TECHKIT ENTITLEMENT-----", "-----END TECHKIT ENTITLEMENT-----") }));

        var licence = KeygenTechnicianLicense.Create(new ToolkitRootService(root));

        Assert.Null(licence.Grant);
        Assert.False(licence.CanRun);
        Assert.StartsWith("The licence file cannot be verified for this edition.", licence.LastError);
    }

    [Theory]
    [InlineData(null, nameof(KeygenLicenseResult.MissingFile))]
    [InlineData("not a licence", nameof(KeygenLicenseResult.InvalidFile))]
    [InlineData("-----BEGIN LICENSE FILE-----\nbm90IGpzb24=\n-----END LICENSE FILE-----", nameof(KeygenLicenseResult.InvalidFile))]
    [InlineData("unsigned", nameof(KeygenLicenseResult.InvalidSignature))]
    public void TheSandboxLicenceFileIsRefusedWithTheMatchingResult(string? content, string expected)
    {
        var root = NewCopy();
        if (content is not null)
            File.WriteAllText(Path.Combine(root, KeygenLicenseFile.FileName),
                content == "unsigned" ? UnsignedFile(KeygenLicenseFile.LegacyHeader, "-----END LICENSE FILE-----") : content);
        var verifier = new KeygenLicenseFile(new byte[32], Guid.NewGuid(), Guid.NewGuid(), TimeProvider.System);

        Assert.Equal(expected, verifier.VerifyBesideApplication(root).ToString());
    }

    [Theory]
    [InlineData(0)]
    [InlineData(12_001)]
    public void ATamperedOrOversizedGrantIsRefused(int padding)
    {
        var now = DateTimeOffset.UtcNow;
        var grant = new LicenseGrant(1, "TechKit", "trial", now, now.AddDays(30), null);
        var payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(grant, LicenseProtocol.Json)) + new string(' ', padding);
        var signed = new SignedLicense(payload, Convert.ToBase64String(Enumerable.Repeat((byte)1, 64).ToArray()));

        Assert.Null(LicenseProtocol.Verify(signed, UnownedP256Key()));
    }

    /// <summary>A P-256 point found from a hash: a valid public key whose private key nobody has.</summary>
    private static byte[] UnownedP256Key()
    {
        var p = BigInteger.Parse("0FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF", NumberStyles.HexNumber);
        var b = BigInteger.Parse("05AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B", NumberStyles.HexNumber);
        for (var x = new BigInteger(SHA256.HashData("TechKit.Tests"u8), true, true) % p; ; x++)
        {
            var y2 = ((BigInteger.ModPow(x, 3, p) - 3 * x + b) % p + p) % p;
            var y = BigInteger.ModPow(y2, (p + 1) / 4, p);
            if (y * y % p != y2) continue;
            using var key = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new() { X = Fixed(x), Y = Fixed(y) } });
            return key.ExportSubjectPublicKeyInfo();
        }
        static byte[] Fixed(BigInteger value) { var bytes = value.ToByteArray(true, true); return [.. new byte[32 - bytes.Length], .. bytes]; }
    }
}
