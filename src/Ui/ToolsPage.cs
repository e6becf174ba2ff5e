/*
 * Offers four tools on the document picked in the chooser at the top: exporting every page as
 * picture files, setting or removing document properties, stamping page numbers, and adding a text
 * watermark. Each action reads the controls into a spec, returns early on any failed check, builds
 * a job with Work.Job, fills in one part of it and hands it to Flow.Run. The three editing tools
 * also check signatures, ask where to save, and pass the result to WorkspacePage.AfterReplace. The
 * preset buttons save the same spec the matching action would run.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Binder.Core;
using Binder.Pdf;

namespace Binder.Ui
{
    public sealed class ToolsPage : PageBase
    {
        /// <summary>
        /// Picking a document here calls Render, which updates the info line and, for a newly
        /// picked document, the property boxes.
        /// </summary>
        private readonly DocChoice _doc = new();
        private readonly TextBlock _info = Kit.T("", 12.5, Kit.Dim, italic: true);
        private string _format = "png";
        private readonly ComboBox _dpi;
        private readonly Slider _jpgQuality;
        private readonly StackPanel _jpgRow;
        /// <summary>
        /// Id of the document whose properties were last copied into the four text boxes; it starts
        /// at zero.
        /// </summary>
        private long _shownFor;

        public override string Title => "Other tools";
        private readonly TextBox _title = Kit.Input(0), _author = Kit.Input(0), _subject = Kit.Input(0), _keywords = Kit.Input(0);
        private readonly TextBox _start = Kit.Input(60), _numberSize = Kit.Input(60), _numberPages = Kit.Input(200, "Which pages get a number; empty for all. For example 2-  skips a cover page.");
        private readonly ComboBox _position, _numberFormat;
        private readonly TextBox _mark = Kit.Input(320), _markPages = Kit.Input(200, "Which pages get the watermark; empty for all");
        private readonly ComboBox _markPosition, _markColour;
        private readonly Slider _opacity;
        private readonly TextBlock _opacityValue = Kit.T("", 12.5);
        private readonly TextBlock _markNote = Kit.T("", 12, Kit.Watch, italic: true);
        /// <summary>
        /// Parallel to the labels built in the constructor: the selected index of the resolution
        /// box picks the value here.
        /// </summary>
        private static readonly int[] Dpis = { 72, 96, 150, 200, 300, 600 };
        /// <summary>
        /// Same order as the position labels, so "Bottom, right" at index 1 becomes "bottom-right".
        /// </summary>
        private static readonly string[] Positions = { "bottom-center", "bottom-right", "bottom-left", "top-center", "top-right", "top-left" };
        /// <summary>
        /// Same order as the "Looks like" labels; {n} stands for the page's number and {total} for
        /// the count, as the sample "Page 1 of 12" shows.
        /// </summary>
        private static readonly string[] Formats = { "{n}", "Page {n}", "{n} / {total}", "Page {n} of {total}", "- {n} -" };
        /// <summary>
        /// The name is what the colour box shows; the hex value is what goes into the watermark
        /// spec.
        /// </summary>
        private static readonly (string Name, string Colour)[] Colours = { ("Grey", "#808080"), ("Red", "#C8102E"), ("Blue", "#1F4E9E"), ("Black", "#000000") };

        public ToolsPage()
        {
            _doc.Picked += Render;
            // Index 2 selects 150 dpi at first. The change handler does nothing, because the value
            // is only read when a job or preset is made.
            _dpi = Kit.Choice(Dpis.Select(d => d + " dpi" + (d == 150 ? " (good for screens)" : d == 300 ? " (good for printing)" : "")).ToArray(), 2, _ => { }, 220);
            // Quality runs from 30 to 100 and starts at 90.
            _jpgQuality = Kit.Slide(30, 100, 90, _ => { }, 180);
            _jpgRow = Kit.Inline(10, Kit.T("JPG quality", 13), _jpgQuality);
            _jpgRow.Visibility = Visibility.Collapsed;
            // Choosing JPG sets the format and shows the quality row; choosing PNG hides it again.
            var format = Kit.Pills(new[] { ("PNG (exact)", 0), ("JPG (smaller)", 1) }, 0, v => { _format = v == 1 ? "jpg" : "png"; _jpgRow.Visibility = v == 1 ? Visibility.Visible : Visibility.Collapsed; });
            var go = new Button { Content = "Export pages as pictures…" };
            var save = Kit.Ghost("Save as preset…");
            go.Click += (_, _) => Export();
            // The preset name uses the format in capitals, for example "Pages as JPG pictures".
            save.Click += (_, _) => Flow.SavePreset(new PresetOptions { Tool = "images", Images = Images() }, "Pages as " + _format.ToUpperInvariant() + " pictures");
            var goProps = new Button { Content = "Save with these properties…" };
            var strip = Kit.Ghost("Remove all metadata and save…");
            goProps.Click += (_, _) => Properties(false);
            strip.Click += (_, _) => Properties(true);
            _position = Kit.Choice(new[] { "Bottom, centre", "Bottom, right", "Bottom, left", "Top, centre", "Top, right", "Top, left" }, 0, _ => { }, 180);
            _numberFormat = Kit.Choice(new[] { "1", "Page 1", "1 / 12", "Page 1 of 12", "- 1 -" }, 0, _ => { }, 180);
            _start.Text = "1"; _numberSize.Text = "10";
            var goNumbers = new Button { Content = "Add page numbers and save…" };
            var saveNumbers = Kit.Ghost("Save as preset…");
            goNumbers.Click += (_, _) => Numbers();
            // MakeNumbers has already shown an error when it returns null, so nothing is saved
            // then.
            saveNumbers.Click += (_, _) => { var spec = MakeNumbers(); if (spec != null) Flow.SavePreset(new PresetOptions { Tool = "numbers", Numbers = spec }, "Add page numbers"); };
            _mark.Text = "CONFIDENTIAL";
            _mark.TextChanged += (_, _) => MarkNote();
            _markPosition = Kit.Choice(new[] { "Diagonally across the page", "Centre", "Top", "Bottom" }, 0, _ => { }, 220);
            _markColour = Kit.Choice(Colours.Select(c => c.Name).ToArray(), 0, _ => { }, 110);
            // Strength runs from 5 to 100 percent, starts at 25, and its label follows each
            // change.
            _opacity = Kit.Slide(5, 100, 25, _ => ShowOpacity(), 180);
            var goMark = new Button { Content = "Add watermark and save…" };
            var saveMark = Kit.Ghost("Save as preset…");
            goMark.Click += (_, _) => Watermark();
            saveMark.Click += (_, _) => { var spec = MakeWatermark(); if (spec != null) Flow.SavePreset(new PresetOptions { Tool = "watermark", Watermark = spec }, "Watermark \"" + spec.Text + "\""); };
            // Both are called once here so the strength label and the font note match the starting
            // values before any change.
            ShowOpacity();
            MarkNote();
            Content = Kit.Stack(14,
                Kit.Card(Kit.Stack(8, Kit.Inline(12, Kit.T("Document", 12.5, Kit.Dim), _doc), _info), 16),
                Kit.Titled("Pages as pictures", Kit.Stack(12,
                    Kit.T("Every page of the document becomes a picture file, in a folder you choose.", 12.5, Kit.Dim, italic: true),
                    Kit.Inline(14, format, _dpi), _jpgRow, Kit.Inline(10, go, save))),
                Kit.Titled("Document properties", Kit.Stack(12,
                    Kit.Row(14, null, Kit.Field("Title", _title), Kit.Field("Author", _author)),
                    Kit.Row(14, null, Kit.Field("Subject", _subject), Kit.Field("Keywords", _keywords)),
                    Kit.T("These travel with the file and are shown by readers and search engines. \"Remove all metadata\" takes out these, the creating program's name and dates, and the hidden metadata packets, for privacy.", 12, Kit.Faint, italic: true),
                    Kit.Inline(10, goProps, strip))),
                Kit.Titled("Page numbers", Kit.Stack(12,
                    Kit.Inline(14, Kit.Field("Position", _position), Kit.Field("Looks like", _numberFormat), Kit.Field("Start at", _start), Kit.Field("Letter size", _numberSize), Kit.Field("Pages", _numberPages)),
                    Kit.T("The first numbered page gets the starting number. Numbers follow each page's own orientation, so they are upright on turned pages too.", 12, Kit.Faint, italic: true),
                    Kit.Inline(10, goNumbers, saveNumbers))),
                Kit.Titled("Text stamp or watermark", Kit.Stack(12,
                    Kit.Inline(14, Kit.Field("Text", _mark), Kit.Field("Where", _markPosition), Kit.Field("Colour", _markColour)),
                    Kit.Inline(14, Kit.T("Strength", 13), _opacity, _opacityValue, Kit.T("Pages", 13), _markPages),
                    _markNote,
                    Kit.Inline(10, goMark, saveMark))));
            // Every workspace change invalidates the page; Catch runs only while the page is
            // visible.
            Work.Changed += () => { Invalidate(); if (IsVisible) Catch(); };
        }

        public override void Shown() => Render();
        public override void Refresh() => Render();

        private void ShowOpacity() => _opacityValue.Text = $"{_opacity.Value:0}%";

        private void MarkNote()
        {
            // The note is shown only when Dress.Printable rejects the current text, and hidden
            // again once it passes.
            bool printable = Dress.Printable(_mark.Text);
            _markNote.Text = printable ? "" : "Stamps use a plain built-in font that has Western European letters only. Other characters would print as question marks.";
            _markNote.Visibility = printable ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Render()
        {
            _doc.Fill();
            var doc = _doc.Value;
            // A view-only document gets the warning colour; every other case, including no
            // document, uses the dim colour.
            _info.Foreground = doc != null && doc.ViewOnly ? Kit.Watch : Kit.Dim;
            _info.Text = doc == null ? "Add a PDF on the Workspace page first."
                : doc.ViewOnly ? "This file can only be viewed: it is protected against changes."
                : "Each tool writes a new file; the document is used as arranged in the workspace now.";
            if (doc != null && doc.Id != _shownFor)
            {
                // Document properties are shown for the document that is open, once; after that they are what the user wants to keep.
                _shownFor = doc.Id;
                // With no origin or no info, all four boxes are set to empty.
                var info = doc.Origin?.Info;
                _title.Text = info?.Title ?? ""; _author.Text = info?.Author ?? "";
                _subject.Text = info?.Subject ?? ""; _keywords.Text = info?.Keywords ?? "";
            }
        }

        private ImagesSpec Images() => new()
        {
            Format = _format,
            Dpi = Dpis[System.Math.Max(0, _dpi.SelectedIndex)],
            Quality = (int)_jpgQuality.Value,
        };

        private void Export()
        {
            var doc = _doc.Value;
            // MayChange is given the document before the null test, so it also sees the case of no
            // document.
            if (!Flow.MayChange(doc) || doc == null) return;
            // The dialog starts in the document's own folder; null means the user cancelled.
            string? folder = Flow.AskFolder("Folder to save the pictures in", doc.Folder);
            if (folder == null) return;
            var spec = Work.Job(doc, "Export as pictures", null);
            // For a picture export the output is the chosen folder, and there is no save dialog or
            // signature check.
            spec.Kind = "images"; spec.Images = Images(); spec.Output = folder;
            Flow.Run("Exporting pictures…", spec, show: true);
        }

        private void Properties(bool strip)
        {
            var doc = _doc.Value;
            if (!Flow.MayChange(doc) || doc == null) return;
            // Changing a file can affect signatures, so Flow.SignedOk may stop the action before
            // anything is built.
            if (!Flow.SignedOk(doc.Sources)) return;
            var spec = Work.Job(doc, strip ? "Remove metadata" : "Edit properties", null);
            // Stripping sends only the Strip flag; otherwise the four boxes are sent trimmed,
            // empty strings included.
            spec.Meta = strip ? new MetaSpec { Strip = true }
                : new MetaSpec { Title = _title.Text.Trim(), Author = _author.Text.Trim(), Subject = _subject.Text.Trim(), Keywords = _keywords.Text.Trim() };
            // The last argument is the word used for the file being saved; a false result means
            // the user cancelled.
            if (!Flow.AskSave(spec, doc, strip ? "no metadata" : "properties")) return;
            var result = Flow.Run(strip ? "Removing metadata…" : "Saving…", spec, show: true);
            WorkspacePage.AfterReplace(doc, spec, result);
        }

        private NumberSpec? MakeNumbers()
        {
            // Any whole number is accepted here, including zero and negatives.
            if (!int.TryParse(_start.Text.Trim(), out int start))
            {
                Kit.Say("The starting number must be a whole number.", error: true);
                return null;
            }
            // A comma is turned into a point so "10,5" parses as 10.5 under the invariant culture;
            // sizes from 4 to 72 inclusive pass.
            if (!double.TryParse(_numberSize.Text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double size) || size < 4 || size > 72)
            {
                Kit.Say("The letter size must be between 4 and 72.", error: true);
                return null;
            }
            // Each selected index is clamped the same way as the resolution, so no selection means
            // the first format and position.
            return new NumberSpec { Format = Formats[System.Math.Max(0, _numberFormat.SelectedIndex)], Position = Positions[System.Math.Max(0, _position.SelectedIndex)], Start = start, Size = size, Pages = _numberPages.Text.Trim() };
        }

        private void Numbers()
        {
            var doc = _doc.Value;
            if (!Flow.MayChange(doc) || doc == null) return;
            var spec = MakeNumbers();
            if (spec == null) return;
            // A null from Ranges.Flat marks a range it cannot read, and its message is shown; this
            // runs before the signature check and the save dialog, so a bad range costs the user
            // no prompts.
            if (Ranges.Flat(spec.Pages, doc.Pages.Count, out string problem) == null) { Kit.Say(problem, error: true); return; }
            if (!Flow.SignedOk(doc.Sources)) return;
            var job = Work.Job(doc, "Add page numbers", null);
            job.Numbers = spec;
            if (!Flow.AskSave(job, doc, "numbered")) return;
            var result = Flow.Run("Adding page numbers…", job, show: true);
            WorkspacePage.AfterReplace(doc, job, result);
        }

        private WatermarkSpec? MakeWatermark()
        {
            // Text made only of spaces counts as empty.
            if (_mark.Text.Trim().Length == 0) { Kit.Say("Type the text of the watermark.", error: true); return null; }
            // Same order as the "Where" labels in the constructor.
            string[] positions = { "diagonal", "center", "top", "bottom" };
            // The percentage becomes a fraction, so the starting 25 is sent as 0.25.
            return new WatermarkSpec { Text = _mark.Text.Trim(), Position = positions[System.Math.Max(0, _markPosition.SelectedIndex)], Color = Colours[System.Math.Max(0, _markColour.SelectedIndex)].Colour, Opacity = _opacity.Value / 100, Pages = _markPages.Text.Trim() };
        }

        private void Watermark()
        {
            var doc = _doc.Value;
            if (!Flow.MayChange(doc) || doc == null) return;
            var spec = MakeWatermark();
            if (spec == null) return;
            // The watermark's pages are checked the same way as the page-number pages, against the
            // document's current page count.
            if (Ranges.Flat(spec.Pages, doc.Pages.Count, out string problem) == null) { Kit.Say(problem, error: true); return; }
            if (!Flow.SignedOk(doc.Sources)) return;
            var job = Work.Job(doc, "Add watermark", null);
            job.Watermark = spec;
            if (!Flow.AskSave(job, doc, "watermarked")) return;
            var result = Flow.Run("Adding the watermark…", job, show: true);
            WorkspacePage.AfterReplace(doc, job, result);
        }
    }
}
