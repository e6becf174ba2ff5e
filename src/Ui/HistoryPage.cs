/*
 * Shows a stored log of finished jobs as a stack of cards, rebuilt from scratch each time the page
 * is shown or changed. Refresh reads the total count and up to MaxShown rows from Session.Data. It
 * puts a header card with export and clear buttons and a status line on top, then one card per
 * row. Clearing or deleting writes to Session.Data and calls Refresh again, so cards are never
 * patched in place. The status line is a field and keeps its last text across rebuilds.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Binder.Core;

namespace Binder.Ui;

/// <summary>
/// What Binder has done, newest first: every file written, where it went, and the
/// sizes either side.
/// </summary>
public sealed class HistoryPage : PageBase
{
    /// <summary>
    /// Caps the rows fetched and drawn, while the header still shows the full total from
    /// HistoryCount. With 350 stored jobs, the header adds that only the latest 200 are shown.
    /// </summary>
    const int MaxShown = 200;

    public override string Title => "History";

    readonly StackPanel _list = new();
    readonly TextBlock _note = Kit.T("", 12.5, Kit.Good, wrap: true);

    public HistoryPage() => Content = _list;

    public override void Shown() => Refresh();

    public override void Refresh()
    {
        // Clearing first also detaches _note, which is re-added below; a WPF element can have only
        // one parent.
        _list.Children.Clear();
        var total = Session.Data.HistoryCount();
        var rows = Session.Data.History(MaxShown);

        var export = Kit.Ghost("Export as CSV…");
        var clear = Kit.Ghost("Clear history");
        // On an empty history both buttons are disabled, so neither handler can run with nothing
        // to export or clear.
        export.IsEnabled = clear.IsEnabled = total > 0;

        export.Click += (_, _) =>
        {
            var path = Kit.AskCsvFile("Binder history");
            if (path is null) return;
            try
            {
                // The note reports the row count that ExportHistoryCsv returns. IO and permission
                // failures go to Kit.Say instead, and other exceptions are not caught here.
                _note.Text = $"Saved {Fmt.Count(Session.Data.ExportHistoryCsv(path), "row", "rows")} to {path}.";
                _note.Visibility = Visibility.Visible;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Kit.Say("Could not save: " + ex.Message, error: true);
            }
        };
        clear.Click += (_, _) =>
        {
            // Without a full licence the click does nothing, and the confirmation is never shown.
            if (!Licensing.Full) return;
            if (!Dialog.Confirm(Window.GetWindow(this), "Clear the history?",
                    "The list of what Binder did is emptied. No file is touched.", "Clear")) return;
            Session.Data.ClearHistory();
            Refresh();
        };

        var top = Kit.Card(Kit.Stack(10,
            Kit.T(total == 0
                ? "Nothing has been done yet. Every file Binder writes is listed here."
                : $"{Fmt.Count(total, "job", "jobs")} so far" +
                  (total > MaxShown ? $"; the latest {MaxShown} are shown." : "."), 13, Kit.Dim, wrap: true),
            Kit.Inline(8, export, clear)), 16);
        top.Margin = new Thickness(0, 0, 0, 12);
        _list.Children.Add(top);

        _note.Margin = new Thickness(2, 0, 0, 12);
        // On the first build the note is empty and stays collapsed. After an export it keeps its
        // text and stays visible through later rebuilds.
        _note.Visibility = _note.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        _list.Children.Add(_note);

        foreach (var row in rows)
        {
            var head = Kit.T(row.Action + "  ·  " + Fmt.Date(Fmt.Local(row.Ts)), 13.5, bold: true);
            // Shows bare file names without folders. Up to three inputs are listed; more collapse
            // to the first plus a count, so five inputs give "a.pdf and 4 more".
            var from = row.Inputs.Count == 0 ? "" :
                       row.Inputs.Count <= 3
                           ? string.Join(", ", row.Inputs.Select(Path.GetFileName))
                           : $"{Path.GetFileName(row.Inputs[0])} and {row.Inputs.Count - 1} more";
            var to = row.Outputs.Count switch
            {
                0 => "nothing written",
                1 => Path.GetFileName(row.Outputs[0]),
                _ => $"{row.Outputs.Count:N0} files"
            };
            // The change figure is added only when there was a non-zero starting size and
            // something was written, so a job with no outputs shows just the two sizes.
            var sizes = Fmt.Size(row.BytesBefore) + " before, " + Fmt.Size(row.BytesAfter) + " after" +
                        (row.BytesBefore > 0 && row.Outputs.Count > 0 ? " (" + Fmt.Change(row.BytesBefore, row.BytesAfter) + ")" : "") +
                        (row.Note.Length > 0 ? "  ·  " + row.Note : "");

            var openFolder = Kit.Ghost("Open output folder");
            var del = Kit.Icon("\uE711", "Remove this line from the history. No file is touched.");
            openFolder.IsEnabled = row.Folder.Length > 0;
            // Prefers revealing the single output file. With several outputs, or if that file is
            // gone, it opens the folder, and it reports an error if the folder is gone too. Each
            // closure captures its own iteration's row.
            openFolder.Click += (_, _) =>
            {
                if (row.Outputs.Count == 1 && File.Exists(row.Outputs[0])) Kit.Reveal(row.Outputs[0]);
                else if (Directory.Exists(row.Folder)) Kit.OpenPath(row.Folder);
                else Kit.Say(row.Folder + " is no longer there.", error: true);
            };
            del.Click += (_, _) =>
            {
                // Removes only the log entry, then rebuilds the whole list so the total and the
                // header stay in step.
                Session.Data.DeleteHistory(row.Id);
                Refresh();
            };

            var actions = Kit.Inline(6, openFolder, del);
            var dock = new DockPanel();
            DockPanel.SetDock(actions, Dock.Right);
            actions.VerticalAlignment = VerticalAlignment.Center;
            dock.Children.Add(actions);
            dock.Children.Add(Kit.Stack(3, head,
                Kit.T(from + "  →  " + to, 12.5, Kit.Dim, wrap: true),
                Kit.T(sizes, 12, Kit.Faint, wrap: true)));

            var card = Kit.Card(dock, 13);
            card.Margin = new Thickness(0, 0, 0, 8);
            // The tooltip lists full output paths, at most 15; for example, 20 outputs show 15
            // lines followed by an ellipsis.
            card.ToolTip = row.Outputs.Count > 0
                    ? string.Join("\n", row.Outputs.Take(15)) + (row.Outputs.Count > 15 ? "\n…" : null) : null;
            _list.Children.Add(card);
        }
    }
}
