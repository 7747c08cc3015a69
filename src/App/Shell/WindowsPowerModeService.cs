using Microsoft.Win32;

namespace TechKit.App.Shell;

/// <summary>
/// Reads the Windows power mode (the overlay on the active power plan) that Settings shows for
/// plugged in and on battery. A side that Windows does not record gives null.
/// </summary>
internal sealed class WindowsPowerModeService
{
    private const string PowerSchemesKey = @"SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes";

    public WindowsPowerMode? GetAcMode() => ReadOverlay("ActiveOverlayAcPowerScheme");

    public WindowsPowerMode? GetDcMode() => ReadOverlay("ActiveOverlayDcPowerScheme");

    public static string Describe(WindowsPowerMode? mode) => mode switch
    {
        WindowsPowerMode.BestPowerEfficiency => "Best power efficiency",
        WindowsPowerMode.Balanced => "Balanced",
        WindowsPowerMode.BestPerformance => "Best performance",
        _ => "not available"
    };

    private static WindowsPowerMode? ReadOverlay(string valueName)
    {
        using var key = Registry.LocalMachine.OpenSubKey(PowerSchemesKey);
        if (key?.GetValue(valueName) is not string text || !Guid.TryParse(text, out var overlay))
        {
            return null;
        }

        return overlay.ToString("D") switch
        {
            "961cc777-2547-4f9d-8174-7d86181b8a7a" => WindowsPowerMode.BestPowerEfficiency,
            "ded574b5-45a0-4f42-8737-46345c09c238" => WindowsPowerMode.BestPerformance,
            // The empty overlay is the plan's own Balanced; Windows 10's "better battery" overlay
            // sits between it and best efficiency and is reported as Balanced.
            "00000000-0000-0000-0000-000000000000" or "3af9b8d9-7c97-431d-ad78-34a8bfea439f" => WindowsPowerMode.Balanced,
            _ => null
        };
    }
}
