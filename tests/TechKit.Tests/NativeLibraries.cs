using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TechKit.Tests;

/// <summary>
/// The program asks for libsodium by its Windows file name. Here the same library comes from the
/// libsodium package under its own platform name.
/// </summary>
internal static class NativeLibraries
{
    [ModuleInitializer]
    internal static void MapLibsodium()
    {
        NativeLibrary.SetDllImportResolver(typeof(TechKit.Licensing.KeygenLicenseFile).Assembly, (name, assembly, searchPath) =>
            name == "libsodium.dll" && !OperatingSystem.IsWindows()
                ? NativeLibrary.Load("libsodium", assembly, DllImportSearchPath.AssemblyDirectory)
                : IntPtr.Zero);
    }
}
