/*
 * Lists saved presets from Session.Data as cards. It lets the user import or export them in bulk,
 * run one on picked files, toggle its Send to shortcut, or delete it. Refresh rebuilds every card
 * each time, and handlers that change stored data call Refresh and then Say, so the status line
 * reports the result under the rebuilt header. Import, run, pin and delete return silently unless
 * Licensing.Full is true. Send to shortcuts are keyed by the preset's name, while stored data is
 * keyed by its Id.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Binder.Core;
using Microsoft.Win32;

namespace Binder.Ui;

/// <summary>
/// Presets: named tool settings. This page lists them and lets each be run on files
/// you choose, pinned to Explorer's Send to menu or deleted; the whole lot can be
/// exported to a file and picked up again from one.
/// </summary>
public sealed class PresetsPage : PageBase
{
    public override string Title => "Presets";

    readonly StackPanel _list = new();
    readonly TextBlock _note = Kit.T("", 12.5, Kit.Good, wrap: true);

    public PresetsPage() => Content = _list;

    public override void Shown() => Refresh();

    /// <summary>
    /// This is the single place that sets the status line's text, colour and visibility; an empty
    /// text hides the line.
    /// </summary>
    void Say(string text, bool problem = false)
    {
        _note.Text = text;
        _note.Foreground = problem ? Kit.Bad : Kit.Good;
        _note.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    public override void Refresh()
    {
        // Clearing also detaches the persistent _note so it can be added again below.
        _list.Children.Clear();
        var presets = Session.Data.Presets();

        var import = new Button { Content = "Import presets…" };
        var export = Kit.Ghost("Export all…");

        import.Click += (_, _) =>
        {
            if (!Licensing.Full) return;
            var pick = new OpenFileDialog
            {
                Filter = "Binder presets (*.binderpresets)|*.binderpresets|All files (*.*)|*.*",
                Title = "Import presets",
            };
            if (pick.ShowDialog(Window.GetWindow(this)) != true) return;
            try
            {
                // ImportPresets returns the imported names, and an empty list is reported as a
                // message rather than an error. Refresh runs first so the new cards are on screen
                // before the message appears.
                var names = Session.Data.ImportPresets(pick.FileName);
                Refresh();
                Say(names.Count == 0 ? "That file holds no presets." :
                    $"Imported {Fmt.Count(names.Count, "preset", "presets")}: {string.Join(", ", names)}.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // InvalidDataException is caught alongside IO and permission errors, so a file in
                // the wrong format gives a message. Other exception types propagate.
                Say("Could not import: " + ex.Message, problem: true);
            }
        };
        export.Click += (_, _) =>
        {
            // The suggested name carries the current date in yyyy-MM-dd form. DefaultExt adds
            // .binderpresets when the user types a name without an extension.
            var save = new SaveFileDialog
            {
                FileName = $"Binder presets {DateTime.Now:yyyy-MM-dd}.binderpresets",
                Filter = "Binder presets (*.binderpresets)|*.binderpresets|All files (*.*)|*.*",
                DefaultExt = ".binderpresets",
            };
            if (save.ShowDialog(Window.GetWindow(this)) != true) return;
            try
            {
                // Shows the count that ExportPresets returns.
                Say($"Saved {Fmt.Count(Session.Data.ExportPresets(save.FileName), "preset", "presets")} to {save.FileName}.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Say("Could not save: " + ex.Message, problem: true);
            }
        };

        var top = Kit.Card(Kit.Stack(10,
            Kit.T("A preset is a tool's settings saved under a name. Save one with \"Save as preset\" on the Merge, " +
                  "Split, Compress, Protect and Other tools pages. Run it here on files you choose, or pin it to " +
                  "Explorer's Send to menu: then a right click on files in Explorer, Send to, runs it on them. " +
                  "Results are always new files beside the originals.", 13, Kit.Dim, wrap: true),
            Kit.Inline(8, import, export)), 16);
        top.Margin = new Thickness(0, 0, 0, 12);
        _list.Children.Add(top);

        _note.Margin = new Thickness(2, 0, 0, 12);
        _note.Visibility = _note.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        _list.Children.Add(_note);

        foreach (var p in presets)
        {
            var head = Kit.T(p.Name, 14.5, bold: true, wrap: true);
            var kind = Kit.T((p.BuiltIn ? "Ready-made" : "Yours") + "  ·  " + p.Options.ToolName, 11.5,
                p.BuiltIn ? Kit.Accent : Kit.Dim, bold: true);
            var summary = Kit.T(p.Options.Summary(), 12.5, Kit.Dim, wrap: true);

            var run = new Button { Content = "Run on files…" };
            // The box starts from whether the shortcut actually exists, not from any stored pinned
            // flag.
            var pin = Kit.Check("In Explorer's Send to menu", SendTo.Exists(p.Name));
            var del = Kit.Ghost("Delete");

            run.Click += (_, _) =>
            {
                if (!Licensing.Full) return;
                // Only the merge tool's picker also offers JPG and PNG; every other tool's picker
                // offers PDFs only.
                var pick = new OpenFileDialog { Multiselect = true, Title = p.Name,
                    Filter = p.Options.Tool == "merge" ? "PDFs and pictures|*.pdf;*.jpg;*.jpeg;*.png"
                                                       : "PDF documents|*.pdf" };
                if (pick.ShowDialog(Window.GetWindow(this)) != true) return;
                // A cancelled dialog returns before this point, so PresetRun only ever receives
                // chosen paths.
                PresetRun.Run(Window.GetWindow(this), p, pick.FileNames);
            };
            pin.Click += (_, _) =>
            {
                if (!Licensing.Full) return;
                try
                {
                    // The handler treats IsChecked as the state the user wants. SetPinned runs
                    // only if the shortcut change did not throw, which keeps the stored flag and
                    // the menu in step.
                    if (pin.IsChecked == true) SendTo.Create(p.Name); else SendTo.Remove(p.Name);
                    Session.Data.SetPinned(p.Id, pin.IsChecked == true);
                    Say(pin.IsChecked == true
                        ? $"\"Binder - {p.Name}\" is now in Explorer's Send to menu."
                        : $"\"{p.Name}\" was taken out of the Send to menu.");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
                                                 or System.Runtime.InteropServices.COMException)
                {
                    // On failure the box is reset from the real shortcut state, which undoes the
                    // toggle on screen.
                    pin.IsChecked = SendTo.Exists(p.Name);
                    Say("The Send to menu could not be changed: " + ex.Message, problem: true);
                }
            };
            del.Click += (_, _) =>
            {
                if (!Licensing.Full) return;
                // The confirmation text differs for ready-made presets, warning that a deleted one
                // is not restored on its own.
                if (!Dialog.Confirm(Window.GetWindow(this), $"Delete the preset \"{p.Name}\"?",
                        p.BuiltIn ? "This is one of the ready-made presets. It will not come back by itself."
                                  : "The preset is removed from Binder. Files it was used on are not affected.", "Delete"))
                    return;
                // A shortcut that cannot be removed for IO or permission reasons does not block
                // deleting the preset. Other exceptions still stop the delete before DeletePreset
                // runs.
                try { SendTo.Remove(p.Name); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                Session.Data.DeletePreset(p.Id);
                Refresh();
                Say($"Deleted \"{p.Name}\".");
            };

            var card = Kit.Card(Kit.Stack(4, kind, head, summary,
                new Border { Height = 6 },
                Kit.Inline(14, run, pin, del)), 14);
            card.Margin = new Thickness(0, 0, 0, 10);
            _list.Children.Add(card);
        }

        // The empty-state text comes after the header, so import and export stay reachable when
        // there are no presets.
        if (presets.Count == 0)
        {
            _list.Children.Add(Kit.T(
                "No presets. Set up a tool the way you want it and choose \"Save as preset\".", 13, Kit.Dim, wrap: true));
        }
    }
}
