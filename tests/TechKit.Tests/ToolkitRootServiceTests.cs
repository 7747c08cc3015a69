/*
 * Tests ToolkitRootService path mapping and root matching, plus the check for the Visual C++
 * runtime. Root is a fixed path under the temp folder that these tests never create.
 */
using TechKit.App.Launcher;
using TechKit.App.Prerequisites;
using Xunit;

namespace TechKit.Tests;

public class ToolkitRootServiceTests
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "TechKit");

    [Fact]
    public void PathsUnderTheRootBecomeRelativeAndOthersStay()
    {
        var root = new ToolkitRootService(Root);
        var tool = Path.Combine(Root, "Tools", "a.exe");

        // Surrounding spaces are trimmed, and a path under the root becomes relative to it.
        Assert.Equal(Path.Combine("Tools", "a.exe"), root.MakeToolkitRelativePath(" " + tool + " ", mapOtherCopyPaths: false));
        Assert.Equal("notepad.exe", root.MakeToolkitRelativePath("notepad.exe", mapOtherCopyPaths: false));
        // A URL is returned unchanged even when paths from other copies are being mapped.
        Assert.Equal("https://example.com/x", root.MakeToolkitRelativePath("https://example.com/x", mapOtherCopyPaths: true));
        // The config file is named techkit-tools.json and sits in ApplicationRoot.
        Assert.Equal(Path.Combine(root.ApplicationRoot, "techkit-tools.json"), root.ConfigPath);
    }

    [Fact]
    public void OnlyImportsMapAnotherCopysToolkitPaths()
    {
        var root = new ToolkitRootService(Root);
        var other = Path.Combine(Path.GetTempPath(), "Other", "TechKit", "Tools", "b.exe");

        Assert.Equal(other, root.MakeToolkitRelativePath(other, mapOtherCopyPaths: false));
        // Only with mapOtherCopyPaths set does a path inside another TechKit folder's Tools map to
        // Tools\b.exe.
        Assert.Equal(Path.Combine("Tools", "b.exe"), root.MakeToolkitRelativePath(other, mapOtherCopyPaths: true));
    }

    [Fact]
    public void IsUnderRootMatchesWholeFolderNamesWithoutCase()
    {
        Assert.True(ToolkitRootService.IsUnderRoot(Path.Combine(Root, "Tools"), Root));
        Assert.True(ToolkitRootService.IsUnderRoot(Path.Combine(Root, "tools") + Path.DirectorySeparatorChar, Root.ToUpperInvariant()));
        // Root + "Other" starts with the same text as Root, but it is not a whole folder name, so
        // it is not under Root.
        Assert.False(ToolkitRootService.IsUnderRoot(Root + "Other", Root));
        // A parent of Root does not count as being under it.
        Assert.False(ToolkitRootService.IsUnderRoot(Path.GetTempPath(), Root));
    }

    [Theory]
    [InlineData("Tools/a.exe", true)]
    [InlineData("a.exe", true)]
    [InlineData("%SystemRoot%/notepad.exe", false)]
    [InlineData("ms-settings:windowsupdate", false)]
    [InlineData("https://example.com", false)]
    [InlineData("/Tools/a.exe", false)]
    public void LooksLikeRelativePathRefusesRootedLinksAndVariables(string path, bool expected)
    {
        Assert.Equal(expected, ToolkitRootService.LooksLikeRelativePath(path));
    }

    [Fact]
    public void RuntimeGateIsReadyWhenTheLicenceLibraryLoads()
    {
        var check = VisualCppRuntimeService.Check();

        // Detail is passed as the failure message so that a failing gate shows why.
        Assert.True(check.Ready, check.Detail);
    }
}
