/*
 * Stores per-customer notes and device reports as files under a Customers folder in the toolkit
 * root, with one subfolder per customer holding Notes and Devices. File names encode a timestamp,
 * a GUID and a cleaned label, and Parse reads them back into CustomerEntry records for listing.
 * Paths are checked for links before use, and writes go to a temp file that is then moved into
 * place. Deleting a device report first writes a marker under .deleted, and Entries hides any
 * report that has a marker.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TechKit.App.Customers;

/// <summary>Stored customer file metadata.</summary>
internal sealed record CustomerEntry(string File, string Label, DateTime Captured, Guid Id)
{
    /// <summary>
    /// No culture is passed, so month names and the AM/PM marker follow the current culture.
    /// </summary>
    public string DateLabel => Captured.ToString("dd MMM yyyy, h:mm tt");
    public string Summary => DateLabel + " · " + Label;
}

/// <summary>Storage for per-customer notes and device reports.</summary>
internal sealed class CustomerFiles
{
    /// <summary>
    /// Seven fractional digits keep entries from the same second distinct. EntryName and Parse
    /// share this format, so changing it makes existing files unparseable.
    /// </summary>
    private const string Stamp = "yyyyMMdd-HHmmss-fffffff";
    /// <summary>
    /// A valid deletion marker holds exactly this text followed by the GUID in N form.
    /// </summary>
    private const string MarkerText = "TechKit device report deleted ";
    /// <summary>
    /// Matches Windows device names on their own or before a dot. For example, "com1" and "Con.txt"
    /// match, while "Contoso" does not because a dot or the end must follow the name.
    /// </summary>
    private static readonly Regex Reserved = new(@"^(CON|PRN|AUX|NUL|CONIN\$|CONOUT\$|(?:LPT|COM)[0-9¹²³])(?:\.|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public CustomerFiles(string toolkitRoot) => Root = Path.GetFullPath(Path.Combine(toolkitRoot, "Customers"));

    internal string Root { get; }

    /// <summary>
    /// Checks every folder from the file's directory up to the drive root, then the item itself.
    /// </summary>
    internal static void CheckPath(string path)
    {
        var file = new FileInfo(Path.GetFullPath(path));
        for (var folder = file.Directory; folder != null; folder = folder.Parent) RejectLink(folder);
        RejectLink(file);
    }

    private static void RejectLink(FileSystemInfo item)
    {
        // A missing item reports Attributes as -1, where every bit is set and would falsely match
        // ReparsePoint, so that value is excluded and not-yet-created paths pass.
        if (item.LinkTarget != null || item.Attributes != (FileAttributes)(-1) && item.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("Customer files cannot be accessed through a link: " + item.FullName);
    }

    internal static void EnsureDirectory(string path)
    {
        CheckPath(path);
        Directory.CreateDirectory(path);
    }

    internal string Folder(string customer)
    {
        // Rejects blank names, surrounding whitespace, a trailing dot, invalid characters and
        // reserved device names.
        if (string.IsNullOrWhiteSpace(customer) || customer != customer.Trim() || customer.EndsWith('.') ||
            customer.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Reserved.IsMatch(customer))
        {
            throw new ArgumentException("Enter a valid Windows folder name for the customer.");
        }
        var folder = Path.Combine(Root, customer);
        CheckPath(folder);
        return folder;
    }

    internal List<string> Customers()
    {
        EnsureDirectory(Root);
        // Link folders are skipped here instead of throwing.
        return new DirectoryInfo(Root).EnumerateDirectories()
            .Where(folder => !folder.Attributes.HasFlag(FileAttributes.ReparsePoint))
            .Select(folder => folder.Name)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    internal void Add(string customer) => EnsureDirectory(Folder(customer));

    private static string SafeLabel(string label)
    {
        // Invalid characters become '-', and the label is cut to 60 characters before trimming, so
        // "a/b" becomes "a-b". The result can be empty.
        var cleaned = new string(label.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).Take(60).ToArray());
        return cleaned.Trim().TrimEnd('.');
    }

    private static string EntryName(DateTimeOffset now, Guid id, string label, string extension) =>
        $"{now.ToString(Stamp, CultureInfo.InvariantCulture)}_{id:N}_{SafeLabel(label)}{extension}";

    internal static CustomerEntry? Parse(string path)
    {
        // Splitting into at most three parts lets the label keep underscores, so
        // "stamp_guid_my_label" yields the label "my_label". Names that fail to parse return null
        // and are dropped by Entries.
        var parts = Path.GetFileNameWithoutExtension(path).Split('_', 3);
        return parts.Length == 3 &&
            DateTime.TryParseExact(parts[0], Stamp, CultureInfo.InvariantCulture, DateTimeStyles.None, out var captured) &&
            Guid.TryParseExact(parts[1], "N", out var guid)
            ? new CustomerEntry(path, parts[2], captured, guid)
            : null;
    }

    internal List<CustomerEntry> Entries(string customer, bool reports)
    {
        var dir = Path.Combine(Folder(customer), reports ? "Devices" : "Notes");
        CheckPath(dir);
        // A missing folder gives an empty list without creating it.
        if (!Directory.Exists(dir)) return [];
        return new DirectoryInfo(dir).EnumerateFiles(reports ? "*.html" : "*.txt")
            .Where(file => !file.Attributes.HasFlag(FileAttributes.ReparsePoint))
            .Select(file => Parse(file.FullName))
            .OfType<CustomerEntry>()
            .Where(entry => !reports || !Deleted(dir, entry.Id))
            .OrderByDescending(entry => entry.Captured)
            .ThenBy(entry => entry.File, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    internal string SaveNote(string customer, string device, string issue, string work, string followUp)
    {
        // At least one of issue, work or follow-up is required; the device may be blank.
        if (new[] { issue, work, followUp }.All(string.IsNullOrWhiteSpace))
            throw new ArgumentException("Enter a note, issue or follow-up first.");
        var now = DateTimeOffset.Now;
        var text = new StringBuilder().AppendLine(now.ToString("dd MMM yyyy, h:mm:ss tt zzz"))
            .AppendLine($"Device: {device.Trim()}");
        if (!string.IsNullOrWhiteSpace(issue)) text.AppendLine($"Issue: {issue.Trim()}");
        if (!string.IsNullOrWhiteSpace(work)) text.AppendLine().AppendLine(work.Trim());
        if (!string.IsNullOrWhiteSpace(followUp)) text.AppendLine().AppendLine($"Follow-up: {followUp.Trim()}");
        // The label is the issue, otherwise the first line of the work text, otherwise
        // "Follow-up".
        var label = string.IsNullOrWhiteSpace(issue) ? work.Trim().Split('\n')[0].TrimEnd('\r') : issue;
        if (string.IsNullOrWhiteSpace(label)) label = "Follow-up";
        var file = Path.Combine(Folder(customer), "Notes", EntryName(now, Guid.NewGuid(), label, ".txt"));
        WriteText(file, text.ToString());
        return file;
    }

    internal string SaveReport(string customer, DeviceSnapshot snapshot, string? label)
    {
        var now = DateTimeOffset.Now;
        // Falls back to the snapshot's computer name.
        if (string.IsNullOrWhiteSpace(label)) label = snapshot.Computer;
        var file = Path.Combine(Folder(customer), "Devices", EntryName(now, Guid.NewGuid(), label, ".html"));
        WriteText(file, snapshot.Html(label, now));
        return file;
    }

    private static string Marker(string devices, Guid id) => Path.Combine(devices, ".deleted", $"{id:N}.txt");

    internal static bool Deleted(string devices, Guid id)
    {
        var marker = Marker(devices, id);
        CheckPath(marker);
        if (!File.Exists(marker)) return false;
        // The size is checked before reading, so an oversized marker is rejected without loading
        // it.
        if (new FileInfo(marker).Length > 128 || File.ReadAllText(marker) != MarkerText + id.ToString("N"))
            throw new IOException("Invalid device report deletion record: " + marker);
        return true;
    }

    internal void DeleteReport(string customer, CustomerEntry entry)
    {
        var devices = Path.Combine(Folder(customer), "Devices");
        CheckPath(entry.File);
        // The entry must sit directly in this customer's Devices folder, be .html, and carry a
        // file name whose GUID equals entry.Id.
        if (!string.Equals(Path.GetDirectoryName(entry.File), devices, StringComparison.OrdinalIgnoreCase) ||
            !Path.GetExtension(entry.File).Equals(".html", StringComparison.OrdinalIgnoreCase) ||
            Parse(entry.File)?.Id != entry.Id)
        {
            throw new ArgumentException("Select a device report for this customer.");
        }
        // The marker is written before the delete, so if File.Delete fails the report stays hidden
        // from Entries.
        if (!Deleted(devices, entry.Id)) WriteText(Marker(devices, entry.Id), MarkerText + entry.Id.ToString("N"));
        File.Delete(entry.File);
    }

    /// <summary>
    /// Recognises the temp names AtomicWrite creates: 9 prefix characters, 32 hex digits and
    /// ".tmp", for 45 characters in total.
    /// </summary>
    internal static bool Temporary(string name) =>
        name.StartsWith(".techkit-", StringComparison.OrdinalIgnoreCase) &&
        name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) &&
        name.Length == 45 &&
        Guid.TryParseExact(name[9..41], "N", out _);

    internal static void AtomicWrite(string file, Action<Stream> write)
    {
        var folder = Path.GetDirectoryName(file)!;
        EnsureDirectory(folder);
        CheckPath(file);
        var temp = Path.Combine(folder, $".techkit-{Guid.NewGuid():N}.tmp");
        // CreateNew throws if the temp name already exists.
        var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        try
        {
            using (stream)
            {
                write(stream);
                // Flush(true) pushes the data to disk before the move makes the file visible.
                stream.Flush(true);
            }
            // File.Move without overwrite throws if the target exists. After a successful move,
            // the finally block has no temp file left to remove.
            File.Move(temp, file);
        }
        finally { File.Delete(temp); }
    }

    private static void WriteText(string file, string text) =>
        AtomicWrite(file, stream => stream.Write(Encoding.UTF8.GetBytes(text)));
}
