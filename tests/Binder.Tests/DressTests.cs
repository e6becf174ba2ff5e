using Binder.Core;
using Binder.Pdf;

namespace Binder.Tests;

[Collection("state")]
public sealed class DressTests : Fresh
{
    /// <summary>A document of three 300 × 400 pages (their own text "Page N" falls off the page,
    /// so only the stamp shows in a rendering), with page 2 turned when asked.</summary>
    Doc Three(bool turnSecond = false)
    {
        string path = MakePdf("three.pdf", 3, 300, 400);
        var doc = Open(path);
        Work.Add([doc]);
        if (turnSecond)
        {
            Work.Select(doc.Id, [1]);
            Work.Rotate(90);
        }
        return Work.Find(doc.Id)!;
    }

    /// <summary>The job as the Other tools page builds it, run through the engine.</summary>
    JobResult Run(Doc doc, NumberSpec? numbers = null, WatermarkSpec? watermark = null)
    {
        var job = Work.Job(doc, numbers != null ? "Add page numbers" : "Add watermark");
        job.Numbers = numbers;
        job.Watermark = watermark;
        job.Output = Path.Combine(Dir, "out.pdf");
        return Engine.Run(job, (_, _) => { });
    }

    string[] Texts()
    {
        using var r = PdfReader.Open(Path.Combine(Dir, "out.pdf"), null);
        return Enumerable.Range(0, r.PageCount).Select(i => r.Text(i).Trim()).ToArray();
    }

    [Fact]
    public void Page_numbers_start_at_the_first_numbered_page()
    {
        var result = Run(Three(), new NumberSpec { Format = "Page {n} of {total}", Pages = "2-" });

        Assert.True(result.Ok, result.Message);
        Assert.Equal(["Page 1", "Page 2\r\nPage 1 of 2", "Page 3\r\nPage 2 of 2"], Texts());
    }

    [Fact]
    public void A_number_on_a_turned_page_is_upright_where_it_was_asked()
    {
        Assert.True(Run(Three(turnSecond: true), new NumberSpec { Format = "Page {n} of {total}", Position = "bottom-left" }).Ok);

        using var r = PdfReader.Open(Path.Combine(Dir, "out.pdf"), null);
        Assert.Equal("Page 2\r\nPage 2 of 3", r.Text(1).Trim());
        // The page is seen 400 wide and 300 high; the ink of the number lies along its bottom
        // left, wider than it is tall.
        var px = r.Render(1, 400, 300)!;
        var ink = Enumerable.Range(0, 400 * 300).Where(i => px[i * 4] < 128).Select(i => (X: i % 400, Y: i / 400)).ToList();
        Assert.InRange(ink.Min(p => p.X), 20, 40);
        Assert.InRange(ink.Max(p => p.Y), 255, 280);
        Assert.True(ink.Max(p => p.X) - ink.Min(p => p.X) > 3 * (ink.Max(p => p.Y) - ink.Min(p => p.Y)));
    }

    [Fact]
    public void A_watermark_is_only_on_the_chosen_pages()
    {
        var result = Run(Three(), watermark: new WatermarkSpec { Text = "CONFIDENTIAL", Pages = "1, 3" });

        Assert.True(result.Ok, result.Message);
        Assert.Equal(["Page 1\r\nCONFIDENTIAL", "Page 2", "Page 3\r\nCONFIDENTIAL"], Texts());
    }

    [Fact]
    public void A_range_the_document_cannot_have_fails_the_job_with_the_reason()
    {
        var result = Run(Three(), new NumberSpec { Pages = "5" });

        Assert.False(result.Ok);
        Assert.Equal("\"5\": the pages run from 1 to 3.", result.Message);
    }

    [Theory]
    [InlineData("Café – 5 € «brouillon»", true)]
    [InlineData("Łódź", false)]
    public void Printable_is_true_only_for_the_stamp_fonts_letters(string text, bool printable) =>
        Assert.Equal(printable, Dress.Printable(text));
}
