/*
 * Enums for launcher item kinds, shortcut timing around a repair, and where dropped items land.
 */
namespace TechKit.App.Launcher;
public enum LauncherItemKind { Group, Tool, WindowsApp, Folder, BuiltIn }
public enum ResponseShortcutMode { BeforeRepair, AfterRepair }
public enum LauncherDropMode { Into, Before, After, RootEnd }
