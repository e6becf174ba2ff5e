/*
 * Builds the app's modal dialogs on one Window base. The base constructor lays out a title, a body
 * supplied by the caller and a right-aligned button row, and a subclass can keep the dialog open
 * by overriding Accept. PasswordDialog and NameDialog fill their body panel after the base
 * constructor has run, and hand back the typed text only when ShowDialog returned true.
 * ProgressDialog starts its job loop when the window loads and refuses to close until that loop
 * ends, turning Stop clicks and close attempts into one cancellation request. ResultDialog shows
 * one boxed block per job result, or only logs the results in quiet mode.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Binder.Core;
using Binder.Pdf;

namespace Binder.Ui;

/// <summary>
/// A small dialog in Binder's own style.
/// </summary>
public class Dialog : Window
{
    /// <summary>
    /// Protected so that subclasses can reach it. The base constructor fills it with the close
    /// button and then, when a confirm label is given, the confirming button to its right.
    /// </summary>
    protected readonly StackPanel Buttons = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) };
    protected readonly Button CloseButton;

    /// <summary>
    /// A null confirm gives a one-button dialog whose close button is the default. The cancel label
    /// overrides the close button's text, which otherwise reads Close or Cancel depending on
    /// whether a confirm button exists.
    /// </summary>
    public Dialog(Window? owner, string title, UIElement body, string? confirm, double width = 600, string? cancel = null)
    {
        Title = "Binder";
        // An owner that is not visible is dropped, so the dialog centres on the screen and gets
        // its own taskbar entry instead of attaching to a hidden window.
        Owner = owner != null && owner.IsVisible ? owner : null;
        WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        SizeToContent = SizeToContent.Height;
        Width = width;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = Owner == null;
        Background = Kit.Bg;
        FontFamily = new FontFamily("Segoe UI");
        UseLayoutRounding = true;
        // A failure to load the icon is swallowed, so the dialog still opens without one.
        try { Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri("pack://application:,,,/Assets/binder.ico")); } catch { }

        CloseButton = Kit.Ghost(cancel ?? (confirm == null ? "Close" : "Cancel"));
        // With IsCancel set, Escape presses this button and closes the window without a true
        // result. The button is the Enter default only when there is no confirming button.
        CloseButton.IsCancel = true; CloseButton.IsDefault = confirm == null;
        Buttons.Children.Add(CloseButton);

        if (confirm != null)
        {
            var go = new Button { Content = confirm, Margin = new Thickness(10, 0, 0, 0), IsDefault = true };
            // DialogResult is set, which closes the modal window, only when Accept returns true;
            // otherwise the dialog stays open.
            go.Click += (_, _) => { if (Accept()) DialogResult = true; };
            Buttons.Children.Add(go);
        }

        var shell = new Border { Background = Kit.Bg, Padding = new Thickness(24), Child = Kit.Stack(12, Kit.T(title, 17, null, true), body, Buttons) };
        Content = shell;
        // MainWindow.TitleBar is called on SourceInitialized, the first point at which WPF gives
        // the window a native handle.
        SourceInitialized += (_, _) => MainWindow.TitleBar(this);
    }

    /// <summary>Called when the default button is pressed; return false to keep the dialog open.</summary>
    protected virtual bool Accept() => true;

    /// <summary>
    /// Wraps the elements in a 6-unit stack inside a rounded, bordered panel. ResultDialog uses it
    /// for one box per result.
    /// </summary>
    public static Border Box(params UIElement[] kids)
    {
        var body = Kit.Stack(6, kids);
        return new Border { Background = Kit.Panel, BorderBrush = Kit.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 12, 14, 12), Child = body };
    }

    /// <summary>One message and one button.</summary>
    public static void Inform(Window? owner, string title, string text) =>
        new Dialog(owner, title, Kit.T(text, 13, Kit.Dim), null).ShowDialog();

    /// <summary>A question with two answers; true when the confirming button was chosen.</summary>
    public static bool Confirm(Window? owner, string title, string text, string confirm) =>
        new Dialog(owner, title, Kit.T(text, 13, Kit.Dim), confirm).ShowDialog() == true;
}

/// <summary>
/// Asks for a file password.
/// </summary>
public sealed class PasswordDialog : Dialog
{
    private readonly PasswordBox _box = Kit.Secret();
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Bad);

    private PasswordDialog(Window? owner, string title, UIElement body) : base(owner, title, body, "Open", 520) { }

    /// <summary>The password the person typed, or null when they gave up.</summary>
    public static string? Ask(Window? owner, string file, bool wrong, string? lead = null)
    {
        var body = new StackPanel();
        // The dialog is created before its body is filled because the password box and the note
        // are instance fields of the dialog.
        var dialog = new PasswordDialog(owner, "This file is protected", body);
        body.Children.Add(Kit.T(lead ?? $"{file} needs a password to open. It is asked for once and kept only until Binder is closed.", 13, Kit.Dim));
        body.Children.Add(new Border { Height = 10 });
        body.Children.Add(dialog._box);
        dialog._note.Margin = new Thickness(0, 8, 0, 0);
        // The caller sets wrong on a retry. The error note is shown only then and takes no space
        // otherwise.
        dialog._note.Text = wrong ? "That password is not right for this file." : "";
        dialog._note.Visibility = wrong ? Visibility.Visible : Visibility.Collapsed;
        body.Children.Add(dialog._note);
        dialog.Loaded += (_, _) => dialog._box.Focus();
        // Returns null when the dialog was cancelled or closed. Accept keeps the dialog open while
        // the box is empty, so a returned password is never empty.
        return dialog.ShowDialog() == true ? dialog._box.Password : null;
    }

    protected override bool Accept() => _box.Password.Length > 0;
}

/// <summary>A typed name with an inline check.</summary>
public sealed class NameDialog : Dialog
{
    private readonly TextBox _name;
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Watch);
    private readonly Func<string, string?> _warn;
    /// <summary>
    /// Trims the text and removes every double quote; for example, '  "Q3" report ' becomes 'Q3
    /// report'.
    /// </summary>
    public string Value => _name.Text.Trim().Replace("\"", "");

    private NameDialog(Window? owner, string title, UIElement body, string confirm, Func<string, string?> warn) : base(owner, title, body, confirm, 520)
    {
        _warn = warn;
        _name = Kit.Input(0, "");
    }

    public static string? Ask(Window? owner, string title, string lead, string initial, string confirm, Func<string, string?> warn)
    {
        var body = new StackPanel();
        var dialog = new NameDialog(owner, title, body, confirm, warn);
        dialog._name.Text = initial;
        dialog._name.TextChanged += (_, _) => dialog.ShowWarning();
        body.Children.Add(Kit.T(lead, 13, Kit.Dim));
        body.Children.Add(new Border { Height = 10 });
        body.Children.Add(dialog._name);
        dialog._note.Margin = new Thickness(0, 8, 0, 0);
        body.Children.Add(dialog._note);
        // Runs the check once for the initial text, because the TextChanged handler was attached
        // only after that text was set.
        dialog.ShowWarning();
        dialog.Loaded += (_, _) => { dialog._name.Focus(); dialog._name.SelectAll(); };
        return dialog.ShowDialog() == true ? dialog.Value : null;
    }

    private void ShowWarning()
    {
        // The warn callback is skipped for an empty value. A non-null result is shown as a
        // warning, and null hides the note. A warning does not block confirming, because Accept
        // only needs a non-empty Value.
        var message = Value.Length == 0 ? null : _warn(Value);
        _note.Text = message ?? "";
        _note.Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;
    }

    protected override bool Accept() => Value.Length > 0;
}

/// <summary>
/// Runs jobs one after another and stops them when the person asks.
/// </summary>
public sealed class ProgressDialog : Dialog
{
    private readonly IReadOnlyList<JobSpec> _jobs;
    public List<JobResult> Results { get; } = [];
    /// <summary>
    /// Set only when Work finishes. Until then Stop still acts and closing is refused.
    /// </summary>
    private bool _done;

    private readonly Meter _meter = new(10);
    private readonly TextBlock _doing = Kit.T("Starting…", 13, Kit.Dim);
    private readonly TextBlock _count = Kit.T("", 12, Kit.Faint, false, false);
    private readonly CancellationTokenSource _stop = new();

    private ProgressDialog(Window? owner, string title, StackPanel body, IReadOnlyList<JobSpec> jobs) : base(owner, title, body, null, 560, "Stop")
    {
        _jobs = jobs;
        body.Children.Add(_meter);
        _doing.Margin = new Thickness(0, 12, 0, 0);
        body.Children.Add(_doing);
        _count.Margin = new Thickness(0, 4, 0, 0);
        body.Children.Add(_count);

        // Turning IsCancel off means Escape no longer triggers the button. A click only requests
        // cancellation, and the window closes when the job loop ends.
        CloseButton.IsCancel = false;
        CloseButton.Click += (_, _) => Stop();
        // A close attempt while jobs run is cancelled and turned into a stop request. Work's own
        // Close gets through because it sets _done first.
        Closing += (_, e) => { if (!_done) { e.Cancel = true; Stop(); } };
        Loaded += async (_, _) => await Work();
    }

    private void Stop()
    {
        if (_done) return;
        _doing.Text = "Stopping…";
        CloseButton.IsEnabled = false;
        _stop.Cancel();
    }

    private async Task Work()
    {
        // The token is checked before each job, so no new job starts after Stop. The running job
        // still receives the token, and its result is still added.
        for (var i = 0; i < _jobs.Count && !_stop.IsCancellationRequested; i++)
        {
            // Copies the shared for-loop variable so that the progress callback, which runs later,
            // sees this job's index.
            var at = i;
            if (_jobs.Count > 1) _count.Text = $"File {i + 1} of {_jobs.Count}: {_jobs[i].BaseName}";
            var progress = new Progress<(double, string)>(p =>
            {
                // Reports that arrive after a stop or after completion are dropped, so they cannot
                // overwrite the Stopping… text or move the meter.
                if (_done || _stop.IsCancellationRequested) return;
                // Shows the overall percentage. For example, with 4 jobs, job index 2 at 0.5 gives
                // (2 + 0.5) * 100 / 4 = 62.5.
                _meter.Set((at + Math.Clamp(p.Item1, 0, 1)) * 100.0 / _jobs.Count);
                _doing.Text = p.Item2;
            });
            JobResult result;
            // An exception is logged and replaced by a result carrying its message, so the loop
            // goes on to the next job.
            try { result = await Runner.RunAsync(_jobs[i], progress, _stop.Token); }
            catch (Exception error) { Log.Write("Job: " + error); result = new JobResult { Message = "Something went wrong: " + error.Message }; }
            Results.Add(result);
        }
        _done = true;
        Close();
    }

    public static List<JobResult> Run(Window? owner, string title, IReadOnlyList<JobSpec> jobs)
    {
        var dialog = new ProgressDialog(owner, title, new StackPanel(), jobs);
        dialog.ShowDialog();
        return dialog.Results;
    }
}

/// <summary>
/// Presents the results of finished work.
/// </summary>
public sealed class ResultDialog : Dialog
{
    private ResultDialog(Window? owner, string title, UIElement body, string? confirm) : base(owner, title, body, confirm, 640, "Close") { }

    public static void Show(Window? owner, string title, IReadOnlyList<JobResult> results)
    {
        // When quiet, the results only go to the log.
        if (Flow.Quiet)
        {
            foreach (var r in results)
                Log.Write($"Result ({title}): ok={r.Ok} files={r.Files.Count} | {r.Message} | {string.Join(" | ", r.Notes)}");
            return;
        }
        var blocks = new List<UIElement>();
        string folder = "";
        string? first = null;
        // The total count of output files across all results decides below whether to reveal a
        // single file or open a folder.
        var produced = results.Sum(r => r.Files.Count);
        foreach (var r in results)
        {
            var lines = new List<UIElement>
            {
                Kit.T(r.Message, 13.5, r.Ok && !r.TargetMissed ? Kit.Fg : r.Cancelled ? Kit.Dim : Kit.Watch, false),
            };
            if (r is { Ok: true, Level.Length: > 0, KeptOriginal: false }) lines.Add(Kit.T($"Compression used: {r.Level}.", 12.5, Kit.Dim));
            // Duplicate notes collapse, and at most eight are shown per result.
            foreach (var note in r.Notes.Distinct().Take(8)) lines.Add(Kit.T(note, 12.5, Kit.Dim));
            blocks.Add(Box([.. lines]));
            if (r.Files.Count > 0)
            {
                // Each result that has files overwrites folder and first, so both end up taken
                // from the last such result.
                folder = Path.GetDirectoryName(r.Files[0].Path) ?? "";
                first = r.Files[0].Path;
            }
        }
        var scroll = new ScrollViewer { Content = Kit.Stack(10, blocks.ToArray()), MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The confirm button appears only when some result produced a file, and it opens the
        // output location.
        var dialog = new ResultDialog(owner, title, scroll, folder.Length > 0 ? "Open output folder" : null);
        if (dialog.ShowDialog() == true && folder.Length > 0)
        {
            // With exactly one output file that file is passed to Kit.Reveal; otherwise the folder
            // of the last result with files is opened.
            if (produced == 1 && first != null) Kit.Reveal(first);
            else Kit.OpenPath(folder);
        }
    }
}
