namespace TechKit.Tests;

/// <summary>PowerShell 7 (the dotnet global tool), which the script tests run the embedded scripts with.</summary>
internal static class PowerShell
{
    public static string Path { get; } = (Environment.GetEnvironmentVariable("PATH") ?? "")
        .Split(System.IO.Path.PathSeparator)
        .Append(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet", "tools"))
        .Select(folder => System.IO.Path.Combine(folder, OperatingSystem.IsWindows() ? "pwsh.exe" : "pwsh"))
        .FirstOrDefault(File.Exists) ?? "pwsh";
}
