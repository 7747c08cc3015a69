using System.Windows.Input;
using System.Windows.Media;

namespace TechKit.App.Shell;

/// <summary>
/// One match of the sidebar search: Kind says what it is (a tool, a page, a repair), and Command
/// opens it.
/// </summary>
public sealed record SidebarSearchResult(string Title, string Detail, string Kind, ImageSource? Icon, ICommand Command);
