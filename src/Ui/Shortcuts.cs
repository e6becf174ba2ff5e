/*
 * Holds the list of keyboard shortcuts as pairs of keys and description, and shows it in a modal
 * dialog. Show turns each pair into a table row, with the keys coloured Kit.Fg and the
 * descriptions Kit.Dim, and waits until the dialog is closed.
 */
using System.Windows;

namespace Binder.Ui;

public static class Shortcuts
{
    /// <summary>
    /// Display text only; the order here is the row order in the dialog.
    /// </summary>
    public static readonly (string Keys, string Does)[] All =
    {
        ("Ctrl+O", "Add files to the workspace"),
        ("Ctrl+S", "Save the current document as a new file"),
        ("Ctrl+Z  /  Ctrl+Y", "Undo  /  redo"),
        ("Ctrl+A", "Select every page of the current document"),
        ("Click, Shift+click, Ctrl+click", "Select a page, a run of pages, or pages one by one"),
        ("Arrow keys (with Shift)", "Move the selection (extend it)"),
        ("Ctrl+R  /  Ctrl+L", "Turn the selected pages right  /  left"),
        ("Ctrl+Shift+R", "Turn the selected pages upside down"),
        ("Delete", "Remove the selected pages from the document"),
        ("Ctrl+D", "Duplicate the selected pages"),
        ("Ctrl+B", "Insert a blank page after the selection"),
        ("Ctrl+E", "Extract the selected pages as a new document"),
        ("Enter or double-click", "Preview the page large"),
        ("Ctrl+G", "Go to the page-range box"),
        ("Ctrl + or −, Ctrl+wheel", "Larger or smaller thumbnails"),
        ("Ctrl+W", "Close the current document"),
        ("Ctrl+1 … Ctrl+9", "Go to Workspace, Merge, Split, Compress, Protect, Tools, Presets, History, Settings"),
        ("Esc", "Stop dragging; clear the selection"),
        ("F1", "This list"),
    };

    public static void Show(Window owner)
    {
        var tb = new Table(("", 1, false), ("", 1.6, false));
        // Colours by column index, with column 0 in Fg and any other in Dim; the fallback text
        // appears only for an empty list, which this fixed list never is.
        tb.SetRows(All.Select(s => new[] { s.Keys, s.Does }).ToList(),
            (_, c) => c == 0 ? Kit.Fg : Kit.Dim, "Nothing to show yet.");
        // ShowDialog blocks until the user closes the dialog.
        new Dialog(owner, "Keyboard shortcuts", Dialog.Box(tb), null, 680).ShowDialog();
    }
}
