using System.Windows;
using System.Windows.Controls;

namespace TechKit.App.ScanSetup;

/// <summary>
/// The Network Printer &amp; Scan Setup page. Its DataContext is a ScanSetupViewModel; the two
/// password boxes are the only thing wired here, because PasswordBox.Password cannot be bound.
/// </summary>
public partial class ScanSetupView : UserControl
{
    public ScanSetupView()
    {
        InitializeComponent();
    }

    private void Password_Changed(object sender, RoutedEventArgs e)
    {
        (DataContext as ScanSetupViewModel)?.SetPasswords(PasswordBox.Password, ConfirmPasswordBox.Password);
    }
}
