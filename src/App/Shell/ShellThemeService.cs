/*
 * Turns a theme mode and accent choice into a palette and publishes it as brushes in the
 * application-wide resource dictionary, and answers title-bar and accent-preview color queries.
 * Each public path first resolves the mode to light or dark, then reads the Windows accent only
 * when WindowsAccent is chosen, and hands both to PaletteFactory's Dark or Light builder. The only
 * state held is the preference service, so every call reads the Windows preferences again.
 */
using System.Windows;
using System.Windows.Media;

namespace TechKit.App.Shell;

public sealed class ShellThemeService
{
    private readonly WindowsThemePreferenceService windowsThemePreferenceService;

    public ShellThemeService(WindowsThemePreferenceService windowsThemePreferenceService)
    {
        this.windowsThemePreferenceService = windowsThemePreferenceService;
    }

    public void Apply(ThemeMode themeMode, AccentTheme accentTheme)
    {
        ResolvedTheme resolvedTheme = Resolve(themeMode);
        // Null when another accent is chosen or the Windows accent can't be read.
        Color? windowsAccentColor = ResolveWindowsAccent(accentTheme);
        ShellPalette palette = For(resolvedTheme, accentTheme, windowsAccentColor);
        ResourceDictionary resources = System.Windows.Application.Current.Resources;

        // Each key gets a new brush that replaces the old entry, so DynamicResource references
        // update while StaticResource ones keep the old brush.
        resources["AppBackgroundBrush"] = BrushOf(palette.AppBackground);
        resources["SidebarBackgroundBrush"] = BrushOf(palette.SidebarBackground);
        resources["SurfaceBrush"] = BrushOf(palette.Surface);
        resources["SurfaceMutedBrush"] = BrushOf(palette.SurfaceMuted);
        resources["SurfaceRaisedBrush"] = BrushOf(palette.SurfaceRaised);
        // Resource keys don't always match palette names; here BorderDefault feeds the card border
        // key.
        resources["CardBorderBrush"] = BrushOf(palette.BorderDefault);
        resources["AccentBorderBrush"] = BrushOf(palette.BorderAccent);
        resources["PrimaryBrush"] = BrushOf(palette.Primary);
        resources["PrimaryStrongBrush"] = BrushOf(palette.PrimaryStrong);
        resources["PrimarySoftBrush"] = BrushOf(palette.PrimarySoft);
        resources["SelectionBackgroundBrush"] = BrushOf(palette.SelectionBackground);
        resources["SelectionBorderBrush"] = BrushOf(palette.SelectionBorder);
        resources["SelectionForegroundBrush"] = BrushOf(palette.SelectionForeground);
        resources["TextPrimaryBrush"] = BrushOf(palette.TextPrimary);
        resources["TextSecondaryBrush"] = BrushOf(palette.TextSecondary);
        resources["TextMutedBrush"] = BrushOf(palette.TextMuted);
        resources["GridLineBrush"] = BrushOf(palette.GridLine);
        resources["WarningSurfaceBrush"] = BrushOf(palette.WarningSurface);
        resources["WarningBorderBrush"] = BrushOf(palette.WarningBorder);
        resources["WarningTextBrush"] = BrushOf(palette.WarningText);
        resources["DangerSurfaceBrush"] = BrushOf(palette.DangerSurface);
        resources["DangerBorderBrush"] = BrushOf(palette.DangerBorder);
        resources["DangerTextBrush"] = BrushOf(palette.DangerText);
        resources["InfoSurfaceBrush"] = BrushOf(palette.InfoSurface);
        resources["InfoBorderBrush"] = BrushOf(palette.InfoBorder);
        resources["InfoTextBrush"] = BrushOf(palette.InfoText);
    }

    public Color GetTitleBarColor(ThemeMode themeMode, AccentTheme accentTheme)
    {
        ResolvedTheme resolvedTheme = Resolve(themeMode);
        // A whole palette is built just to read one color, and the Windows preferences are read
        // again here and in the text-color query, so the two results can disagree if settings
        // change between calls.
        return For(resolvedTheme, accentTheme, ResolveWindowsAccent(accentTheme)).TitleBarBackground;
    }

    public Color GetTitleBarTextColor(ThemeMode themeMode, AccentTheme accentTheme)
    {
        ResolvedTheme resolvedTheme = Resolve(themeMode);
        return For(resolvedTheme, accentTheme, ResolveWindowsAccent(accentTheme)).TitleBarText;
    }

    public Color GetAccentPreviewColor(AccentTheme accentTheme)
    {
        // Falls back to the factory's fixed preview color when the Windows accent can't be read.
        if (accentTheme == AccentTheme.WindowsAccent
            && windowsThemePreferenceService.TryGetAccentColor(out Color windowsAccentColor))
        {
            return windowsAccentColor;
        }

        return PaletteFactory.PreviewColor(accentTheme);
    }

    private ResolvedTheme Resolve(ThemeMode themeMode)
    {
        if (themeMode == ThemeMode.Dark)
        {
            return ResolvedTheme.Dark;
        }

        if (themeMode == ThemeMode.Light)
        {
            return ResolvedTheme.Light;
        }

        // Any mode other than Dark or Light follows the Windows app mode; if that preference can't
        // be read, the result is Light.
        return windowsThemePreferenceService.TryGetUseDarkAppMode(out bool useDarkAppMode) && useDarkAppMode
            ? ResolvedTheme.Dark
            : ResolvedTheme.Light;
    }

    private static SolidColorBrush BrushOf(Color color)
    {
        return new SolidColorBrush(color);
    }

    private Color? ResolveWindowsAccent(AccentTheme accentTheme)
    {
        return accentTheme == AccentTheme.WindowsAccent
            && windowsThemePreferenceService.TryGetAccentColor(out Color accentColor)
            ? accentColor
            : null;
    }

    private static ShellPalette For(ResolvedTheme resolvedTheme, AccentTheme accentTheme, Color? windowsAccentColor)
    {
        return resolvedTheme == ResolvedTheme.Dark
            ? PaletteFactory.Dark(accentTheme, windowsAccentColor)
            : PaletteFactory.Light(accentTheme, windowsAccentColor);
    }

    /// <summary>
    /// Only two outcomes, so the factory call never sees an unresolved mode.
    /// </summary>
    private enum ResolvedTheme
    {
        Light,
        Dark
    }
}
