/*
 * Tests the launcher's menu storage, icon-location parsing and tool path checks. xUnit builds a
 * new instance for each test, so the constructor and Dispose give every test its own empty
 * temporary folder as the toolkit root. A test that loads before saving therefore sees no config
 * file. LauncherConfigService and ToolLaunchService are both built over a ToolkitRootService
 * pointing at that folder, so saved JSON and relative tool paths land inside it.
 */
using System.Reflection;
using TechKit.App.Launcher;
using Xunit;

namespace TechKit.Tests;

public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so each test instance gets a folder name
    /// of its own.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "TechKit-LauncherTests-" + Guid.NewGuid().ToString("N"));

    public LauncherTests() => Directory.CreateDirectory(root);

    /// <summary>
    /// The delete is recursive because tests leave a config file and a Tools subfolder behind.
    /// </summary>
    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public void MenuIsSavedAndLoadedBackWithoutComputedProperties()
    {
        var config = new LauncherConfigService(new ToolkitRootService(root));
        // SortOrder values 10 to 40 set the top-level order that the loaded list is checked
        // against.
        var group = new LauncherTool { Title = "Disk", Kind = LauncherItemKind.Group, IsExpanded = true, SortOrder = 10 };
        group.Children.Add(new LauncherTool { Title = "Crystal", Path = "Tools/crystal.exe", Arguments = "/x", Tags = ["disk"] });
        group.Children.Add(new LauncherTool { Title = "Snip", Kind = LauncherItemKind.WindowsApp, Path = "SnippingTool.exe" });
        var hidden = new LauncherTool { Title = "Old", Path = "old.exe", IsHidden = true, SortOrder = 20 };
        var before = new LauncherTool { Title = "Before repair", ResponseShortcut = ResponseShortcutMode.BeforeRepair, SortOrder = 30 };
        var after = new LauncherTool { Title = "After repair", ResponseShortcut = ResponseShortcutMode.AfterRepair, SortOrder = 40 };

        // The raw JSON is read back below, so the checks cover what SaveTools writes as well as
        // what LoadTools rebuilds.
        config.SaveTools([group, hidden, before, after]);
        var json = File.ReadAllText(config.ConfigPath);
        var loaded = config.LoadTools();

        // Quoting each name makes the match a JSON key, so a title or path that merely contains
        // the word cannot trip it.
        foreach (var computed in new[] { "DisplayPath", "IsLaunchable", "PathStatus", "IsPathMissing", "ResolvedIcon", "IsSelected", "HasChildren" })
            Assert.DoesNotContain($"\"{computed}\"", json);
        // Six items are saved, yet exactly one "IsExpanded" key is expected: the one for the
        // expanded group.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(json, "\"IsExpanded\""));
        // The shortcut mode must be written as its enum name, with a space after the colon.
        Assert.Contains("\"ResponseShortcut\": \"BeforeRepair\"", json);
        // Both response shortcuts are already in the saved menu, so loading adds nothing and the
        // four items keep their saved order.
        Assert.Equal(["Disk", "Old", "Before repair", "After repair"], loaded.Select(tool => tool.Title));
        Assert.True(loaded[0].IsExpanded);
        Assert.Equal([LauncherItemKind.Tool, LauncherItemKind.WindowsApp], loaded[0].Children.Select(tool => tool.Kind));
        // DisplayPath joins Path and Arguments with one space: "Tools/crystal.exe" + " " + "/x".
        Assert.Equal("Tools/crystal.exe /x", loaded[0].Children[0].DisplayPath);
        Assert.Equal(["disk"], loaded[0].Children[0].Tags);
        Assert.True(loaded[1].IsHidden);
        Assert.Equal(ResponseShortcutMode.AfterRepair, loaded[3].ResponseShortcut);
    }

    [Fact]
    public void LoadingAddsOnlyTheResponseShortcutsTheMenuLacks()
    {
        var config = new LauncherConfigService(new ToolkitRootService(root));
        // With no config file yet, LoadTools returns the two response shortcuts, BeforeRepair then
        // AfterRepair.
        Assert.Equal([ResponseShortcutMode.BeforeRepair, ResponseShortcutMode.AfterRepair], config.LoadTools().Select(tool => tool.ResponseShortcut));

        var group = new LauncherTool { Title = "Response", Kind = LauncherItemKind.Group, SortOrder = 50 };
        // The AfterRepair shortcut sits inside a group, so finding it requires searching children
        // as well as top-level items.
        group.Children.Add(new LauncherTool { Title = "After", ResponseShortcut = ResponseShortcutMode.AfterRepair });
        config.SaveTools([group]);
        var loaded = config.LoadTools();

        // Only the lacking BeforeRepair shortcut is added, giving the group plus one new item.
        Assert.Equal(2, loaded.Count);
        Assert.Equal(ResponseShortcutMode.BeforeRepair, loaded[1].ResponseShortcut);
        // The added item's SortOrder is 60, ten past the group's 50, so it sorts after the
        // existing menu.
        Assert.Equal(60, loaded[1].SortOrder);
    }

    [Fact]
    public void GroupExpansionIsNotSavedOverAMenuChangedOnDisk()
    {
        var config = new LauncherConfigService(new ToolkitRootService(root));
        var tools = config.LoadTools();
        // The first save has nothing on disk to conflict with, so it succeeds.
        Assert.True(config.TrySaveGroupExpansion(tools));

        // Rewriting the file makes the menu on disk differ from the one that was loaded.
        File.WriteAllText(config.ConfigPath, "[]");

        // The refused save must leave the other writer's content in place byte for byte.
        Assert.False(config.TrySaveGroupExpansion(tools));
        Assert.Equal("[]", File.ReadAllText(config.ConfigPath));
    }

    /// <summary>
    /// The cases cover a negative index after the last comma, a quoted path with spaces around it,
    /// and a comma followed by text that is not a number, which stays in the path with index 0.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Windows\System32\imageres.dll,-3", @"C:\Windows\System32\imageres.dll", -3)]
    [InlineData(@" ""C:\Tools\a.exe"" , 2", @"C:\Tools\a.exe", 2)]
    [InlineData(@"Tools\a,b.ico", @"Tools\a,b.ico", 0)]
    public void IconLocationsParseTheirIndex(string value, string path, int index)
    {
        var location = IconLocation.Parse(value);

        Assert.Equal(new IconLocation(path, index), location);
        // Format writes the path and index with a comma and no quotes, even for the path that had
        // quotes on input.
        Assert.Equal(path + "," + index, IconLocation.Format(path, index));
    }

    [Fact]
    public void IconLocationOfBlankTextIsNull()
    {
        // Both a blank value and an empty path before the comma give null, even when an index is
        // present.
        Assert.Null(IconLocation.Parse(" "));
        Assert.Null(IconLocation.Parse(",1"));
    }

    [Fact]
    public void RelativePathsResolveUnderTheToolkitRootAndReportWhetherTheyAreMissing()
    {
        var launcher = new ToolLaunchService(new ToolkitRootService(root));
        Directory.CreateDirectory(Path.Combine(root, "Tools"));
        File.WriteAllText(Path.Combine(root, "Tools", "a.exe"), "");
        var present = new LauncherTool { Title = "A", Path = "Tools/a.exe" };
        var missing = new LauncherTool { Title = "B", Path = "Tools/b.exe" };
        var windows = new LauncherTool { Title = "Cmd", Path = "cmd.exe" };
        var settings = new LauncherTool { Title = "Update", Kind = LauncherItemKind.WindowsApp, Path = "ms-settings:windowsupdate" };

        // Surrounding spaces are trimmed, and the forward-slash path is rebuilt under the root
        // with the platform separator.
        Assert.Equal(Path.Combine(root, "Tools", "a.exe"), launcher.ResolvePortablePath(" Tools/a.exe "));
        // A bare file name is returned unchanged rather than placed under the root.
        Assert.Equal("cmd.exe", launcher.ResolvePortablePath("cmd.exe"));
        Assert.False(launcher.IsPathMissing(present));
        Assert.Equal("Found: " + Path.Combine(root, "Tools", "a.exe"), launcher.GetPathStatus(present));
        Assert.True(launcher.IsPathMissing(missing));
        Assert.Equal("Missing: " + Path.Combine(root, "Tools", "b.exe"), launcher.GetPathStatus(missing));
        // A bare name such as cmd.exe is not reported missing, even though no such file exists in
        // the root.
        Assert.False(launcher.IsPathMissing(windows));
        // A WindowsApp item with an ms-settings link is not checked against the disk.
        Assert.False(launcher.IsPathMissing(settings));
        Assert.StartsWith("Windows link", launcher.GetPathStatus(settings));
        // Running a tool whose file is missing returns a failed result.
        Assert.False(launcher.Run(missing, forceAdmin: false).Succeeded);
    }

    [Fact]
    public void AnEvidenceScriptThisCopyLacksIsNotMissingAndRunsTheEmbeddedCopy()
    {
        var toolkit = new ToolkitRootService(root);
        var launcher = new ToolLaunchService(toolkit);
        var script = new LauncherTool { Title = "Processes", Path = "Scripts/Evidence/List-RunningProcesses.ps1", Arguments = "-Days 7" };
        var elsewhere = new LauncherTool { Title = "Copied", Path = "Tools/List-RunningProcesses.ps1" };
        // This is where the script would sit under the root; the test never creates it.
        var loose = launcher.ResolvePortablePath(script.Path);

        Assert.False(File.Exists(loose));
        // The path is not reported missing because an embedded script has the same file name under
        // Scripts/Evidence.
        Assert.False(launcher.IsPathMissing(script));
        Assert.Equal("Runs TechKit's built-in copy of List-RunningProcesses.ps1.", launcher.GetPathStatus(script));
        // The same file name in another folder gets no embedded fallback and is reported missing.
        Assert.True(launcher.IsPathMissing(elsewhere));
        // Run starts the staged copy of the matched name, with the item's own options.
        var (fileName, arguments) = ((string, string))typeof(ToolLaunchService).GetMethod("GetCommand", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [loose, script.Arguments])!;
        // GetCommand is private and static, so it is called by reflection to build the same file
        // name and arguments that Run would start.
        var match = EmbeddedEvidenceScripts.MatchLauncherCommand(fileName, arguments, toolkit);
        // The "options" group keeps the leading space, so the item's arguments are passed through
        // as " -Days 7".
        Assert.Equal(("List-RunningProcesses.ps1", " -Days 7"), (Path.GetFileName(match.Groups["path"].Value), match.Groups["options"].Value));
    }
}
