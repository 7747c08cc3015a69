/*
 * Holds one app launch as an immutable value with value-based equality.
 */
namespace TechKit.App.Responsiveness;

/// <summary>
/// Pid is nullable, so a launch may carry no process id.
/// </summary>
public sealed record AppLaunch(string Kind, int? Pid, string Executable);
