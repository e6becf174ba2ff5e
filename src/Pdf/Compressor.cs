using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Binder.Pdf;

/// <summary>
/// The size-reduction passes.
///
/// <para>Never invents content and never blanks anything; the pdf just gets smaller.
/// Three levers:<br/>
/// 1. <b>Page thumbnails are dropped</b> if asked.<br/>
/// 2. <b>Images are downsampled</b> to no finer than their drawn size allows, optionally turned grey and requantised to JPEG.
/// A soft mask is downsampled with its image, once, however many images share it.<br/>
/// 3. <b>Identical streams are shared</b> (Dedupe).
/// </para>
/// <para>Anything that cannot be read safely is left alone.</para>
/// </summary>
internal static partial class Compressor
{
    /// <summary>The whole engine. <paramref name="progress"/> is reported 0..1.</summary>
    public static CompressReport Run(Q q, CompressSpec spec, Action<double> progress, CancellationToken ct)
    {
        var report = new CompressReport();
        int n = q.PageCount;
        // Largest slot each image is drawn in, in points, keyed by object id. An image drawn twice
        // keeps the larger width and height, so it is never downsampled below what its biggest use
        // needs.
        var drawn = new Dictionary<int, (double W, double H)>();            // pt, under CTM
        // Counts how many times each form is entered. Four visits per form plus the depth limit of
        // 6 bound the walk when forms nest in each other or call themselves.
        var formVisits = new Dictionary<int, int>();                      // guards shared/recursive forms

        void Visit(ContentUse use, O res, Mx outer, int depth)
        {
            var xobjs = res["/XObject"];
            if (!xobjs.IsDict)
                return;
            foreach (var (name, ctm) in use.Draws)
            {
                var node = xobjs[name];
                if (!node.IsStream)
                    continue;
                int id = node.Id;
                string sub = node["/Subtype"].Name;
                // The draw matrix is applied after the enclosing forms' matrices, so 'here' maps
                // image space straight onto the page.
                Mx here = ctm.Then(outer);
                if (sub == "/Image")
                {
                    var s = here.UnitSize;
                    // Keep the larger of the old and new size on each axis on its own. The two may
                    // come from different uses.
                    drawn[id] = drawn.TryGetValue(id, out var o) ? (Math.Max(o.W, s.W), Math.Max(o.H, s.H)) : (s.W, s.H);
                }
                else if (sub == "/Form" && depth < 6)
                {
                    // GetValueOrDefault gives 0 the first time a form is met.
                    int seen = formVisits.GetValueOrDefault(id);
                    if (seen >= 4)
                        continue;
                    formVisits[id] = seen + 1;

                    // The form's own /Matrix maps form space into the space it is drawn in, so everything inside it is drawn under Matrix * CTM.
                    var mt = node["/Matrix"];
                    // Only a full six-number /Matrix is used. Anything else counts as identity,
                    // and a missing entry reads as 0.
                    Mx fm = mt.IsArray && mt.Count == 6
                        ? new Mx(mt.At(0).Num(0), mt.At(1).Num(0), mt.At(2).Num(0),
                          mt.At(3).Num(0), mt.At(4).Num(0), mt.At(5).Num(0))
                        : Mx.Identity;
                    byte[] bytes;
                    try
                    {
                        // A form whose stream cannot be decoded is skipped. Images drawn only
                        // inside it are never measured, so they are never recompressed.
                        bytes = node.Data(2, out _);
                    }
                    catch (PdfException)
                    {
                        continue;
                    }
                    var own = node["/Resources"];
                    // A form without its own /Resources looks names up in its parent's resources.
                    Visit(Content.Scan(bytes), own.IsDict ? own : res, fm.Then(here), depth + 1);
                }
            }
        }

        // Per page. Faulting pages in and out as it goes, so a 10,000 page document does not sit in RAM.
        for (int i = 0; i < n; i++)
        {
            ct.ThrowIfCancellationRequested();
            // Everything loaded after the mark is let go at Release, so only one page's objects
            // are held at a time.
            int mk = q.Mark();
            O page = q.Page(i);
            if (spec.DropThumbnails && page.Has("/Thumb"))
                page.Remove("/Thumb");
            try
            {
                // A page that fails to parse still gets its thumbnail dropped. Images drawn on it
                // just go unmeasured.
                Visit(Content.Scan(page.PageContent()), page["/Resources"], Mx.Identity, 0);
            }
            catch (PdfException)
            {
            }
            q.Release(mk);
            // Progress is reported every 16 pages. The page walk takes the first quarter of the
            // range.
            if ((i & 15) == 0)
                progress(0.25 * i / n);
        }
        report.Pictures = drawn.Count;

        // Then recompress each picture. One that is not rewritten keeps its bytes exactly.
        bool compress = spec.Dpi > 0 || spec.Quality > 0 || spec.Gray;
        // Soft masks already downsampled. A mask shared by several images is shrunk once, for the
        // first image that changes.
        var masks = new HashSet<int>();
        int done = 0;
        foreach (var (id, (w, h)) in drawn)
        {
            ct.ThrowIfCancellationRequested();
            int mk = q.Mark();
            O img = q.ById(id);
            // PictureBytesBefore and After both use /Length, which is the stored size, not the
            // decoded size.
            long before = img["/Length"].Int();
            report.PictureBytesBefore += before;
            long after = before;
            if (compress)
                try
                {
                    if (Picture(q, img, w, h, spec, masks, out long nlen))
                    {
                        after = nlen;
                        report.Changed++;
                    }
                }
                catch (Exception e) when (e is PdfException or NotSupportedException or ArgumentException
                    or InvalidOperationException or OverflowException or IOException or System.Runtime.InteropServices.COMException || Undecodable(e))
                {
                    // Corrupt bytes or a codec that won't take the image: this picture keeps its bytes exactly as they were.
                    // Where WPF's imaging is missing, Picture cannot load (FileNotFoundException, an IOException) and every picture is left so.
                }
            report.PictureBytesAfter += after;
            q.Release(mk);
            // Pictures take the range from 0.25 to 0.85. Dedupe runs without progress until it
            // ends at 1.
            if (((++done) & 3) == 0)
                progress(0.25 + 0.6 * done / drawn.Count);
        }

        // Deduplicates
        if (spec.Dedupe)
            report.Duplicates = Dedupe(q, ct);
        progress(1);
        return report;
    }

    /// <summary>WPF's error for bytes a codec cannot read. Named in a method of its own, so that
    /// Run still compiles where WPF's System.IO.Packaging is missing.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool Undecodable(Exception e) => e is FileFormatException;

    //Colour
    private static int Components(O cs)
    {
        if (cs.IsName)
            return cs.Name switch
            {
                "/DeviceGray" => 1,
                "/DeviceRGB" => 3,
                _ => 0,
            };
        if (!cs.IsArray || cs.Count < 1)
            return 0;

        var head = cs.At(0);
        switch (head.Name)
        {
            // ICCBased counts only when /N is 1 or 3. Four-component and other profiles give 0, so
            // the picture is skipped.
            case "/ICCBased" when cs.Count > 1 && ((head = cs.At(1))["/N"].Int() == 1 || head["/N"].Int() == 3):
                return (int)cs.At(1)["/N"].Int();

            case "/CalGray":
                return 1;
            
            case "/CalRGB":
                return 3;
            default:
                return 0;
        }
    }

    /// <summary>
    /// One picture.
    /// DCT is only rewritten as DCT; flate stays flate unless a quality is asked for and the picture has many colours.
    /// The picture changes only by the downsample/grayscale/quantise we asked for.
    /// </summary>
    private static bool Picture(Q q, O img, double drawnW, double drawnH, CompressSpec spec, HashSet<int> masks, out long newLength)
    {
        newLength = 0;

        int w = (int)img["/Width"].Int();
        int h = (int)img["/Height"].Int();
        // The 400 million pixel cap keeps w*h*comps buffer sizes inside what int indexing can
        // reach.
        if (w < 1 || h < 1 || (long)w * h > 400_000_000)
            return false;
        // Only plain 8-bit samples with no colour-key mask and no /Decode remap are handled, since
        // recoding would lose either one.
        if (img["/BitsPerComponent"].Int() != 8 || img["/ImageMask"].Bool() || img.Has("/Mask") || img.Has("/Decode"))
            return false;
        int comps = Components(img["/ColorSpace"]);
        if (comps == 0)
            return false;

        var filters = img["/Filter"].Items.Select(f => f.Name).ToList();
        if (filters.Any(f => f is "/JPXDecode" or "/JBIG2Decode" or "/CCITTFaxDecode" or "/Crypt"))
            return false;
        bool dct = filters.Contains("/DCTDecode");
        // DCT must be the last filter, so the data is plain JPEG once any earlier filters are
        // decoded.
        if (dct && filters[^1] != "/DCTDecode")
            return false;
        long lenBefore = img["/Length"].Int();
        // Streams under 2 KB can hardly gain the 8% needed, so they are not decoded.
        if (lenBefore < 2048)
            return false;

        // need to decide on size and quality
        // resolution: only ever lowered, and only when the drawn resolution is more than 20% over the cap
        double scale = 1;
        if (spec.Dpi > 0 && drawnW > 1 && drawnH > 1)
        {
            // Effective dpi is pixels over inches drawn, with 72 pt to the inch. Take the lower
            // axis. Example: 3000 px across 360 pt (5 in) is 600 dpi. With a 150 cap, 600 > 180,
            // so scale becomes 0.25.
            double drawn = Math.Min(w / (drawnW / 72), h / (drawnH / 72));   // px across the PAGE, not the file.
            if (drawn > spec.Dpi * 1.2)
                scale = spec.Dpi / drawn;
        }
        bool toGray = spec.Gray && comps == 3;
        bool recode = scale < 1 || toGray || spec.Quality != 0;
        if (!recode)
            return false;

        // Decode the samples, since they are needed
        byte[] px;
        if (dct)
        {
            byte[] enc = img.Data(2, out bool deco);
            // When the outer filters cannot be removed, the bytes are not pure JPEG and cannot go
            // to the decoder.
            if (!deco && filters.Count > 1)
                return false;
            var frame = new JpegBitmapDecoder(new MemoryStream(enc), BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad).Frames[0];
            // The decoded frame must match the dictionary's size and channel count, or the pixel
            // buffer would not line up.
            if (frame.PixelWidth != w || frame.PixelHeight != h)
                return false;
            if (!(frame.Format == PixelFormats.Gray8 && comps == 1) && !(comps == 3
                && (frame.Format == PixelFormats.Bgr24 || frame.Format == PixelFormats.Bgr32 || frame.Format == PixelFormats.Rgb24)))
                return false;
            px = new byte[w * h * comps];
            new FormatConvertedBitmap(frame, comps == 1 ? PixelFormats.Gray8 : PixelFormats.Rgb24, null, 0).CopyPixels(px, w * comps, 0);
        }
        else
        {
            px = img.Data(2, out bool deco);
            // A short buffer would make later indexing run past the end, so it is skipped.
            if (!deco || px.Length < (long)w * h * comps)
                return false;
        }

        if (toGray)                                                          // JFIF weights, rounded to the nearest integer.
        {
            var g = new byte[w * h];
            for (int i = 0, j = 0; i < g.Length; i++, j += 3)
                g[i] = (byte)((px[j] * 299 + px[j + 1] * 587 + px[j + 2] * 114 + 500) / 1000);
            px = g;
            comps = 1;
        }

        // Downsampling
        int nw = w, nh = h;
        if (scale < 1)
        {
            // Rounding never gives less than 1 px. 3000 × 0.25 becomes 750.
            nw = Math.Max(1, (int)Math.Round(w * scale));
            nh = Math.Max(1, (int)Math.Round(h * scale));
            px = Down(px, w, h, comps, nw, nh);
        }

        // Encode, and keep it only if it is clearly smaller.
        byte[] outBytes;
        string filter;
        // Non-JPEG input stays Flate unless a quality is set and the picture has many colours.
        // JPEG input is always re-encoded as JPEG.
        if (!dct && (spec.Quality == 0 || FewColours(px, comps)))
        {
            using var ms = new MemoryStream();
            using (var z = new ZLibStream(ms, CompressionLevel.SmallestSize, leaveOpen: true))
                z.Write(px, 0, nw * nh * comps);
            outBytes = ms.ToArray();
            filter = "/FlateDecode";
        }
        else
        {
            var bmp = BitmapSource.Create(nw, nh, 96, 96, comps == 1? PixelFormats.Gray8 : PixelFormats.Rgb24, null, px, nw * comps);
            // With no quality given, grey or downsample-only JPEG output uses level 90.
            var enc = new JpegBitmapEncoder { QualityLevel = spec.Quality > 0 ? spec.Quality : 90 };
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using var ms = new MemoryStream();
            enc.Save(ms);
            outBytes = ms.ToArray();
            filter = "/DCTDecode";
        }
        // Example: a 100,000-byte stream is replaced only if the result is under 92,000 bytes.
        if (outBytes.Length >= lenBefore * 0.92) // if it is not 8% better, then leave it.
            return false;
        img.Replace(outBytes, filter);
        // Length and filter come from Replace. Width, height and colour space must be updated to
        // match the new samples.
        img.Set("/Width", nw).Set("/Height", nh);
        if (toGray)
            img.Set("/ColorSpace", "/DeviceGray");
        newLength = outBytes.Length;

        var sm = img["/SMask"];
        // A mask is only resized when the image itself was downsampled, and only once across all
        // images. A mask that can't be read keeps its size; the picture is rewritten all the same.
        if (scale < 1 && sm.IsStream && masks.Add(sm.Id))
            try { Mask(sm, w, h, nw, nh, scale); }
            catch (PdfException) { }
        return true;
    }
    /// <summary>Transparency mask, downsampled by the same factor as its image.</summary>
    private static void Mask(O mask, int w, int h, int nw, int nh, double scale)
    {
        int mw = (int)mask["/Width"].Int();
        int mh = (int)mask["/Height"].Int();
        if (mw < 1 || mh < 1 || mask["/BitsPerComponent"].Int() != 8 || mask["/ColorSpace"].Name != "/DeviceGray" || mask.Has("/Decode"))
            return;
        if (mask["/Filter"].Items.Any(f => f.Name is "/JPXDecode" or "/JBIG2Decode" or "/CCITTFaxDecode" or "/DCTDecode"))
            return;
        byte[] a = mask.Data(2, out bool dec);
        if (!dec || a.Length < (long)mw * mh)
            return;
        // The mask is on its own scale (whatever the image is), so it is judged against its own size, not the image's.
        int mnw = mw == w ? nw : Math.Max(1, (int)Math.Round(mw * scale));
        int mnh = mh == h ? nh : Math.Max(1, (int)Math.Round(mh * scale));
        // Growing, or keeping the size, is never done.
        if (mnw >= mw || mnh >= mh)
            return;
        byte[] r = Down(a, mw, mh, 1, mnw, mnh);
        using var ms = new MemoryStream();
        using (var z = new ZLibStream(ms, CompressionLevel.SmallestSize, leaveOpen: true))
            z.Write(r, 0, r.Length);
        mask.Replace(ms.ToArray(), "/FlateDecode");
        mask.Set("/Width", mnw).Set("/Height", mnh);
    }

    /// <summary>Flate suffices if there are few colours in the picture.</summary>
    private static bool FewColours(byte[] px, int comps)
    {
        // Pixel count, no matter how many channels.
        int area = px.Length / comps;
        if (area < 64)
            return true;
        // sample at most about 6000 pixels, so big pictures stay cheap to check.
        var seen = new HashSet<int>();
        // Example: 1,200,000 px gives a step of 200, so about 6000 samples are taken.
        int step = Math.Max(1, area / 6000);
        for (int i = 0; i < area; i += step)
        {
            int j = i * comps;
            // Channels are cut to 5 bits, so close shades merge. RGB packs into 15 bits.
            seen.Add(comps == 1 ? px[j] >> 3 : (px[j] >> 3) << 10 | (px[j + 1] >> 3) << 5 | (px[j + 2] >> 3));
            // More than 48 coarse colours counts as photographic, so JPEG is chosen.
            if (seen.Count > 48)
                return false;
        }
        return true;
    }

    // Deduplicates identical streams
    /// <summary>Share byte-identical streams of at least 512 bytes: images, embedded font programs and colour profiles.</summary>
    private static int Dedupe(Q q, CancellationToken ct)
    {
        // Candidates are grouped by exact length and dictionary first; bytes are read only to break the tie, so a stream with no match is never read.
        int count = q.MaxId();
        var groups = new Dictionary<string, List<int>>();
        for (int id = 1; id < count; id++)
        {
            if ((id & 1023) == 0)
                ct.ThrowIfCancellationRequested();
            int mk = q.Mark();
            var o = q.ById(id);
            if (o.IsStream)
            {
                var d = o.D;
                long len = d["/Length"].Int();
                // /Length1 marks embedded TrueType/Type1 fonts, /N marks ICC profiles, and the
                // Subtypes name compact font programs.
                if (len >= 512 && (d["/Subtype"].Name == "/Image" || d.Has("/Length1") || d.Has("/N")
                    || d["/Subtype"].Name is "/Type1C" or "/CIDFontType0C" or "/OpenType"))
                {
                    // The signature is length plus every other dictionary entry, so only streams
                    // equal in both are hashed.
                    string sig = len + "|" + string.Join(" ", d.Keys.Where(k => k != "/Length").Select(k => k + d[k].Unparse));
                    if (!groups.TryGetValue(sig, out var g))      
                        groups[sig] = g = [];
                    g.Add(id);
                }
            }
            q.Release(mk);
        }
        var same = new Dictionary<int, int>();
        foreach (var g in groups.Values)
        {
            if (g.Count < 2)
                continue;
            var seen = new Dictionary<string, int>();
            foreach (var id in g)
            {
                ct.ThrowIfCancellationRequested();
                int mk = q.Mark();
                try
                {
                    var o = q.ById(id);
                    // Hash the raw stored bytes. Together with equal dictionaries this means the
                    // streams are identical.
                    string h = Convert.ToHexString(SHA256.HashData(o.Data(0, out _)));
                    if (seen.TryGetValue(h, out int keep))
                        same[id] = keep;
                    else
                        seen[h] = id;
                }
                catch (PdfException)
                {
                }
                q.Release(mk);
            }
        }
        if (same.Count == 0)
            return 0;

        for (int id = 1; id < count; id++)
        {
            if ((id & 1023) == 0)
                ct.ThrowIfCancellationRequested();
            // Duplicates themselves are not rewritten. Every other object gets its references
            // redirected.
            if (!same.ContainsKey(id))
            {
                int mk = q.Mark();
                Repoint(q, q.ById(id), same, 0);
                q.Release(mk);
            }
        }
        return same.Count;
    }

    private static void Repoint(Q q, O o, Dictionary<int, int> same, int depth)
    {
        if (o.HasKeys)
        {
            var d = o.D;
            // The keys are copied first so Set can change the dictionary while it is walked.
            foreach (string k in d.Keys)
            {
                var v = d[k];
                if (v.IsIndirect)
                {
                    if (same.TryGetValue(v.Id, out int keep))
                        d.Set(k, q.ById(keep));
                }
                else if (depth < 4 && (v.IsDict || v.IsArray))
                    Repoint(q, v, same, depth + 1);
            }
        }
        else if (o.IsArray)
        {
            int n = o.Count;
            // Very long arrays are left as they are to bound the cost. References inside them stay
            // on the duplicates.
            if (n > 5000)
                return;
            for (int i = 0; i < n; i++)
            {
                var v = o.At(i);
                if (v.IsIndirect)
                {
                    if (same.TryGetValue(v.Id, out int keep))
                        o.SetAt(i, q.ById(keep));
                }
                else if (depth < 4 && (v.IsDict || v.IsArray))
                    Repoint(q, v, same, depth + 1);
            }
        }
    }
}
