/*
 * Shows one page of a document in a scrolling window that the user can page through and zoom.
 * Buttons, keys and Ctrl+wheel all lead into Go or Zoom, which change the page index or zoom
 * factor and then call Draw. Draw renders the page off the UI thread into a bitmap sized to the
 * visible area times zoom and screen dpi. It shows the result only if no newer Draw has started
 * meanwhile, which the shared ticket counter tracks. At zoom 1 a resize of the window redraws, so
 * the page keeps fitting the view.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Binder.Core;
using Binder.Pdf;

namespace Binder.Ui;

/// <summary>A page at a comfortable size, with paging and zoom.</summary>
public sealed class PreviewWindow : Window
{
    readonly Doc _doc;
    int _at;
    /// <summary>
    /// Multiplies the fit-to-view size, so 1 means the whole page fits; Zoom keeps it between 0.25
    /// and 6.
    /// </summary>
    double _zoom = 1;

    readonly System.Windows.Controls.Image _image = new() { Stretch = Stretch.None,
        SnapsToDevicePixels = true };
    readonly ScrollViewer _scroll = new()
    { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
      VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    readonly TextBlock _where = Kit.T("", 13, Kit.Dim);
    /// <summary>
    /// Counts Draw calls; each Draw keeps its own number and drops its result if a later Draw has
    /// raised the counter before rendering finished.
    /// </summary>
    int _ticket;

    public PreviewWindow(Window? owner, Doc doc, int at)
    {
        _doc = doc;
        // The document needs at least one page: with none, the upper bound is -1 and Math.Clamp
        // throws ArgumentException.
        _at = Math.Clamp(at, 0, doc.Pages.Count - 1);

        Title = "Binder - " + doc.Name;
        Owner = owner;
        // Caps the size at 1000 by 1100 but keeps a margin inside the work area on smaller
        // screens.
        Width = Math.Min(1000, System.Windows.SystemParameters.WorkArea.Width - 80);
        Height = Math.Min(1100, System.Windows.SystemParameters.WorkArea.Height - 60);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Kit.Bg;
        FontFamily = new FontFamily("Segoe UI");
        UseLayoutRounding = true;
        // A missing or unreadable icon is ignored, and the window opens without one.
        try { Icon = System.Windows.Media.Imaging.BitmapFrame.Create(
            new Uri("pack://application:,,,/Assets/binder.ico")); } catch { }

        var prev = Kit.Ghost("‹  Previous");
        var next = Kit.Ghost("Next  ›");
        var zoomOut = Kit.Ghost("−");
        var zoomIn = Kit.Ghost("+");
        var fit = Kit.Ghost("Fit");
        prev.Click += (_, _) => Go(_at - 1);
        next.Click += (_, _) => Go(_at + 1);
        // Steps of 1.25 both ways, so zooming out and then in returns to the same factor unless a
        // limit clamped it.
        zoomOut.Click += (_, _) => Zoom(_zoom / 1.25);
        zoomIn.Click += (_, _) => Zoom(_zoom * 1.25);
        fit.Click += (_, _) => Zoom(1);

        var dock = new DockPanel { Margin = new Thickness(16, 12, 16, 10) };
        var zooms = Kit.Inline(8, zoomOut, fit, zoomIn);
        // Docked right and added first, so the zoom buttons sit at the right edge while the paging
        // row fills the rest.
        System.Windows.Controls.DockPanel.SetDock(zooms, Dock.Right);
        dock.Children.Add(zooms);
        dock.Children.Add(Kit.Inline(8, prev, next, _where));

        var root = new DockPanel();
        // The toolbar docks on top; the scroll viewer, added last, fills the remaining space.
        System.Windows.Controls.DockPanel.SetDock(dock, Dock.Top);
        root.Children.Add(dock);
        _scroll.Content = new Border { Child = _image, Margin = new Thickness(16, 0, 16, 16),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            BorderBrush = Kit.Line, BorderThickness = new Thickness(1) };
        root.Children.Add(_scroll);
        Content = root;

        // Preview events see keys before the scroll viewer does, so paging keys can be taken
        // before they scroll.
        PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Escape:
                    Close();
                    break;
                case Key.Left or Key.Up or Key.PageUp:
                    // Left and PageUp always turn back; Up turns back only when the page has no
                    // vertical scroll room, otherwise it scrolls.
                    if (_scroll.ScrollableHeight < 1 || e.Key != Key.Up) { Go(_at - 1); e.Handled = true; }
                    break;
                case Key.Right or Key.Down or Key.PageDown or Key.Space:
                    // Same rule forwards: Down turns the page only when nothing is left to scroll.
                    if (_scroll.ScrollableHeight < 1 || e.Key != Key.Down) { Go(_at + 1); e.Handled = true; }
                    break;
                case Key.Home: Go(0); break;
                case Key.End: Go(_doc.Pages.Count - 1); break;
                case Key.OemPlus or Key.Add: Zoom(_zoom * 1.25); break;
                case Key.OemMinus or Key.Subtract: Zoom(_zoom / 1.25); break;
                case Key.D0 or Key.NumPad0: Zoom(1); break;
            }
        };
        PreviewMouseWheel += (_, e) =>
        {
            // Only Ctrl+wheel zooms, by 1.15 per notch; a plain wheel falls through to scrolling.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
            Zoom(e.Delta > 0 ? _zoom * 1.15 : _zoom / 1.15);
            e.Handled = true;
        };
        SourceInitialized += (_, _) => MainWindow.TitleBar(this);
        Loaded += (_, _) => Draw();
        // Only at fit zoom does the bitmap size follow the window; the tolerance absorbs rounding
        // left by repeated multiplying and dividing by 1.25.
        SizeChanged += (_, _) => { if (IsLoaded && Math.Abs(_zoom - 1) < .001) Draw(); };
    }

    void Go(int to)
    {
        // Out-of-range targets are clamped, and a move to the current page skips the redraw and
        // keeps the scroll position.
        to = Math.Clamp(to, 0, _doc.Pages.Count - 1);
        if (to == _at) return;
        _at = to;
        _scroll.ScrollToTop();
        Draw();
    }

    /// <summary>
    /// For example, 6 × 1.25 = 7.5 is clamped back to 6, so zooming in at the limit only redraws.
    /// </summary>
    void Zoom(double z) { _zoom = Math.Clamp(z, .25, 6); Draw(); }

    async void Draw()
    {
        int ticket = ++_ticket;
        var p = _doc.Pages[_at];
        // The page number is 1-based, followed by its kind and the zoom as a percent, for example
        // 1.25 shows as 125%; a source is named only when it differs from the document's origin.
        _where.Text = $"Page {_at + 1} of {_doc.Pages.Count}" +
            (p.IsBlank ? "  ·  blank page" :
            p.Image != null ? "  ·  picture" :
            p.Src != _doc.Origin && p.Src != null ? $"  ·  from {p.Src.Name}, page {p.Index + 1}" : "") +
            $"  ·  {_zoom * 100:0}%";

        // DpiScaleX is 1.5 on a 144-dpi screen, so the bitmap is built in physical pixels.
        double dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX;
        // Margins are subtracted; the floor of 200 keeps the sizes positive before layout, when
        // ActualWidth is still 0.
        double availW = Math.Max(200, _scroll.ActualWidth - 60);
        double availH = Math.Max(200, _scroll.ActualHeight - 50);
        BitmapSource? picture = null;
        try
        {
            // The dpi and available sizes are read from controls beforehand, because WPF elements
            // may only be read on the UI thread.
            picture = await Task.Run(() =>
            {
                var (pw, ph) = Thumbs.SizeOf(p);
                // Normalises the rotation to quarter turns 0–3, negatives included: -90 gives (-1
                // % 4 + 4) % 4 = 3.
                int rot = ((p.Rot / 90) % 4 + 4) % 4;
                if (rot % 2 == 1) (pw, ph) = (ph, pw);
                // Example: page 612×792, area 800×900, zoom 1, dpi 1.5 gives f = min(1.307, 1.136)
                // × 1.5 ≈ 1.705, so w = 1043 and h = 1350.
                double f = Math.Min(availW / pw, availH / ph) * _zoom * dpi;
                int w = (int)Math.Clamp(pw * f, 1, 6000), h = (int)Math.Clamp(ph * f, 1, 6000);
                BitmapSource? b;
                if (p.IsBlank)
                {
                    // Bgr32 uses 4 bytes per pixel, and all 255 makes the page white.
                    var px = new byte[w * h * 4];
                    Array.Fill(px, (byte)255);
                    // At 96 × dpi the bitmap's logical size is w / dpi, so with Stretch.None one
                    // bitmap pixel lands on one screen pixel.
                    b = BitmapSource.Create(w, h, 96 * dpi, 96 * dpi, PixelFormats.Bgr32, null, px, w * 4);
                }
                else if (p.Image != null)
                {
                    // A picture page is decoded from its own file and turned by the picture's own
                    // orientation plus the page's rotation.
                    var info = Pictures.Probe(p.Image);
                    var bi = new System.Windows.Media.Imaging.BitmapImage();
                    bi.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the file is not held open
                    // afterwards.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.UriSource = new Uri(p.Image);
                    bi.EndInit();
                    // For example, Turns 1 plus rot 3 gives quarter 0, and no rotation transform
                    // is added.
                    int quarter = (info.Turns + rot) % 4;
                    var oriented = quarter == 0 ? (System.Windows.Media.Imaging.BitmapSource)bi
                        : new TransformedBitmap(bi, new RotateTransform(90 * quarter));
                    // The smaller ratio fits the oriented picture inside w×h with its aspect kept,
                    // so one side may come out shorter.
                    double s = Math.Min((double)w / oriented.PixelWidth, (double)h / oriented.PixelHeight);
                    // Scaled to its pixels on screen, then given the screen's dpi like the pages
                    // above: a bitmap shows at its own dpi, which a picture's file sets to anything.
                    var scaled = new FormatConvertedBitmap(new TransformedBitmap(oriented, new ScaleTransform(s, s)), PixelFormats.Bgra32, null, 0);
                    var pixels = new byte[scaled.PixelWidth * scaled.PixelHeight * 4];
                    scaled.CopyPixels(pixels, scaled.PixelWidth * 4, 0);
                    b = BitmapSource.Create(scaled.PixelWidth, scaled.PixelHeight, 96 * dpi, 96 * dpi, PixelFormats.Bgra32, null, pixels, scaled.PixelWidth * 4);
                }
                else
                {
                    // A null Src, Reader or rendered result leaves b null, and the status then
                    // says the page cannot be shown.
                    var bytes = p.Src?.Reader?.Render(p.Index, w, h, rot, true);
                    b = bytes == null ? null : BitmapSource.Create(w, h, 96 * dpi, 96 * dpi, PixelFormats.Bgr32, null, bytes, w * 4);
                }
                // Freezing lets the bitmap made on the worker thread be used by the UI thread.
                b?.Freeze();
                return b;
            });
        }
        catch (Exception ex) when (ex is PdfException or IOException or NotSupportedException
            or ArgumentException or InvalidOperationException or OutOfMemoryException)
        { Log.Write("Preview: " + ex.Message); }
        // A stale result is dropped: if two quick key presses start two renders, the first to
        // finish is discarded once the second has taken a newer ticket.
        if (ticket != _ticket) return;
        _image.Source = picture;
        // Appended to the status text that this same Draw set before rendering.
        if (picture == null) _where.Text += "  ·  this page cannot be shown";
    }
}
