/*
 * Adds one undo history to the main window class.
 */
using Avalonia.Controls;
using FolderSync.Core;

namespace FolderSync.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Static, so every MainWindow instance shares this single history.
    /// </summary>
    public static UndoHistory History { get; } = new();
}
