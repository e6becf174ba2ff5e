/*
 * Lays out one document's pages as a wrapping grid of equal cells, paints only the rows inside the
 * band the board reports as visible, and turns mouse input into selection, preview, drag and
 * context-menu calls. `MeasureOverride` sets `_cols`, which `Cell`, `IndexAt`, `InsertAt`,
 * `RowTop` and the painting all divide by, so positions only match the drawing after a measure
 * pass. Cell size follows the board's `ThumbSize`. A press records its point and page index,
 * movement past a small threshold hands over to the board's drag, and release either drops or
 * completes a deferred click.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Binder.Core;

namespace Binder.Ui;

// One document's page strip, drawn straight onto `DrawingContext`; only the rows inside the visible
// band are drawn. Coordinates are the grid's own: `IndexAt` is the inverse of the layout
// `MeasureOverride` produces.

public sealed class DocStrip : FrameworkElement
{
    private readonly WorkspacePage _board;
    /// <summary>
    /// Starts at 1 so index arithmetic never divides by zero before the first measure.
    /// </summary>
    private int _cols = 1;
    private Point _down;
    /// <summary>
    /// -1 means the press landed outside any page, and `OnMouseMove` then ignores movement.
    /// </summary>
    private int _downIndex = -1;
    private bool _pendingClick;

    public Doc Doc { get; private set; }

    public DocStrip(WorkspacePage board, Doc doc)
    {
        _board = board;
        Doc = doc;
        Focusable = false;
        ClipToBounds = true;
    }

    public void Set(Doc doc)
    {
        Doc = doc;
        InvalidateMeasure();
        InvalidateVisual();
    }

    private double Thumb => _board.ThumbSize;
    /// <summary>
    /// With `ThumbSize` 100 a cell is 122 wide and 182 tall; the thumbnail box takes `Thumb * 1.42`
    /// of that height, and the label sits underneath.
    /// </summary>
    private double CellW => Thumb + 22;
    private double CellH => Thumb * 1.42 + 40;

    protected override Size MeasureOverride(Size available)
    {
        // An unconstrained width falls back to 800. For example, width 500 and `CellW` 122 give 4
        // columns, and 10 pages give 3 rows, so the height is 546; an empty document still
        // reserves one row.
        double width = double.IsInfinity(available.Width) ? 800 : available.Width;
        _cols = Math.Max(1, (int)(width / CellW));
        int rows = (Doc.Pages.Count + _cols - 1) / _cols;
        return new Size(width, Math.Max(1, rows) * CellH);
    }

    /// <summary>
    /// Any point counts as a hit, so presses in the gaps between sheets still reach this element.
    /// </summary>
    protected override HitTestResult HitTestCore(PointHitTestParameters p) =>
        new PointHitTestResult(this, p.HitPoint);

    private Rect Cell(int index) => new Rect((index % _cols) * CellW, (index / _cols) * CellH, CellW, CellH);

    public int IndexAt(Point p)
    {
        // Points right of the last whole column are rejected, and the range check below rejects
        // empty cells in the last row.
        if (p.X < 0 || p.Y < 0 || p.X >= _cols * CellW) return -1;
        int i = ((int)(p.Y / CellH)) * _cols + (int)(p.X / CellW);
        return i < 0 || i >= Doc.Pages.Count ? -1 : i;
    }

    // Where a drop of the point `p` should insert: before the cell under it, or at the end.
    public int InsertAt(Point p)
    {
        // The row is clamped to the last occupied row. Adding half a cell rounds to the nearest
        // cell boundary: with `CellW` 122 and x = 200, (200 + 61) / 122 = 2, so the insert goes
        // before the third cell of that row. A column of `_cols` means after the row's last cell.
        int row = Math.Clamp((int)(p.Y / CellH), 0, Math.Max(0, (Doc.Pages.Count - 1) / _cols));
        int col = Math.Clamp((int)((p.X + CellW / 2) / CellW), 0, _cols);
        return Math.Clamp(row * _cols + col, 0, Doc.Pages.Count);
    }

    public double RowTop(int index) => (index / Math.Max(1, _cols)) * CellH;
    public double RowHeight => CellH;
    public int Columns => _cols;

    protected override void OnRender(DrawingContext dc)
    {
        (double top, double bottom) = _board.VisibleBand(this);
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
        if (bottom <= top) return;

        // Whole rows are covered. With top 200, bottom 500, `CellH` 182 and 4 columns, first is 4
        // and last is 11, capped at the final page.
        int first = Math.Max(0, (int)(top / CellH)) * _cols;
        int last = Math.Min(Doc.Pages.Count - 1, ((int)(bottom / CellH) + 1) * _cols - 1);

        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        bool active = Work.Current == Doc.Id;
        var face = new Typeface("Segoe UI");
        var line = new Pen(Kit.Line, 1);
        var ringPen = new Pen(Kit.Accent, 2.5);
        // Thumbnails are requested in device pixels so they stay sharp at higher DPI.
        int pixel = (int)(Thumb * dpi);

        for (int i = first; i <= last; i++)
        {
            PageItem pg = Doc.Pages[i];
            Rect cell = Cell(i);
            bool selected = active && Work.Selected.Contains(pg.Id);
            if (selected)
                dc.DrawRoundedRectangle(Kit.Selected, null,
                    new Rect(cell.X + 3, cell.Y + 3, cell.Width - 6, cell.Height - 6), 8, 8);

            var thumb = Thumbs.Get(pg, pixel);
            // Without a thumbnail, the page's own size is used if it is above 1; otherwise the
            // code falls back to 595 by 842.
            double cw = thumb?.PixelWidth ?? (pg.W > 1 ? pg.W : 595);
            double ch = thumb?.PixelHeight ?? (pg.H > 1 ? pg.H : 842);
            if (pg.Image != null && thumb == null)
            {
                (cw, ch) = (pg.W, pg.H);
            }

            // Normalises `Rot` to 0–3 quarter turns, including negatives: -90 gives (-1 % 4 + 4) %
            // 4 = 3.
            int turns = ((pg.Rot / 90) % 4 + 4) % 4;
            if (turns % 2 == 1) (cw, ch) = (ch, cw);
            double box = Thumb, boxH = Thumb * 1.42;
            double fit = Math.Min(box / cw, boxH / ch);
            double w = cw * fit, h = ch * fit;
            // The sheet is centred horizontally in the cell and vertically inside the box, which
            // starts 8 below the cell top.
            var where = new Rect(cell.X + (cell.Width - w) / 2, cell.Y + 8 + (boxH - h) / 2, w, h);

            // The page itself — a white sheet with a hairline edge.
            dc.DrawRectangle(Brushes.White, null, where);
            if (thumb != null)
            {
                if (pg.Image != null)
                {
                    // Images are drawn fit-and-centred rather than stretched.
                    double iw = thumb.PixelWidth, ih = thumb.PixelHeight;
                    if (turns % 2 == 1) (iw, ih) = (ih, iw);
                    // Image pages take their nominal frame from `W`/`H`, swapped for odd turns,
                    // instead of the thumbnail's pixel shape.
                    double nw = turns % 2 == 1 ? pg.H : pg.W, nh = turns % 2 == 1 ? pg.W : pg.H;
                    double f = Math.Min(box / nw, boxH / nh);
                    where = new Rect(cell.X + (cell.Width - nw * f) / 2,
                        cell.Y + 8 + (boxH - nh * f) / 2, nw * f, nh * f);
                    dc.DrawRectangle(Brushes.White, null, where);
                    // Then the bitmap, fit within that nominal rectangle along its own shape.
                    double bf = Math.Min(where.Width / iw, where.Height / ih);
                    var inner = new Rect(where.X + (where.Width - iw * bf) / 2,
                        where.Y + (where.Height - ih * bf) / 2, iw * bf, ih * bf);
                    Turned(dc, thumb, inner, turns);
                }
                else
                {
                    Turned(dc, thumb, where, turns);
                }
            }
            else if (pg.IsBlank)
            {
                var small = new FormattedText("blank", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    face, 11, Brushes.Silver, dpi);
                dc.DrawText(small, new Point(where.X + (where.Width - small.Width) / 2,
                    where.Y + (where.Height - small.Height) / 2));
            }
            dc.DrawRectangle(null, selected ? ringPen : line, where);

            // Number, plus the source file name when the document joins several.
            string number = (i + 1).ToString(CultureInfo.InvariantCulture);
            // The source name appears only when the page's source differs from the document's
            // origin.
            if (pg.Src != null && Doc.Origin != null && pg.Src != Doc.Origin)
                number += "  ·  " + pg.Src.Name;
            var label = new FormattedText(number, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face,
                11.5, selected ? Kit.Accent : Kit.Dim, dpi)
            { MaxTextWidth = cell.Width - 8, MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
            dc.DrawText(label, new Point(cell.X + (cell.Width - label.Width) / 2, cell.Y + 12 + Thumb * 1.42));
        }

        // The drop indicator: a bar where the dragged page would go.
        if (_board.DragTarget == this && _board.DragIndex >= 0)
        {
            int d = _board.DragIndex;
            // The bar goes after the previous cell when the index is past the last page, or when
            // it starts a row and the board says the pointer sits at the end of the previous row.
            bool atEnd = d >= Doc.Pages.Count || (d % _cols == 0 && d > 0 && _board.DragAtRowEnd);
            Rect ref0 = atEnd && d > 0 ? Cell(d - 1) : Cell(Math.Min(d, Math.Max(0, Doc.Pages.Count - 1)));
            double x = atEnd && d > 0 ? ref0.Right - 1 : ref0.X + 1;
            dc.DrawRoundedRectangle(Kit.Accent, null, new Rect(x - 2, ref0.Y + 6, 4, CellH - 30), 2, 2);
        }
    }

    private static void Turned(DrawingContext dc, ImageSource picture, Rect where, int turns)
    {
        // For odd turns, the drawing rectangle has its sides swapped so that, once rotated about
        // the centre, it fills `where`.
        if (turns == 0) { dc.DrawImage(picture, where); return; }
        double w = turns % 2 == 1 ? where.Height : where.Width;
        double h = turns % 2 == 1 ? where.Width : where.Height;
        double cx = where.X + where.Width / 2, cy = where.Y + where.Height / 2;
        dc.PushTransform(new RotateTransform(90 * turns, cx, cy));
        dc.DrawImage(picture, new Rect(cx - w / 2, cy - h / 2, w, h));
        dc.Pop();
    }

    // ---- interaction ---------------------------------------------------

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Focuses the board so that keyboard commands apply there after a click.
        _board.Focus();
        Point p = e.GetPosition(this);
        int i = IndexAt(p);
        _down = p;
        _downIndex = i;
        _pendingClick = false;
        // Empty space activates this document and clears the selection without capturing, so no
        // drag can start from it.
        if (i < 0) { Work.Activate(Doc.Id); Work.SelectNone(); return; }

        bool toggle = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        bool extend = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        long id = Doc.Pages[i].Id;

        if (e.ClickCount == 2)
        {
            // A double-click previews the page and skips capture.
            _board.Preview(Doc, i);
            e.Handled = true;
            return;
        }
        // Clicking an already-selected page of several keeps the selection until the button is released,
        // so grabbing half of it to drag does not first throw away the rest.
        if (!toggle && !extend && Work.Current == Doc.Id && Work.Selected.Contains(id) && Work.Selected.Count > 1)
            _pendingClick = true;
        else
            Work.Click(Doc.Id, id, toggle, extend);
        // Capture keeps move and release events coming while the pointer leaves the strip.
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!IsMouseCaptured || _downIndex < 0) return;
        Point p = e.GetPosition(this);
        if (!_board.Dragging)
        {
            // Movement under 7 units in both axes is treated as part of a click.
            if (Math.Abs(p.X - _down.X) < 7 && Math.Abs(p.Y - _down.Y) < 7) return;
            if (Work.Selected.Count == 0) return;
            _board.BeginDrag();
        }
        _board.DragTo(e);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!IsMouseCaptured) return;
        // A release without a drag completes the deferred click, narrowing the selection to the
        // pressed page.
        if (_board.Dragging) _board.EndDrag(true);
        else if (_pendingClick && _downIndex >= 0 && _downIndex < Doc.Pages.Count)
            Work.Click(Doc.Id, Doc.Pages[_downIndex].Id, false, false);
        _pendingClick = false;
        _downIndex = -1;
        // Released after the drop: releasing raises LostMouseCapture at once, which would end
        // the drag as a cancel first.
        ReleaseMouseCapture();
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        // Losing capture any other way during a drag cancels it.
        if (_board.Dragging) _board.EndDrag(false);
    }

    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
    {
        _board.Focus();
        int i = IndexAt(e.GetPosition(this));
        // Right-clicking an unselected page selects it alone. A page that is already selected
        // keeps the current selection, so the menu acts on all selected pages.
        if (i >= 0 && !(Work.Current == Doc.Id && Work.Selected.Contains(Doc.Pages[i].Id)))
            Work.Click(Doc.Id, Doc.Pages[i].Id, false, false);
        else if (i < 0)
            Work.Activate(Doc.Id);
        // The menu receives -1 when the click was on empty space.
        _board.Menu(this, i);
        e.Handled = true;
    }
}
