using System.Globalization;
using System.Text;

namespace Binder.Pdf;

/// <summary>What is stamped over the pages: page numbers and a watermark, in the plain
/// built-in Helvetica with its Western European letters (WinAnsiEncoding), laid out in each
/// page as it is seen, so they stay upright on turned pages.</summary>
public static class Dress
{
    // WinAnsiEncoding is Windows-1252; a character outside it prints as a question mark.
    static readonly Encoding Ansi = CodePagesEncodingProvider.Instance.GetEncoding(1252,
        new EncoderReplacementFallback("?"), DecoderFallback.ReplacementFallback)!;

    /// <summary>Helvetica's widths in thousandths of the size, from space to tilde.</summary>
    static readonly short[] Widths =
    {
        278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
        556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,
        1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,
        333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,
        556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584,
    };

    /// <summary>True when every character of the text is in the stamp font's set.</summary>
    public static bool Printable(string text) => Ansi.GetString(Ansi.GetBytes(text)) == text;

    /// <summary>Page numbers on the pages the spec names.</summary>
    internal static void Numbers(Q q, NumberSpec spec)
    {
        var pages = Pick(q, spec.Pages);
        // The first numbered page gets the starting number; the total is the last number given.
        string total = (spec.Start + pages.Count - 1).ToString(CultureInfo.InvariantCulture);
        bool top = spec.Position.StartsWith("top"), left = spec.Position.EndsWith("left"), right = spec.Position.EndsWith("right");
        var (font, open) = Shared(q);
        for (int k = 0; k < pages.Count; k++)
        {
            string text = spec.Format.Replace("{n}", (spec.Start + k).ToString(CultureInfo.InvariantCulture)).Replace("{total}", total);
            int m = q.Mark();
            Onto(q.Page(pages[k]), open, font, null, (w, h) =>
            {
                double tw = Width(text, spec.Size);
                double x = left ? spec.Margin : right ? w - spec.Margin - tw : (w - tw) / 2;
                // A number at the top hangs below the margin by the height of its capitals.
                double y = top ? h - spec.Margin - 0.72 * spec.Size : spec.Margin;
                return "0 g " + Show(text, spec.Size, new Mx(1, 0, 0, 1, x, y));
            });
            q.Release(m);
        }
    }

    /// <summary>The watermark on the pages the spec names.</summary>
    internal static void Watermark(Q q, WatermarkSpec spec)
    {
        var pages = Pick(q, spec.Pages);
        var (font, open) = Shared(q);
        string a = Q.Num(spec.Opacity);
        var gs = q.Parse($"<< /Type /ExtGState /ca {a} /CA {a} >>").Indirect();
        // "#RRGGBB"; anything else is grey.
        int rgb = int.TryParse(spec.Color.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int v) ? v : 0x808080;
        string colour = $"{Q.Num((rgb >> 16 & 255) / 255.0)} {Q.Num((rgb >> 8 & 255) / 255.0)} {Q.Num((rgb & 255) / 255.0)} rg ";
        bool diagonal = spec.Position == "diagonal";
        foreach (int p in pages)
        {
            int m = q.Mark();
            Onto(q.Page(p), open, font, gs, (w, h) =>
            {
                // Size 0 fits the text to 80% of the page's width, or of its diagonal, but never
                // taller than half the shorter side.
                double along = diagonal ? Math.Sqrt(w * w + h * h) : w;
                double size = spec.Size > 0 ? spec.Size : Math.Min(0.8 * along / Width(spec.Text, 1), Math.Min(w, h) / 2);
                // The line through the middle of the capitals: centred, or 36 points in from the top or bottom.
                double mid = 0.36 * size;
                double cy = spec.Position == "top" ? h - 36 - mid : spec.Position == "bottom" ? 36 + mid : h / 2;
                double turn = diagonal ? Math.Atan2(h, w) : 0, cos = Math.Cos(turn), sin = Math.Sin(turn);
                var at = new Mx(cos, sin, -sin, cos, w / 2, cy);
                var (x, y) = at.Apply(-Width(spec.Text, size) / 2, -mid);
                return colour + "/BinderGS gs " + Show(spec.Text, size, at with { E = x, F = y });
            });
            q.Release(m);
        }
    }

    /// <summary>The pages a range names, each once, in page order. A range the document
    /// cannot have fails the job with the reason.</summary>
    static List<int> Pick(Q q, string pages) =>
        (Ranges.Flat(pages, q.PageCount, out string error) ?? throw new PdfException(error)).Distinct().Order().ToList();

    /// <summary>The font, and the one-operator stream "q" that goes before each stamped page's
    /// own content, so the stamp starts from the plain graphics state whatever that content
    /// leaves behind.</summary>
    static (O Font, O Open) Shared(Q q)
    {
        var open = q.Stream();
        open.Replace("q"u8.ToArray());
        return (q.Parse("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>").Indirect(), open.Indirect());
    }

    /// <summary>The text drawn at the text matrix <paramref name="at"/>, as a hex string of
    /// its WinAnsi bytes.</summary>
    static string Show(string text, double size, Mx at) =>
        $"BT /BinderF {Q.Num(size)} Tf {at.Text} Tm <{Convert.ToHexString(Ansi.GetBytes(text))}> Tj ET";

    /// <summary>The printed width of the text at this size, in points.</summary>
    static double Width(string text, double size)
    {
        double units = 0;
        foreach (char c in Ansi.GetString(Ansi.GetBytes(text)))
        {
            // An accented letter is as wide as its plain letter; other letters count as a digit.
            char b = c < 127 ? c : c.ToString().Normalize(NormalizationForm.FormD)[0];
            units += b is >= ' ' and < '\x7f' ? Widths[b - ' '] : 556;
        }
        return units * size / 1000;
    }

    /// <summary>Adds drawing over a page. <paramref name="draw"/> gets the width and height of
    /// the page as it is seen and draws from its seen bottom-left corner, x to the right and y
    /// up, whatever the page's /Rotate.</summary>
    static void Onto(O page, O open, O font, O? gs, Func<double, double, string> draw)
    {
        var q = page.Q;
        var box = page.Has("/CropBox") ? page["/CropBox"] : page["/MediaBox"];
        double x0 = box.At(0).Num(), y0 = box.At(1).Num(), w = box.At(2).Num() - x0, h = box.At(3).Num() - y0;
        int rot = ((int)page["/Rotate"].Int() % 360 + 360) % 360;
        // A viewer turns the page clockwise by /Rotate; this maps the seen page back onto it.
        var seen = (rot switch
        {
            90 => new Mx(0, 1, -1, 0, w, 0),
            180 => new Mx(-1, 0, 0, -1, w, h),
            270 => new Mx(0, -1, 1, 0, 0, h),
            _ => Mx.Identity,
        }).Then(new Mx(1, 0, 0, 1, x0, y0));
        bool sideways = rot is 90 or 270;
        var stamp = q.Stream();
        // Q ends the page's own content, which "open" began with q.
        stamp.Replace(Encoding.ASCII.GetBytes($"Q {seen.Text} cm " + draw(sideways ? h : w, sideways ? w : h)));

        var res = page["/Resources"];
        if (!res.IsDict)
            page.Set("/Resources", res = q.Dict());
        Entry(res, "/Font").Set("/BinderF", font);
        if (gs is O g)
            Entry(res, "/ExtGState").Set("/BinderGS", g);

        var contents = q.Array().Add(open);
        foreach (var c in page["/Contents"].Items)
            contents.Add(c);
        page.Set("/Contents", contents.Add(stamp.Indirect()));
    }

    /// <summary>The resource dictionary of one kind, made when the page has none.</summary>
    static O Entry(O res, string kind)
    {
        var d = res[kind];
        if (!d.IsDict)
            res.Set(kind, d = res.Q.Dict());
        return d;
    }
}
