/*
 * Tests for the Compress job, each built with Work.Job, given a CompressSpec taken from a rung of
 * CompressSpec.Ladder, and run through Engine.Run into out.pdf inside Dir. One test checks that a
 * repeated picture is stored once and a thumbnail dropped. One checks that a size target no rung
 * reaches is still written and reported. One checks when the original file is kept.
 */
using Binder.Core;
using Binder.Pdf;

namespace Binder.Tests;

[Collection("state")]
public sealed class CompressTests : Fresh
{
    /// <summary>A job as the Compress page builds it, at a level of the ladder or to fit under
    /// a size, run through the engine.</summary>
    static JobResult Compress(Doc doc, int level, long target = 0)
    {
        var job = Work.Job(doc, "Compress");
        job.Compress = new CompressSpec { Dpi = CompressSpec.Ladder[level].Dpi, Quality = CompressSpec.Ladder[level].Quality, Target = target };
        // The output goes into the input's folder, and the tests read it back as Dir/out.pdf, so
        // the input must sit in Dir.
        job.Output = Path.Combine(Path.GetDirectoryName(doc.Origin!.Path)!, "out.pdf");
        // The progress callback is ignored.
        var result = Engine.Run(job, (_, _) => { });
        Assert.True(result.Ok, result.Message);
        return result;
    }

    /// <summary>Two pages drawing the same picture, stored as two objects; the first page
    /// carries a thumbnail.</summary>
    string TwoPictures()
    {
        string path = Path.Combine(Dir, "pictures.pdf");
        using var q = Q.Empty();
        // The seeded Random fills the same 64 × 64 RGB bytes on every run, so both copies of the
        // picture are byte-identical.
        var px = new byte[64 * 64 * 3];
        new Random(1).NextBytes(px);
        O Picture(int side)
        {
            var s = q.Stream();
            // A 16-pixel side takes only the first 16 × 16 × 3 = 768 bytes.
            s.Replace(px[..(side * side * 3)]);
            return s.Set("/Subtype", "/Image").Set("/Width", side).Set("/Height", side).Set("/ColorSpace", "/DeviceRGB").Set("/BitsPerComponent", 8);
        }
        for (int k = 0; k < 2; k++)
        {
            var page = q.Parse("<< /Type /Page /MediaBox [0 0 612 792] /Resources << /XObject << >> >> >>");
            // Each pass calls Picture(64), so the two pages get separate stream objects with equal
            // content.
            page["/Resources"]["/XObject"].Set("/Im0", Picture(64));
            var content = q.Stream();
            content.Replace("q 300 0 0 300 72 400 cm /Im0 Do Q"u8.ToArray());
            page.Set("/Contents", content);
            if (k == 0)
                page.Set("/Thumb", Picture(16));
            q.AddPage(q, page.Indirect());
        }
        q.Write(path, new WriteOptions());
        return path;
    }

    [Fact]
    public void A_repeated_picture_is_stored_once_and_the_thumbnail_dropped()
    {
        // Rung 3 is the one the engine reports as "Balanced".
        var result = Compress(Open(TwoPictures()), 3);

        Assert.Equal("Balanced", result.Level);
        Assert.Contains("1 repeated picture or font stored once.", result.Notes);
        Assert.True(result.BytesAfter < result.BytesBefore);
        using var q = Q.Open(Path.Combine(Dir, "out.pdf"));
        Assert.False(q.Page(0).Has("/Thumb"));
        // Every stream with a positive /Width is a picture; one 64 left means both the duplicate
        // and the 16-pixel thumbnail are gone.
        var widths = Enumerable.Range(1, q.MaxId() - 1).Select(id => q.ById(id)).Where(o => o.IsStream).Select(o => o["/Width"].Int()).Where(w => w > 0);
        Assert.Equal([64L], widths);
        Assert.Equal(q.Page(0)["/Resources"]["/XObject"]["/Im0"].Id, q.Page(1)["/Resources"]["/XObject"]["/Im0"].Id);
    }

    [Fact]
    public void A_target_no_rung_reaches_still_writes_the_smallest_and_says_so()
    {
        // 10_000 bytes is 10_000 / 1024 ≈ 9.77 KB, which is how the message states the target.
        var result = Compress(Open(TwoPictures()), 0, target: 10_000);

        Assert.True(result.TargetMissed);
        Assert.StartsWith("Could not get it under 9.77 KB: the smallest Binder could make is ", result.Message);
        Assert.EndsWith(", saved as out.pdf.", result.Message);
        Assert.True(File.Exists(Path.Combine(Dir, "out.pdf")));
        Assert.Empty(Directory.GetFiles(Paths.TempDir));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void A_file_that_cannot_get_smaller_is_kept_only_when_untouched(bool turned)
    {
        var doc = Open(MakePdf("packed.pdf", 3, options: new WriteOptions { ObjectStreams = true }));
        Work.Add([doc]);
        if (turned)
        {
            // Turning page index 1 changes the document, so the engine may not keep the original
            // file as it stands.
            Work.Select(doc.Id, [1]);
            Work.Rotate(90);
        }

        var result = Compress(Work.Find(doc.Id)!, 0);

        // KeptOriginal is true only for the untouched file; in that case no out.pdf is written.
        Assert.Equal(!turned, result.KeptOriginal);
        Assert.Equal(turned, File.Exists(Path.Combine(Dir, "out.pdf")));
        if (!turned)
            Assert.Contains("the original was kept and nothing was written", result.Message);
        Assert.Empty(Directory.GetFiles(Paths.TempDir));
    }
}
