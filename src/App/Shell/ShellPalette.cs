using System.Windows.Media;

namespace TechKit.App.Shell;

/// <summary>
/// Every colour of the window for one theme and accent. PaletteFactory passes them in this order.
/// </summary>
internal sealed record ShellPalette(
    Color AppBackground,
    Color SidebarBackground,
    Color Surface,
    Color SurfaceMuted,
    Color SurfaceRaised,
    Color BorderDefault,
    Color BorderAccent,
    Color Primary,
    Color PrimaryStrong,
    Color PrimarySoft,
    Color SelectionBackground,
    Color SelectionBorder,
    Color SelectionForeground,
    Color TextPrimary,
    Color TextSecondary,
    Color TextMuted,
    Color GridLine,
    Color WarningSurface,
    Color WarningBorder,
    Color WarningText,
    Color DangerSurface,
    Color DangerBorder,
    Color DangerText,
    Color InfoSurface,
    Color InfoBorder,
    Color InfoText,
    Color TitleBarBackground,
    Color TitleBarText);
