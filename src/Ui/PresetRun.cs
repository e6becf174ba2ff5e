/*
 * Runs a saved preset over a batch of files without touching the workspace. It expands the given
 * paths and sorts them in natural order, then turns pictures (merge only) and PDFs that open
 * without restrictions into Doc values, noting a reason for each file left out. After the signing
 * check, a protect preset that sets a password asks for it once for the whole run. It then builds
 * either a single merge job or one job per document through the same builders the pages use, runs
 * them together, and shows the results with the left-out files added. NaturalComparer supplies the
 * ordering through the Windows shell's logical string comparison.
 */
using System.Collections.Immutable;
using System.Windows;
using Binder.Core;
using Binder.Pdf;

namespace Binder.Ui;

/// <summary>Runs a preset on the selected files without changing anything in the
/// workspace: each file is opened, worked on, and saved under its name with a new
/// ending. A preset is a saved setting of a page that works on a document
/// or merges several.</summary>
public static class PresetRun
{
    public static void Run(Window owner, Preset preset, IReadOnlyList<string> paths)
    {
        // Without the full licence state the run ends here silently, before any file is opened.
        if (!Licensing.Full) return;
        var o = preset.Options;
        var merge = o.Tool == "merge";

        // Natural order puts "scan 2" before "scan 10"; for a merge this is also the order of the
        // parts in the output.
        var files = Flow.Expand(paths).OrderBy(f => f, NaturalComparer.Instance).ToList();
        // Pictures are only usable by merge, so a batch of nothing but pictures for another tool
        // reaches the "No PDF files" message.
        if (!merge) files = files.Where(f => !Pictures.IsPicture(f)).ToList();
        if (files.Count == 0)
        {
            Dialog.Inform(owner, preset.Name, merge
                ? "No PDFs or pictures were given to merge."
                : "No PDF files were given. This preset works on PDFs.");
            return;
        }

        var docs = new List<Doc>();
        var skipped = new List<string>();
        foreach (var path in files)
        {
            if (Pictures.IsPicture(path))
            {
                try
                {
                    // A picture becomes a one-page Doc whose folder is the picture's folder, or an
                    // empty string when GetDirectoryName gives null.
                    docs.Add(new Doc(Work.NewId(), Path.GetFileNameWithoutExtension(path),
                        ImmutableList.Create(Flow.PicturePage(path)), null, Path.GetDirectoryName(path) ?? ""));
                }
                catch (Exception ex) when (ex is NotSupportedException or FileFormatException or IOException or ArgumentException)
                {
                    skipped.Add(Path.GetFileName(path) + ": not a picture Binder can read");
                }
                continue;
            }
            // Flow.Open gets the owner window and returns null when the file is not opened; that
            // file is listed as skipped instead of stopping the batch.
            var file = Flow.Open(path, owner);
            if (file is null) { skipped.Add(Path.GetFileName(path) + ": not opened"); continue; }
            if (file.Info.Restricted)
            {
                skipped.Add(file.Name + ": protected against changes, and opened without its permissions password");
                continue;
            }
            docs.Add(Work.FromFile(file));
        }
        if (docs.Count == 0)
        {
            Dialog.Inform(owner, preset.Name, "None of the files could be used.\n\n" + string.Join("\n", skipped));
            return;
        }
        // If Flow.SignedOk declines for any source of any document, the whole run stops and no job
        // is built.
        if (!Flow.SignedOk(docs.SelectMany(d => d.Sources))) return;

        // Every job is built up front through the same builder the page uses, so a
        // preset means exactly what the page it was saved from meant.
        var jobs = new List<JobSpec>();
        ProtectSpec? protect = null;
        if (o.Tool == "protect")
        {
            // A protect preset saved without protect settings is treated as setting a password.
            protect = o.Protect is null ? new ProtectSpec { Mode = "set" } : o.Protect;
            if (protect.Mode == "set")
            {
                // A single password is asked for and shared by every document in the run;
                // cancelling the dialog ends the run.
                var pw = PasswordDialog.Ask(owner, "", false, "Type the password to protect " +
                    Fmt.Count(docs.Count, "file", "files") + " with. It is used for this run only and is " +
                    "not saved anywhere. There is no way to get a forgotten password back.");
                if (pw is null) return;
                // Any restriction makes the password an owner password with no open password; with
                // copying and editing allowed and Print "full", it becomes the open password
                // instead.
                var asOwner = !protect.AllowCopy || !protect.AllowEdit || protect.Print != "full";
                protect = new ProtectSpec
                {
                    Mode = "set",
                    Open = asOwner ? null : pw,
                    Owner = asOwner ? pw : null,
                    AllowCopy = protect.AllowCopy,
                    AllowEdit = protect.AllowEdit,
                    Print = protect.Print,
                };
            }
        }

        if (merge)
        {
            // Every page of every document goes into the merge in sorted order: a 3-page document
            // contributes page indices 0, 1, 2.
            var merged = MergePage.Build(docs.Select(d =>
                (d, Enumerable.Range(0, d.Pages.Count).ToList())).ToList(),
                o.Merge is null ? new MergeOptions() : o.Merge);
            // The merged file is named after the first document in the sorted list.
            merged.Output = Work.Suggest(docs[0], "merged", ".pdf");
            jobs.Add(merged);
        }
        else foreach (var doc in docs)
        {
            var spec = Work.Job(doc, o.ToolName);
            switch (o.Tool)
            {
                case "split":
                    // Split and images write several files, so their output is a folder rather
                    // than a file name.
                    spec.Kind = "split"; spec.Split = o.Split ?? new SplitSpec(); spec.Output = doc.Folder; break;
                case "images":
                    spec.Kind = "images"; spec.Images = o.Images ?? new ImagesSpec(); spec.Output = doc.Folder; break;
                case "compress":
                    // The job is given a Clone of the preset's compress settings, or of a new
                    // default, instead of the preset's own object.
                    spec.Compress = (o.Compress ?? new CompressSpec()).Clone();
                    spec.Output = Work.Suggest(doc, "compressed"); break;
                case "protect":
                    // protect is never null here: the "protect" tool is the one case that set it
                    // above.
                    spec.Protect = protect; spec.Output = Work.Suggest(doc, protect!.Mode == "remove" ? "unprotected" : "protected"); break;
                case "strip":
                    spec.Meta = new MetaSpec { Strip = true }; spec.Output = Work.Suggest(doc, "no metadata"); break;
                case "numbers":
                    spec.Numbers = o.Numbers ?? new NumberSpec(); spec.Output = Work.Suggest(doc, "numbered"); break;
                case "watermark":
                    spec.Watermark = o.Watermark ?? new WatermarkSpec { Text = "DRAFT" };
                    spec.Output = Work.Suggest(doc, "watermarked"); break;
                // continue skips jobs.Add, so a file under an unknown tool adds no job.
                default: continue; // unknown id: run nothing for that file
            }
            jobs.Add(spec);
        }

        var results = Flow.Run(preset.Name + "…", jobs, show: false, owner: owner);
        // When there are no results, or every job was cancelled, no dialog is shown.
        if (results.Count == 0 || results.All(r => r.Cancelled)) return;
        if (skipped.Count > 0)
            results.Add(new JobResult { Message = "Left out: " + string.Join("; ", skipped) + "." });
        ResultDialog.Show(owner, preset.Name, results);
    }
}

/// <summary>Orders file names the way people expect: <c>2</c> before <c>10</c>.</summary>
public sealed class NaturalComparer : System.Collections.Generic.IComparer<string>
{
    public static readonly NaturalComparer Instance = new();

    /// <summary>
    /// Null is compared as an empty string; digit runs compare by numeric value, so "2" sorts
    /// before "10".
    /// </summary>
    public int Compare(string? a, string? b) => StrCmpLogicalW(a ?? "", b ?? "");

    [System.Runtime.InteropServices.DllImport("shlwapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int StrCmpLogicalW(string a, string b);
}
