/*
 * Gathers a one-off description of the local machine from the registry, Environment, DriveInfo and
 * a kernel32 call, and can render it as a standalone HTML page. Every registry read and the drive
 * query fall back to "Unavailable" on expected I/O or permission errors instead of throwing.
 * Collect must run first to build the record. Html then lays out its fields in four anchored
 * sections, and every value passes through HtmlEncode.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;
using System.Text;
using TechKit.App.Responsiveness;

namespace TechKit.App.Customers;

/// <summary>A local hardware and Windows snapshot.</summary>
internal sealed record DeviceSnapshot(
    string Computer,
    string Manufacturer,
    string Model,
    string Windows,
    string Build,
    string Cpu,
    string Memory,
    string SystemDrive,
    string Capacity,
    string Free)
{
    /// <summary>Collects each local field, falling back to "Unavailable" where it cannot be read.</summary>
    internal static DeviceSnapshot Collect()
    {
        var version = Environment.OSVersion.Version;
        var edition = RegistryText(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
        // The ProductName value can still start with "Windows 10 " on builds 22000 and later, so
        // the prefix is rewritten. For example, "Windows 10 Pro" becomes "Windows 11 Pro".
        if (version.Build >= 22000 && edition.StartsWith("Windows 10 ", StringComparison.OrdinalIgnoreCase))
        {
            edition = "Windows 11 " + edition["Windows 10 ".Length..];
        }

        var revision = RegistryText(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR");
        // The update revision (UBR) is appended when it can be read. For example, build 22631 with
        // UBR 4317 gives "22631.4317", and a failed read leaves just "22631".
        var windowsBuild = revision != "Unavailable" ? $"{version.Build}.{revision}" : $"{version.Build}";
        var root = Path.GetPathRoot(Environment.SystemDirectory);
        var capacity = "Unavailable";
        var free = "Unavailable";
        try
        {
            // Only IOException and UnauthorizedAccessException keep the "Unavailable" defaults.
            // Any other exception from DriveInfo propagates to the caller.
            var drive = new DriveInfo(root!);
            capacity = GiB((ulong)drive.TotalSize);
            free = GiB((ulong)drive.AvailableFreeSpace);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }

        return new(Environment.MachineName,
            RegistryText(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer"),
            RegistryText(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName"),
            edition, windowsBuild,
            RegistryText(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString"),
            ReadMemory(), root!, capacity, free);
    }

    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern bool GetPhysicallyInstalledSystemMemory(out ulong totalMemoryInKilobytes);

    /// <summary>
    /// Physically installed memory is preferred and is reported in KiB, hence the ×1024. For
    /// example, 16777216 KiB gives "16 GiB installed". If that call fails or reports 0, the usable
    /// figure from WindowsResources is used, when it yields one.
    /// </summary>
    private static string ReadMemory() =>
        GetPhysicallyInstalledSystemMemory(out var installedKiB) && installedKiB > 0
            ? GiB(installedKiB * 1024) + " installed"
            : WindowsResources.TotalUsableMemory() is { } usableRam
                ? GiB(usableRam) + " usable by Windows"
                : "Unavailable";
    /// <summary>
    /// Bytes are divided by 2^30 and shown with at most one decimal. For example, 500107862016
    /// bytes gives "465.8 GiB".
    /// </summary>
    private static string GiB(ulong value) => $"{value / (1024.0 * 1024 * 1024):0.#} GiB";

    private static string RegistryText(string key, string value)
    {
        try
        {
            // The 64-bit view is opened explicitly, so a 32-bit process still reads the native
            // keys. A missing key, a missing value, or an empty or whitespace-only value all give
            // "Unavailable".
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var source = hive.OpenSubKey(key);
            var text = source?.GetValue(value)?.ToString()?.Trim();
            return text is { Length: > 0 } ? text : "Unavailable";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or SecurityException) { return "Unavailable"; }
    }

    /// <summary>Renders the snapshot as a standalone HTML device report with section navigation.</summary>
    internal string Html(string label, DateTimeOffset captured)
    {
        var html = new StringBuilder(
            "<!doctype html><html lang=\"en-AU\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
            $"<title>{Html(label)} · TechKit device report</title><style>body{{font:16px/1.5 system-ui,sans-serif;background:#f3f6f5;color:#182a23;max-width:54rem;margin:auto;padding:1.4rem}}" +
            "header,section{background:white;border:1px solid #ccd8d2;border-radius:10px;padding:1rem 1.4rem;margin-bottom:1rem}" +
            "h1,h2{margin:.3rem 0}nav a{display:inline-block;padding:.35rem .8rem;margin:.2rem;border:1px solid #44745f;border-radius:6px;color:#19523b}" +
            "dt{font-weight:bold}dd{margin:0 0 .5rem}a{color:#19523b}</style></head><body>" +
            $"<header id=\"top\"><h1>{Html(label)}</h1><p>TechKit device report · {Html(captured.ToString("dd MMM yyyy, h:mm tt zzz"))}</p>" +
            "<nav aria-label=\"Skip to section\">Skip to section <a href=\"#device\">Device</a><a href=\"#windows\">Windows</a><a href=\"#hardware\">Hardware</a><a href=\"#storage\">Storage</a></nav></header>");

        // Only row values are encoded. The id, title and row labels are inserted raw, so callers
        // must pass literal markup-safe text.
        static void Group(StringBuilder html, string id, string title, (string Label, string Value)[] rows)
        {
            html.Append($"<section id=\"{id}\"><h2>{title}</h2><dl>");
            foreach (var (rowLabel, rowValue) in rows) html.Append($"<dt>{rowLabel}</dt><dd>{Html(rowValue)}</dd>");
            html.Append("</dl></section>");
        }

        // These section ids must match the href targets in the header nav, or the skip links
        // break.
        Group(html, "device", "Device", [("Computer name", Computer), ("Manufacturer", Manufacturer), ("Model", Model)]);
        Group(html, "windows", "Windows", [("Edition", Windows), ("Build", Build)]);
        Group(html, "hardware", "Hardware", [("Processor", Cpu), ("RAM", Memory)]);
        Group(html, "storage", "Storage", [("System drive", SystemDrive), ("Capacity", Capacity), ("Available space", Free)]);
        // The closing link targets the header's id "top".
        return html.Append("<a href=\"#top\">Back to top</a></body></html>").ToString();
    }

    /// <summary>
    /// This static overload HTML-encodes a single string. Overload resolution separates it from the
    /// instance Html(label, captured), which uses it for every value it renders.
    /// </summary>
    internal static string Html(string value) => WebUtility.HtmlEncode(value);
}
