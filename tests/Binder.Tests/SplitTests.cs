using Binder.Core;
using Binder.Pdf;

namespace Binder.Tests;

[Collection("state")]
public sealed class SplitTests : Fresh
{
    /// <summary>The document as the workspace holds it.</summary>
    static Doc Open(string path) => Work.FromFile(Work.Source(path, null!, new DocInfo { Path = path, Pages = PdfReader.Open(path).PageCount }));

    /// <summary>A split job for the document, as the Split page builds it.</summary>
    static JobSpec Job(Doc doc, SplitSpec split)
    {
        var spec = Work.Job(doc, "Split");
        spec.Kind = "split";
        spec.Split = split;
        return spec;
    }

    /// <summary>Seven pages with top-level bookmarks at pages 3 and 6, and one under the first.</summary>
    string Marked()
    {
        string plain = MakePdf("plain.pdf", 7), path = Path.Combine(Dir, "marked.pdf");
        using var q = Q.Open(plain);
        var outlines = q.Parse("<< /Type /Outlines >>").Indirect();
        O Item(O parent, string title, int page) => q.Dict().Indirect().Set("/Title", q.Text(title)).Set("/Parent", parent)
            .Set("/Dest", q.Array().Add(q.Page(page)).Add(q.Name("/Fit")));
        var intro = Item(outlines, "Intro", 2);
        var end = Item(outlines, "End", 5);
        var inner = Item(intro, "Inner", 3);
        intro.Set("/Next", end).Set("/First", inner).Set("/Last", inner);
        end.Set("/Prev", intro);
        outlines.Set("/First", intro).Set("/Last", end);
        q.Root.Set("/Outlines", outlines);
        q.Write(path, new WriteOptions());
        return path;
    }

    static string Show(List<SplitPart> parts) =>
        string.Join(" | ", parts.Select(p => (Ranges.Describe(p.Pages) + " " + p.Bookmark).Trim()));

    [Theory]
    [InlineData("ranges", "1-2 | 3-4 | 5-7")]
    [InlineData("every", "1-3 | 4-6 | 7")]
    [InlineData("each", "1 | 2 | 3 | 4 | 5 | 6 | 7")]
    [InlineData("oddeven", "1, 3, 5, 7 | 2, 4, 6")]
    [InlineData("bookmarks", "1-2 | 3-5 Intro | 6-7 End")]
    [InlineData("size", "")]
    public void Plan_gives_the_parts_of_each_mode(string mode, string expected)
    {
        var spec = Job(Open(Marked()), new SplitSpec { Mode = mode, Ranges = "1-2, 3-4, 5-", Every = 3 });
        Assert.Equal(expected, Show(Engine.Plan(spec, out string error)));
        Assert.Equal("", error);
    }

    [Theory]
    [InlineData(false, "1-2 | 4 | 7")]
    [InlineData(true, "1-3 | 4-5 | 6 | 7")]
    public void A_blank_page_ends_a_part_and_is_dropped_when_asked(bool keep, string expected)
    {
        var spec = Job(Open(MakePdf("seven.pdf", 7)), new SplitSpec { Mode = "blank", DropBlank = !keep });
        spec.Split!.Parts = Engine.AtBlankPages(spec, new[] { false, false, true, false, true, true, false }, spec.Split.DropBlank);
        Assert.Equal(expected, Show(Engine.Plan(spec, out _)));
    }

    [Theory]
    [InlineData("ranges", "2-9", "\"2-9\": the pages run from 1 to 7.")]
    [InlineData("bookmarks", "", "The document has no bookmarks to split at.")]
    [InlineData("count", "", "\"count\" is not a way to split.")]
    public void A_split_that_cannot_be_made_says_why(string mode, string ranges, string message)
    {
        var spec = Job(Open(MakePdf("seven.pdf", 7)), new SplitSpec { Mode = mode, Ranges = ranges });
        Assert.Empty(Engine.Plan(spec, out string error));
        Assert.Equal(message, error);
    }

    [Fact]
    public void Ink_tells_a_blank_page_from_one_with_content()
    {
        string path = Path.Combine(Dir, "ink.pdf");
        using (var q = Q.Empty())
        {
            foreach (var draw in new[] { "0 g 100 100 300 400 re f", "" })
            {
                var page = q.Parse("<< /Type /Page /MediaBox [0 0 612 792] >>");
                var content = q.Stream();
                content.Replace(System.Text.Encoding.ASCII.GetBytes(draw));
                page.Set("/Contents", content);
                q.AddPage(q, page.Indirect());
            }
            q.Write(path, new WriteOptions());
        }
        var seen = new List<double>();
        double[] ink = Engine.Ink(Work.Job(Open(path), "Split", null), seen.Add);
        Assert.InRange(ink[0], 0.2, 0.4);
        Assert.Equal(0, ink[1]);
        Assert.Equal(new[] { 0.5, 1.0 }, seen);
    }
}
