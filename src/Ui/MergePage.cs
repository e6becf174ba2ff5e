/*
 * Shows the workspace documents as cards where the user can leave a file out, type the pages to
 * take from it, or move it by arrows or by dragging, and turns those choices into one merge job.
 * The cards are rebuilt from the workspace on every Render, so the choices live in two id-keyed
 * fields that outlast each rebuild. Render builds the cards and then calls Summarise, which parses
 * every range through Chosen and enables or disables Merge. Go runs Chosen again, passes the files
 * through the Flow checks, has Build make a JobSpec, and hands it to Flow.Run.
 */
using System.Collections.Immutable;

namespace Binder.Ui;

/// <summary>
/// Merging the workspace into one PDF: the documents in the order they will go in, optionally
/// each taking only some of its pages, and a choice of bookmarks. The order is the one the
/// Workspace page arranges; this page can also rearrange it, which is the same thing.
/// </summary>
public sealed class MergePage : PageBase
{
    readonly System.Windows.Controls.StackPanel _list = new();
    /// <summary>
    /// The page text of each document, kept by document id exactly as typed, so it follows the
    /// document through reorders and rebuilds; Chosen parses it each time.
    /// </summary>
    readonly Dictionary<long, string> _ranges = [];
    /// <summary>
    /// Ids the user has unticked; any document not listed here is included, so a newly added
    /// document starts out ticked.
    /// </summary>
    readonly HashSet<long> _left = [];
    readonly System.Windows.Controls.CheckBox _fileBookmarks = Kit.Check("Add a bookmark for each file, named after it", true),
        _keepBookmarks = Kit.Check("Keep each file's own bookmarks, beneath its bookmark", true),
        _blankAfterOdd = Kit.Check("Add a blank page after files with an odd number of pages, so each starts on a fresh sheet when printed double-sided", false);
    /// <summary>
    /// Empty means pages keep their size; the pills set "A4" or "Letter", and Build passes the
    /// value to ResizeSpec.Named.
    /// </summary>
    string _pageSize = "";
    readonly System.Windows.Controls.TextBlock _summary = Kit.T("", 13, Kit.Dim, false, true), _note = Kit.T("", 12.5, Kit.Watch, false, true);
    readonly System.Windows.Controls.Button _go = new() { Content = "Merge and save…" };

    public override string Title => "Merge";

    public MergePage()
    {
        var preset = Kit.Ghost("Save as preset…");
        _go.Click += (_, _) => Go();
        preset.Click += (_, _) => Flow.SavePreset(new Binder.Core.PresetOptions { Tool = "merge", Merge = Options() }, "Merge into one PDF");
        _fileBookmarks.Click += (_, _) => Render();
        var size = Kit.Pills([("Leave pages as they are", 0), ("Scale all to A4", 1), ("Scale all to Letter", 2)], 0,
            v => _pageSize = v switch { 1 => "A4", 2 => "Letter", _ => "" });
        Content = Kit.Stack(14, Kit.Titled("Files, in the order they will be merged",
                Kit.Stack(10,
                    Kit.T("These are the documents in the workspace, as arranged there. Drag a row, or use the arrows, to change the order. To take only some pages of a file, type them: 1-5, 8, 12-", 12.5, Kit.Dim, false, true),
                    _list)),
            Kit.Titled("Options", Kit.Stack(6, _fileBookmarks, _keepBookmarks, _blankAfterOdd,
                new System.Windows.Controls.Border { Height = 4 }, Kit.T("Page size", 12, Kit.Dim, false, false), size,
                Kit.T("Scaling fits each page inside the paper size, centred, keeping its shape; a wide page goes on the paper sideways.", 12, Kit.Faint, false, true))),
            Kit.Card(Kit.Stack(10, _summary, _note, Kit.Inline(10, _go, preset)), 16));
        // Any workspace change marks the page with Invalidate, but Catch runs only while the page
        // is visible.
        Binder.Core.Work.Changed += () =>
        {
            Invalidate();
            if (IsVisible) Catch();
        };
    }

    public override void Shown() => Render();

    /// <summary>The documents in the workspace, each as a card to keep, reorder, or take part of.</summary>
    public override void Refresh() => Render();

    /// <summary>
    /// KeepBookmarks is true only when both boxes are ticked, which matches the disabled state
    /// Render gives the second box; a saved preset gets the same values.
    /// </summary>
    Binder.Core.MergeOptions Options() => new()
    {
        FileBookmarks = _fileBookmarks.IsChecked == true, KeepBookmarks = _fileBookmarks.IsChecked == true && _keepBookmarks.IsChecked == true,
        BlankAfterOdd = _blankAfterOdd.IsChecked == true, PageSize = _pageSize
    };

    void Render()
    {
        _list.Children.Clear();
        // Set before the cards are built; the handler on _fileBookmarks only calls Render. Without
        // a bookmark for each file there is none to keep the files' own bookmarks beneath.
        _keepBookmarks.IsEnabled = _fileBookmarks.IsChecked == true;
        ImmutableList<Binder.Core.Doc> docs = Binder.Core.Work.Docs;
        for (int i = 0; i < docs.Count; i++)
        {
            var doc = docs[i];
            // A copy of the loop index, so each card's arrows and drop handler capture the
            // position this card had when the list was built.
            int place = i;
            var include = new System.Windows.Controls.CheckBox { IsChecked = !_left.Contains(doc.Id),
                VerticalAlignment = System.Windows.VerticalAlignment.Center, ToolTip = "Include this file in the merge" };
            // Ticking only updates _left and the summary; the cards are not rebuilt.
            include.Click += (_, _) => { if (include.IsChecked == true) _left.Remove(doc.Id); else _left.Add(doc.Id); Summarise(); };
            var grip = Kit.T("\uE76F", 14, Kit.Faint, false, false);
            grip.FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets");
            grip.Margin = new System.Windows.Thickness(10, 0, 10, 0);
            grip.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            var name = Kit.T(doc.Name, 13.5, null, true, false);
            var meta = Kit.T(Binder.Core.Fmt.Count(doc.Pages.Count, "page", "pages") + (doc.ViewOnly ? "  ·  view only" : ""), 12,
                doc.ViewOnly ? Kit.Watch : Kit.Dim, false, false);
            meta.Margin = new System.Windows.Thickness(10, 0, 0, 0);
            var range = Kit.Input(170, "Pages to take from this file; leave empty for all of them");
            range.Text = _ranges.GetValueOrDefault(doc.Id) ?? "";
            range.Tag = "all pages";
            // Every keystroke is stored, even text that does not parse yet; Summarise then shows
            // the error and disables Merge.
            range.TextChanged += (_, _) => { _ranges[doc.Id] = range.Text; Summarise(); };
            var up = Kit.Icon("\uE70E", "Earlier in the merged file");
            var down = Kit.Icon("\uE70D", "Later in the merged file");
            // Disabling the arrows at either end means MoveDoc is never asked for -1 or for a
            // place past the last document.
            up.IsEnabled = place > 0; down.IsEnabled = place < docs.Count - 1;
            up.Click += (_, _) => Binder.Core.Work.MoveDoc(doc.Id, place - 1);
            down.Click += (_, _) => Binder.Core.Work.MoveDoc(doc.Id, place + 1);
            var arrows = Kit.Inline(6, Kit.T("Pages", 12, Kit.Dim, false, false), range, up, down);
            var dock = new System.Windows.Controls.DockPanel();
            System.Windows.Controls.DockPanel.SetDock(include, System.Windows.Controls.Dock.Left);
            System.Windows.Controls.DockPanel.SetDock(grip, System.Windows.Controls.Dock.Left);
            System.Windows.Controls.DockPanel.SetDock(arrows, System.Windows.Controls.Dock.Right);
            dock.Children.Add(include); dock.Children.Add(grip); dock.Children.Add(arrows);
            dock.Children.Add(Kit.Inline(0, name, meta));
            var card = new System.Windows.Controls.Border { Child = dock, Background = Kit.Panel2, CornerRadius = new System.Windows.CornerRadius(8),
                Padding = new System.Windows.Thickness(10, 8, 8, 8), Margin = new System.Windows.Thickness(0, 0, 0, 6),
                AllowDrop = true, Cursor = System.Windows.Input.Cursors.SizeNS };
            // Drag the card onto another to take its place: the same order as the arrows.
            System.Windows.Point pressed = default;
            // The preview event records the press even when a child control handles it, so
            // MouseMove can wait for a 6-pixel move before it starts a drag and plain clicks on
            // the checkbox and arrows still work.
            card.PreviewMouseLeftButtonDown += (_, e) => pressed = e.GetPosition(card);
            card.MouseMove += (_, e) =>
            {
                // A drag that starts inside the page box is left alone, so text can still be
                // selected there.
                if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed || e.OriginalSource is System.Windows.Controls.TextBox) return;
                var at = e.GetPosition(card);
                if (System.Math.Abs(at.Y - pressed.Y) < 6 && System.Math.Abs(at.X - pressed.X) < 6) return;
                // Only the document id travels, under the "binder-doc" format, which DragOver and
                // Drop look for.
                System.Windows.DragDrop.DoDragDrop(card, new System.Windows.DataObject("binder-doc", doc.Id), System.Windows.DragDropEffects.Move);
            };
            card.DragOver += (_, e) => { e.Effects = e.Data.GetDataPresent("binder-doc") ? System.Windows.DragDropEffects.Move : System.Windows.DragDropEffects.None; e.Handled = true; };
            // The dragged document takes this card's place: dropping the fourth card on the second
            // calls MoveDoc(id, 1). Dropping a card on itself does nothing.
            card.Drop += (_, e) => { if (e.Data.GetData("binder-doc") is long id && id != doc.Id) { e.Handled = true; Binder.Core.Work.MoveDoc(id, place); } };
            _list.Children.Add(card);
        }
        if (docs.Count == 0) _list.Children.Add(Kit.T("No documents are open. Add the PDFs to merge on the Workspace page, or drop them anywhere on this window.", 13, Kit.Dim, false, true));
        Summarise();
    }

    /// <summary>
    /// Walks the workspace in its current order, skipping unticked documents, so the merge follows
    /// that order. On the first range that does not parse, it returns null with the error prefixed
    /// by that document's name. An empty string stands for a range the user never typed.
    /// </summary>
    List<(Binder.Core.Doc Doc, List<int> Pages)>? Chosen(out string error)
    {
        error = "";
        var chosen = new List<(Binder.Core.Doc, List<int>)>();
        foreach (var doc in Binder.Core.Work.Docs)
        {
            if (_left.Contains(doc.Id)) continue;
            var pages = Binder.Pdf.Ranges.Flat(_ranges.GetValueOrDefault(doc.Id) ?? "", doc.Pages.Count, out var problem);
            if (pages is null) { error = doc.Name + ": " + problem; return null; }
            chosen.Add((doc, pages));
        }
        return chosen;
    }

    void Summarise()
    {
        var chosen = Chosen(out var error);
        // Merge is enabled only when every included range parses and at least one file is
        // included.
        _go.IsEnabled = chosen is not null && chosen.Count > 0;
        if (chosen is null) { _summary.Text = error; _summary.Foreground = Kit.Bad; _note.Visibility = System.Windows.Visibility.Collapsed; return; }
        _summary.Foreground = Kit.Dim;
        _summary.Text = chosen.Count == 0 ? "Nothing to merge yet."
            : Binder.Core.Fmt.Count(chosen.Count, "file", "files") + ", " + Binder.Core.Fmt.Count(chosen.Sum(c => c.Pages.Count), "page", "pages") + " in all, into one new PDF.";
        var notes = new List<string>();
        // A note is added if any source behind any chosen document is encrypted, and another if
        // any chosen document has signatures.
        if (chosen.Any(c => c.Doc.Sources.Any(s => s.Info.Encrypted)))
            notes.Add("Some of these files are password-protected. The merged file will not be: protect it afterwards on the Protect page.");
        if (chosen.Any(c => c.Doc.Signatures > 0))
            notes.Add("Some of these files are digitally signed. The merged file will not carry their signatures.");
        _note.Text = string.Join("  ", notes);
        _note.Visibility = notes.Count == 0 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// Turns each chosen page into a PageRef, which can be an image, a blank page with no source,
    /// or a page of a source file. The Sources dictionary lists each source file once even when
    /// several documents draw from it. chosen must not be empty, because the base name comes from
    /// chosen[0]; Go checks this before calling.
    /// </summary>
    public static Pdf.JobSpec Build(IReadOnlyList<(Binder.Core.Doc Doc, List<int> Pages)> chosen, Binder.Core.MergeOptions o)
    {
        var spec = new Pdf.JobSpec { Action = "Merge", BaseName = chosen[0].Doc.Name,
            KeepBookmarks = o.KeepBookmarks, Protect = new Pdf.ProtectSpec { Mode = "remove" } };
        var index = new Dictionary<Binder.Core.SourceFile, int>();
        for (int d = 0; d < chosen.Count; d++)
        {
            var (doc, pages) = chosen[d];
            // first is where this file's pages begin in spec.Pages; from is the source index of
            // its first page taken from a file, or -1 if it has none, and becomes the bookmark
            // section's Doc.
            int first = spec.Pages.Count, from = -1;
            (double W, double H) last = (595.276, 841.89);
            foreach (int i in pages)
            {
                var page = doc.Pages[i];
                if (page.Image is not null)
                    spec.Pages.Add(new Pdf.PageRef { Image = page.Image, W = page.W, H = page.H, Rot = page.Rot });
                else if (page.Src is null)
                    spec.Pages.Add(new Pdf.PageRef { W = page.W, H = page.H, Rot = page.Rot });
                else
                {
                    if (!index.TryGetValue(page.Src, out int source)) { index[page.Src] = source = spec.Sources.Count; spec.Sources.Add(new Pdf.SourceSpec { Path = page.Src.Path, Password = page.Src.Password }); }
                    if (from < 0) from = source;
                    spec.Pages.Add(new Pdf.PageRef { Doc = source, Page = page.Index, Rot = page.Rot });
                }
                // A blank page after this file takes the size of its last page, as turned.
                last = Thumbs.SizeOf(page);
                // Any odd multiple of 90 swaps the sides: a 595×842 page turned by 90 or 270 gives
                // a 842×595 blank.
                if (page.Rot / 90 % 2 != 0) last = (last.H, last.W);
            }
            // count is taken before any blank page is added, so the file's bookmark section covers
            // only its own pages.
            int count = spec.Pages.Count - first;
            if (o.FileBookmarks) spec.Sections.Add(new Pdf.Section { Title = doc.Name, Start = first, Count = count, Doc = from });
            // No blank page follows the last file. For example, files of 3, 4 and 5 pages get one
            // blank page after the first only, giving 13 pages in all.
            if (o.BlankAfterOdd && count % 2 == 1 && d < chosen.Count - 1)
                spec.Pages.Add(new Pdf.PageRef { W = last.W, H = last.H });
        }
        spec.Resize = Binder.Pdf.ResizeSpec.Named(o.PageSize);
        return spec;
    }

    void Go()
    {
        // Without a full licence, Go returns without any message.
        if (!Licensing.Full) return;
        // The ranges are parsed again here rather than trusting the button's enabled state.
        var chosen = Chosen(out _);
        if (chosen is null || chosen.Count == 0) return;
        foreach (var (doc, _) in chosen)
            if (!Flow.MayChange(doc)) return;
        if (!Flow.SignedOk(chosen.SelectMany(c => c.Doc.Sources))) return;
        var spec = Build(chosen, Options());
        // The suggested file name is based on the first chosen document plus "merged".
        string? to = Kit.AskPdfFile(Binder.Core.Work.Suggest(chosen[0].Doc, "merged", ".pdf"));
        if (to is null) return;
        // The job runs only if Flow.Destination accepts the chosen path for these sources.
        if (Flow.Destination(spec, to, chosen.SelectMany(c => c.Doc.Sources))) Flow.Run("Merging…", spec, true);
    }
}
