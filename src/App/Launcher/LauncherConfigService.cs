using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TechKit.App.Launcher;

/// <summary>
/// Reads and writes the launcher menu, techkit-tools.json beside TechKit.exe: a JSON array of
/// LauncherTool trees with enum names as text. Every load adds the automatic Response entries
/// (Before repair and After repair) that the file does not already hold somewhere in its tree.
/// </summary>
internal sealed class LauncherConfigService(ToolkitRootService root)
{
    /// <summary>Hash of the menu file as last loaded or saved; null when there was no file.</summary>
    private byte[]? knownHash;

    public string ConfigPath => root.ConfigPath;

    /// <summary>A missing menu file gives only the Response entries.</summary>
    public IReadOnlyList<LauncherTool> LoadTools()
    {
        var bytes = File.Exists(ConfigPath) ? File.ReadAllBytes(ConfigPath) : null;
        var tools = bytes is null ? [] : Deserialize(bytes);
        knownHash = bytes is null ? null : SHA256.HashData(bytes);
        AddMissingResponseShortcuts(tools);
        return tools;
    }

    /// <summary>Reads another menu file as it is, for import and sync.</summary>
    public IReadOnlyList<LauncherTool> LoadToolsFromFile(string path) => Deserialize(File.ReadAllBytes(path));

    public void SaveTools(IEnumerable<LauncherTool> tools) => knownHash = Write(ConfigPath, tools);

    /// <summary>Writing over the menu file itself (an export to its own place) counts as a save.</summary>
    public void SaveToolsTo(string path, IEnumerable<LauncherTool> tools)
    {
        var hash = Write(path, tools);
        if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(ConfigPath), StringComparison.OrdinalIgnoreCase))
            knownHash = hash;
    }

    /// <summary>
    /// Saves the menu with its groups' current expansion unless the file on disk is no longer the
    /// one last loaded or saved here; then nothing is written and the result is false.
    /// </summary>
    public bool TrySaveGroupExpansion(IEnumerable<LauncherTool> tools)
    {
        var current = File.Exists(ConfigPath) ? SHA256.HashData(File.ReadAllBytes(ConfigPath)) : null;
        var unchanged = current is null || knownHash is null ? current == knownHash : current.AsSpan().SequenceEqual(knownHash);
        if (!unchanged)
            return false;
        SaveTools(tools);
        return true;
    }

    private static List<LauncherTool> Deserialize(byte[] bytes) =>
        JsonSerializer.Deserialize(bytes, LauncherJsonContext.Default.ListLauncherTool) ?? [];

    /// <summary>
    /// Writes beside the target and then moves over it, so a failed write leaves the old file
    /// whole. Returns the hash of what was written.
    /// </summary>
    private static byte[] Write(string path, IEnumerable<LauncherTool> tools)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(tools.ToList(), LauncherJsonContext.Default.ListLauncherTool);
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporaryPath, bytes);
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            File.Delete(temporaryPath);
        }
        return SHA256.HashData(bytes);
    }

    private static void AddMissingResponseShortcuts(List<LauncherTool> tools)
    {
        var present = tools.SelectMany(Flatten).Select(tool => tool.ResponseShortcut).ToHashSet();
        var sortOrder = tools.Count > 0 ? tools.Max(tool => tool.SortOrder) : 0;
        foreach (var (mode, title, icon, notes) in new[]
        {
            (ResponseShortcutMode.BeforeRepair, "Before repair", "BR", "Run the responsiveness check before the repair."),
            (ResponseShortcutMode.AfterRepair, "After repair", "AR", "Run the responsiveness check after the repair and compare.")
        })
        {
            if (present.Contains(mode))
                continue;
            sortOrder += 10;
            tools.Add(new LauncherTool { Title = title, BuiltInIcon = icon, Notes = notes, SortOrder = sortOrder, ResponseShortcut = mode });
        }
    }

    private static IEnumerable<LauncherTool> Flatten(LauncherTool tool) => tool.Children.SelectMany(Flatten).Prepend(tool);
}

/// <summary>Source-generated, so the menu is read without reflecting over LauncherTool's WPF members.</summary>
[JsonSourceGenerationOptions(WriteIndented = true, UseStringEnumConverter = true)]
[JsonSerializable(typeof(List<LauncherTool>))]
internal sealed partial class LauncherJsonContext : JsonSerializerContext;
