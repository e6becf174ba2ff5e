using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Binder.Core;
using Mint.Client;

namespace Binder.Ui;

/// <summary>
/// The licence as it stands, and what the licence client can do: enter a key, check again,
/// deactivate this PC, or buy a licence.
/// </summary>
public sealed class LicencePage : PageBase
{
    readonly TextBlock _label = Kit.T("", 16, null, true, false);
    readonly TextBlock _message = Kit.T("", 13, Kit.Dim, false, true);
    readonly TextBlock _note = Kit.T("", 12.5, Kit.Bad, false, true);
    readonly TextBox _key = Kit.Input(340, "The licence key from your purchase email");
    readonly Button _deactivate = Kit.Ghost("Deactivate on this PC");
    /// <summary>Set while a licence action runs, so a second click cannot start another.</summary>
    bool _busy;

    public override string Title => "Licence";

    public LicencePage()
    {
        // As on the lock screen, the key is typed and sent in upper case.
        _key.CharacterCasing = CharacterCasing.Upper;
        _note.Visibility = Visibility.Collapsed;
        var activate = new Button { Content = "Enter licence key" };
        var check = Kit.Ghost("Check my licence again");
        var buy = Kit.Ghost("Buy a licence");

        activate.Click += async (_, _) => await Activate();
        _key.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Activate(); };
        check.Click += async (_, _) => await Busy(async () =>
        {
            var result = await Licensing.Client.RefreshAsync(force: true);
            Say(result.Outcome == CheckOutcome.Unreachable ? "The licence server could not be reached, so nothing changed." : "");
            Licensing.Set(result.Status);
        });
        _deactivate.Click += async (_, _) => await Busy(async () =>
        {
            var ok = await Licensing.Client.DeactivateAsync();
            Say(ok ? "The licence was taken off this PC." : "The licence server could not be reached, so nothing changed.", good: ok);
            if (ok) Licensing.Set(Licensing.Client.Status);
        });
        buy.Click += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo(Licensing.StoreUrl) { UseShellExecute = true })?.Dispose(); }
            catch (Exception e) { Log.Write("Open store: " + e.Message); }
        };
        // The lock screen and this page both set the status, so either way the page shows it.
        Licensing.Changed += Refresh;

        Content = Kit.Stack(14,
            Kit.Titled("Your licence", Kit.Stack(8, _label, _message)),
            Kit.Titled("Licence key", Kit.Stack(10, Kit.Inline(10, _key, activate), _note)),
            Kit.Inline(8, check, _deactivate, buy));
    }

    public override void Shown() => Refresh();

    public override void Refresh()
    {
        var status = Licensing.Status;
        _label.Text = Licensing.ShortLabel(status);
        _message.Text = status.Message;
        // Only a licence held on this PC can be deactivated.
        _deactivate.Visibility = status.Licence is not null ? Visibility.Visible : Visibility.Collapsed;
    }

    void Say(string text, bool good = false)
    {
        _note.Text = text;
        _note.Foreground = good ? Kit.Good : Kit.Bad;
        _note.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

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
        if (key.Length == 0) { Say("Type or paste the licence key from your purchase email first."); return; }
        var result = await Licensing.Client.ActivateAsync(key);
        // A refused key stays in the box to be corrected.
        if (result.Success) _key.Clear();
        Say(result.Success ? "The licence is active." : result.Message, good: result.Success);
        Licensing.Set(result.Status);
    });
}
