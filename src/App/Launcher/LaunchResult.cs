namespace TechKit.App.Launcher;

/// <summary>Process start result</summary>
public sealed record LaunchResult(bool Succeeded, string Message)
{
    /// <summary>Creates a successful result</summary>
    public static LaunchResult Ok(string message) => new(true, message);

    /// <summary>Creates a failed result</summary>
    public static LaunchResult Fail(string message) => new(false, message);
}
