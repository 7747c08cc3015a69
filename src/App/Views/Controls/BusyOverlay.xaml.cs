/*
 * Code-behind for the busy overlay control, loading only its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace TechKit.App.Views.Controls;

public partial class BusyOverlay : UserControl
{
    public BusyOverlay()
    {
        InitializeComponent();
    }
}
