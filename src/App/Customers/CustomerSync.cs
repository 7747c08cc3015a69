/*
 * Performs a two-way merge of two TechKit folder trees so that each ends with the union of their
 * files. Run rejects roots where one lies inside the other, then Merge walks both directories
 * together, recursing into any folder present on either side and copying files found on one side
 * only. Files present on both sides with different content keep both versions in both trees. HTML
 * device reports whose ids are marked deleted on either side are removed from both, and counters
 * feed Summary.
 */
using System.IO;
using System.Security.Cryptography;

namespace TechKit.App.Customers;

internal sealed class CustomerSync
{
    internal int Copied { get; private set; }
    internal int Conflicts { get; private set; }
    internal int Deleted { get; private set; }
    internal string Summary => $"Customer files copied: {Copied}. Conflicting versions kept: {Conflicts}. Deleted report copies removed: {Deleted}.";

    internal static CustomerSync Run(string firstRoot, string secondRoot)
    {
        var result = new CustomerSync();
        var first = new CustomerFiles(firstRoot);
        var second = new CustomerFiles(secondRoot);
        // The trailing separator keeps "C:\Kit" from matching "C:\Kit2" as a prefix while still
        // catching "C:\Kit\Sub" as nested.
        var left = Path.TrimEndingDirectorySeparator(Path.GetFullPath(firstRoot)) + Path.DirectorySeparatorChar;
        var right = Path.TrimEndingDirectorySeparator(Path.GetFullPath(secondRoot)) + Path.DirectorySeparatorChar;
        if (left.StartsWith(right, StringComparison.OrdinalIgnoreCase) || right.StartsWith(left, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Choose separate TechKit folders to sync.");
        result.Merge(first.Root, second.Root, "");
        return result;
    }

    private void Merge(string left, string right, string relative)
    {
        CustomerFiles.EnsureDirectory(left); CustomerFiles.EnsureDirectory(right);
        var names = Directory.EnumerateFileSystemEntries(left).Concat(Directory.EnumerateFileSystemEntries(right))
            .Select(Path.GetFileName).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList();
        var parts = relative.Split(Path.DirectorySeparatorChar);
        // True only for a folder exactly two levels down named Devices, such as "Acme\Devices".
        var devices = parts is [_, var subfolder] && subfolder.Equals("Devices", StringComparison.OrdinalIgnoreCase);
        // In Devices folders the .deleted entry is merged first so its markers are in place before
        // reports are checked; the stable sort keeps the other names alphabetical.
        foreach (var name in names.OrderBy(n => devices && n.Equals(".deleted", StringComparison.OrdinalIgnoreCase) ? 0 : 1))
        {
            if (CustomerFiles.Temporary(name)) continue;
            var leftPath = Path.Combine(left, name); var rightPath = Path.Combine(right, name);
            CustomerFiles.CheckPath(leftPath); CustomerFiles.CheckPath(rightPath);
            if (Directory.Exists(leftPath) || Directory.Exists(rightPath))
            {
                Merge(leftPath, rightPath, Path.Combine(relative, name)); continue;
            }
            if (devices && Path.GetExtension(name).Equals(".html", StringComparison.OrdinalIgnoreCase))
            {
                // The report id comes from the left copy.
                var entry = CustomerFiles.Parse(leftPath);
                if (entry != null && (CustomerFiles.Deleted(left, entry.Id) || CustomerFiles.Deleted(right, entry.Id)))
                {
                    // Each removed file counts, so a report present on both sides adds two.
                    foreach (var target in new[] { leftPath, rightPath }.Where(File.Exists)) { File.Delete(target); Deleted++; }
                    continue;
                }
            }
            if (!File.Exists(leftPath)) Copy(rightPath, leftPath);
            else if (!File.Exists(rightPath)) Copy(leftPath, rightPath);
            else MergeFiles(leftPath, rightPath);
        }
    }

    private void MergeFiles(string first, string second)
    {
        // The left stream stays open because its content is later written over the second file.
        using var left = File.OpenRead(first);
        bool same;
        using (var right = File.OpenRead(second))
            same = left.Length == right.Length && SHA256.HashData(left).SequenceEqual(SHA256.HashData(right));
        if (same) return;
        // The suffix is 44 characters: " (conflict ", 32 hex digits, and ")".
        var suffix = $" (conflict {Guid.NewGuid():N})"; var name = Path.GetFileNameWithoutExtension(second); var extension = Path.GetExtension(second);
        // The base name is cut so the whole name fits 255 characters, keeping at least one; with
        // ".txt" up to 207 name characters remain.
        var conflictName = name[..Math.Min(name.Length, Math.Max(1, 255 - suffix.Length - extension.Length))] + suffix + extension;
        var conflict = Path.Combine(Path.GetDirectoryName(second)!, conflictName);
        // The second side's version is renamed aside, then the second file gets the first's
        // content and the renamed copy is mirrored beside the first, so both trees hold both
        // versions; Position is reset because hashing read to the end.
        File.Move(second, conflict); left.Position = 0;
        CustomerFiles.AtomicWrite(second, output => left.CopyTo(output)); Copied++;
        Copy(conflict, Path.Combine(Path.GetDirectoryName(first)!, conflictName)); Conflicts++;
    }

    private void Copy(string from, string to)
    {
        using var input = File.OpenRead(from); CustomerFiles.AtomicWrite(to, output => input.CopyTo(output)); Copied++;
    }
}
