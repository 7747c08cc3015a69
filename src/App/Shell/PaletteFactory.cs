/*
 * Builds the light and dark ShellPalette for each AccentTheme. Light and Dark first get an
 * eleven-color AccentColors set for the theme. They then place those colors, alongside fixed
 * surfaces, grays and pale, mid and deep yellow, red and blue triples, into the palette's
 * positional constructor. Named themes use fixed tables. WindowsAccent instead derives every
 * accent color from the supplied system color by adjusting extreme luminance and blending toward
 * white or a dark base. PreviewColor gives one swatch per theme without building a palette.
 */
using System.Windows.Media;

namespace TechKit.App.Shell;

internal static class PaletteFactory
{
    public static ShellPalette Light(AccentTheme theme, Color? windowsAccentColor = null)
    {
        var accent = AccentColors.Light(theme, windowsAccentColor);
        // Argument order must follow ShellPalette's constructor exactly: every slot is a Color, so
        // a swap still compiles. Only the accent-derived slots change with the theme. Plain white
        // fills three slots, Strong fills three, and Primary, which is the paler tint in the fixed
        // tables, fills two.
        return new(
            accent.AppBackground,
            accent.SidebarBackground,
            Colors.White,
            accent.SurfaceMuted,
            Colors.White,
            accent.BorderDefault,
            accent.Strong,
            accent.Primary,
            accent.Strong,
            accent.Soft,
            accent.Primary,
            accent.Strong,
            Colors.White,
            Color.FromRgb(30, 30, 30),
            Color.FromRgb(92, 107, 97),
            Color.FromRgb(109, 120, 128),
            Color.FromRgb(224, 224, 224),
            Color.FromRgb(255, 246, 221),
            Color.FromRgb(225, 165, 0),
            Color.FromRgb(138, 90, 0),
            Color.FromRgb(255, 238, 238),
            Color.FromRgb(217, 83, 79),
            Color.FromRgb(157, 31, 31),
            Color.FromRgb(232, 242, 251),
            Color.FromRgb(198, 216, 236),
            Color.FromRgb(67, 80, 91),
            accent.TitleBar,
            accent.TitleBarText);
    }

    public static ShellPalette Dark(AccentTheme theme, Color? windowsAccentColor = null)
    {
        var accent = AccentColors.Dark(theme, windowsAccentColor);
        // Beyond the fixed colors, this differs from Light in three slots. The seventh takes
        // accent.Border instead of Strong, the eleventh takes Selection instead of Primary, and
        // the title-bar text is a fixed near-white rather than accent.TitleBarText. SurfaceMuted,
        // BorderDefault and TitleBarText therefore go unused here.
        return new(
            accent.AppBackground,
            accent.SidebarBackground,
            Color.FromRgb(31, 35, 34),
            Color.FromRgb(27, 33, 31),
            Color.FromRgb(36, 41, 39),
            Color.FromRgb(66, 75, 70),
            accent.Border,
            accent.Primary,
            accent.Strong,
            accent.Soft,
            accent.Selection,
            accent.Strong,
            Color.FromRgb(246, 249, 247),
            Color.FromRgb(238, 242, 239),
            Color.FromRgb(188, 198, 192),
            Color.FromRgb(145, 156, 150),
            Color.FromRgb(69, 78, 73),
            Color.FromRgb(69, 52, 17),
            Color.FromRgb(232, 174, 48),
            Color.FromRgb(255, 224, 154),
            Color.FromRgb(73, 31, 31),
            Color.FromRgb(221, 95, 95),
            Color.FromRgb(255, 190, 190),
            Color.FromRgb(28, 54, 73),
            Color.FromRgb(87, 141, 178),
            Color.FromRgb(206, 226, 241),
            accent.TitleBar,
            Color.FromRgb(244, 248, 245));
    }

    /// <summary>
    /// Each swatch equals the saturated tone of that theme's light table. WindowsAccent has no arm
    /// and no system color is passed, so it falls into the default arm and shows green, as does any
    /// unlisted value.
    /// </summary>
    public static Color PreviewColor(AccentTheme theme)
    {
        return theme switch
        {
            AccentTheme.Pink => Color.FromRgb(184, 95, 117),
            AccentTheme.Blue => Color.FromRgb(63, 119, 168),
            AccentTheme.Teal => Color.FromRgb(45, 129, 117),
            AccentTheme.Purple => Color.FromRgb(116, 90, 166),
            AccentTheme.Orange => Color.FromRgb(196, 110, 53),
            AccentTheme.Neutral => Color.FromRgb(104, 112, 106),
            _ => Color.FromRgb(75, 127, 91)
        };
    }

    /// <summary>
    /// Holds eleven theme-dependent colors and is always built positionally, so every constructor
    /// call must match this parameter order. Light palettes read SurfaceMuted, BorderDefault and
    /// TitleBarText, while dark palettes read Border and Selection instead.
    /// </summary>
    private sealed record AccentColors(
        Color AppBackground,
        Color SidebarBackground,
        Color SurfaceMuted,
        Color BorderDefault,
        Color Border,
        Color Primary,
        Color Strong,
        Color Soft,
        Color Selection,
        Color TitleBar,
        Color TitleBarText)
    {
        public static AccentColors Light(AccentTheme theme, Color? windowsAccentColor)
        {
            // A null system color falls back to the default green seed, but the seed still goes
            // through the derivation. The result therefore differs from the fixed green table: its
            // Primary becomes a 35% blend toward white, (138,172,148), rather than (153,186,162).
            if (theme == AccentTheme.WindowsAccent)
            {
                return LightFromWindowsAccent(windowsAccentColor ?? Color.FromRgb(75, 127, 91));
            }

            // Each arm lists colors in record order. Within a theme, Border, Strong and Selection
            // share the saturated tone and Primary is a paler tint of it. The discard arm gives
            // the green set to any theme not listed.
            return theme switch
            {
                AccentTheme.Pink => new(
                    Color.FromRgb(255, 246, 248),
                    Color.FromRgb(255, 250, 251),
                    Color.FromRgb(255, 250, 251),
                    Color.FromRgb(238, 213, 220),
                    Color.FromRgb(184, 95, 117),
                    Color.FromRgb(231, 169, 184),
                    Color.FromRgb(184, 95, 117),
                    Color.FromRgb(255, 239, 244),
                    Color.FromRgb(184, 95, 117),
                    Color.FromRgb(255, 232, 238),
                    Color.FromRgb(37, 27, 31)),
                AccentTheme.Blue => new(
                    Color.FromRgb(243, 248, 252),
                    Color.FromRgb(248, 252, 255),
                    Color.FromRgb(248, 252, 255),
                    Color.FromRgb(211, 226, 238),
                    Color.FromRgb(63, 119, 168),
                    Color.FromRgb(158, 201, 242),
                    Color.FromRgb(63, 119, 168),
                    Color.FromRgb(232, 244, 255),
                    Color.FromRgb(63, 119, 168),
                    Color.FromRgb(226, 241, 254),
                    Color.FromRgb(24, 34, 44)),
                AccentTheme.Teal => new(
                    Color.FromRgb(242, 250, 248),
                    Color.FromRgb(247, 252, 251),
                    Color.FromRgb(247, 252, 251),
                    Color.FromRgb(207, 230, 225),
                    Color.FromRgb(45, 129, 117),
                    Color.FromRgb(143, 211, 199),
                    Color.FromRgb(45, 129, 117),
                    Color.FromRgb(229, 248, 244),
                    Color.FromRgb(45, 129, 117),
                    Color.FromRgb(222, 244, 240),
                    Color.FromRgb(22, 40, 37)),
                AccentTheme.Purple => new(
                    Color.FromRgb(248, 245, 253),
                    Color.FromRgb(252, 250, 255),
                    Color.FromRgb(252, 250, 255),
                    Color.FromRgb(224, 216, 239),
                    Color.FromRgb(116, 90, 166),
                    Color.FromRgb(190, 174, 224),
                    Color.FromRgb(116, 90, 166),
                    Color.FromRgb(242, 237, 251),
                    Color.FromRgb(116, 90, 166),
                    Color.FromRgb(236, 230, 248),
                    Color.FromRgb(34, 28, 44)),
                AccentTheme.Orange => new(
                    Color.FromRgb(255, 247, 240),
                    Color.FromRgb(255, 251, 247),
                    Color.FromRgb(255, 251, 247),
                    Color.FromRgb(239, 218, 202),
                    Color.FromRgb(196, 110, 53),
                    Color.FromRgb(238, 184, 142),
                    Color.FromRgb(196, 110, 53),
                    Color.FromRgb(255, 240, 226),
                    Color.FromRgb(196, 110, 53),
                    Color.FromRgb(255, 234, 214),
                    Color.FromRgb(45, 31, 20)),
                AccentTheme.Neutral => new(
                    Color.FromRgb(247, 248, 247),
                    Color.FromRgb(250, 251, 250),
                    Color.FromRgb(250, 251, 250),
                    Color.FromRgb(218, 224, 219),
                    Color.FromRgb(104, 112, 106),
                    Color.FromRgb(185, 195, 188),
                    Color.FromRgb(104, 112, 106),
                    Color.FromRgb(239, 242, 240),
                    Color.FromRgb(104, 112, 106),
                    Color.FromRgb(234, 238, 235),
                    Color.FromRgb(31, 34, 32)),
                _ => new(
                    Color.FromRgb(243, 248, 243),
                    Color.FromRgb(248, 251, 248),
                    Color.FromRgb(248, 251, 248),
                    Color.FromRgb(215, 229, 216),
                    Color.FromRgb(75, 127, 91),
                    Color.FromRgb(153, 186, 162),
                    Color.FromRgb(75, 127, 91),
                    Color.FromRgb(234, 247, 238),
                    Color.FromRgb(75, 127, 91),
                    Color.FromRgb(228, 242, 232),
                    Color.FromRgb(26, 40, 31))
            };
        }

        public static AccentColors Dark(AccentTheme theme, Color? windowsAccentColor)
        {
            if (theme == AccentTheme.WindowsAccent)
            {
                return DarkFromWindowsAccent(windowsAccentColor ?? Color.FromRgb(75, 127, 91));
            }

            // Dark themes differ only in four seeds (primary, strong, soft, title bar), and
            // DarkFrom supplies the shared dark backgrounds.
            return theme switch
            {
                AccentTheme.Pink => DarkFrom(Color.FromRgb(224, 139, 162), Color.FromRgb(255, 188, 205), Color.FromRgb(70, 42, 50), Color.FromRgb(36, 25, 29)),
                AccentTheme.Blue => DarkFrom(Color.FromRgb(133, 185, 231), Color.FromRgb(183, 219, 250), Color.FromRgb(37, 58, 78), Color.FromRgb(23, 31, 39)),
                AccentTheme.Teal => DarkFrom(Color.FromRgb(118, 199, 185), Color.FromRgb(173, 232, 223), Color.FromRgb(31, 67, 61), Color.FromRgb(20, 36, 34)),
                AccentTheme.Purple => DarkFrom(Color.FromRgb(177, 155, 220), Color.FromRgb(216, 201, 246), Color.FromRgb(50, 41, 70), Color.FromRgb(29, 25, 38)),
                AccentTheme.Orange => DarkFrom(Color.FromRgb(226, 153, 93), Color.FromRgb(255, 205, 160), Color.FromRgb(74, 48, 28), Color.FromRgb(37, 28, 21)),
                AccentTheme.Neutral => DarkFrom(Color.FromRgb(164, 176, 167), Color.FromRgb(210, 218, 212), Color.FromRgb(48, 54, 50), Color.FromRgb(28, 31, 29)),
                _ => DarkFrom(Color.FromRgb(127, 180, 145), Color.FromRgb(180, 222, 192), Color.FromRgb(31, 62, 42), Color.FromRgb(20, 33, 25))
            };
        }

        /// <summary>
        /// Backgrounds, the muted surface and the default border are identical for every dark
        /// theme. Primary doubles as Border, soft doubles as Selection, and the title-bar text is a
        /// fixed near-white.
        /// </summary>
        private static AccentColors DarkFrom(Color primary, Color strong, Color soft, Color titleBar)
        {
            return new(
                Color.FromRgb(17, 23, 20),
                Color.FromRgb(20, 28, 24),
                Color.FromRgb(25, 34, 30),
                Color.FromRgb(66, 75, 70),
                primary,
                primary,
                strong,
                soft,
                soft,
                titleBar,
                Color.FromRgb(244, 248, 245));
        }

        private static AccentColors LightFromWindowsAccent(Color source)
        {
            // Each amount is the share taken from white, so 0.94 keeps only 6% of the accent. The
            // seed (0,120,215) passes SoftenForUi unchanged at a luminance of about 0.40 and gives
            // an app background of (240,247,253). Border, Strong and Selection keep the normalized
            // accent itself, and the title-bar text is a fixed dark gray whatever the seed.
            var normalized = SoftenForUi(source);
            return new(
                Blend(normalized, Colors.White, 0.94),
                Blend(normalized, Colors.White, 0.97),
                Blend(normalized, Colors.White, 0.97),
                Blend(normalized, Colors.White, 0.78),
                normalized,
                Blend(normalized, Colors.White, 0.35),
                normalized,
                Blend(normalized, Colors.White, 0.88),
                normalized,
                Blend(normalized, Colors.White, 0.82),
                Color.FromRgb(30, 30, 30));
        }

        private static AccentColors DarkFromWindowsAccent(Color source)
        {
            var normalized = SoftenForUi(source);
            // Primary and Strong are lightened 28% and 52% toward white, so Strong ends up the
            // lighter of the two; for (0,120,215), Primary becomes (71,158,226). Soft and the
            // title bar are pulled 64% and 72% toward the dark base, which leaves the title bar
            // the darker of the two.
            var primary = Blend(normalized, Colors.White, 0.28);
            var soft = Blend(normalized, Color.FromRgb(20, 24, 22), 0.64);
            var titleBar = Blend(normalized, Color.FromRgb(20, 24, 22), 0.72);
            return new(
                Color.FromRgb(17, 23, 20),
                Color.FromRgb(20, 28, 24),
                Color.FromRgb(25, 34, 30),
                Color.FromRgb(66, 75, 70),
                primary,
                primary,
                Blend(normalized, Colors.White, 0.52),
                soft,
                soft,
                titleBar,
                Color.FromRgb(244, 248, 245));
        }

        private static Color SoftenForUi(Color color)
        {
            // Uses the Rec. 709 luminance weights on the raw 0–255 channels, scaled to 0..1. Pure
            // white scores 1.0 and is pulled 22% toward (35,45,40), giving (207,209,208). Black
            // scores 0 and is lifted 24% toward white, giving (61,61,61). Colors between 0.24 and
            // 0.72 come back unchanged.
            var luminance = ((0.2126 * color.R) + (0.7152 * color.G) + (0.0722 * color.B)) / 255;
            if (luminance > 0.72)
            {
                return Blend(color, Color.FromRgb(35, 45, 40), 0.22);
            }

            if (luminance < 0.24)
            {
                return Blend(color, Colors.White, 0.24);
            }

            return color;
        }

        /// <summary>
        /// Interpolates each channel linearly: amount 0 returns color and 1 returns target. Alpha
        /// is not carried over, since FromRgb yields an opaque color.
        /// </summary>
        private static Color Blend(Color color, Color target, double amount)
        {
            return Color.FromRgb(
                BlendChannel(color.R, target.R, amount),
                BlendChannel(color.G, target.G, amount),
                BlendChannel(color.B, target.B, amount));
        }

        private static byte BlendChannel(byte channel, byte target, double amount)
        {
            // For amounts in 0..1 the value lies between the two bytes, so the cast cannot
            // overflow, and every caller here uses 0.22 to 0.97. Math.Round's default sends exact
            // halves to the even integer: blending 0 toward 255 at 0.5 gives 127.5, which rounds
            // to 128.
            return (byte)Math.Round(channel + ((target - channel) * amount));
        }
    }
}
