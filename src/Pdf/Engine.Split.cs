using System.Globalization;
using System.Text.RegularExpressions;
using Binder.Core;

namespace Binder.Pdf;

public static partial class Engine
{
    /// <summary>A split job: one file for each part, into the folder Output, named from the
    /// pattern and never over a file that is there. A size split finds its parts by writing
    /// them.</summary>
    static JobResult RunSplit(JobSpec job, Action<double, string> progress)
    {
        var s = job.Split!;
        var plan = Plan(job, out string error);
        if (plan.Count == 0 && s.Mode != "size")
            return new JobResult { Message = error.Length > 0 ? error : "Nothing to split." };
        var result = new JobResult();
        var done = new List<(SplitPart Part, OutFile File)>();
        var srcs = OpenSources(job);
        try
        {
            if (s.Mode != "size")
                foreach (var part in plan)
                {
                    int k = done.Count;
                    done.Add((part, Write(job, srcs, part.Pages, Scratch(job, $"part{k + 1}.pdf"), job.Compress,
                        f => progress((k + f) / plan.Count, $"Part {k + 1} of {plan.Count}"), CancellationToken.None, out _)));
                }
            else
            {
                // How large a run of pages comes out is only known by writing it. The count starts
                // from the last part's and doubles while the part fits, then closes in on the most
                // pages that fit, halving the gap each time.
                int n = job.Pages.Count, start = 0, guess = 1;
                var marks = s.Pattern.Contains("{bookmark}") ? Marks(job) : null;
                while (start < n)
                {
                    int left = n - start, fit = 0, over = left + 1, c = guess;
                    OutFile? best = null;
                    while (over - fit > 1)
                    {
                        var file = Write(job, srcs, Enumerable.Range(start, c).ToList(), Scratch(job, $"part{done.Count + 1}-{c}.pdf"),
                            job.Compress, _ => { }, CancellationToken.None, out _);
                        // A single page is kept even when it is over the limit by itself.
                        if (file.Bytes <= s.MaxBytes || c == 1)
                        {
                            if (best is not null) File.Delete(best.Temp);
                            best = file; fit = c;
                            if (file.Bytes > s.MaxBytes)
                            {
                                over = 2;
                                result.Notes.Add($"Page {start + 1} is {Fmt.Size(file.Bytes)} by itself, over the limit of {Fmt.Size(s.MaxBytes)}, so it is a part of its own.");
                            }
                        }
                        else { File.Delete(file.Temp); over = c; }
                        c = over > left ? Math.Min(left, fit * 2) : (fit + over) / 2;
                    }
                    done.Add((new SplitPart { Pages = Enumerable.Range(start, fit).ToList(), Bookmark = marks?[start] ?? "" }, best!));
                    start += fit;
                    guess = Math.Min(fit, n - start);
                    progress((double)start / n, $"{Fmt.Count(done.Count, "part", "parts")} written");
                }
            }
        }
        finally
        {
            foreach (var src in srcs) src.Dispose();
        }
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int k = 0; k < done.Count; k++)
            done[k].File.Path = Place(taken, job.Output, PartName(s.Pattern, job.BaseName, k + 1, done.Count, done[k].Part), ".pdf");
        result.Ok = true;
        result.Files = done.Select(d => d.File).ToList();
        result.BytesBefore = BytesBefore(job);
        result.BytesAfter = result.Files.Sum(f => f.Bytes);
        result.Message = $"Split into {Fmt.Count(done.Count, "file", "files")} in {job.Output}.";
        return result;
    }

    /// <summary>An images job: each page drawn at Dpi and saved as a PNG or JPEG picture into
    /// the folder Output, named from the pattern.</summary>
    static JobResult RunImages(JobSpec job, Action<double, string> progress)
    {
        var im = job.Images!;
        bool jpg = im.Format == "jpg";
        // The pages are first written as one file, so turned, blank and picture pages are drawn
        // as they are arranged.
        var srcs = OpenSources(job);
        OutFile all;
        try
        {
            all = Write(job, srcs, Enumerable.Range(0, job.Pages.Count).ToList(), Scratch(job, "pages.pdf"), null,
                f => progress(0.2 * f, "Preparing the pages"), CancellationToken.None, out _);
        }
        finally
        {
            foreach (var src in srcs) src.Dispose();
        }
        var result = new JobResult { Ok = true };
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var reader = PdfReader.Open(all.Temp, all.Password))
            for (int i = 0; i < reader.PageCount; i++)
            {
                progress(0.2 + 0.8 * i / reader.PageCount, $"Page {i + 1} of {reader.PageCount}");
                var (w, h) = reader.Size(i);
                int pw = Math.Max(1, (int)Math.Round(w * im.Dpi / 72)), ph = Math.Max(1, (int)Math.Round(h * im.Dpi / 72));
                var bgra = reader.Render(i, pw, ph) ?? throw new PdfException($"Page {i + 1} could not be drawn.");
                // The page is drawn on white, so the picture needs no transparency.
                var picture = System.Windows.Media.Imaging.BitmapSource.Create(pw, ph, im.Dpi, im.Dpi,
                    System.Windows.Media.PixelFormats.Bgr32, null, bgra, pw * 4);
                System.Windows.Media.Imaging.BitmapEncoder encoder = jpg
                    ? new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = im.Quality }
                    : new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(picture));
                string ext = jpg ? ".jpg" : ".png", temp = Scratch(job, $"page{i + 1}{ext}");
                using (var stream = File.Create(temp)) encoder.Save(stream);
                string name = PartName(im.Pattern, job.BaseName, i + 1, reader.PageCount, new SplitPart { Pages = { i } });
                result.Files.Add(new OutFile { Temp = temp, Path = Place(taken, job.Output, name, ext), Pages = 1, Bytes = new FileInfo(temp).Length });
            }
        File.Delete(all.Temp);
        result.BytesBefore = BytesBefore(job);
        result.BytesAfter = result.Files.Sum(f => f.Bytes);
        result.Message = $"{Fmt.Count(result.Files.Count, "picture", "pictures")} saved in {job.Output}.";
        return result;
    }

    /// <summary>A free path in the folder for one of a job's files: not on disk, and not given
    /// to an earlier file of the same job, which is only put in place once all are written.</summary>
    static string Place(HashSet<string> taken, string folder, string name, string ext)
    {
        string path = Free(Path.Combine(folder, name + ext));
        for (int i = 2; !taken.Add(path); i++) path = Free(Path.Combine(folder, $"{name} ({i}){ext}"));
        return path;
    }

    /// <summary>How much of each page of the job is ink, as a fraction, reporting progress as
    /// each page is looked at.</summary>
    public static double[] Ink(JobSpec spec, Action<double> progress)
    {
        var readers = new Dictionary<int, PdfReader>();
        try
        {
            var ink = new double[spec.Pages.Count];
            for (int i = 0; i < ink.Length; i++)
            {
                var r = spec.Pages[i];
                if (r.IsSource)
                {
                    if (!readers.TryGetValue(r.Doc, out var reader))
                        readers[r.Doc] = reader = PdfReader.Open(spec.Sources[r.Doc].Path, spec.Sources[r.Doc].Password);
                    ink[i] = reader.Ink(r.Page);
                }
                // An inserted blank page has no ink. A picture cannot be drawn by PDFium, and is
                // taken to have content, so it never counts as a blank sheet.
                else ink[i] = r.Image is null ? 0 : 1;
                progress((i + 1.0) / ink.Length);
            }
            return ink;
        }
        finally
        {
            foreach (var reader in readers.Values) reader.Dispose();
        }
    }

    /// <summary>The parts of a cut at blank pages: each blank page ends a part, and is left out
    /// of it when <paramref name="dropBlank"/> is set.</summary>
    public static List<SplitPart> AtBlankPages(JobSpec spec, bool[] blank, bool dropBlank)
    {
        var parts = new List<SplitPart>();
        var part = new SplitPart();
        for (int i = 0; i < spec.Pages.Count; i++)
        {
            if (!blank[i] || !dropBlank) part.Pages.Add(i);
            // Blank pages in a row make no empty parts.
            if (blank[i] && part.Pages.Count > 0) { parts.Add(part); part = new SplitPart(); }
        }
        if (part.Pages.Count > 0) parts.Add(part);
        return parts;
    }

    /// <summary>The parts of the job's split, as indexes into its pages. Empty with
    /// <paramref name="error"/> set when the split cannot be made, and empty for a size split,
    /// whose parts are decided while they are written.</summary>
    public static List<SplitPart> Plan(JobSpec spec, out string error)
    {
        error = "";
        var s = spec.Split!;
        int n = spec.Pages.Count;
        if (s.Mode == "size") return new();
        // Bookmarks are only read when they cut the document or name the parts.
        var marks = s.Mode == "bookmarks" || s.Pattern.Contains("{bookmark}") ? Marks(spec) : null;
        List<SplitPart> parts;
        switch (s.Mode)
        {
            case "ranges":
                parts = Ranges.Groups(s.Ranges, n, out error)?.Select(g => new SplitPart { Pages = g }).ToList() ?? new();
                break;
            case "every" or "each":
                parts = Enumerable.Range(0, n).Chunk(s.Mode == "each" ? 1 : s.Every).Select(c => new SplitPart { Pages = c.ToList() }).ToList();
                break;
            case "oddeven":
                parts = Enumerable.Range(0, n).GroupBy(i => i % 2).Select(g => new SplitPart { Pages = g.ToList() }).ToList();
                break;
            case "bookmarks":
                parts = AtMarks(marks!);
                if (parts.Count == 0) error = "The document has no bookmarks to split at.";
                break;
            case "blank":
                // A blank-page split run from a preset has no parts placed yet: the pages are
                // looked at here.
                parts = s.Parts ?? AtBlankPages(spec, Ink(spec, _ => { }).Select(v => v <= s.Blank).ToArray(), s.DropBlank);
                break;
            default:
                error = $"\"{s.Mode}\" is not a way to split.";
                return new();
        }
        if (marks is not null)
            foreach (var p in parts) p.Bookmark = marks[p.Pages[0]] ?? "";
        return parts;
    }

    /// <summary>A part starts at each page a top-level bookmark points at; pages before the
    /// first bookmark make their own. No parts when there is no bookmark.</summary>
    static List<SplitPart> AtMarks(string?[] marks)
    {
        var parts = new List<SplitPart>();
        if (marks.All(m => m is null)) return parts;
        for (int i = 0; i < marks.Length; i++)
        {
            if (i == 0 || marks[i] is not null) parts.Add(new SplitPart());
            parts[^1].Pages.Add(i);
        }
        return parts;
    }

    /// <summary>For each page of the job, the title of the first top-level bookmark of its file
    /// that points at it, where the page first appears; null for the others.</summary>
    static string?[] Marks(JobSpec spec)
    {
        var marks = new string?[spec.Pages.Count];
        for (int d = 0; d < spec.Sources.Count; d++)
        {
            using var reader = PdfReader.Open(spec.Sources[d].Path, spec.Sources[d].Password);
            foreach (var b in reader.Bookmarks().Where(b => b.Depth == 0))
            {
                int at = spec.Pages.FindIndex(r => r.IsSource && r.Doc == d && r.Page == b.Page);
                if (at >= 0) marks[at] ??= b.Title;
            }
        }
        return marks;
    }

    /// <summary>A part's file name, without the extension, from the pattern's tokens:
    /// {name} {n} {nn} {total} {from} {to} {range} {bookmark}.</summary>
    public static string PartName(string pattern, string name, int n, int total, SplitPart part)
    {
        string text = Regex.Replace(pattern, @"\{(\w+)\}", m => m.Groups[1].Value switch
        {
            "name" => name,
            "n" => n.ToString(CultureInfo.InvariantCulture),
            // As many digits as the number of parts has, and at least two.
            "nn" => n.ToString(CultureInfo.InvariantCulture).PadLeft(Math.Max(2, total.ToString(CultureInfo.InvariantCulture).Length), '0'),
            "total" => total.ToString(CultureInfo.InvariantCulture),
            "from" => (part.Pages[0] + 1).ToString(CultureInfo.InvariantCulture),
            "to" => (part.Pages[^1] + 1).ToString(CultureInfo.InvariantCulture),
            "range" => Ranges.Describe(part.Pages),
            "bookmark" => part.Bookmark,
            _ => m.Value,
        });
        string clean = Clean(text);
        // A pattern of only {bookmark} leaves nothing for a part without one.
        return clean.Length > 0 ? clean : $"part {n}";
    }
}
