/*
 * Stores a few window preferences as named properties of one JSON object. Each Load method parses
 * the whole file afresh, and each Save method reads it, sets one property and writes it all back
 * indented. Nothing is cached between calls, so each call goes back to the file.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TechKit.App.Shell.WindowSettings;

/// <summary>
/// The window's own settings for this Windows user, kept in %LOCALAPPDATA%\TechKit\appsettings.json.
/// A missing or unreadable file gives the defaults; each save rewrites the file with the other
/// values kept.
/// </summary>
internal sealed class AppWindowSettingsService
{
    private readonly string path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TechKit", "appsettings.json");

    public string? LoadThemeMode() => Load()["ThemeMode"]?.GetValue<string>();

    public void SaveThemeMode(string value) => Save("ThemeMode", value);

    public string? LoadAccentTheme() => Load()["AccentTheme"]?.GetValue<string>();

    public void SaveAccentTheme(string value) => Save("AccentTheme", value);

    public string LoadBusinessName() => Load()["BusinessName"]?.GetValue<string>() ?? "";

    public void SaveBusinessName(string value) => Save("BusinessName", value ?? "");

    public bool LoadWindowsUtilitiesExpanded() => Load()["WindowsUtilitiesExpanded"]?.GetValue<bool>() ?? true;

    public void SaveWindowsUtilitiesExpanded(bool expanded) => Save("WindowsUtilitiesExpanded", expanded);

    private JsonObject Load()
    {
        try
        {
            // A file whose root is valid JSON but not an object, such as an array or a bare null,
            // also gives an empty object.
            return JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            return [];
        }
    }

    private void Save(string name, JsonNode? value)
    {
        var settings = Load();
        // Assigning replaces any property of that name; a null value is written as JSON null,
        // which the matching Load reads back as absent.
        settings[name] = value;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
