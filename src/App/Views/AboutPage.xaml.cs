/*
 * Code-behind for the About page, exposing developer, website and version texts for binding. The
 * website link opens in the default browser through the shell, and a dialog shows the address if
 * Windows cannot start one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace TechKit.App.Views;

public partial class AboutPage : UserControl
{
    public AboutPage()
    {
        InitializeComponent();
    }

    public string DevelopedBy => "Harbor Tech Services";
    public string WebsiteText => "https://harbortech.example";
    public Uri WebsiteUri => new(WebsiteText);

    /// <summary>
    /// Shows three parts of the executing assembly's version, falling back to "1.0.0" when it has
    /// none.
    /// </summary>
    public string AppVersion
    {
        get
        {
            return System.Reflection.Assembly.GetExecutingAssembly()
                .GetName()
                .Version?
                .ToString(3)
                ?? "1.0.0";
        }
    }

    public string RuntimeVersion => Environment.Version.ToString();

    public string WindowsVersion =>
        System.Runtime.InteropServices.RuntimeInformation.OSDescription;

    /// <summary>
    /// Marks the event handled after trying the shell, so the Hyperlink never tries to navigate on
    /// its own.
    /// </summary>
    private void Website_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri)
                {
                    UseShellExecute = true
                });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            TechKit.App.Shell.TechKitMessageDialog.Show(
                Window.GetWindow(this), "TechKit", $"Windows could not open your browser. Visit {WebsiteText}");
        }
        e.Handled = true;
    }
}
