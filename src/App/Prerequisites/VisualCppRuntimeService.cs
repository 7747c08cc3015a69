/*
 * Works out why licence verification cannot load, and installs the x64 Visual C++ runtime through
 * an embedded PowerShell script. Check sets its second flag only when the runtime DLL itself will
 * not load. InstallAsync runs the script in a separate PowerShell process, reports its STATUS
 * lines as progress, and builds its result from the exit code and output.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using TechKit.App.CommonRepairs;
using TechKit.App.Launcher;

namespace TechKit.App.Prerequisites;

internal sealed record RuntimeInstallResult(bool Completed, bool RestartRequired, string Detail);

internal sealed class VisualCppRuntimeService
{
    internal static RuntimeCheck Check()
    {
        if (TechKit.Licensing.KeygenLicenseFile.VerificationAvailable(out string detail))
            return new RuntimeCheck(true, false, "The licence verification library loads successfully.");

        // Non-x64 processes are not offered an install, because the installer used here is the x64
        // package.
        if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
            return new RuntimeCheck(false, false, "This build requires an x64 licence verification library. " + detail);

        string path = Path.Combine(Environment.SystemDirectory, "vcruntime140.dll");
        try
        {
            // If System32's vcruntime140.dll loads, the runtime is present, so the module is freed
            // and the fault is reported against the licence library.
            if (NativeLibrary.TryLoad(path, out nint module))
            {
                NativeLibrary.Free(module);
                return new RuntimeCheck(false, false, "Microsoft Visual C++ loads, but TechKit's licence verification library does not. Restore the complete TechKit copy and check whether security software blocked a file. No licence expiry has been established. " + detail);
            }
        }
        catch (DllNotFoundException) { }
        catch (BadImageFormatException) { }
        return new RuntimeCheck(false, true, "Microsoft Visual C++ Runtime (x64) is missing or cannot be loaded on this PC. TechKit needs it to verify your licence. This is a runtime problem, not a licence-expiry result.");
    }

    internal async Task<RuntimeInstallResult> InstallAsync(IProgress<string> progress)
    {
        string script;
        using (Stream stream = typeof(VisualCppRuntimeService).Assembly.GetManifestResourceStream("TechKit.Prerequisites.Install-VisualCppRuntime.ps1")
            ?? throw new IOException("The runtime setup component is missing."))
        using (StreamReader reader = new(stream))
            script = reader.ReadToEnd();

        using Process process = new() { StartInfo = EmbeddedRepairScript.CreateStartInfo() };
        ToolkitRootService root = new();
        // The toolkit's Tools\Prerequisites copy is preferred; the fallback in the application
        // folder is used without checking that it exists.
        string installer = Path.Combine(root.ToolkitRoot, "Tools", "Prerequisites", "vc_redist.x64.exe"); if (!File.Exists(installer)) installer = Path.Combine(AppContext.BaseDirectory, "Prerequisites", "vc_redist.x64.exe");
        process.Start();
        // Both output streams are read while the script is sent and run, so a full pipe cannot
        // stall the process.
        Task<string> errors = process.StandardError.ReadToEndAsync();
        List<string> output = [];
        Task readOutput = ReadStatusesAsync();
        await EmbeddedRepairScript.SendAsync(process, script, new Dictionary<string, object> { ["CachedInstaller"] = installer });
        await process.WaitForExitAsync();
        await readOutput;
        string error = await errors;
        // Only this exact line marks a restart as required; on failure, stderr is reported, or the
        // last five output lines if stderr is blank.
        bool required = output.Contains("RESULT:RestartRequired=True");
        return new RuntimeInstallResult(
            process.ExitCode == 0,
            required,
            process.ExitCode == 0
                ? required ? "Microsoft setup completed. Windows reports that a restart is required." : "Microsoft setup completed."
                : "Runtime setup did not complete. " + (string.IsNullOrWhiteSpace(error) ? string.Join(Environment.NewLine, output.TakeLast(5)) : error.Trim()));
        async Task ReadStatusesAsync()
        {
            while (await process.StandardOutput.ReadLineAsync() is { } line)
            {
                output.Add(line);
                // STATUS: lines are reported without their 7-character prefix and then trimmed;
                // every line is kept for the failure detail.
                if (line.StartsWith("STATUS:", StringComparison.Ordinal)) progress.Report(line[7..].Trim());
            }
        }
    }
}
