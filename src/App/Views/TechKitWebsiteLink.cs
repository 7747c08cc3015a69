/*
 * Hyperlink fixed to the TechKit product page that opens it in the default browser through the
 * shell, marking the event handled and showing a dialog with the address when Windows cannot start
 * a browser.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;
using TechKit.App.Shell;

namespace TechKit.App.Views;

public sealed class TechKitWebsiteLink : Hyperlink
{
    public TechKitWebsiteLink()
    {
        NavigateUri = new Uri("https://harbortech.example/software/techkit/");
        Inlines.Add("TechKit on the Harbor Tech Services website");
        RequestNavigate += (_, e) =>
        {
            e.Handled = true;
            try
            {
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Win32Exception)
            {
                TechKitMessageDialog.Show(
                    Window.GetWindow(this), "TechKit", $"Windows could not open your browser. Visit {NavigateUri}");
            }
        };
    }
}
