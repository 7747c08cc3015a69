/*
 * Picks a parent window for dialogs: the active window, else the first visible one, else
 * MainWindow.
 */
using System.Windows;

namespace TechKit.App.Shell;

internal static class DialogOwner
{
    public static Window Current =>
        Application.Current.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive)
        ?? Application.Current.Windows.OfType<Window>().FirstOrDefault(window => window.IsVisible)
        ?? Application.Current.MainWindow;
}
