/*
 * Tints a WPF window's native frame through the Desktop Window Manager, setting the caption,
 * caption-text and border colors from two WPF colors, with the border reusing the caption color.
 * Any interop failure is swallowed, and the window keeps its default frame.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace TechKit.App.Shell;

public sealed class NativeTitleBarThemeService
{
    private const int DwmwaBorderColor = 34;
    private const int DwmwaCaptionColor = 35;
    private const int DwmwaTextColor = 36;

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

    public void Apply(Window window, Color captionColor, Color textColor)
    {
        try
        {
            var handle = new WindowInteropHelper(window).Handle;
            // Zero means no HWND exists yet, so a call made before the native window is created
            // does nothing.
            if (handle == IntPtr.Zero)
            {
                return;
            }

            var color = ToColorRef(captionColor);
            DwmSetWindowAttribute(handle, DwmwaCaptionColor, ref color, sizeof(int));

            var text = ToColorRef(textColor);
            DwmSetWindowAttribute(handle, DwmwaTextColor, ref text, sizeof(int));

            var border = ToColorRef(captionColor);
            DwmSetWindowAttribute(handle, DwmwaBorderColor, ref border, sizeof(int));
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
        catch (ExternalException) { }
        catch (InvalidOperationException) { }
    }

    private static int ToColorRef(Color color)
    {
        // Packs the channels as 0x00BBGGRR and drops alpha: (75,127,91) gives 75 + 127·256 +
        // 91·65536 = 5996363.
        return color.R | (color.G << 8) | (color.B << 16);
    }
}
