using System;
using System.Collections.Immutable;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Binder.Core;
using Binder.Pdf;
using Microsoft.Win32;

using Border = System.Windows.Controls.Border;
using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;
using Cursors = System.Windows.Input.Cursors;
using Key = System.Windows.Input.Key;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using ScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using TextBox = System.Windows.Controls.TextBox;

namespace Binder.Ui;

/// <summary>The whole point: every attached document as pages you can arrange.</summary>
public sealed class WorkspacePage : PageBase
{
    readonly ScrollViewer _scroll;
    readonly StackPanel _docs;
    readonly Dictionary<long, DocStrip> _strips = [];
    readonly Border _empty;
    readonly TextBox _range;
    readonly TextBlock _selection;
    readonly Button _undo, _redo, _save;
    readonly List<Button> _needSelection = [];
    readonly Slider _zoom;
    readonly DispatcherTimer _autoScroll;
    double _autoScrollBy;
    int _cursor;                          // the end of the last arrow-key walk, so Shift can extend it

    public override string Title => "Workspace";
    /// <summary>Pages should be allowed to be as large as the window gets.</summary>
    public override bool Fills => true;
    public double ThumbSize { get; private set; }

    /// <summary>True while a drag is in flight, possibly across documents.</summary>
    public bool Dragging { get; private set; }
    /// <summary>Where the drop would go, or null over something that cannot accept it.</summary>
    public DocStrip? DragTarget { get; private set; }
    public int DragIndex { get; private set; }
    /// <summary>True once the pointer is right of a row's last page: the drop shows after it,
    /// which an index cannot say because the next row may be on screen too.</summary>
    public bool DragAtRowEnd { get; private set; }

    public WorkspacePage()
    {
        // The page itself holds the keyboard focus, so Keys sees the shortcuts; the strips do not
        // take focus and the scroll viewer is kept from taking it on a click.
        Focusable = true;
        FocusVisualStyle = null;

        var add = new Button { Content = "Add files…", ToolTip = "Add PDFs or pictures (Ctrl+O)" };
        add.Click += (_, _) => Browse();
        _undo = Kit.Ghost("Undo");
        _undo.ToolTip = "Undo (Ctrl+Z)";
        _undo.Click += (_, _) => Work.Undo();
        _redo = Kit.Ghost("Redo");
        _redo.ToolTip = "Redo (Ctrl+Y)";
        _redo.Click += (_, _) => Work.Redo();
        _save = Kit.Ghost("Save as…");
        _save.ToolTip = "Save the current document as a new file (Ctrl+S)";
        // Enabled only while a document is open, so CurrentDoc is not null here.
        _save.Click += (_, _) => Save(Work.CurrentDoc!);

        Button ForSelection(string text, string tip, System.Action act)
        {
            var b = Kit.Ghost(text);
            b.ToolTip = tip;
            b.Click += (_, _) => Edit(act);
            _needSelection.Add(b);
            return b;
        }
        var edits = Kit.Inline(4,
            ForSelection("Turn left", "Turn the selected pages left (Ctrl+L)", () => Work.Rotate(-90)),
            ForSelection("Turn right", "Turn the selected pages right (Ctrl+R)", () => Work.Rotate(90)),
            ForSelection("Extract", "Extract the selected pages as a new document (Ctrl+E)", Work.Extract),
            ForSelection("Delete", "Remove the selected pages from the document (Del)", Work.Delete));

        // The stored size is one SetZoom wrote, already a step of 10; the slider reports back
        // through SetZoom without moving itself again.
        ThumbSize = Math.Clamp(Session.Data!.LoadSettings().ThumbSize, 80, 360);
        _zoom = Kit.Slide(80, 360, ThumbSize, v => SetZoom(v, false), 110);
        _zoom.ToolTip = "Thumbnail size (Ctrl + or −, Ctrl+wheel)";

        var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var zoom = Kit.Inline(8, Kit.T("Size", 12.5, Kit.Dim), _zoom);
        DockPanel.SetDock(zoom, Dock.Right);
        bar.Children.Add(zoom);
        bar.Children.Add(Kit.Inline(8, add, _undo, _redo, _save, edits));

        _range = Kit.Input(170, "Pages of the current document to select, for example 1-3, 8, 10-; Enter selects them (Ctrl+G)");
        _range.Tag = "1-3, 8, 10-";
        _range.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Return) return;
            SelectRange();
            e.Handled = true;
        };
        _selection = Kit.T("", 12.5, Kit.Dim);
        var pick = Kit.Inline(8, Kit.T("Select pages", 12.5, Kit.Dim), _range, _selection);
        pick.Margin = new Thickness(0, 0, 0, 12);

        _docs = new StackPanel();
        _scroll = new ScrollViewer
        {
            Content = _docs,
            // No horizontal scrolling: the strips lay out as many columns as the width allows.
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        };
        // Strips draw only the rows on screen, so every scroll or resize draws them again.
        _scroll.ScrollChanged += (_, _) => Redraw();

        var addHere = new Button { Content = "Add files…", HorizontalAlignment = HorizontalAlignment.Left };
        addHere.Click += (_, _) => Browse();
        _empty = Kit.Card(Kit.Stack(10,
            Kit.T("Nothing open yet", 18, bold: true),
            Kit.T("Drop PDF files, JPG or PNG pictures, or whole folders anywhere on this window, or add them here. " +
                  "Files stay on this PC.", 13, Kit.Dim, wrap: true),
            addHere), pad: 28);
        _empty.MaxWidth = 480;
        _empty.HorizontalAlignment = HorizontalAlignment.Center;
        _empty.VerticalAlignment = VerticalAlignment.Center;
        // The empty panel lies over the list, which has nothing in it while the panel shows.
        var body = new Grid();
        body.Children.Add(_scroll);
        body.Children.Add(_empty);

        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        DockPanel.SetDock(pick, Dock.Top);
        root.Children.Add(bar);
        root.Children.Add(pick);
        root.Children.Add(body);
        Content = root;

        // Runs only during a drag, so a page can be carried to a document off screen; DragTo sets
        // how far each tick moves, 0 away from the edges.
        _autoScroll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        _autoScroll.Tick += (_, _) =>
        {
            if (_autoScrollBy != 0) _scroll.ScrollToVerticalOffset(_scroll.VerticalOffset + _autoScrollBy);
        };

        KeyDown += Keys;
        // Preview, so the wheel zooms before the scroll viewer would scroll with it.
        PreviewMouseWheel += (_, e) =>
        {
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
            SetZoom(ThumbSize + (e.Delta > 0 ? 20 : -20), true);
            e.Handled = true;
        };

        Work.Changed += Rebuild;
        // The selection is drawn in the strips, so they are drawn again as well as the toolbar.
        Work.SelectionChanged += () => { ShowState(); Redraw(); };
        Thumbs.Ready += Redraw;
        Rebuild();
    }

    public override void Shown() =>
        Dispatcher.BeginInvoke(new System.Func<bool>(Focus), DispatcherPriority.Input);

    public override void Stage() => _scroll.ScrollToTop();

    /// <summary>The part of a strip overlapping the viewport, with a margin of 40 on either
    /// side, in the strip's own coordinates; (0, 0) when it is not on screen.</summary>
    public (double Top, double Bottom) VisibleBand(DocStrip strip)
    {
        // TransformToAncestor throws when the strip is not currently a descendant of the scroll
        // viewer, for instance while the list is being rebuilt; that case counts as not on screen.
        try
        {
            if (!strip.IsVisible || _scroll.ViewportHeight <= 0) return (0, 0);
            // The strip's top in viewport coordinates is negative once it has scrolled above the
            // viewport, so -y is how far down the strip the viewport begins. With y = -500 and a
            // viewport of 600, the band is 460 to 1140, capped at the strip's height.
            double y = strip.TransformToAncestor(_scroll).Transform(new Point(0, 0)).Y;
            return (Math.Max(0, -y - 40), Math.Min(strip.ActualHeight, -y + _scroll.ViewportHeight + 40));
        }
        catch (InvalidOperationException) { return (0, 0); }
    }

    void Redraw()
    {
        foreach (var s in _strips.Values) s.InvalidateVisual();
    }

    void SetZoom(double size, bool moveSlider)
    {
        // Thumbnails snap to steps of 10 between 80 and 360: a request of 247 becomes 250, and 400
        // becomes 360. The result is also what is stored in the session, cast to int.
        size = Math.Clamp(Math.Round(size / 10) * 10, 80, 360);
        // A size that rounds to the current one does nothing, so moving the slider inside one step
        // neither redraws the strips nor writes the session again.
        if (Math.Abs(size - ThumbSize) < 0.5) return;
        ThumbSize = size;
        // Only key presses move the slider; when the slider itself is the source, setting its
        // value again would report a change back here.
        if (moveSlider) _zoom.Value = size;
        foreach (var s in _strips.Values) { s.InvalidateMeasure(); s.InvalidateVisual(); }
        Session.Data.Change(s => s.ThumbSize = (int)size);
    }

    // ---- the list ---------------------------------------------------------

    void Rebuild()
    {
        // Headers are created anew on every rebuild, but strips are kept by document id, so a
        // document that stays open keeps its strip and only receives the new Doc.
        _docs.Children.Clear();
        var seen = new HashSet<long>();
        for (int d = 0; d < Work.Docs.Count; d++)
        {
            var doc = Work.Docs[d];
            seen.Add(doc.Id);
            if (!_strips.TryGetValue(doc.Id, out var strip)) _strips[doc.Id] = strip = new DocStrip(this, doc);
            else strip.Set(doc);

            _docs.Children.Add(Header(doc, d));
            strip.Margin = new Thickness(0, 0, 0, 18);
            _docs.Children.Add(strip);
        }
        // The keys are copied into a list first because removing entries while enumerating the
        // dictionary would throw.
        foreach (long gone in _strips.Keys.Where(k => !seen.Contains(k)).ToList()) _strips.Remove(gone);

        _empty.Visibility = Work.Docs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ShowState();
    }

    UIElement Header(Doc doc, int place)
    {
        bool isCurrent = Work.Current == doc.Id;
        var name = Kit.T(doc.Name, 14.5, bold: true);
        string origin = doc.Origin == null ? "not saved yet" : Fmt.Size(doc.Origin.Info.Bytes);
        var meta = Kit.T(Fmt.Count(doc.Pages.Count, "page", "pages") + "  ·  " + origin +
            (doc.Origin != null && !doc.Untouched ? "  ·  changed" : ""), 12, Kit.Dim);
        meta.Margin = new Thickness(10, 0, 0, 0);

        var left = Kit.Inline(0, name, meta);
        if (doc.ViewOnly)
            left.Children.Add(Kit.Badge("View only", Kit.Watch,
                "Protected against changes and opened without the permissions password. " +
                "Enter it on the Protect page to work with this file."));
        else if (doc.Sources.Any(s => s.Info.Encrypted))
            left.Children.Add(Kit.Badge("Protected", Kit.Accent,
                "This file has a password or restrictions. You gave the password that allows changing it."));
        if (doc.Signatures > 0)
            left.Children.Add(Kit.Badge("Signed", Kit.Watch,
                "Digitally signed. Anything made from it will not carry a valid signature; the original is never changed."));
        if (doc.Sources.Any(s => s.Info.Repaired))
            left.Children.Add(Kit.Badge("Repaired", Kit.Orange,
                "The file had damage that was repaired while reading it. What Binder writes from it is a clean file."));
        if (doc.Sources.Any(s => s.Info.Tagged))
            left.Children.Add(Kit.Badge("Tagged", Kit.Good, "Has accessibility tags for screen readers; they are kept."));
        if (doc.Sources.Any(s => s.Info.HasForm))
            left.Children.Add(Kit.Badge("Form", Kit.Good, "Has form fields; they are kept."));

        var up = Kit.Icon("\uE70E", tip: "Move this document up");
        var down = Kit.Icon("\uE70D", tip: "Move this document down");
        var save = Kit.Ghost("Save as…");
        var close = Kit.Icon("\uE711", tip: "Close this document (Ctrl+W). The file on disk is not touched.");
        up.IsEnabled = place > 0;
        down.IsEnabled = place < Work.Docs.Count - 1;
        // The place is captured when the header is built. That holds because any change to the
        // order rebuilds every header.
        up.Click += (_, _) => Work.MoveDoc(doc.Id, place - 1);
        down.Click += (_, _) => Work.MoveDoc(doc.Id, place + 1);
        save.Click += (_, _) => Save(doc);
        save.Padding = new Thickness(0);
        close.Click += (_, _) => Work.Close(doc.Id);

        var right = Kit.Inline(4, up, down, save, close);

        var row = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(right, Dock.Right);
        row.Children.Add(right);
        row.Children.Add(left);

        var header = new Border
        {
            Child = row,
            Padding = new Thickness(12, 7, 8, 7),
            Margin = new Thickness(0, 0, 0, 6),
            CornerRadius = new CornerRadius(8),
            Background = isCurrent ? Kit.Selected : Kit.Panel,
            BorderBrush = isCurrent ? Kit.Accent : Kit.Line,
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            Tag = doc.Id,
        };
        header.MouseLeftButtonDown += (_, _) => { Work.Activate(doc.Id); Focus(); };
        return header;
    }

    void ShowState()
    {
        string Clip(string s) => s.Length <= 60 ? s : s[..57] + "…";

        var doc = Work.CurrentDoc;
        int n = Work.Selected.Count;
        _selection.Text = doc == null ? "" :
            n == 0 ? "No pages selected" :
            Fmt.Count(n, "page", "pages") + " selected: " + Clip(Ranges.Describe(Work.SelectedPlaces()));
        foreach (var b in _needSelection) b.IsEnabled = n > 0;
        _undo.IsEnabled = Work.CanUndo;
        _redo.IsEnabled = Work.CanRedo;
        _save.IsEnabled = doc != null;
        // Headers are the only Border children of the list, and each carries its document id in
        // Tag; that is how the highlight follows the current document without a rebuild.
        foreach (Border h in _docs.Children.OfType<Border>())
        {
            bool on = h.Tag is long id && id == Work.Current;
            h.Background = on ? Kit.Selected : Kit.Panel;
            h.BorderBrush = on ? Kit.Accent : Kit.Line;
        }
    }

    // ---- bringing files in --------------------------------------------------

    void Browse()
    {
        if (!Licensing.Full) return;
        var dlg = new OpenFileDialog
        {
            Title = "Add files to the workspace",
            Multiselect = true,
            Filter = "PDFs and pictures|*.pdf;*.jpg;*.jpeg;*.png|PDF documents|*.pdf|Pictures|*.jpg;*.jpeg;*.png",
        };
        if (dlg.ShowDialog(Window.GetWindow(this)) == true) AddPaths(dlg.FileNames);
    }

    /// <summary>Brings files in: opens each PDF, and stacks any pictures into one document,
    /// in the order given, so a page of photographs arrives as one PDF rather than many.</summary>
    public void AddPaths(IReadOnlyList<string> paths)
    {
        if (!Licensing.Full) return;
        var files = Flow.Expand(paths);
        if (files.Count == 0)
        {
            if (paths.Count > 0)
                Kit.Say("Nothing to add: Binder opens PDF files, and JPG or PNG pictures as pages.", true);
            return;
        }

        var opened = new List<Doc>();
        var photos = new List<PageItem>();
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            foreach (string file in files)
            {
                if (Pictures.IsPicture(file))
                {
                    // A picture that cannot be read is reported and skipped, so the rest of the
                    // batch still comes in.
                    try { photos.Add(Flow.PicturePage(file)); }
                    catch (Exception ex) when (ex is NotSupportedException or FileFormatException or IOException or UnauthorizedAccessException or ArgumentException)
                    { Kit.Say($"{Path.GetFileName(file)} is not a picture Binder can read.", true); }
                    continue;
                }
                // The wait cursor is lifted while a PDF is opened, because opening may show a
                // dialog, such as a password prompt, that the user has to operate.
                Mouse.OverrideCursor = null;
                var f = Flow.Open(file, Window.GetWindow(this));
                Mouse.OverrideCursor = Cursors.Wait;
                if (f != null) opened.Add(Work.FromFile(f));
            }
        }
        finally { Mouse.OverrideCursor = null; }

        if (photos.Count > 0)
        {
            // Every picture in the batch goes into one document named after the first: "scan" for
            // one picture, "scan and more" for several, placed in the first picture's folder.
            string first = photos[0].Image!;
            opened.Add(new Doc(Work.NewId(), photos.Count == 1 ? Path.GetFileNameWithoutExtension(first)
                    : Path.GetFileNameWithoutExtension(first) + " and more",
                [.. photos], null, Path.GetDirectoryName(first) ?? ""));
        }

        if (opened.Count == 0) return;

        Work.Add(opened);
        int viewOnly = opened.Count(d => d.ViewOnly);
        int signed = opened.Count(d => d.Signatures > 0);
        string note = $"Added {Fmt.Count(opened.Count, "document", "documents")}, " +
            $"{Fmt.Count(opened.Sum(d => d.Pages.Count), "page", "pages")}.";
        if (viewOnly > 0)
            note += $" {viewOnly} can only be viewed: protected, and opened without the permissions password.";
        if (signed > 0)
            note += $" {signed} {(signed == 1 ? "is" : "are")} digitally signed.";
        Kit.Say(note, viewOnly > 0);
        // The scroll runs at Background priority so that it comes after layout has measured the
        // strips just added; run right away, it would stop short of them.
        Dispatcher.BeginInvoke(new System.Action(() => _scroll.ScrollToEnd()), DispatcherPriority.Background);
    }

    /// <summary>Saves a document's pages as its own file.</summary>
    public void Save(Doc doc)
    {
        // MayChange runs before the null check and so receives null when Ctrl+S is pressed with no
        // document open.
        if (!Flow.MayChange(doc)) return;
        if (doc == null) return;
        // Only a changed document is checked against its signatures; an untouched one is written
        // as a copy.
        if (!doc.Untouched && !Flow.SignedOk(doc.Sources)) return;

        var spec = Work.Job(doc, action: "Save");
        if (!Flow.AskSave(spec, doc, doc.Origin == null ? "" : doc.Untouched ? "copy" : "edited")) return;
        var result = Flow.Run("Saving…", spec, show: true);
        AfterReplace(doc, spec, result);
    }

    /// <summary>
    /// After a save that replaced an existing file with a single output, points the document
    /// at the file that was written, inspected afresh. If that file cannot be read back, the
    /// document is closed.
    /// </summary>
    public static void AfterReplace(Doc doc, JobSpec spec, JobResult? result)
    {
        // Only a successful save that wrote exactly one file over an existing one re-points the
        // document; any other result leaves it as it was.
        if (result == null || !result.Ok || !spec.RecycleExisting || result.Files.Count != 1) return;
        // The engine gives each output the password it opens with (none when it opens without),
        // so the old file's password is not tried: qpdf refuses a wrong one.
        string? password = result.Files[0].Password;
        try
        {
            // The old source is closed before the output is inspected, since the output may be the
            // same path.
            doc.Origin?.Close();
            var info = Engine.Inspect(spec.Output, password);
            // Cached thumbnails are keyed by file, and this path now holds different bytes.
            Thumbs.Forget();                                    // same file, new bytes
            Work.Reload(doc.Id, new SourceFile(Path.GetFullPath(spec.Output), password, info));
        }
        catch (Exception ex) when (ex is PdfException or IOException or UnauthorizedAccessException)
        {
            // The file was written but cannot be read back (locked, vanished, ...).
            Work.Close(doc.Id);
        }
    }

    /// <summary>Every editing menu item (keys, buttons, context menu) goes through this: a view
    /// only document is asked to unlock, and nothing else is changed.</summary>
    void Edit(System.Action change)
    {
        var doc = Work.CurrentDoc;
        if (doc == null || !Licensing.Full) return;
        // A view-only document goes to MayChange, which asks to unlock it; the change itself is
        // never run, even after an unlock, and the user has to repeat the command.
        if (doc.ViewOnly) { Flow.MayChange(doc); return; }
        change();
    }

    // ---- interactions from the strips -------------------------------------

    void SelectRange()
    {
        var doc = Work.CurrentDoc;
        if (doc == null) return;
        // An empty or blank box clears the selection rather than being reported as an error.
        if (_range.Text.Trim().Length == 0) { Work.SelectNone(); return; }
        var sel = Ranges.Flat(_range.Text, doc.Pages.Count, out string problem);
        if (sel == null) { Kit.Say(problem, true); return; }
        Work.Select(doc.Id, sel);
        Kit.Say($"Selected {Fmt.Count(Work.Selected.Count, "page", "pages")} of {doc.Name}.", false);
        // Scrolling goes to the lowest selected page, whatever the order in which the ranges were
        // typed.
        if (sel.Count > 0) Reveal(doc, sel.Min());
        Focus();                                   // leave the box, so the arrow keys and Ctrl+C act on the pages
    }

    /// <summary>Scrolls a page's row into view with a small margin, when it lies above or
    /// below the viewport.</summary>
    void Reveal(Doc doc, int index)
    {
        if (!_strips.TryGetValue(doc.Id, out var strip) || !strip.IsVisible) return;
        try
        {
            // Pages are measured against the list panel, whose coordinates match the scroll
            // offset; y is the top of the page's row in that space.
            double y = strip.TransformToAncestor(_docs).Transform(new Point(0, strip.RowTop(index))).Y;
            if (y < _scroll.VerticalOffset) _scroll.ScrollToVerticalOffset(y - 10);
            else if (y + strip.RowHeight > _scroll.VerticalOffset + _scroll.ViewportHeight)
                _scroll.ScrollToVerticalOffset(y + strip.RowHeight - _scroll.ViewportHeight + 10);
        }
        catch (InvalidOperationException) { /* not laid out yet */ }
    }

    public void Preview(Doc doc, int index)
    {
        if (!Licensing.Full) return;
        new PreviewWindow(Window.GetWindow(this), doc, index).Show();
    }

    public void Menu(DocStrip strip, int index)
    {
        var menu = new ContextMenu();
        // The selection belongs to the current document only, so a menu on any other strip
        // disables the commands that act on the selection.
        bool hasSelection = Work.Selected.Count > 0 && Work.Current == strip.Doc.Id;

        void Item(string text, string keys, System.Action act, bool enabled = true)
        {
            var m = new MenuItem { Header = text, InputGestureText = keys, IsEnabled = enabled };
            m.Click += (_, _) => act();
            menu.Items.Add(m);
        }
        // A negative index means the click fell between pages, so there is nothing to preview.
        if (index >= 0) Item("Preview", "Enter", () => Preview(strip.Doc, index));
        Item("Turn left", "Ctrl+L", () => Edit(() => Work.Rotate(-90)), hasSelection);
        Item("Turn right", "Ctrl+R", () => Edit(() => Work.Rotate(90)), hasSelection);
        Item("Turn upside down", "Ctrl+Shift+R", () => Edit(() => Work.Rotate(180)), hasSelection);
        menu.Items.Add(new Separator());
        Item("Duplicate", "Ctrl+D", () => Edit(Work.Duplicate), hasSelection);
        Item("Insert a blank page after", "Ctrl+B", () => Edit(() => Work.InsertBlank(TurnedSize)));
        Item("Extract as a new document", "Ctrl+E", () => Edit(Work.Extract), hasSelection);
        Item("Delete", "Del", () => Edit(Work.Delete), hasSelection);
        menu.Items.Add(new Separator());
        Item("Select all pages", "Ctrl+A", Work.SelectAll);
        Item("Save this document as…", "Ctrl+S", () => Save(strip.Doc));

        menu.PlacementTarget = strip;
        menu.IsOpen = true;
    }

    static (double Width, double Height) TurnedSize(PageItem item)
    {
        var (w, h) = Thumbs.SizeOf(item);
        // After 90 or 270 degrees the width and height trade places, and a blank page follows the
        // page as it is seen. Rot / 90 gives 1 for 90 and 3 for 270.
        return item.Rot / 90 % 2 == 0 ? (w, h) : (h, w);
    }

    // ---- dragging ---------------------------------------------------------

    public void BeginDrag()
    {
        var doc = Work.CurrentDoc;
        if (doc == null || doc.ViewOnly)
        {
            if (doc != null) Kit.Say($"{doc.Name} can only be viewed, so its pages cannot be moved.", true);
            return;
        }
        Dragging = true;
        _autoScroll.Start();
        Mouse.OverrideCursor = Cursors.SizeAll;
    }

    public void DragTo(MouseEventArgs e)
    {
        if (!Dragging) return;

        // Which strip the pointer is over, and how far into it. Testing the position directly,
        // because the drop points are the gaps between thumbnails, not the thumbnails.
        DocStrip? target = null;
        foreach (var s in _strips.Values)
        {
            if (!s.IsVisible) continue;
            var p = e.GetPosition(s);
            // The area is widened by 30 above each strip and by 12 below and 10 on each side, so a
            // drop in the gap between the header and the pages, or just outside the edges, still
            // counts.
            if (p.Y >= -30 && p.Y <= s.ActualHeight + 12 && p.X >= -10 && p.X <= s.ActualWidth + 10)
            { target = s; break; }
        }
        if (target?.Doc.ViewOnly == true) target = null;            // no dropping into a viewed document

        int index = -1;
        if (target != null)
        {
            var p = e.GetPosition(target);
            index = target.InsertAt(p);
            // Each column is ThumbSize + 22 wide. Past the middle of the last column, the drop is
            // drawn after that page: with 4 columns of 160, anything beyond 4·182 − 91 = 637.
            DragAtRowEnd = p.X > target.Columns * (ThumbSize + 22) - (ThumbSize + 22) / 2;
        }

        // Only the strips that change are redrawn, which means at most two on each mouse move.
        if (target != DragTarget || index != DragIndex)
        {
            var previous = DragTarget;
            DragTarget = target; DragIndex = index;
            previous?.InvalidateVisual();
            target?.InvalidateVisual();
        }

        // Near the viewport's edges, scroll so a page can cross to a document off screen.
        double y = e.GetPosition(_scroll).Y;
        // Within 40 of the top or bottom edge, the scroll speed grows as the pointer nears the
        // edge: 4 at 40 away, 24 at the edge itself, up to 28 once the pointer is past it.
        _autoScrollBy = y < 40 ? -Math.Min(28, (40 - y) / 2 + 4)
                      : y > _scroll.ViewportHeight - 40 ? Math.Min(28, (y - _scroll.ViewportHeight + 40) / 2 + 4)
                      : 0;
    }

    /// <summary>Ends a drag; <paramref name="drop"/> false treats it as a plain click.</summary>
    public void EndDrag(bool drop)
    {
        if (!Dragging) return;
        Dragging = false;
        _autoScroll.Stop();
        _autoScrollBy = 0;
        Mouse.OverrideCursor = null;

        var target = DragTarget; int index = DragIndex;
        DragTarget = null; DragIndex = -1;
        target?.InvalidateVisual();

        // A drop at index -1, or with no target, is treated as a cancel; the pages stay where they
        // were.
        if (drop && target != null && index >= 0 && Licensing.Full) Work.Move(target.Doc.Id, index);
    }

    void Keys(object sender, KeyEventArgs e)
    {
        // Typing in the Range box must not run single-letter commands.
        if (e.OriginalSource is TextBox && e.Key != Key.Escape) return;

        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        bool handled = true;

        switch (e.Key)
        {
            case Key.Escape:
                if (Dragging) EndDrag(false);
                else Work.SelectNone();
                Focus();                                   // out of the box, so Delete and the arrows act on the pages
                break;
            case Key.Delete: Edit(Work.Delete); break;
            // Enter previews the first selected page in order, which may not be the one the cursor
            // is on.
            case Key.Return when Work.CurrentDoc is { } open && Work.SelectedPlaces() is { Count: > 0 } places:
                Preview(open, places[0]); break;
            case Key.Left or Key.Right or Key.Up or Key.Down or Key.Home or Key.End when !ctrl:
                Arrow(e.Key, shift); break;
            case Key.O when ctrl: Browse(); break;
            // With no document open, null is passed on; Save returns without doing anything.
            case Key.S when ctrl: Save(Work.CurrentDoc!); break;
            case Key.Z when ctrl && !shift: Work.Undo(); break;
            case Key.Y when ctrl:
            case Key.Z when ctrl && shift: Work.Redo(); break;
            case Key.A when ctrl: Work.SelectAll(); break;
            // Ctrl+Shift+R has to appear before Ctrl+R, because the first case that matches wins
            // and Ctrl+R alone also matches while Shift is held.
            case Key.R when ctrl && shift: Edit(() => Work.Rotate(180)); break;
            case Key.R when ctrl: Edit(() => Work.Rotate(90)); break;
            case Key.L when ctrl: Edit(() => Work.Rotate(-90)); break;
            case Key.D when ctrl: Edit(Work.Duplicate); break;
            case Key.B when ctrl: Edit(() => Work.InsertBlank(TurnedSize)); break;
            case Key.E when ctrl: Edit(Work.Extract); break;
            case Key.W when ctrl:
                var d = Work.CurrentDoc;
                if (d != null) Work.Close(d.Id);
                break;
            case Key.G when ctrl:
                _range.Focus(); _range.SelectAll();
                break;
            case Key.Add or Key.OemPlus when ctrl: SetZoom(ThumbSize + 20, true); break;
            case Key.Subtract or Key.OemMinus when ctrl: SetZoom(ThumbSize - 20, true); break;
            default: handled = false; break;
        }
        e.Handled = handled;
    }

    /// <summary>Arrow keys move a cursor through the current document's pages in reading order
    /// (Left and Up to the previous, Right and Down to the next, stopping at the ends rather
    /// than wrapping), and the one under it is what Enter previews. With Shift the selection is
    /// extended rather than replaced. Home and End jump to the first and last page, also with
    /// Shift to extend. Escape clears the selection.</summary>
    void Arrow(Key key, bool extend)
    {
        var doc = Work.CurrentDoc;
        if (doc == null || doc.Pages.Count == 0 || !_strips.TryGetValue(doc.Id, out var strip)) return;

        var selected = Work.SelectedPlaces();
        int current = selected.Count == 0 ? -1
            : _cursor is >= 0 && selected.Contains(_cursor) ? _cursor : selected[^1];
        int next = key switch
        {
            Key.Left => current - 1,
            Key.Right => current + 1,
            Key.Up => current - strip.Columns,
            Key.Down => current < 0 ? 0 : current + strip.Columns,
            Key.Home => 0,
            _ => doc.Pages.Count - 1,
        };
        // Walks stop at the ends rather than wrapping. Up from page 2 with 4 columns gives -2,
        // which becomes 0.
        next = Math.Clamp(next, 0, doc.Pages.Count - 1);
        _cursor = next;
        Work.Click(doc.Id, doc.Pages[next].Id, ctrl: false, shift: extend);
        Reveal(doc, next);
    }
}
