/*
 * Shows whether the chosen document's first encrypted source blocks opening, printing, copying or
 * editing, and builds jobs that protect the document or remove its protection. Render runs when
 * the page is shown or refreshed and when a document is picked, and it uses the document's
 * ViewOnly flag to decide which controls are usable. Go checks the passwords against the chosen
 * restrictions, then passes a set-mode ProtectSpec through the Flow checks, the save prompt and
 * the run. Remove follows the same path in remove mode. Unlock tests a typed password on the
 * restricted source and, when that password grants owner access, reloads the source with it.
 */
using System.Windows;
using System.Windows.Controls;
using Binder.Core;
using Binder.Pdf;

namespace Binder.Ui;

public sealed class ProtectPage : PageBase
{
    public override string Title { get => "Protect"; }

    private readonly DocChoice _doc = new();
    private readonly TextBlock _state = Kit.T("", 13.5), _note = Kit.T("", 12.5, Kit.Bad), _removeNote = Kit.T("", 12.5, Kit.Dim);
    private readonly SecretBox _open = new(260), _owner = new(260), _unlock = new(260);
    private readonly CheckBox _show = Kit.Check("Show the passwords as I type"), _copy = Kit.Check("Allow copying text and pictures", true), _edit = Kit.Check("Allow editing, filling in and rearranging", true);
    private readonly ComboBox _print;
    private readonly Button _go = new() { Content = "Protect and save…" }, _remove = new() { Content = "Remove protection and save…" };
    private readonly Button _unlockButton = Kit.Ghost("Unlock");

    private readonly StackPanel _unlockRow;
    private readonly Border _removeCard;

    public ProtectPage()
    {
        // The order of these three entries is what PrintValue maps to full, low and none.
        _print = Kit.Choice(["Printing allowed", "Printing only in low quality", "Printing not allowed"], 0, _ => { }, 240);
        // One checkbox toggles the reveal state of all three password boxes together.
        _show.Click += (_, _) => { foreach (var b in new[] { _open, _owner, _unlock }) b.Reveal(_show.IsChecked == true); };
        _go.Click += (_, _) => Go();
        _remove.Click += (_, _) => Remove();
        _unlockButton.Click += (_, _) => Unlock();
        _doc.Picked += Render;

        // The preset stores the restriction choices and the print mode but never the passwords.
        var preset = Kit.Ghost("Save as preset…"); preset.Click += (_, _) => Flow.SavePreset(new PresetOptions { Tool = "protect", Protect = new ProtectSpec { Mode = "set", AllowCopy = _copy.IsChecked == true, AllowEdit = _edit.IsChecked == true, Print = PrintValue } }, "Lock with password");

        _note.Visibility = Visibility.Collapsed;
        _unlockRow = Kit.Inline(10, Kit.T("Permissions password", 13, null, false, false), _unlock, _unlockButton);
        _removeCard = Kit.Titled("Remove protection", Kit.Stack(12,
            _removeNote,
            _unlockRow,
            _remove,
            Kit.T("Binder removes a password or restrictions only when you give the password that allows it. It does not guess, crack or bypass passwords, for any file.", 12, Kit.Faint)));

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(8, Kit.Inline(12, Kit.T("Document", 12.5, Kit.Dim, false, false), _doc), _state), 16),
            Kit.Titled("Add protection (AES-256)", Kit.Stack(12,
                Kit.Row(18, null,
                    Kit.Field("Password to open the file", _open, "Without it the file cannot be read at all. Leave empty if anyone may open it."),
                    Kit.Field("Password to change permissions", _owner, "Needed to lift the restrictions below. Leave empty to use the open password for both.")),
                _show,
                Kit.T("Restrictions", 12, Kit.Dim, false, false),
                _print, _copy, _edit,
                Kit.T("The open password genuinely encrypts the file: without it the contents cannot be recovered. " +
                      "Restrictions on printing, copying and editing are a polite request that well-behaved readers " +
                      "honour and some software simply ignores; do not rely on them to keep anything secret.", 12.5, Kit.Dim),
                Kit.T("There is no way to get a forgotten password back. Keep it somewhere safe.", 12.5, Kit.Watch),
                _note,
                Kit.Inline(10, _go, preset))),
            _removeCard);

        Work.Changed += () => { Invalidate(); if (IsVisible) Catch(); };
    }

    /// <summary>
    /// Index 1 gives low and index 2 gives none. Index 0 and no selection (-1) both fall to full.
    /// </summary>
    private string PrintValue => _print.SelectedIndex switch { 1 => "low", 2 => "none", _ => "full" };

    public override void Shown() { Render(); }
    public override void Refresh() { Render(); }

    private void Render()
    {
        _doc.Fill();
        var doc = _doc.Value;
        // Only the first encrypted source decides the status text and whether the remove card is
        // shown.
        var protectedFile = doc?.Sources.FirstOrDefault(s => s.Info.Encrypted);
        // A view-only document cannot be protected again, so Go is disabled for it.
        _go.IsEnabled = doc != null && !doc.ViewOnly;
        _removeCard.Visibility = protectedFile != null ? Visibility.Visible : Visibility.Collapsed;

        if (doc == null) { _state.Text = "Add a PDF on the Workspace page first."; _state.Foreground = Kit.Dim; return; }
        if (protectedFile == null)
        { _state.Text = "This document is not protected: anyone can open, print, copy and change it."; _state.Foreground = Kit.Dim; return; }

        var info = protectedFile.Info;
        var facts = new List<string>();
        if (info.Print == Print.None) facts.Add("printing is not allowed");
        else if (info.Print == Print.Low) facts.Add("printing only in low quality");
        if (!info.AllowCopy) facts.Add("copying is not allowed");
        if (!info.AllowEdit) facts.Add("editing is not allowed");
        // For example, an encrypted file that needs an open password and blocks copying reads
        // "name is protected: a password is needed to open it; copying is not allowed."
        _state.Text = protectedFile.Name + " is protected: " + (info.OpenPassword ? "a password is needed to open it" : "it opens without a password") + (facts.Count > 0 ? "; " + string.Join(", ", facts) : "; nothing is restricted") + ".";
        _state.Foreground = Kit.Accent;

        // Restrictions only the permissions password can lift. Until it is given the file is locked for real.
        var locked = doc.ViewOnly;
        // While the document is view-only, the unlock row takes the place of the remove button.
        _unlockRow.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        _remove.Visibility = locked ? Visibility.Collapsed : Visibility.Visible;
        _removeNote.Text = locked
            ? "This file was opened without its permissions password, so Binder only shows it. Enter that password to work with the file or to remove its protection."
            : "You gave the password that allows changing this file. The new file will open without a password and without restrictions.";
    }

    private void Unlock()
    {
        var doc = _doc.Value;
        var file = doc?.Sources.FirstOrDefault(s => s.Info.Restricted);
        // Returns silently when there is no document, no restricted source or no full licence, and
        // also when the password box is empty.
        if (doc == null || file == null || !Licensing.Full) return;
        var password = _unlock.Value;
        if (password.Length == 0) return;
        try
        {
            // Reinspects the file with the typed password. A password that opens the file but
            // grants no owner access leaves the document view-only.
            var info = Engine.Inspect(file.Path, password);
            if (!info.OwnerAccess) { _removeNote.Text = "That is the password to open the file, not the one that lifts its restrictions. The file stays view-only."; _removeNote.Foreground = Kit.Watch; return; }
            // The password is remembered, the old source is closed and Thumbs.Forget is called
            // before the document is reloaded with a SourceFile opened with that password.
            Work.Remember(file.Path, password);
            file.Close();
            Thumbs.Forget();
            Work.Reload(doc.Id, new SourceFile(file.Path, password, info));
            _unlock.Value = "";
            _removeNote.Foreground = Kit.Dim;
            Kit.Say(file.Name + " is unlocked for this session.", false);
        }
        catch (PdfException error)
        {
            // A wrong password gets its own message, and other PDF errors are worded by
            // Engine.Friendly.
            _removeNote.Text = error.WrongPassword ? "That password is not right for this file." : Engine.Friendly(error);
            _removeNote.Foreground = Kit.Bad;
        }
    }

    /// <summary>
    /// An empty text hides the note so that it takes no space.
    /// </summary>
    private void Say(string text) { _note.Text = text; _note.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible; }

    private void Go()
    {
        var doc = _doc.Value;
        if (!Flow.MayChange(doc) || doc == null) return;
        var open = _open.Value; var ownerPassword = _owner.Value;
        // True when any restriction is chosen: printing other than full, or copying or editing
        // unchecked.
        var restrict = PrintValue != "full" || _copy.IsChecked != true || _edit.IsChecked != true;
        if (open.Length == 0 && ownerPassword.Length == 0) { Say("Type at least one password."); return; }
        if (restrict && ownerPassword.Length == 0 && open.Length == 0) { Say("Restrictions need a password that lifts them."); return; }
        // The same password for both is refused when restrictions are chosen, because opening the
        // file would also lift them. An empty permissions password skips this check.
        if (restrict && ownerPassword.Length > 0 && ownerPassword == open) { Say("With the same password for both, anyone who can open the file can also lift the restrictions. Use two different passwords, or leave the permissions password empty if that is what you want."); return; }
        Say("");
        if (!Flow.SignedOk(doc.Sources)) return;

        var job = Work.Job(doc, "Protect");
        job.Protect = new ProtectSpec
        {
            Mode = "set",
            Open = open.Length > 0 ? open : null,
            Owner = ownerPassword.Length > 0 ? ownerPassword : null,
            AllowCopy = _copy.IsChecked == true, AllowEdit = _edit.IsChecked == true,
            Print = PrintValue
        };
        // Nothing runs if Flow.AskSave returns false.
        if (!Flow.AskSave(job, doc, "protected")) return;

        var result = Flow.Run("Protecting…", job, true);
        // The password boxes are cleared only after a successful run, and only then is
        // AfterReplace called.
        if (result is { Ok: true }) { _open.Value = _owner.Value = ""; WorkspacePage.AfterReplace(doc, job, result); }
    }

    private void Remove()
    {
        var doc = _doc.Value;
        if (!Flow.MayChange(doc) || doc == null) return;
        if (!Flow.SignedOk(doc.Sources)) return;

        var job = Work.Job(doc, "Remove protection");
        job.Protect = new ProtectSpec { Mode = "remove" };
        if (!Flow.AskSave(job, doc, "unprotected")) return;
        var result = Flow.Run("Removing protection…", job, true);
        // Unlike Go, AfterReplace is called here whatever the result.
        WorkspacePage.AfterReplace(doc, job, result);
    }
}
