/*
 * Shows one of two contents: a navigable app with pages, or a screen saying the trial has ended.
 * Which one depends on Licensing.Full, checked at construction, on Licensing.Changed and every 30
 * seconds. The app grid is built lazily once, the first time a full licence is seen. Building it
 * registers each page with a radio button, and checking a button is the only path to Show, which
 * moves the page into either the scrolling host or the filling host. File drops, keyboard
 * shortcuts and Go all do nothing while locked, and the status corner redraws whenever the open
 * documents or the app-wide message change.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Binder.Core;
using Binder.Ui;

namespace Binder;

/// <summary>The whole window: who you are, a line that says what happens to a file, the
/// forms for doing it, and where everything ended up.
///
/// While the trial has ended, the door that leads into the work does not open at all.</summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Ctrl+digit picks pages by position in this dictionary's keys, so it relies on the order the
    /// keys enumerate in.
    /// </summary>
    readonly Dictionary<string, PageBase> _pages = new();
    readonly Dictionary<string, RadioButton> _nav = new();

    /// <summary>
    /// Pages that scroll live here and pages that fill live in _fill; both sit in the same grid
    /// cell and Show collapses whichever is unused.
    /// </summary>
    readonly ScrollViewer _scroll = new()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Padding = new Thickness(26, 0, 14, 0),
    };
    readonly Border _fill = new() { Padding = new Thickness(26, 0, 26, 16) };
    readonly TextBlock _title = Kit.T("", 22, null, true, false);
    readonly TextBlock _where = Kit.T("", 12.5, Kit.Dim, false, false);
    readonly TextBlock _status = Kit.T("Ready", 12, Kit.Dim, false, true);
    /// <summary>
    /// Rechecks the licence on a clock, so an ending trial locks the window even if nothing raises
    /// Licensing.Changed.
    /// </summary>
    readonly DispatcherTimer _licenceTimer;
    readonly Ellipse _statusDot = Kit.Dot(Kit.Grey, 9);
    readonly TextBlock _licence = Kit.T("", 12, Kit.Dim, true, false);
    PageBase? _current;
    /// <summary>
    /// _app and _locked are created on first need and kept, so switching back and forth reuses the
    /// same trees.
    /// </summary>
    Grid? _app;
    TrialEndedScreen? _locked;
    WorkspacePage? _workspace;

    public MainWindow()
    {
        _licenceTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        Title = "Binder";
        // Clamped to the work area less 24; on a 1366-wide screen the width becomes 1342, and
        // MinWidth 1080 still wins on screens narrower than 1104.
        Width = Math.Min(1480, SystemParameters.WorkArea.Width - 24);
        Height = Math.Min(920, SystemParameters.WorkArea.Height - 24);
        MinWidth = 1080;
        MinHeight = 640;
        Background = Kit.Bg;
        FontFamily = new FontFamily("Segoe UI");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        AllowDrop = true;
        DragOver += (_, e) =>
        {
            // Only file drops are claimed; other data is left unhandled.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            // None gives the no-drop cursor while the trial screen is showing.
            e.Effects = Locked ? DragDropEffects.None : DragDropEffects.Copy;
            e.Handled = true;
        };
        Drop += (_, e) =>
        {
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
            e.Handled = true;
            // Deferred so the drop event finishes before any files are processed; AddFiles still
            // refuses while locked.
            Dispatcher.BeginInvoke(() => AddFiles(paths));
        };

        PreviewKeyDown += (_, e) =>
        {
            // While locked no shortcut works, F1 included.
            if (Locked) return;
            var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            if (e.Key == Key.F1) { Shortcuts.Show(this); e.Handled = true; return; }
            if (!ctrl) return;
            // Ctrl+1 maps to index 0, so Ctrl+3 gives n = 2, the third key; with ten pages
            // registered the tenth has no digit, and a TextBox with focus keeps these keys for
            // itself.
            if (e.Key >= Key.D1 && e.Key <= Key.D9 && e.OriginalSource is not TextBox)
            {
                var keys = _pages.Keys.ToList();
                var n = e.Key - Key.D1;
                if (n < keys.Count) Go(keys[n]);
                e.Handled = true;
            }
        };

        Licensing.Changed += ApplyLicence;
        _licenceTimer.Tick += (_, _) => ApplyLicence();
        _licenceTimer.Start();
        // Called once directly so Content is already set before the window first shows.
        ApplyLicence();

        // The title bar needs a window handle, which exists only from SourceInitialized on.
        SourceInitialized += (_, _) => TitleBar(this);
        Kit.ThemeChanged += () => TitleBar(this);

        // If the icon resource cannot be loaded, the window keeps its default icon.
        try { Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/binder.ico")); } catch { }
    }

    Grid BuildApp()
    {
        // The workspace page is kept separately because AddFiles hands paths straight to it.
        nav("Workspace", "\uE8A9", _workspace = new WorkspacePage());
        nav("Merge", "\uE8F4", new MergePage());
        nav("Split", "\uE8C6", new SplitPage());
        nav("Compress", "\uE73F", new CompressPage());
        nav("Protect", "\uE72E", new ProtectPage());
        nav("Tools", "\uE90F", new ToolsPage());
        nav("Presets", "\uE734", new PresetsPage());
        nav("History", "\uE81C", new HistoryPage());
        nav("Settings", "\uE713", new SettingsPage());
        nav("Licence", "\uE8D7", new LicencePage());

        // Routes page changes from elsewhere through Go, so they get the same lock check.
        Kit.Navigate = Go;

        var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(22, 22, 0, 22) };
        brand.Children.Add(Logo(26));
        var name = Kit.T("Binder", 19, null, true, false);
        name.Margin = new Thickness(11, 0, 0, 0);
        name.VerticalAlignment = VerticalAlignment.Center;
        brand.Children.Add(name);

        var links = new StackPanel();
        foreach (var r in _nav.Values) links.Children.Add(r);

        var corner = new DockPanel { Margin = new Thickness(22, 12, 14, 18) };
        _statusDot.VerticalAlignment = VerticalAlignment.Top;
        _statusDot.Margin = new Thickness(0, 4, 9, 0);
        DockPanel.SetDock(_statusDot, Dock.Left);
        corner.Children.Add(_statusDot);
        _status.MaxHeight = 120;
        corner.Children.Add(_status);

        _licence.Margin = new Thickness(22, 0, 14, 0);
        _licence.Cursor = Cursors.Hand;
        _licence.MouseLeftButtonUp += (_, _) => Go("Licence");

        // The last child of a DockPanel fills what remains, so links goes last to take the space
        // between the brand and the bottom rows; corner is added before _licence and sits below
        // it.
        var side = new DockPanel { Background = Kit.Side };
        DockPanel.SetDock(brand, Dock.Top);
        DockPanel.SetDock(corner, Dock.Bottom);
        DockPanel.SetDock(_licence, Dock.Bottom);
        side.Children.Add(brand);
        side.Children.Add(corner);
        side.Children.Add(_licence);
        side.Children.Add(links);

        var head = new DockPanel { Margin = new Thickness(26, 18, 26, 12) };
        _where.VerticalAlignment = VerticalAlignment.Bottom;
        _where.Margin = new Thickness(0, 0, 0, 4);
        DockPanel.SetDock(_where, Dock.Right);
        head.Children.Add(_where);
        head.Children.Add(_title);

        var body = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        body.Children.Add(head);
        var stack = new Grid();
        stack.Children.Add(_scroll);
        stack.Children.Add(_fill);
        body.Children.Add(stack);

        var root = new Grid { Background = Kit.Bg };
        // Fixed 200-pixel side column; the one-pixel rule shares column 0, drawn on its right
        // edge.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        var rule = new Border { Width = 1, Background = Kit.Line, HorizontalAlignment = HorizontalAlignment.Right };
        root.Children.Add(side);
        root.Children.Add(rule);
        Grid.SetColumn(body, 1);
        root.Children.Add(body);

        // Subscribed here, not in the constructor, and only once, since BuildApp runs at most
        // once.
        Work.Changed += ShowStatus;
        Kit.MessageChanged += ShowStatus;

        // Checking raises Checked, which runs Show, so Workspace is on show from the start.
        _nav["Workspace"].IsChecked = true;
        ShowStatus();
        return root;
    }

    /// <summary>The mark on its own.</summary>
    public static Image Logo(double size)
    {
        var image = new Image
        {
            Width = size,
            Height = size,
            Source = new BitmapImage(new Uri("pack://application:,,,/Assets/logo.png")),
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        return image;
    }

    /// <summary>Whether the door that leads into the work is closed.</summary>
    public bool Locked => Content is TrialEndedScreen;

    public IEnumerable<string> PageKeys => _pages.Keys;

    /// <summary>Files handed to the window.</summary>
    public void AddFiles(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0) return;
        // Licensing.Full is checked as well as Locked, because expiry may not have reached the
        // screen until the next tick; _workspace is null until the app is built.
        if (Locked || !Licensing.Full || _workspace is null)
        {
            Log.Write($"{paths.Count} file(s) handed to Binder were ignored: the trial has ended and there is no licence.");
            return;
        }
        Go("Workspace");
        _workspace.AddPaths(paths);
    }

    void ApplyLicence()
    {
        if (!Licensing.Full)
        {
            // Losing the licence clears the open documents and closes previews; ToList copies
            // first because closing changes OwnedWindows.
            Work.Clear();
            foreach (var w in OwnedWindows.OfType<PreviewWindow>().ToList()) w.Close();
            _locked ??= new TrialEndedScreen();
            _locked.Render();
            // The reference check keeps the 30-second tick from reassigning the same content.
            if (!ReferenceEquals(Content, _locked)) Content = _locked;
            return;
        }
        _app ??= BuildApp();
        if (!ReferenceEquals(Content, _app)) Content = _app;
        ShowLicence();
    }

    void ShowLicence()
    {
        var s = Licensing.Status;
        _licence.Text = Licensing.ShortLabel(s);
        // Dim when there is no licence at all; accent for any other state.
        _licence.Foreground = s.State == Mint.Client.LicenceState.None ? Kit.Dim : Kit.Accent;
    }

    void ShowStatus()
    {
        // Grey with no message, the watch colour when the message is a problem, the good colour
        // otherwise.
        _statusDot.Fill = Kit.Message.Length == 0 ? Kit.Grey : Kit.MessageIsProblem ? Kit.Watch : Kit.Good;
        _status.Text = Kit.Message.Length > 0
            ? Kit.Message
            : Work.Docs.Count == 0 ? "No documents open" : "Ready";
        // Total pages across documents: two documents of 3 and 5 pages give 8.
        var pages = Work.Docs.Sum(d => d.Pages.Count);
        _where.Text = Work.Docs.Count == 0
            ? "Nothing leaves this PC"
            : $"{Fmt.Count(Work.Docs.Count, "document", "documents")}, {Fmt.Count(pages, "page", "pages")} open";
    }

    /// <summary>Has the page on show hold whatever has been typed but not yet applied.</summary>
    public void Stage() => _current?.Stage();

    public void Go(string key)
    {
        if (Locked) return;
        // Only checks the button; Show runs from its Checked handler, which does not fire again if
        // that page is already checked, so the page is not re-shown.
        if (_nav.TryGetValue(key, out var r)) r.IsChecked = true;
    }

    void Show(string key)
    {
        _current = _pages[key];
        _title.Text = _current.Title;
        // A WPF element can have only one parent, so the page is taken out of whichever Border
        // held it before being placed again.
        if (_current.Parent is Border held) held.Child = null;
        _scroll.Content = null;
        _fill.Child = null;
        if (_current.Fills)
        {
            _fill.Child = _current;
            _fill.Visibility = Visibility.Visible;
            _scroll.Visibility = Visibility.Collapsed;
        }
        else
        {
            // A margin back to the edge of the column, so a scrollbar that appears when a page
            // is taller than the view does not cover the page's right edge.
            _scroll.Content = new Border { Child = _current, Padding = new Thickness(0, 0, 12, 26) };
            // A newly shown scrolling page starts at its top, not where the last page was
            // scrolled.
            _scroll.ScrollToTop();
            _scroll.Visibility = Visibility.Visible;
            _fill.Visibility = Visibility.Collapsed;
        }
        _current.Shown();
        _current.Catch();
    }

    void nav(string key, string glyph, PageBase page)
    {
        // Registering a key again replaces both its page and its button.
        _pages[key] = page;
        var r = new RadioButton
        {
            Content = page.Title,
            Tag = glyph,
            Style = (Style)Application.Current.FindResource("Nav"),
            GroupName = "Nav",
        };
        r.Checked += (_, _) => Show(key);
        _nav[key] = r;
    }

    // The title bar is the window's own, painted dark or light with the theme rather than
    // left to the system, so the whole window agrees with itself.

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    public static void TitleBar(Window window)
    {
        try
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            // Before the window is initialized there is no handle, and nothing is painted.
            if (hwnd == 0) return;
            // DWM takes a 4-byte integer: 1 for a dark title bar, 0 for light.
            var dark = Kit.IsDark ? 1 : 0;
            // 20 is the attribute on current Windows; 19 is the value older builds used.
            if (DwmSetWindowAttribute(hwnd, 20, ref dark, 4) != 0)
            {
                // Tried only when attribute 20 returns a failure code; any exception from either
                // call is swallowed and the system title bar stays.
                DwmSetWindowAttribute(hwnd, 19, ref dark, 4);
            }
        }
        catch
        {
        }
    }
}
