/*
 * Builds a split of the chosen workspace document in one of seven modes, previews the parts, and
 * writes them to a folder. Every input change calls Render, which turns the controls into a
 * SplitSpec through Spec, asks Plan for the part list, and fills the summary and a table of at
 * most 60 rows. Go repeats the same Spec and Plan steps before running, so what is written matches
 * the preview. Blank-page mode uses per-page ink fractions that FindBlank measures on demand and
 * ties to the document they were measured on. Size mode shows no part list, because its parts are
 * decided while writing. The folder box follows the document's folder until the user types in it
 * or browses.
 */
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Controls;
using Binder.Core;
using Binder.Pdf;
using WpfBrush = System.Windows.Media.Brush;

namespace Binder.Ui;

/// <summary>Split a document into several files, in ways that match how people's
/// documents come apart: at each bookmark, at every blank sheet, every N pages,
/// or at the size the recipient's mailbox stops at.</summary>
public sealed class SplitPage : PageBase
{
    private readonly DocChoice _doc = new();
    /// <summary>
    /// One of the Id values in Modes; the mode pills change it, and Params and Render both branch
    /// on it.
    /// </summary>
    private string _mode = "ranges";

    private readonly TextBox _ranges = Kit.Input(320, "Each piece separated by a comma becomes one file");
    private readonly TextBox _every = Kit.Input(70);
    private readonly TextBox _size = Kit.Input(110);
    private readonly TextBox _pattern = Kit.Input(320);
    private readonly TextBox _folder = Kit.Input(0);
    private readonly CheckBox _dropBlank = Kit.Check("Leave the blank pages out of the parts", true);
    /// <summary>
    /// Assigned in the constructor because its callback calls instance methods, which a field
    /// initializer cannot reference.
    /// </summary>
    private readonly Slider _blank;
    private readonly TextBlock _blankValue = Kit.T("", 12.5);
    private readonly TextBlock _blankFound = Kit.T("", 12.5, Kit.Dim, false, true);
    private readonly TextBlock _summary = Kit.T("", 13, Kit.Dim, false, true);
    private readonly TextBlock _info = Kit.T("", 12.5, Kit.Dim, false, true);
    private readonly Button _findBlank = Kit.Ghost("Look for blank pages");
    private readonly Button _go = new() { Content = "Split and save" };
    private readonly StackPanel _params = new();
    private readonly Table _preview = new(("Part", 0.5, false), ("Pages", 1.2, false), ("File name", 2.6, false));

    /// <summary>Per-page ink coverage. Null until looked for.</summary>
    private double[]? _ink;
    /// <summary>
    /// The document _ink was measured on; Plan ignores the measurements once the picked document is
    /// not equal to it.
    /// </summary>
    private Doc? _inkDoc;
    /// <summary>
    /// _folderTouched stops Render replacing the folder text; _looking keeps a second scan from
    /// starting while one runs.
    /// </summary>
    private bool _folderTouched, _looking;

    /// <summary>
    /// Array order matches the pill indices, so the index the pills report maps straight to an Id.
    /// </summary>
    private static readonly (string Name, string Id)[] Modes =
    {
        ("Page ranges", "ranges"),
        ("Every N pages", "every"),
        ("One file per page", "each"),
        ("Odd and even", "oddeven"),
        ("At bookmarks", "bookmarks"),
        ("By file size", "size"),
        ("At blank pages", "blank"),
    };

    public override string Title => "Split";

    public SplitPage()
    {
        _every.Text = "10";
        _size.Text = "5 MB";
        // Same text Spec falls back to when the box is left empty.
        _pattern.Text = "{name} - part {n}";

        _blank = Kit.Slide(0, 5, 0.5, _ => { ShowBlank(); Render(); }, 240);
        // Snapping to 0.1 keeps the value equal to the one-decimal label ShowBlank shows.
        _blank.TickFrequency = 0.1; _blank.IsSnapToTickEnabled = true;

        var modes = Kit.Pills(Modes.Select((m, i) => (m.Name, i)).ToArray(), 0,
            i => { _mode = Modes[i].Id; Params(); Render(); });

        foreach (var box in new[] { _ranges, _every, _size, _pattern })
            box.TextChanged += (_, _) => Render();
        // Only typing while the box has keyboard focus marks it as chosen; Render setting the text
        // on an unfocused box does not.
        _folder.TextChanged += (_, _) => { if (_folder.IsKeyboardFocused) _folderTouched = true; };
        _dropBlank.Click += (_, _) => Render();

        // A newly picked document lets the folder follow that document's folder again.
        _doc.Picked += () => { _folderTouched = false; Render(); };
        _findBlank.Click += async (_, _) => await FindBlank();

        var browse = Kit.Ghost("Browse…");
        browse.Click += (_, _) =>
        {
            var path = Flow.AskFolder("Folder to save the parts in", _folder.Text);
            if (path is null) return;
            _folder.Text = path;
            _folderTouched = true;
        };

        var savePreset = Kit.Ghost("Save as preset…");
        // The preset stores the current Spec under a name such as "Split at bookmarks".
        savePreset.Click += (_, _) => Flow.SavePreset(
            new PresetOptions { Tool = "split", Split = Spec() },
            "Split " + Modes.First(m => m.Id == _mode).Name.ToLowerInvariant());
        _go.Click += (_, _) => Go();

        var folderRow = new DockPanel();
        DockPanel.SetDock(browse, Dock.Right);
        browse.Margin = new Thickness(8, 0, 0, 0);
        folderRow.Children.Add(browse);
        folderRow.Children.Add(_folder);

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(8, Kit.Inline(12, Kit.T("Document", 12.5, Kit.Dim), _doc), _info), 16),
            Kit.Titled("How to split", Kit.Stack(14, modes, _params)),
            Kit.Titled("Where the parts go", Kit.Stack(12,
                Kit.Field("File names", _pattern,
                    "{name} is the document's name, {n} the part's number ({nn} with leading zeros), "
                    + "{total} the number of parts, {from} and {to} its first and last page, {range} "
                    + "its pages, {bookmark} the bookmark it starts at."),
                Kit.Field("Folder", folderRow, "A name that is already taken is never written over: "
                          + "the part gets (2) added instead."))),
            Kit.Titled("What will be written", Kit.Stack(10, _summary, _preview)),
            Kit.Card(Kit.Inline(10, _go, savePreset), 16));

        Params();
        Work.Changed += () => { Invalidate(); if (IsVisible) Catch(); };
    }

    public override void Shown() => Render();
    public override void Refresh() => Render();

    /// <summary>
    /// Fills in a starting range for the document: "1-2, 3-4, 5-" for five or more pages, "1, 2-"
    /// for three or four, and leaves fewer pages unchanged.
    /// </summary>
    public override void Stage()
    {
        var doc = _doc.Value;
        if (doc is { Pages.Count: >= 3 })
            _ranges.Text = doc.Pages.Count >= 5 ? "1-2, 3-4, 5-" : "1, 2-";
    }

    private void Params()
    {
        // The panel holds only the current mode's controls, so the old ones are cleared first.
        _params.Children.Clear();
        UIElement p = _mode switch
        {
            "ranges" => Kit.Field("Pages", _ranges,
                "For example 1-5, 8, 12-  gives three files: pages 1 to 5, page 8, and page 12 to the end."),
            "every" => Kit.Inline(8, Kit.T("A new file every"), _every, Kit.T("pages")),
            "each" => Kit.T("Every page becomes a file of its own.", 13, Kit.Dim, false, true),
            "oddeven" => Kit.T("Two files: the odd pages (1, 3, 5…) and the even pages (2, 4, 6…). "
                               + "Useful after scanning a two-sided stack one side at a time.", 13, Kit.Dim, false, true),
            "bookmarks" => Kit.T("A new file starts at each top-level bookmark. Pages before the first "
                               + "bookmark form a part of their own.", 13, Kit.Dim, false, true),
            "size" => Kit.Stack(8,
                Kit.Inline(8, Kit.T("Parts no bigger than"), _size),
                Kit.T("Each part takes as many pages as fit under the limit. How large a run of pages " +
                      "comes out is only known by writing it, so this takes longer than the other ways, and " +
                      "the list below cannot be shown beforehand. A single page that is over the limit by " +
                      "itself becomes a part of its own, and you are told.", 12.5, Kit.Dim, false, true)),
            _ => Kit.Stack(10,
                Kit.T("For a scanned stack with a blank sheet between documents: a new file starts after " +
                      "each blank page.", 13, Kit.Dim, false, true),
                Kit.Inline(10, Kit.T("How blank is blank"), _blank, _blankValue),
                Kit.T("Scanned blank pages are never perfectly white: there is dust, a shadow at the edge, " +
                      "print showing through. Raise this if blank sheets are being missed; lower it if " +
                      "pages with a little content are being taken for blank.", 12, Kit.Faint, false, true),
                _dropBlank,
                Kit.Inline(10, _findBlank, _blankFound)),
        };
        _params.Children.Add(p);
        // The blank-page controls may have just been added, so their label is refreshed.
        ShowBlank();
    }

    private void ShowBlank() => _blankValue.Text = $"at most {_blank.Value:0.0}% of the page marked";

    /// <summary>The split as an engine sees it. A blank-page cut has no part list
    /// until the pages are looked at.</summary>
    private SplitSpec Spec() => new()
    {
        Mode = _mode,
        Ranges = _ranges.Text.Trim(),
        Every = int.TryParse(_every.Text.Trim(), out var e) && e > 0 ? e : 1,
        MaxBytes = Fmt.ParseSize(_size.Text),
        Blank = _blank.Value / 100,
        DropBlank = _dropBlank.IsChecked == true,
        Pattern = _pattern.Text.Trim().Length > 0 ? _pattern.Text.Trim() : "{name} - part {n}",
    };

    /// <summary>Work out how much of each page is ink, reporting progress as it goes.</summary>
    private async Task FindBlank()
    {
        var doc = _doc.Value;
        // Does nothing with no document, while a scan is already running, or without the full
        // licence state.
        if (doc is null || _looking || !Licensing.Full) return;
        _looking = true;
        _findBlank.IsEnabled = false;
        var spec = Work.Job(doc, "Split", null);
        try
        {
            // Progress is created on the UI thread, so reports sent from the worker below update
            // the text back on that thread.
            var progress = new Progress<double>(f => _blankFound.Text = $"Looking at the pages… {f * 100:0}%");
            // The page measurement runs on a pool thread so the page stays responsive.
            _ink = await Task.Run(() => Engine.Ink(spec,
                f => ((IProgress<double>)progress).Report(f)));
            _inkDoc = doc;
            // Only a scan that worked redraws: Render rewrites _blankFound, which would wipe the
            // reason a failed one gives.
            Render();
        }
        catch (Exception ex) when (ex is PdfException or IOException or UnauthorizedAccessException)
        {
            _blankFound.Text = "The pages could not be read: " + Engine.Friendly(ex);
        }
        // Reset after success and after a caught failure alike, so the button works again.
        _looking = false;
        _findBlank.IsEnabled = true;
    }

    /// <summary>The parts as they would be written by a job for this document now.</summary>
    private List<SplitPart>? Plan(Doc doc, JobSpec spec, out string message)
    {
        message = "";
        if (_mode == "size")
        {
            // The size cut is decided while the parts are written: how many pages fit
            // is not knowable without writing them. Nothing can be shown up front.
            message = spec.Split.MaxBytes < 20_000
                ? "Type a size limit of at least 20 KB, such as 5 MB or 800 KB."
                : $"Parts of at most {Fmt.Size(spec.Split.MaxBytes)}, worked out while splitting.";
            // An empty list, not null, marks a usable limit, so Render enables Go but shows no
            // rows; a MaxBytes of 15000 gives null and the typed-limit message.
            return spec.Split.MaxBytes >= 20_000 ? new() : null;
        }
        if (_mode == "blank")
        {
            // No scan yet, or one made for another document, gives no plan and clears the old
            // blank-page report.
            if (_ink is null || _inkDoc != doc)
            {
                message = "Press \"Look for blank pages\" to see where the document would be cut.";
                _blankFound.Text = "";
                return null;
            }
            // A page counts as blank when its ink fraction is at most the threshold: at 0.5 on the
            // slider the threshold is 0.005, so a page at 0.003 is blank.
            var blank = _ink.Select(v => v <= spec.Split.Blank).ToArray();
            var found = Enumerable.Range(0, blank.Length).Where(i => blank[i]).ToList();
            _blankFound.Text = found.Count == 0
                ? "No blank pages at this setting."
                : $"{Fmt.Count(found.Count, "blank page", "blank pages")}: {Ranges.Describe(found)}";
            // The cut points found from the blank flags become the spec's parts, which Engine.Plan
            // below then works on.
            spec.Split.Parts = Engine.AtBlankPages(spec, blank, spec.Split.DropBlank);
        }
        var parts = Engine.Plan(spec, out var error);
        if (parts.Count == 0)
        {
            // An empty plan gives null, with the engine's error if it reported one.
            message = error.Length > 0 ? error : "Nothing to split."; return null;
        }
        return parts;
    }

    private void Render()
    {
        _doc.Fill();
        var doc = _doc.Value;
        // Follows the document's folder, or empties, until the user sets a folder.
        if (!_folderTouched) _folder.Text = doc?.Folder ?? "";

        _info.Text = doc is null ? "Add a PDF on the Workspace page first."
            : doc.ViewOnly ? "This file can only be viewed: it is protected against changes."
            : "The document is split as it is arranged in the workspace now.";
        _info.Foreground = doc is { ViewOnly: true } ? Kit.Watch : Kit.Dim;
        // Stays off unless a usable plan is found below.
        _go.IsEnabled = false;

        if (doc is null)
        {
            _summary.Text = "";
            _preview.SetRows(System.Array.Empty<string[]>(), null, "No document.");
            return;
        }

        var spec = Work.Job(doc, "Split");
        spec.Kind = "split";
        spec.Split = Spec();
        var parts = Plan(doc, spec, out var message);
        if (parts is null)
        {
            _summary.Text = message;
            // A blank-page mode waiting for its scan is an ordinary step and stays dim; other
            // reasons use the warning colour.
            _summary.Foreground = _mode == "blank" ? Kit.Dim : Kit.Watch;
            _preview.SetRows(System.Array.Empty<string[]>(), null, "Nothing to show yet.");
            return;
        }

        // A view-only document still gets a preview, but Go stays disabled.
        _go.IsEnabled = !doc.ViewOnly;
        _summary.Foreground = Kit.Dim;
        if (_mode == "size")
        {
            _summary.Text = message;
            _preview.SetRows(System.Array.Empty<string[]>(), null, "The parts are decided as they are written.");
            return;
        }

        // The used-page count is added when parts do not cover the document exactly once: ranges
        // "1-3, 8" on 10 pages give "2 files from 10 pages; 4 pages are used."
        _summary.Text = $"{Fmt.Count(parts.Count, "file", "files")} from {Fmt.Count(doc.Pages.Count, "page", "pages")}"
            + (parts.Sum(p => p.Pages.Count) != doc.Pages.Count
                ? $"; {Fmt.Count(parts.Sum(p => p.Pages.Count), "page", "pages")} are used."
                : ".");
        // Only the first 60 parts get rows; with 75 parts a final row says "and 15 more".
        var rows = parts.Take(60).Select((p, i) => new[]
        {
            (i + 1).ToString(),
            Ranges.Describe(p.Pages),
            Engine.PartName(spec.Split.Pattern, doc.Name, i + 1, parts.Count, p),
        }).ToList();
        if (parts.Count > 60) rows.Add(new[] { "…", $"and {parts.Count - 60:N0} more", "" });
        _preview.SetRows(rows, null, "Nothing to show yet.");
    }

    private void Go()
    {
        var doc = _doc.Value;
        // Flow.MayChange is asked first; a null document then also stops here.
        if (!Flow.MayChange(doc) || doc is null) return;
        var spec = Work.Job(doc, "Split");
        spec.Kind = "split";
        spec.Split = Spec();
        // Planning again catches settings that cannot run, such as blank mode without a scan, and
        // reports them as an error.
        if (Plan(doc, spec, out var message) is null)
        {
            Kit.Say(message, error: true); return;
        }
        var folder = _folder.Text.Trim();
        // Relative paths are refused as well as an empty box, so parts are never written relative
        // to the working directory.
        if (folder.Length == 0 || !Path.IsPathRooted(folder))
        {
            Kit.Say("Choose a folder to save the parts in.", error: true); return;
        }
        if (!Flow.SignedOk(doc.Sources)) return;
        // For a split the output is the folder, and the engine names each part from the pattern.
        spec.Output = folder;
        Flow.Run("Splitting…", spec, show: true);
    }
}
