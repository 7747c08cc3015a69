/*
 * Builds hashed licence identities from the PC hardware, the Windows installation, or the USB
 * drive the application runs from. Desktop tries the motherboard UUID through WMI first and falls
 * back to the installation ID that LicenseManager reads. Each fingerprint is the SHA-256 hex of a
 * versioned prefix plus the raw value, so the raw serial or UUID never appears in the result. Usb
 * follows the logical disk to its partitions and then to its physical drives. It accepts only a
 * single USB disk with a usable serial, and any failure or ambiguity yields Unknown with
 * Identifiable false.
 */
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace TechKit.Licensing;

/// <summary>Stable desktop installation or USB hardware identity, with no personal fields.</summary>
internal sealed record LicenseIdentity(string? Fingerprint, bool Identifiable, string Detail, bool HardwareBound = false)
{
    /// <summary>Returns a filesystem-independent SHA-256 hash for constrained identity strings.</summary>
    internal static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>Rejects missing, blank, and known placeholder drive serials.</summary>
    internal static bool UsableSerial(string? value)
    {
        // A null value becomes empty and fails the length check.
        var serial = (value ?? "").Trim().ToUpperInvariant();
        // The serial needs at least four characters, at least one letter or digit, and at least
        // two distinct characters, so "AAAA" fails. Any serial containing a listed placeholder
        // also fails, so "UNKNOWN123" is rejected.
        return serial.Length >= 4 && serial.Any(char.IsLetterOrDigit) && serial.Distinct().Count() > 1 &&
            !new[] { "UNKNOWN", "NONE", "N/A", "DEFAULT", "TO BE FILLED", "123456", "012345", "SERIALNUMBER" }.Any(serial.Contains);
    }

    /// <summary>Returns the physical PC identity, falling back to the Windows installation identity.</summary>
    internal static LicenseIdentity Desktop()
    {
        var pc = PhysicalPc();
        if (pc.Fingerprint is not null) return pc;
        var installationId = LicenseManager.ReadInstallationId();
        // When no installation ID is available, the fingerprint is null and Identifiable is false,
        // but Detail still carries the installation message.
        return new(installationId is null ? null : "desktop-" + Hash("techkit-pc-install-v1:" + installationId),
            installationId is not null, "Bound to this Windows installation. Reinstalling Windows may require a support reset.");
    }

    /// <summary>Returns the motherboard UUID used to prevent offline start of a second trial on this PC.</summary>
    internal static LicenseIdentity PhysicalPc()
    {
        try
        {
            using var baseboard = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
            using var products = baseboard.Get();
            foreach (ManagementObject product in products)
                using (product)
                {
                    // The all-zero and all-F UUIDs are rejected, and the first product with any
                    // other parseable UUID is returned. Only this path sets HardwareBound.
                    if (Guid.TryParse(product["UUID"]?.ToString(), out var uuid) &&
                        uuid != Guid.Empty && uuid != Guid.Parse("ffffffff-ffff-ffff-ffff-ffffffffffff"))
                        return new("desktop-" + Hash("techkit-pc-v1:" + uuid.ToString("D")), true,
                            "Bound to this technician PC.", true);
                }
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException) { }
        // Reached when no product yields an accepted UUID or one of the listed WMI errors is
        // thrown.
        return new(null, false, "A dependable PC hardware ID could not be read. Contact TechKit support to start or recover your trial.");
    }

    /// <summary>Returns the parent USB disk identity and whether Windows identifies it as removable USB storage.</summary>
    internal static LicenseIdentity Usb(string applicationRoot)
    {
        try
        {
            // For example, "E:\TechKit" has the root "E:\", which trims to "E:". A UNC root fails
            // the two-character drive-letter check below.
            var letter = Path.GetPathRoot(Path.GetFullPath(applicationRoot))!.TrimEnd('\\');
            if (letter.Length != 2 || letter[1] != ':') return Unknown;
            using var volume = new ManagementObject($"Win32_LogicalDisk.DeviceID='{letter}'");
            using var partitions = volume.GetRelated("Win32_DiskPartition");
            // Holds distinct disk indexes, so several partitions of one disk count once.
            var disks = new HashSet<uint>();
            string? result = null;
            foreach (ManagementObject partition in partitions)
                using (partition)
                using (var drives = partition.GetRelated("Win32_DiskDrive"))
                    foreach (ManagementObject drive in drives)
                        using (drive)
                        {
                            var diskNumber = Convert.ToUInt32(drive["Index"]);
                            if (!disks.Add(diskNumber)) continue;
                            var usb = string.Equals(drive["InterfaceType"]?.ToString(), "USB", StringComparison.OrdinalIgnoreCase);
                            // When the interface is not reported as USB, a Storage-namespace
                            // BusType of 7 also marks the disk as USB here.
                            if (!usb)
                            {
                                using var storageSearcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage",
                                    $"SELECT BusType FROM MSFT_Disk WHERE Number={diskNumber}");
                                using var storageDisks = storageSearcher.Get();
                                foreach (ManagementObject storageDisk in storageDisks)
                                    using (storageDisk) usb |= Convert.ToUInt16(storageDisk["BusType"]) == 7;
                            }
                            var serial = ((drive["SerialNumber"]?.ToString() ?? "").Trim().ToUpperInvariant());
                            // A single non-USB disk or unusable serial makes the whole volume
                            // Unknown at once.
                            if (!usb || !UsableSerial(serial)) return Unknown;
                            result = "usb-" + Hash("techkit-usb-v1:" + serial);
                        }
            // A volume spanning more than one physical disk is Unknown even when every disk
            // passed.
            return disks.Count == 1 && result is not null
                ? new(result, true, "Hardware serial available. Keygen counts distinct reported drive serials, across PCs and ports. Duplicate or spoofed serials cannot be distinguished.")
                : Unknown;
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or IOException or ArgumentException or System.Runtime.InteropServices.COMException or System.Security.SecurityException) { }
        return Unknown;
    }

    /// <summary>
    /// Builds a new instance on each access.
    /// </summary>
    private static LicenseIdentity Unknown => new(null, false,
        "No dependable USB hardware serial is available. Offline use remains valid until the certificate expires. Only an uncounted copy identity can be registered; physical sticks and copied sticks cannot be counted reliably. No customer PC is registered.");
}
