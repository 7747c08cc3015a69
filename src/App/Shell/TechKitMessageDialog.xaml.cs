using System.Windows;
using System.Windows.Controls;

namespace TechKit.App.Shell;

/// <summary>
/// A message box with a heading and a detail text. Closing the window without a button gives
/// Cancel where the buttons offer it, else No, else OK.
/// </summary>
public partial class TechKitMessageDialog : Window
{
    private MessageBoxResult result;

    private TechKitMessageDialog(string title, string heading, string detail, MessageBoxButton buttons)
    {
        InitializeComponent();
        Title = title;
        HeadingText.Text = heading;
        DetailText.Text = detail;
        DetailText.Visibility = string.IsNullOrWhiteSpace(detail) ? Visibility.Collapsed : Visibility.Visible;
        MessageBoxResult[] choices = buttons switch
        {
            MessageBoxButton.OKCancel => [MessageBoxResult.OK, MessageBoxResult.Cancel],
            MessageBoxButton.YesNo => [MessageBoxResult.Yes, MessageBoxResult.No],
            MessageBoxButton.YesNoCancel => [MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel],
            _ => [MessageBoxResult.OK]
        };
        // Each list ends with Cancel, else No, else OK: the answer when the window is closed.
        result = choices[^1];
        foreach (var choice in choices)
        {
            var button = new Button
            {
                Content = choice.ToString(),
                MinWidth = 90,
                Margin = new Thickness(8, 0, 0, 0),
                IsDefault = choice is MessageBoxResult.OK or MessageBoxResult.Yes,
                IsCancel = choice == result
            };
            button.Click += (_, _) => { result = choice; Close(); };
            ButtonPanel.Children.Add(button);
        }
    }

    public static MessageBoxResult Show(Window? owner, string title, string heading, string detail = "",
        MessageBoxButton buttons = MessageBoxButton.OK)
    {
        var dialog = new TechKitMessageDialog(title, heading, detail, buttons);
        if (owner is { IsLoaded: true })
            dialog.Owner = owner;
        else
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.ShowDialog();
        return dialog.result;
    }
}
