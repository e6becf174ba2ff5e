/*
 * A grid that stands in for the workspace when the licence no longer allows jobs. The constructor
 * builds and wires the controls, but the title, message and folder button stay empty until Render
 * is called, which reads Licensing.Status afresh each time. Activate and Check both go through
 * Busy, so only one licence call runs at once, and each passes the status it gets back to
 * Licensing.Set. The folder and preset-export buttons use only Data and need no licence.
 * OpenLastFolder and ExportTo are public and return their message text, leaving it to the caller
 * to show it.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Binder.Core;
using Binder.Ui;
using static Binder.Ui.Session;
using Mint.Client;

namespace Binder;

/// <summary>
/// Shown where the workspace would be once the free trial is over. The
/// buttons enter or buy a licence, check it again, and offer the way out
/// that does not require one: the last output folder and a copy of the
/// user's presets.
/// </summary>
public sealed class TrialEndedScreen : Grid
{
    readonly TextBlock _title, _message, _note;
    readonly TextBox _key;
    readonly Button _activate, _buy, _check, _folder, _export;
    /// <summary>
    /// True while a licence call is in progress; clicks or Enter presses in that time are dropped,
    /// not queued.
    /// </summary>
    bool _busy;

    public TrialEndedScreen()
    {
        _title = Kit.T("", 24, null, true, true);
        _message = Kit.T("", 14, Kit.Dim, false, true);
        _note = Kit.T("", 13, Kit.Bad, false, true);

        _key = new TextBox { Width = 340, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper, FontSize = 14 };
        _activate = new Button { Content = "Enter licence key" };
        _buy = Kit.Ghost("Buy a licence");
        _check = Kit.Ghost("Check my licence again");
        _folder = Kit.Ghost("Open my last output folder");
        _export = Kit.Ghost("Export my presets");

        Background = Kit.Bg;

        _message.TextAlignment = _note.TextAlignment = TextAlignment.Center;
        _title.TextAlignment = TextAlignment.Center;
        // Hidden until Say is given non-empty text.
        _note.Visibility = Visibility.Collapsed;

        _activate.Margin = new Thickness(10, 0, 0, 0);
        _buy.Margin = new Thickness(10, 0, 0, 0);
        _buy.FontSize = 13;
        _check.HorizontalAlignment = HorizontalAlignment.Center;

        _activate.Click += async (_, _) => await Activate();
        // Enter in the key box runs the same activation as the button, and the same Busy guard
        // blocks a double submit.
        _key.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Activate(); };
        _buy.Click += (_, _) =>
        {
            // Shell execute hands the store URL to the system's default handler; the Process
            // returned, which may be null, is disposed at once, and a failure is only logged.
            try { Process.Start(new ProcessStartInfo(Licensing.StoreUrl) { UseShellExecute = true })?.Dispose(); }
            catch (Exception e) { Log.Write("Open store: " + e.Message); }
        };
        _check.Click += async (_, _) => await Check();
        _folder.Click += (_, _) => Say(OpenLastFolder(open: true), good: true);
        _export.Click += (_, _) => Export();

        var logo = MainWindow.Logo(56);
        logo.HorizontalAlignment = HorizontalAlignment.Center;

        var entry = Kit.Inline(0, _key, _activate, _buy);
        entry.HorizontalAlignment = HorizontalAlignment.Center;

        var reassurance = Kit.T("Every PDF Binder made for you is an ordinary PDF: it opens in any reader, and it is yours. Passwords you set are yours too, and Binder is not needed to open those files. Your presets and history are kept, and are there again as soon as a key is entered. Until then these two things still work:",
            12.5, Kit.Faint, false, true);
        reassurance.TextAlignment = TextAlignment.Center;

        var buttons = Kit.Inline(10, _folder, _export);
        buttons.HorizontalAlignment = HorizontalAlignment.Center;

        var body = Kit.Card(Kit.Stack(16,
            logo,
            _title,
            _message,
            entry,
            _note,
            _check,
            reassurance,
            buttons), pad: 36);
        body.MaxWidth = 780;
        body.VerticalAlignment = VerticalAlignment.Center;
        body.Margin = new Thickness(30);

        Children.Add(body);
    }

    /// <summary>
    /// An expired trial gets fixed wording; every other state shows the licence's own short label
    /// and message.
    /// </summary>
    public void Render()
    {
        var status = Licensing.Status;
        _title.Text = status.State == LicenceState.Expired
            ? "Your free trial has ended"
            : Licensing.ShortLabel(status);
        _message.Text = status.State == LicenceState.Expired
            ? "The 14-day trial of Binder is over. Enter a licence key to carry on, or buy one from the store."
            : status.Message;
        // Checking again is offered only when there is a licence to re-check or the state is
        // Unknown, so a plain ended trial hides the button.
        _check.Visibility = status.Licence is not null || status.State == LicenceState.Unknown
            ? Visibility.Visible : Visibility.Collapsed;

        // An empty string means nothing has been written yet; the tooltip is kept visible on the
        // disabled button so that reason still shows.
        var last = Data.LastOutputFolder();
        _folder.IsEnabled = last.Length > 0;
        _folder.ToolTip = last.Length > 0 ? last : "Binder has not written any files yet.";
        ToolTipService.SetShowOnDisabled(_folder, true);
    }

    void Say(string text, bool good = false)
    {
        _note.Text = text;
        _note.Foreground = good ? Kit.Good : Kit.Bad;
        // Say("") hides the note, which is how Activate clears an old error before it calls the
        // server.
        _note.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Catches and reports every exception from the licence call so none escapes the event handler,
    /// and the finally resets _busy even when the call fails.
    /// </summary>
    async Task Busy(Func<Task> action)
    {
        if (_busy) return;
        _busy = true;
        try { await action(); }
        catch (Exception e) { Log.Write("Licence action: " + e); Say("Something went wrong: " + e.Message); }
        finally { _busy = false; }
    }

    async Task Activate() => await Busy(async () =>
    {
        var key = _key.Text.Trim();
        // A blank key is rejected here and never reaches the client.
        if (key.Length == 0) { Say("Type or paste the licence key from your purchase email first."); return; }
        Say("");
        var result = await Licensing.Client.ActivateAsync(key);
        // Licensing.Set runs on success and failure alike, so a refused key can still update the
        // shown status.
        if (result.Success) _key.Clear();
        else Say(result.Message);
        Licensing.Set(result.Status);
    });

    async Task Check() => await Busy(async () =>
    {
        var result = await Licensing.Client.RefreshAsync(force: true);
        // Even when the server is unreachable, the returned status is still handed to
        // Licensing.Set.
        if (result.Outcome == CheckOutcome.Unreachable) Say("The licence server could not be reached, so nothing changed.");
        Licensing.Set(result.Status);
    });

    /// <summary>
    /// With open false this only builds the message; the checks run in order: nothing written,
    /// folder gone, then open.
    /// </summary>
    public string OpenLastFolder(bool open)
    {
        var folder = Data.LastOutputFolder();
        if (folder.Length == 0) return "Binder has not written any files yet.";
        if (!Directory.Exists(folder)) return folder + " is no longer there.";
        if (open) Kit.OpenPath(folder);
        return "Your last files are in " + folder + ".";
    }

    void Export()
    {
        var dialog = new SaveFileDialog
        {
            FileName = $"Binder presets {DateTime.Now:yyyy-MM-dd}.binderpresets",
            Filter = "Binder presets (*.binderpresets)|*.binderpresets|All files (*.*)|*.*",
            DefaultExt = ".binderpresets",
            Title = "Save a copy of your presets",
        };
        // ShowDialog returns a nullable bool, so anything but true, such as a cancel, leaves
        // without a message.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        // Only file-system and access errors are turned into a note; any other exception is left
        // to propagate.
        try { Say(ExportTo(dialog.FileName), good: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { Say("Could not save there: " + e.Message); }
    }

    public string ExportTo(string file)
    {
        // ExportPresets returns how many presets it wrote, and Fmt.Count is given both the
        // singular and plural word for that number.
        var count = Data.ExportPresets(file);
        return "Saved " + Fmt.Count(count, "preset", "presets") + " to " + file + ".";
    }
}
