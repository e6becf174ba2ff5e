/*
 * Builds the settings screen once, in the constructor, from what Session.Data.LoadSettings
 * returns. There is no Refresh override, so the controls show the values loaded when the page was
 * made. Each control writes its change straight back through Session.Data.Change, and a theme
 * change is also applied at once. The Send to checkbox creates or removes the general shortcut; on
 * failure it resets itself from the real state and shows the error beneath it. The rest is fixed
 * explanatory text plus buttons for shortcuts, the data folder and the licence notices.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Binder.Core;

namespace Binder.Ui;

/// <summary>
/// Look and general behaviour.
/// </summary>
public sealed class SettingsPage : PageBase
{
    public override string Title => "Settings";

    public SettingsPage()
    {
        var settings = Session.Data.LoadSettings();

        // Stored keys map to pill values: "light" is 1, "dark" is 2, and any other value,
        // including an unknown one, selects Follow Windows (0), which is saved back as "system".
        var theme = Kit.Pills(new (string, int)[]
        {
            ("Follow Windows", 0), ("Light", 1), ("Dark", 2),
        }, settings.Theme switch { "light" => 1, "dark" => 2, _ => 0 },
        v =>
        {
            var key = v switch { 1 => "light", 2 => "dark", _ => "system" };
            Session.Data.Change(s => s.Theme = key);
            // The choice is saved even when App.ThemeForced is set; only the live theme switch is
            // skipped in that case.
            if (!App.ThemeForced) Kit.ApplyTheme(key);
        });

        // Uses the same mapping pattern: "Letter" is 1 and "Picture" is 2, while anything else
        // shows A4 and is saved as "A4".
        var picturePage = Kit.Pills(new (string, int)[]
        {
            ("A4", 0), ("Letter", 1), ("The picture's own size", 2),
        }, settings.PicturePage switch { "Letter" => 1, "Picture" => 2, _ => 0 },
        v => Session.Data.Change(s => s.PicturePage = v switch { 1 => "Letter", 2 => "Picture", _ => "A4" }));

        // This is the no-argument Send to entry, separate from the per-preset entries; the box
        // starts from whether it actually exists.
        var sendTo = Kit.Check("\"Open with Binder\" in Explorer's Send to menu", SendTo.Exists());
        var sendNote = Kit.T("", 12, Kit.Bad, wrap: true);
        // The error line stays hidden until a change fails, and the next successful change hides
        // it again.
        sendNote.Visibility = Visibility.Collapsed;
        sendTo.Click += (_, _) =>
        {
            try
            {
                if (sendTo.IsChecked == true) SendTo.Create(); else SendTo.Remove();
                sendNote.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
                                             or System.Runtime.InteropServices.COMException)
            {
                // Resetting from SendTo.Exists brings the box back in line with the menu after a
                // failed create or remove.
                sendTo.IsChecked = SendTo.Exists();
                sendNote.Text = "The Send to menu could not be changed: " + ex.Message;
                sendNote.Visibility = Visibility.Visible;
            }
        };

        var shortcuts = Kit.Ghost("Keyboard shortcuts (F1)");
        shortcuts.Click += (_, _) => Shortcuts.Show(Window.GetWindow(this));
        var folder = Kit.Ghost("Open the data folder");
        folder.Click += (_, _) => Kit.OpenPath(Paths.DataDir);
        var notices = Kit.Ghost("Licences of the libraries used");
        notices.Click += (_, _) =>
        {
            // Looks in the program's own base directory; if the notices file is absent, the click
            // does nothing.
            var path = System.IO.Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt");
            if (File.Exists(path)) Kit.OpenPath(path);
        };

        // The version strings in the About section are read once, when the page is built.
        Content = Kit.Stack(14,
            Kit.Titled("Your documents stay on this PC",
                Kit.T("Binder does all its work on this computer. It has no upload, no cloud and no account, " +
                      "and it never sends a document, a file name or a password anywhere. " +
                      "The only time it uses the network is to check your licence and to look for a newer version of itself.",
                      13, Kit.Dim, wrap: true)),
            Kit.Titled("Look", theme),
            Kit.Titled("Pictures added as pages",
                Kit.Stack(10, picturePage,
                    Kit.T("A JPG or PNG dropped into the workspace becomes a page of this size, with the picture " +
                          "fitted inside it, centred. The paper is turned sideways for a wide picture.", 12, Kit.Faint, wrap: true))),
            Kit.Titled("Explorer",
                Kit.Stack(8, sendTo, sendNote,
                    Kit.T("Select files in Explorer, right-click, Send to, Open with Binder. It is a shortcut in your " +
                          "own Send to folder: no administrator is needed and nothing is changed for other users. " +
                          "Presets get entries of their own from the Presets page.", 12, Kit.Faint, wrap: true))),
            Kit.Titled("Where Binder writes",
                Kit.T("Every result is a new file. Binder suggests a name beside the original and never writes " +
                      "over an existing file without asking; if you choose to replace an original, the original goes " +
                      "to the Recycle Bin first. After writing a file Binder opens it again with a second, " +
                      "independent PDF reader and checks that it is valid and has the pages it should, before it says it is done.",
                      13, Kit.Dim, wrap: true)),
            Kit.Titled("About",
                Kit.Stack(10,
                    Kit.T($"Binder {Licensing.Version}. PDF structure by qpdf {Pdf.Q.LibraryVersion} (Apache 2.0); " +
                          "page drawing by PDFium (BSD-3-Clause and Apache 2.0). No part of Binder is under the GPL or AGPL.",
                          12.5, Kit.Dim, wrap: true),
                    Kit.Inline(8, shortcuts, folder, notices))));
    }
}
