using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Binder.Core;
using Binder.Pdf;
using Microsoft.Win32;

namespace Binder.Ui;

/// <summary>The journeys that cross screens: opening files, signed-PDF honesty, asking for saves, running a job behind a
/// progress window, and keeping the history.</summary>
public static class Flow
{
    /// <summary>Automation mode: every question that would normally be asked becomes the conservative answer (for example
    /// switching to a copy when a signed original is changed), so the flow can be driven and observed end to end without anyone
    /// clicking.</summary>
    public static bool Quiet;

    private static Window? Main
    {
        get
        {
            Window? window = System.Windows.Application.Current?.MainWindow;
            // A hidden main window is not used as an owner, so dialogs are not parented to
            // something off screen.
            return window is not null && window.IsVisible ? window : null;
        }
    }

    /// <summary>False when the open document must not be changed (trial, or only viewable); explains why. Used by every operation.</summary>
    public static bool MayChange(Doc? doc)
    {
        if (doc is null)
        {
            Kit.Say("Add a PDF to the workspace first.", true);
            return false;
        }
        // No message here: the trial state is explained elsewhere.
        if (!Licensing.Full)
        {
            return false;
        }
        if (doc.ViewOnly)
        {
            // ViewOnly implies at least one source is restricted; First would throw otherwise.
            SourceFile file = doc.Sources.First(s => s.Info.Restricted);
            Dialog.Inform(Main, "This file can only be viewed", $"{file.Name} is protected against changes, and it was opened without its permissions password. Binder shows it, but will not copy, split, merge, compress or unlock it.\n\nIf you have the permissions password, enter it on the Protect page and everything becomes available. Binder does not guess, crack or bypass passwords.");
            return false;
        }
        return true;
    }

    /// <summary>True when every named source file is unsigned. Otherwise asks whether to work on a copy; in <see cref="Quiet"/> mode that answer is logged and given as yes.</summary>
    public static bool SignedOk(IEnumerable<SourceFile> files)
    {
        // Distinct keeps one entry per file when several pages come from the same signed source.
        List<SourceFile> signed = files.Where(f => f.Info.Signatures > 0).Distinct().ToList();
        if (signed.Count == 0)
        {
            return true;
        }
        // In Quiet mode the answer is yes, which means working on a copy, never changing the
        // original.
        if (Quiet)
        {
            Log.Write("Signed warning (answered: work on a copy): " + string.Join(", ", signed.Select(f => f.Name)));
            return true;
        }
        string names = string.Join(", ", signed.Select(f => f.Name));
        return Dialog.Confirm(Main, signed.Count == 1 ? "This PDF is digitally signed" : "These PDFs are digitally signed", names + " " + (signed.Count == 1 ? "carries" : "carry") + " a digital signature. A signature vouches for the exact bytes of a file, so any change (even reordering pages or compressing) breaks it.\n\nBinder will not touch the signed original. It can make a new file from it, but that copy will not have a valid signature: readers will show the signature as broken or missing.", "Work on a copy");
    }

    /// <summary>Asks where to save a new document's PDF, and fills in the job. False if cancelled.</summary>
    public static bool AskSave(JobSpec spec, Doc doc, string suffix)
    {
        string? path = Kit.AskPdfFile(Work.Suggest(doc, suffix, ".pdf"));
        return path is not null && Destination(spec, path, doc.Sources);
    }

    /// <summary>Sets the job's output, warning about overwriting and about replacing one of the originals. False if the user backs out.</summary>
    public static bool Destination(JobSpec spec, string path, IEnumerable<SourceFile> sources)
    {
        spec.Output = path;
        // Overwrite is decided from whether the file exists at the moment of choosing.
        spec.Overwrite = File.Exists(path);
        // Paths are compared in full form and without case, matching Windows file names, so a
        // relative or differently cased path to an original is still caught.
        SourceFile? onOriginal = sources.FirstOrDefault(s => string.Equals(Path.GetFullPath(s.Path), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));
        if (onOriginal is not null)
        {
            if (!Dialog.Confirm(Main, "Replace the original?", $"You chose the name of the file this document came from. {onOriginal.Name} will be sent to the Recycle Bin, and the new file takes its place. You can get the original back from the Recycle Bin." + (onOriginal.Info.Signatures > 0 ? "\n\nThe original is digitally signed. The file that replaces it will not have a valid signature." : ""), "Replace original"))
            {
                return false;
            }
            // Set only after the user agrees; declining leaves Output set but returns false, so
            // the caller must not run the job.
            spec.RecycleExisting = true;
        }
        return true;
    }

    /// <summary>Asks for a folder. Used by Split and by Tools.</summary>
    public static string? AskFolder(string title, string start)
    {
        // An empty InitialDirectory lets the dialog pick its own start when the suggested folder
        // is gone.
        OpenFolderDialog dialog = new() { Title = title, InitialDirectory = Directory.Exists(start) ? start : "" };
        return dialog.ShowDialog(Main) == true ? dialog.FolderName : null;
    }

    /// <summary>Runs jobs in sequence behind one progress window, records history, and shows the result. Returns the per-job results.</summary>
    public static List<JobResult> Run(string title, IReadOnlyList<JobSpec> jobs, bool show = true, Window? owner = null)
    {
        owner ??= Main;
        // Without a full licence no job runs and the result list is empty.
        if (!Licensing.Full || jobs.Count == 0)
        {
            return [];
        }
        List<JobResult> results = ProgressDialog.Run(owner, title, jobs);
        // Results are matched to jobs by index, which assumes ProgressDialog returns them in job
        // order; a shorter list just records fewer jobs.
        for (int i = 0; i < results.Count; i++)
        {
            Record(jobs[i], results[i]);
        }
        JobResult? last = results.LastOrDefault();
        // An estimate run reports through its own result, so the status line is only set for real
        // work. The message is shown as a problem when the job failed without being cancelled, or
        // missed its size target.
        if (last is not null && !jobs[^1].Estimate)
        {
            Kit.Say(last.Message, !last.Ok && !last.Cancelled || last.TargetMissed);
        }
        // Nothing is shown when every job was cancelled, since the user already knows.
        if (show && results.Count > 0 && !results.All(r => r.Cancelled))
        {
            ResultDialog.Show(owner, results.All(r => r.Ok) ? title.TrimEnd('…') + ": done" : title.TrimEnd('…'), results);
        }
        return results;
    }

    /// <summary>One job; the first result.</summary>
    public static JobResult? Run(string title, JobSpec job, bool show = true) =>
        Run(title, new[] { job }, show).FirstOrDefault();

    /// <summary>What finished successfully, kept in the local history (counts, file names, folder; never the file contents).</summary>
    public static void Record(JobSpec spec, JobResult result)
    {
        // Failed jobs and size estimates leave no history and do not move the last output folder.
        if (!result.Ok || spec.Estimate)
        {
            return;
        }
        try
        {
            // Inputs are the source PDFs that pages actually came from plus any picture files,
            // each path once regardless of case; the index check skips page references past the
            // end of the source list.
            List<string> inputs = spec.Pages
                .Where(r => r.IsSource && r.Doc < spec.Sources.Count).Select(r => spec.Sources[r.Doc].Path)
                .Concat(spec.Pages.Where(r => r.Image is not null).Select(r => r.Image!)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            string folder = result.Files.Count > 0 ? Path.GetDirectoryName(result.Files[0].Path) ?? "" : "";
            // The detail column records the most telling outcome: a kept original wins over a
            // missed size target, and only otherwise is the level shown.
            string detail = result.KeptOriginal ? "Original kept: it could not be made smaller" : result.TargetMissed ? "Size limit not reached" : result.Level;
            Session.Data.AddHistory(spec.Action, inputs, result.Files.Select(f => f.Path), result.BytesBefore, result.BytesAfter, folder, detail);
            if (folder.Length > 0)
            {
                Session.Data.Change(s => s.LastOutputFolder = folder);
            }
        }
        catch (Exception e) when (e is Microsoft.Data.Sqlite.SqliteException or IOException)
        {
            Log.Write("History: " + e.Message);
        }
    }

    /// <summary>Saves the current settings as a named preset (pinnable later). Asks for a name; replaces one of the same name.</summary>
    public static void SavePreset(PresetOptions options, string suggestion)
    {
        if (!Licensing.Full)
        {
            return;
        }
        string? name = NameDialog.Ask(Main, "Save as a preset", "A preset keeps these settings under a name. Use it from the Presets page, or pin it to Explorer's Send to menu to run it on files with a right click." + (options.Tool == "protect" ? " Passwords are never saved: the preset asks each time." : ""), suggestion, "Save", n => Session.Data.FindPreset(n) is null ? null : "A preset of this name exists and will be replaced.");
        if (name is null)
        {
            return;
        }
        Preset? old = Session.Data.FindPreset(name);
        Session.Data.SavePreset(name, options, false);
        if (old?.Pinned == true)
        {
            Preset? made = Session.Data.FindPreset(name);
            if (made is not null)
            {
                Session.Data.SetPinned(made.Id, true);
            }
        }
        Kit.Say($"Saved the preset \"{name}\".", false);
    }

    /// <summary>Opens one file as a source, asking for a password when it needs one. Null if nothing usable; reports the error.</summary>
    public static SourceFile? Open(string path, Window? owner = null)
    {
        owner ??= Main;
        string? password = Work.PasswordFor(path);
        bool asked = false;
        // Loops until the file opens, the user cancels the password prompt, or a non-password
        // error occurs. The first attempt uses any remembered password.
        while (true)
        {
            try
            {
                DocInfo info = Engine.Inspect(path, password);
                // A password is remembered only after it actually opened the file.
                if (password is not null)
                {
                    Work.Remember(path, password);
                }
                if (info.Pages == 0)
                {
                    Dialog.Inform(owner, "This file has no pages", $"{Path.GetFileName(path)} is a PDF, but there are no pages in it.");
                    return null;
                }
                return Work.Source(path, password, info);
            }
            catch (PdfException e) when (e.WrongPassword)
            {
                // The flag tells the dialog whether an entered password was already rejected, so
                // it can say so.
                password = PasswordDialog.Ask(owner, Path.GetFileName(path), asked, null);
                if (password is null)
                {
                    return null;
                }
                asked = true;
                continue;
            }
            catch (Exception e) when (e is PdfException or IOException or UnauthorizedAccessException)
            {
                Dialog.Inform(owner, "This file could not be opened", $"{Path.GetFileName(path)}: {Engine.Friendly(e)}");
                return null;
            }
        }
    }

    /// <summary>Every PDF or picture inside a set of paths: the files themselves, and the PDFs directly in a dropped folder.</summary>
    public static List<string> Expand(IEnumerable<string> paths)
    {
        List<string> result = [];
        foreach (string path in paths)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    // Only PDFs directly inside a folder, sorted by name without case, so a
                    // dropped folder adds its files in a predictable order. Pictures in folders
                    // are not picked up.
                    result.AddRange(Directory.GetFiles(path, "*.pdf").OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
                }
                else if (File.Exists(path) && (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase) || Pictures.IsPicture(path)))
                {
                    result.Add(Path.GetFullPath(path));
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // a path that cannot be read is skipped
            }
        }
        return result;
    }

    /// <summary>The page a picture becomes when added to a workspace: at its pixel size ("Picture"), or sized onto a paper
    /// format the setting names ("A4" and so on). The file stays the page's source.</summary>
    public static PageItem PicturePage(string file)
    {
        string choice = Session.Data.LoadSettings().PicturePage;
        PictureInfo info = Pictures.Probe(file);
        double width, height;
        if (choice == "Picture")
        {
            // Pixels to PDF points at 72 per inch: a 1200 px wide picture at 300 dpi gives 1200 *
            // 72 / 300 = 288 pt. Clamped to 36..14400 pt so a tiny or huge picture still makes a
            // usable page.
            width = Math.Clamp(info.Width * 72d / info.DpiX, 36, 14400);
            height = Math.Clamp(info.Height * 72d / info.DpiY, 36, 14400);
        }
        else
        {
            // An unknown format name falls back to a default ResizeSpec rather than failing.
            ResizeSpec paper = ResizeSpec.Named(choice) ?? new ResizeSpec();
            // A square picture counts as portrait. The paper's sides are swapped so the page's
            // orientation follows the picture's.
            bool portrait = info.Width <= info.Height;
            width = portrait ? paper.W : paper.H;
            height = portrait ? paper.H : paper.W;
        }
        return new PageItem(Work.NewId(), null, 0, 0, width, height, file);
    }
}

/// <summary>The box at the top of every operation: which document the next one acts on. Follows what the last page showed.</summary>
public sealed class DocChoice : System.Windows.Controls.ComboBox
{
    private bool _busy;

    public event Action? Picked;

    public DocChoice()
    {
        Width = 380;
        Tag = "No documents open";
        Style = (Style)Application.Current.FindResource(typeof(System.Windows.Controls.ComboBox));
        SelectionChanged += (_, _) =>
        {
            // The flag suppresses the selection change raised while Fill rebuilds the list, so
            // refilling never re-activates a document or fires Picked.
            if (_busy || SelectedIndex < 0 || SelectedIndex >= Work.Docs.Count)
            {
                return;
            }
            Work.Activate(Work.Docs[SelectedIndex].Id);
            Picked?.Invoke();
        };
    }

    public Doc? Value => Work.CurrentDoc;

    public void Fill()
    {
        _busy = true;
        Items.Clear();
        foreach (Doc doc in Work.Docs)
        {
            Items.Add($"{doc.Name}  ({Fmt.Count(doc.Pages.Count, "page", "pages")})");
        }
        Doc? current = Work.CurrentDoc;
        // Keeps the box on the current document; -1 clears it when no document is active.
        SelectedIndex = current is null ? -1 : Work.Docs.IndexOf(current);
        _busy = false;
    }
}
