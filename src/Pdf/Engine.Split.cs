using System.Globalization;
using System.Text.RegularExpressions;

namespace Binder.Pdf;

public static partial class Engine
{
    static JobResult RunSplit(JobSpec job, Action<double, string> progress) => throw new NotImplementedException("issue 6");
    static JobResult RunImages(JobSpec job, Action<double, string> progress) => throw new NotImplementedException("issue 6");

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
