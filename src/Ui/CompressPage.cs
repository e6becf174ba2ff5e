/*
 * Lets the user shrink the current document, either by choosing a picture level (a preset, or a
 * custom dpi and quality) or by asking for a size to fit under. Every control funnels into Spec,
 * which builds the settings. Estimate runs the full job into a temporary file and records that
 * file with a key made from the document and the settings. Any later change calls Stale, which
 * clears the key. Go saves the temporary file directly when the key still matches, and otherwise
 * runs the job again. The same file also holds SecretBox, a password field whose text can be shown
 * or hidden.
 */
#nullable disable warnings
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Binder.Core;
using Binder.Pdf;

namespace Binder.Ui;

/// <summary>Compress: fit a file under a size, or set the picture level by hand.</summary>
public sealed class CompressPage : PageBase
{
    /// <summary>
    /// Level is an index into CompressSpec.Ladder, and -1 marks Custom, whose values Spec reads
    /// from the dpi box and quality slider instead. For example, "For email" sits at index 3 here
    /// but uses ladder step 4.
    /// </summary>
    static readonly (string Name, int Level)[] Levels =
    {
        ("Light, no visible change", 0),
        ("Good, for printing", 2),
        ("Balanced", 3),
        ("For email", 4),
        ("Smallest, for screen reading", 7),
        ("Custom", -1),
    };

    /// <summary>
    /// Positions line up with the entries of the dpi combo box, and 0 is shown as "Keep as it is".
    /// Spec clamps an index of -1 to 0, which is "Keep as it is".
    /// </summary>
    static readonly int[] Dpis = { 0, 300, 220, 170, 150, 130, 110, 96, 80, 72 };
    readonly DocChoice _doc = new();
    /// <summary>
    /// This is an index into Levels, not a ladder step; 2 selects "Balanced", which is ladder step
    /// 3.
    /// </summary>
    int _level = 2;
    readonly StackPanel _custom;
    readonly ComboBox _dpi;
    readonly Slider _quality;
    readonly TextBlock _qualityValue = Kit.T("", 12.5);
    readonly TextBlock _info = Kit.T("", 12.5, Kit.Dim, wrap: true);
    readonly TextBlock _estimate = Kit.T("", 13.5, wrap: true);
    readonly TextBlock _estimateNotes = Kit.T("", 12.5, Kit.Dim, wrap: true);
    readonly CheckBox _gray = Kit.Check("Convert colour pictures to greyscale");
    readonly CheckBox _thumbs;
    readonly CheckBox _dedupe;
    readonly CheckBox _meta = Kit.Check("Remove metadata (title, author, hidden data)");
    readonly CheckBox _fit = Kit.Check("Fit under");
    readonly TextBox _target;
    readonly TextBox _page;
    readonly Button _estimateButton;
    readonly Button _go;
    readonly Image _before = new() { Stretch = Stretch.None };
    readonly Image _after = new() { Stretch = Stretch.None };
    readonly Border _compare;
    readonly StackPanel _pills;
    /// <summary>
    /// Chooses which band of the page Compare crops: 0 is the top, 1 the middle, 2 the bottom.
    /// </summary>
    int _region = 1;
    /// <summary>
    /// Compare raises this by one on every call so it can tell whether a render is still the newest
    /// when it finishes.
    /// </summary>
    int _ticket;

    /// <summary>What the compare panel is currently built from, and the file it rendered from, so a click can reuse it instead of running the engine twice.</summary>
    string _tempFile;
    /// <summary>
    /// Null means there is nothing reusable. Stale clears only this, so the file path can outlive
    /// it, yet neither Compare nor Go will use it.
    /// </summary>
    string _tempKey;
    string _tempPassword;
    JobResult _tempResult;

    public override string Title => "Compress";

    public CompressPage()
    {
        _target = Kit.Input(100);
        _target.Text = "5 MB";
        _page = Kit.Input(60);
        _page.Text = "1";
        // Entry 4 of Dpis is 150 dpi, and changing the choice throws away any estimate.
        _dpi = Kit.Choice(Dpis.Select(d => d == 0 ? "Keep as it is" : d + " dpi").ToArray(),
            4, _ => Stale(), 150);
        // The slider snaps to whole ticks, so the (int) cast in Spec matches the number shown
        // beside it.
        _quality = Kit.Slide(0, 100, 68, _ => { ShowQuality(); Stale(); }, 220);
        _quality.TickFrequency = 1;
        _quality.IsSnapToTickEnabled = true;
        _custom = Kit.Stack(10,
            Kit.Inline(10, Kit.T("Bring pictures down to"), _dpi, Kit.T("(pictures already below this are left alone)", 12, Kit.Faint)),
            Kit.Inline(10, Kit.T("Picture quality"), _quality, _qualityValue));
        _estimateButton = Kit.Ghost("Estimate size and preview");
        _go = new Button { Content = "Compress and save…" };
        // Picking a level stores its index, updates the custom panel through Show and drops the
        // estimate, because it no longer matches the settings.
        _pills = Kit.Pills(Levels.Select((l, i) => (l.Name, i)).ToArray(), _level, i => { _level = i; Show(); Stale(); });

        // The thumbnail and duplicate check boxes are created inside the array, so all four
        // options share the same click handler that makes the estimate stale.
        foreach (var c in new[] { _gray, _thumbs = Kit.Check("Remove embedded page thumbnails", true),
                     _dedupe = Kit.Check("Store duplicate pictures and fonts once", true), _meta })
        {
            c.Click += (_, _) => Stale();
        }

        _fit.Click += (_, _) => { Show(); Stale(); };
        _target.TextChanged += (_, _) => Stale();
        // A different document makes the stored temporary file meaningless, so it is marked stale
        // and the info line is rebuilt.
        _doc.Picked += () => { Stale(); Render(); };
        _estimateButton.Click += (_, _) => Estimate();
        _go.Click += (_, _) => Go();
        var preset = Kit.Ghost("Save as preset…");
        preset.Click += (_, _) => Flow.SavePreset(
            new PresetOptions { Tool = "compress", Compress = Spec() },
            _fit.IsChecked == true ? "Compress under " + _target.Text.Trim() : "Compress: " + Levels[_level].Name.ToLowerInvariant());
        // Changing the page only re-renders the comparison; the settings are unchanged, so the
        // estimate stays valid.
        _page.TextChanged += (_, _) => Compare();
        var region = Kit.Pills(new[] { ("Top of the page", 0), ("Middle", 1), ("Bottom", 2) }, 1, v => { _region = v; Compare(); });
        _compare = Kit.Titled("Before and after, at 100%", Kit.Stack(12,
            Kit.Inline(10, Kit.T("Page"), _page, region),
            Kit.Row(12, null,
                Kit.Stack(6, Kit.T("Before", 12, Kit.Dim, true), new Border
                {
                    Child = _before, BorderBrush = Kit.Line, BorderThickness = new Thickness(1),
                    Background = Brushes.White, HorizontalAlignment = HorizontalAlignment.Left,
                }),
                Kit.Stack(6, Kit.T("After", 12, Kit.Dim, true), new Border
                {
                    Child = _after, BorderBrush = Kit.Line, BorderThickness = new Thickness(1),
                    Background = Brushes.White, HorizontalAlignment = HorizontalAlignment.Left,
                }))));
        // The comparison stays hidden until an estimate has produced a file to compare against.
        _compare.Visibility = Visibility.Collapsed;
        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(8, Kit.Inline(12, Kit.T("Document", 12.5, Kit.Dim), _doc), _info)),
            Kit.Titled("How much", Kit.Stack(12,
                _pills,
                _custom,
                Kit.Inline(10, _fit, _target, Kit.T("Binder then finds the gentlest level that gets the file under this size.", 12, Kit.Faint)),
                new Border { Height = 2 },
                _gray,
                _thumbs,
                _dedupe,
                _meta,
                Kit.T("Whatever is chosen, objects nothing refers to are dropped and the file's structure is packed tightly. Text and line drawings are never touched.", 12, Kit.Faint, wrap: true))),
            Kit.Card(Kit.Stack(8,
                Kit.T("What to expect: nearly all the weight of a large PDF is in its pictures. Scanned and picture-heavy PDFs shrink a lot; a PDF that is mostly text has little to squeeze. If the result would be larger than the original, the original is kept and nothing is written.", 12.5, Kit.Dim, wrap: true),
                _estimate, _estimateNotes,
                Kit.Inline(10, _go, _estimateButton, preset))),
            _compare);
        _estimate.Visibility = _estimateNotes.Visibility = Visibility.Collapsed;
        ShowQuality();
        Show();
        // An edit in the workspace changes what would be compressed, so the estimate is dropped
        // here as well.
        Work.Changed += () => { Stale(); Invalidate(); if (IsVisible) Catch(); };
    }

    public override void Shown() => Render();

    public override void Refresh() => Render();

    /// <summary>
    /// An estimate runs only when a document is chosen and it is not view-only.
    /// </summary>
    public override void Stage()
    {
        var doc = _doc.Value;

        if (doc is { ViewOnly: false })
        {
            Estimate();
        }
    }

    /// <summary>
    /// Picks a label from the slider value: for example, 68 gives "68 of 100 (good)", 85 or more
    /// adds "(very good)", and 0 reads as lossless.
    /// </summary>
    void ShowQuality()
        => _qualityValue.Text = _quality.Value < 1 ? "lossless: no picture is re-encoded"
            : $"{_quality.Value:0} of 100" + (_quality.Value >= 85 ? " (very good)"
            : _quality.Value >= 65 ? " (good)" : _quality.Value >= 45 ? " (fair)" : " (rough)");

    void Show()
    {
        // A target size works the ladder out by itself, so the choice of level is put on hold.
        var fit = _fit.IsChecked == true;
        _pills.IsEnabled = !fit;
        _pills.Opacity = fit ? 0.45 : 1;
        // The custom dpi and quality controls appear only for the Custom level, and only when no
        // target size is in use.
        _custom.Visibility = !fit && Levels[_level].Level < 0 ? Visibility.Visible : Visibility.Collapsed;
        _target.IsEnabled = fit;
    }

    /// <summary>
    /// A target size takes precedence over any level. Otherwise a preset copies the dpi and quality
    /// of its ladder step, and Custom reads them from the page's own controls. The four check boxes
    /// apply in every mode.
    /// </summary>
    CompressSpec Spec()
    {
        var spec = new CompressSpec
        {
            Gray = _gray.IsChecked == true,
            DropThumbnails = _thumbs.IsChecked == true,
            Dedupe = _dedupe.IsChecked == true,
            DropMetadata = _meta.IsChecked == true,
        };

        if (_fit.IsChecked == true)
        {
            spec.Target = Fmt.ParseSize(_target.Text);
        }
        else if (Levels[_level].Level >= 0)
        {
            var step = CompressSpec.Ladder[Levels[_level].Level];
            spec.Dpi = step.Dpi;
            spec.Quality = step.Quality;
        }
        else
        {
            spec.Dpi = Dpis[Math.Max(0, _dpi.SelectedIndex)];
            spec.Quality = (int)_quality.Value;
        }

        return spec;
    }

    /// <summary>
    /// Clearing the key is what makes the temporary file unusable, both for Compare and for reuse
    /// by Go.
    /// </summary>
    void Stale()
    {
        _tempKey = null;
        _estimateNotes.Visibility = _compare.Visibility = _estimate.Visibility = Visibility.Collapsed;
    }

    void Render()
    {
        _doc.Fill();
        var doc = _doc.Value;
        // Both buttons are off when there is no document and when the document is view-only.
        _go.IsEnabled = _estimateButton.IsEnabled = doc is { ViewOnly: false };
        _info.Foreground = doc is { ViewOnly: true } ? Kit.Watch : Kit.Dim;
        _info.Text = doc == null ? "Add a PDF on the Workspace page first."
            : (doc.ViewOnly ? "This file can only be viewed: it is protected against changes."
                : doc.Origin != null
                    ? Fmt.Count(doc.Pages.Count, "page", "pages") + ", " + Fmt.Size(doc.Origin.Info.Bytes) + " on disk."
                    + (doc.Untouched ? "" : " It is compressed as arranged in the workspace now.")
                    : Fmt.Count(doc.Pages.Count, "page", "pages") + ", not saved yet.");
    }

    /// <summary>A stamp of what the temporary file was made from, so a later save knows whether it can be reused.</summary>
    string Key(Doc doc)
        => doc.GetHashCode()
        + "|" + System.Text.Json.JsonSerializer.Serialize(Spec());

    /// <summary>
    /// Returns null with a message in error when the settings cannot run. Otherwise it returns a
    /// compress job for doc that carries the current spec.
    /// </summary>
    JobSpec Job(Doc doc, out string error)
    {
        error = "";
        var spec = Spec();

        // With a target set, any size under 10,000 bytes is refused, including a value that parses
        // as zero.
        if (_fit.IsChecked == true && spec.Target < 10_000)
        {
            error = "Type the size to fit under, such as 5 MB or 800 KB.";
            return null;
        }

        var job = Work.Job(doc, "Compress");
        job.Compress = spec;
        return job;
    }

    void Estimate()
    {
        var doc = _doc.Value;

        // Flow.MayChange is given the document before the null test, so it also sees the case
        // where no document is chosen.
        if (!Flow.MayChange(doc) || doc == null)
        {
            return;
        }

        var job = Job(doc, out var error);
        if (job == null)
        {
            Kit.Say(error, true);
            return;
        }

        // Stale runs first, so a failed estimate leaves nothing from an earlier estimate that
        // could be reused.
        Stale();
        // The estimate is the same work as a save, so the later save can reuse the file it left behind.
        job.Estimate = true;
        job.Output = Paths.NewTemp(".pdf");
        var result = Flow.Run("Working out the size…", job, false);
        // A null result, a failure and an empty file list all end here. A message is shown only
        // when there is a result that was not cancelled.
        if (result == null || !result.Ok || result.Files.Count == 0)
        {
            if (result is { Cancelled: false })
            {
                Dialog.Inform(Window.GetWindow(this), "The size could not be worked out", result.Message);
            }

            return;
        }

        // These four fields together are what Go checks and reuses; the key is taken from the same
        // Spec that built this job.
        _tempFile = result.Files[0].Path;
        _tempPassword = result.Files[0].Password;
        _tempKey = Key(doc);
        _tempResult = result;
        var before = result.BytesBefore;
        var after = result.BytesAfter;
        // "No smaller" counts only for an untouched document, the same rule Go uses before
        // refusing to write. An arranged document is still saved even when it grows.
        var bigger = after >= before && doc.Untouched;
        _estimate.Text = bigger ? $"This would come out at {Fmt.Size(after)}, no smaller than the {Fmt.Size(before)} it is now. Binder would keep the original and write nothing."
            : result.TargetMissed ? result.Message.Replace(", saved as " + Path.GetFileName(job.Output), "")
            : $"Predicted size: {Fmt.Size(after)}, {Fmt.Change(before, after)} (now {Fmt.Size(before)})."
            + (result.Level.Length > 0 ? "  Level: " + result.Level + "." : "");
        _estimate.Foreground = bigger || result.TargetMissed ? Kit.Watch : Kit.Good;
        _estimateNotes.Text = string.Join("  ", result.Notes.Distinct());
        _estimate.Visibility = Visibility.Visible;
        _estimateNotes.Visibility = result.Notes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _compare.Visibility = Visibility.Visible;
        Compare();
    }

    async void Compare()
    {
        var doc = _doc.Value;

        // Each guard ends the call quietly; for example, a page of 0 or one past the last page
        // does nothing.
        if (doc == null || _tempFile == null || _tempKey == null || _compare.Visibility != Visibility.Visible
            || !File.Exists(_tempFile) || !int.TryParse(_page.Text.Trim(), out var page) || page < 1 || page > doc.Pages.Count)
        {
            return;
        }

        // The page number, region and file are copied into locals before the background task, so
        // later changes to the fields do not reach a render already under way.
        var item = doc.Pages[page - 1];
        var temp = _tempFile;
        var password = _tempPassword;
        var region = _region;
        var index = page - 1;
        // Each render takes a fresh ticket, so one that finishes after a newer one has started is
        // dropped instead of overwriting the newer page or region.
        int ticket = ++_ticket;
        // On a high-DPI screen the preview is rendered at the screen's real pixel density.
        var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;

        try
        {
            var (beforeBmp, afterBmp) = await Task.Run(() =>
            {
                using var reader = PdfReader.Open(temp, password);
                var (w, h) = reader.Size(index);
                // Converts PDF points to screen pixels at 100%: a 595 × 842 point page at DPI
                // scale 1 becomes 826 × 1169 pixels. Each side is then clamped to 1–5000.
                var scale = 96.0 / 72 * dpi;
                var pw = (int)Math.Clamp(w * scale, 1, 5000);
                var ph = (int)Math.Clamp(h * scale, 1, 5000);
                // The visible crop is at most 430 × 300 device-independent pixels, scaled to real
                // pixels.
                var cw = Math.Min(pw, (int)(430 * dpi));
                var ch = Math.Min(ph, (int)(300 * dpi));
                // The crop is centred across the page; vertically, the middle region with ph 1169
                // and ch 300 gives y = 434.
                var x = (pw - cw) / 2;
                var y = region == 0 ? 0 : region == 2 ? ph - ch : (ph - ch) / 2;
                // Normalises any multiple of 90 into 0–3 quarter turns; for example, -90 gives -1
                // % 4 = -1, then (-1 + 4) % 4 = 3.
                var turns = (item.Rot / 90 % 4 + 4) % 4;

                // Both images come from the arranged page at the same scale and the same crop. Before the file is compressed, only the rotation is left to apply.
                BitmapSource Bitmap(byte[] px)
                {
                    if (px == null)
                    {
                        return null;
                    }

                    // Bgr32 uses four bytes per pixel, hence the stride of pw * 4, and the pixel
                    // buffer must hold at least pw * ph * 4 bytes.
                    var source = BitmapSource.Create(pw, ph, 96 * dpi, 96 * dpi, PixelFormats.Bgr32, null, px, pw * 4);
                    var crop = new CroppedBitmap(source, new Int32Rect(x, y, cw, ch));
                    // Freezing lets a bitmap made on the worker thread be assigned to the UI
                    // images.
                    crop.Freeze();
                    return crop;
                }

                // The before image exists only for pages taken from a source file, and it is null
                // otherwise. The after image reads the temporary file with no turns, because that
                // file already holds the arranged page.
                return (Bitmap(item.IsSource ? item.Src.Reader?.Render(item.Index, pw, ph, turns, true) : null),
                    Bitmap(reader.Render(index, pw, ph, 0, true)));
            });
            // A newer Compare call has started, so this older result is thrown away.
            if (ticket != _ticket) return;
            _before.Source = beforeBmp;
            _after.Source = afterBmp;
        }
        catch (Exception ex) when (ex is PdfException or IOException or ArgumentException or InvalidOperationException or OutOfMemoryException)
        {
            // A failed preview is only logged; the estimate and the save are unaffected.
            Binder.Core.Log.Write("Compare: " + ex.Message);
        }
    }

    void Go()
    {
        var doc = _doc.Value;

        if (!Flow.MayChange(doc) || doc == null)
        {
            return;
        }

        var job = Job(doc, out var error);
        if (job == null)
        {
            Kit.Say(error, true);
            return;
        }

        // Saving stops here if Flow.SignedOk returns false for the document's sources.
        if (!Flow.SignedOk(doc.Sources))
        {
            return;
        }

        // If the estimate was made with these same settings, its file is saved directly instead of running the engine again.
        var reuse = _tempKey == Key(doc) && _tempFile != null && File.Exists(_tempFile) ? _tempResult : null;

        if (reuse != null)
        {
            // This is the same untouched-and-not-smaller rule the estimate reported, so the user
            // sees the result they were told to expect.
            if (reuse.BytesAfter >= reuse.BytesBefore && doc.Untouched)
            {
                Dialog.Inform(Window.GetWindow(this), "The original was kept", "This file is already as small as Binder can make it with these settings, so nothing was written.");
                return;
            }

            if (!Flow.AskSave(job, doc, "compressed"))
            {
                return;
            }

            try
            {
                var outFile = new OutFile
                {
                    Path = job.Output, Temp = _tempFile, Pages = doc.Pages.Count, Bytes = reuse.BytesAfter, Password = _tempPassword,
                };
                // Existing files are replaced only when the job allows overwriting or recycling.
                Engine.Commit(outFile, job.Overwrite || job.RecycleExisting);
                // The result is built by hand from the estimate, so the history and the result
                // dialog look the same as after a full run.
                var result = new JobResult { Ok = true, BytesBefore = reuse.BytesBefore, BytesAfter = reuse.BytesAfter, Level = reuse.Level, TargetMissed = reuse.TargetMissed, Notes = reuse.Notes, Files = new List<OutFile> { outFile } };
                // A missed-target message names the temporary file, so that name is swapped for
                // the real output name.
                result.Message = reuse.TargetMissed ? reuse.Message.Replace(Path.GetFileName(_tempFile), Path.GetFileName(job.Output))
                    : $"Saved {Path.GetFileName(job.Output)}: {Fmt.Size(reuse.BytesAfter)}, {Fmt.Change(reuse.BytesBefore, reuse.BytesAfter)}.";
                Stale();
                // The temporary file has been moved to its real home.
                _tempFile = null;
                Flow.Record(job, result);
                Kit.Say(result.Message, result.TargetMissed);
                ResultDialog.Show(Window.GetWindow(this), "Compress: done", [result]);
                WorkspacePage.AfterReplace(doc, job, result);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
            {
                Dialog.Inform(Window.GetWindow(this), "The file could not be saved", ex.Message);
            }
        }
        else
        {
            if (!Flow.AskSave(job, doc, "compressed"))
            {
                return;
            }

            // With no matching estimate, the whole compression runs again.
            var result = Flow.Run("Compressing…", job, true);
            WorkspacePage.AfterReplace(doc, job, result);
        }
    }
}

/// <summary>A password field whose text can be shown or hidden.</summary>
public sealed class SecretBox : Grid
{
    /// <summary>
    /// Holds the value while it is hidden.
    /// </summary>
    readonly PasswordBox _hidden = Kit.Secret();
    /// <summary>
    /// Holds the value while it is revealed.
    /// </summary>
    readonly TextBox _shown = Kit.Input();

    /// <summary>The revealed text box is only shown on demand, so it is kept out of the way while the value is hidden.</summary>
    public SecretBox(double width)
    {
        Width = width;
        _shown.Visibility = Visibility.Collapsed;
        Children.Add(_hidden);
        Children.Add(_shown);
    }

    public string Value
    {
        // The value is read from whichever control is visible, because only that one receives the
        // user's typing.
        get => _shown.Visibility == Visibility.Visible ? _shown.Text : _hidden.Password;
        // Both controls are written, so either can be shown next without losing the value.
        set { _hidden.Password = value; _shown.Text = value; }
    }

    public void Reveal(bool on)
    {
        // The value is read before visibility changes, because the getter depends on which control
        // is visible; it is then copied into both controls.
        var value = Value;
        _shown.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        _hidden.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        _hidden.Password = value;
        _shown.Text = value;
    }
}
