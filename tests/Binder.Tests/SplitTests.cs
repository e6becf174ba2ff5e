/*
 * Tests how Engine plans and writes splits. Marked and Heavy build sample PDFs through Q, Open
 * turns them into Work documents, and Job wraps them in a split JobSpec. Engine.Plan is checked
 * for each mode without writing. Engine.AtBlankPages and Engine.Ink cover splitting at blank
 * pages, Engine.PartName covers file naming, and Engine.Run covers writing parts into a folder
 * without overwriting and keeping each part under a size limit.
 */
using Binder.Core;
using Binder.Pdf;

namespace Binder.Tests;

[Collection("state")]
public sealed class SplitTests : Fresh
{
    /// <summary>A split job for the document, as the Split page builds it.</summary>
    static JobSpec Job(Doc doc, SplitSpec split)
    {
        // Marks the job as a split by setting Kind beside the action name.
        var spec = Work.Job(doc, "Split");
        spec.Kind = "split";
        spec.Split = split;
        return spec;
    }

    /// <summary>Seven pages with top-level bookmarks at pages 3 and 6, and one under the first;
    /// with <paramref name="loop"/>, the last one's next sibling is the first again.</summary>
    string Marked(bool loop = false)
    {
        // Intro points at page index 2 (page 3), End at index 5 (page 6), and Inner, a child of
        // Intro, at index 3.
        string plain = MakePdf("plain.pdf", 7), path = Path.Combine(Dir, "marked.pdf");
        using var q = Q.Open(plain);
        var outlines = q.Parse("<< /Type /Outlines >>").Indirect();
        // Builds an outline item with its title, parent and an explicit [page /Fit] destination.
        O Item(O parent, string title, int page) => q.Dict().Indirect().Set("/Title", q.Text(title)).Set("/Parent", parent)
            .Set("/Dest", q.Array().Add(q.Page(page)).Add(q.Name("/Fit")));
        var intro = Item(outlines, "Intro", 2);
        var end = Item(outlines, "End", 5);
        var inner = Item(intro, "Inner", 3);
        intro.Set("/Next", end).Set("/First", inner).Set("/Last", inner);
        end.Set("/Prev", intro);
        // Making End's /Next point back to Intro turns the sibling chain into a cycle.
        if (loop) end.Set("/Next", intro);
        outlines.Set("/First", intro).Set("/Last", end);
        q.Root.Set("/Outlines", outlines);
        q.Write(path, new WriteOptions());
        return path;
    }

    /// <summary>Pages whose content streams carry <paramref name="bytes"/> random bytes each, which
    /// do not compress, besides the page's number.</summary>
    string Heavy(string name, int pages, int bytes)
    {
        string path = Path.Combine(Dir, name);
        // A fixed seed gives the same bytes on every run, so the sizes in the size test stay
        // repeatable.
        var random = new Random(6);
        using var q = Q.Empty();
        for (int i = 0; i < pages; i++)
        {
            var noise = new byte[bytes];
            random.NextBytes(noise);
            var page = q.Parse("<< /Type /Page /MediaBox [0 0 612 792] /Resources << /Font << /F1 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> >> >> >>");
            var content = q.Stream();
            // The noise sits after '%' on its own line, a PDF comment, so it adds bytes without
            // drawing anything.
            content.Replace(System.Text.Encoding.ASCII.GetBytes($"BT /F1 24 Tf 72 700 Td (Page {i + 1}) Tj ET\n%{Convert.ToBase64String(noise)}\n"));
            page.Set("/Contents", content);
            q.AddPage(q, page.Indirect());
        }
        q.Write(path, new WriteOptions());
        return path;
    }

    /// <summary>The text of each page of a written part.</summary>
    static string Texts(string path)
    {
        using var reader = PdfReader.Open(path);
        return string.Join(", ", Enumerable.Range(0, reader.PageCount).Select(reader.Text));
    }

    /// <summary>
    /// Each part shows as its page runs, followed by its bookmark title when it has one.
    /// </summary>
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
        // With 7 pages: "ranges" follows the typed groups and "every" takes 3 at a time.
        // "bookmarks" starts a part at each top-level bookmark (pages 3 and 6) and leaves the
        // pages before the first one untitled; the child Inner starts no part. "size" plans no
        // parts and gives no error, because the size test below gets its parts from Run.
        var spec = Job(Open(Marked()), new SplitSpec { Mode = mode, Ranges = "1-2, 3-4, 5-", Every = 3 });
        Assert.Equal(expected, Show(Engine.Plan(spec, out string error)));
        Assert.Equal("", error);
    }

    [Fact]
    public void Bookmarks_that_loop_back_still_give_their_parts()
    {
        var spec = Job(Open(Marked(loop: true)), new SplitSpec { Mode = "bookmarks" });
        // The cycle does not stop the walk; each bookmark gives its part once.
        Assert.Equal("1-2 | 3-5 Intro | 6-7 End", Show(Engine.Plan(spec, out _)));
    }

    [Theory]
    [InlineData(false, "1-2 | 4 | 7")]
    [InlineData(true, "1-3 | 4-5 | 6 | 7")]
    public void A_blank_page_ends_a_part_and_is_dropped_when_asked(bool keep, string expected)
    {
        var spec = Job(Open(MakePdf("seven.pdf", 7)), new SplitSpec { Mode = "blank", DropBlank = !keep });
        // Pages 3, 5 and 6 are flagged blank. When blanks are dropped, each one ends a part and
        // disappears, and two blanks in a row make no empty part: "1-2 | 4 | 7". When they are
        // kept, each blank closes the part it ends: "1-3 | 4-5 | 6 | 7".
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
        // A plan that cannot be made returns no parts and a message saying why.
        Assert.Empty(Engine.Plan(spec, out string error));
        Assert.Equal(message, error);
    }

    [Fact]
    public void Ink_tells_a_blank_page_from_one_with_content()
    {
        string path = Path.Combine(Dir, "ink.pdf");
        using (var q = Q.Empty())
        {
            // The first page fills a black 300×400 rectangle on a 612×792 page, 120000 of 484704
            // points, about 0.25 of its area. The second page draws nothing.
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
        // The callback is handed the share of pages measured so far: 0.5 after the first, 1.0
        // after the second.
        double[] ink = Engine.Ink(Work.Job(Open(path), "Split", null), seen.Add);
        Assert.InRange(ink[0], 0.2, 0.4);
        Assert.Equal(0, ink[1]);
        Assert.Equal(new[] { 0.5, 1.0 }, seen);
    }

    [Theory]
    [InlineData("{name} {n} {nn} {total} {from} {to} {range} {bookmark}", 12, "Intro", "Report 3 03 12 5 10 5-7, 10 Intro")]
    [InlineData("{nn} of {total}: {bookmark}", 120, "A/B", "003 of 120 A B")]
    [InlineData("{bookmark}", 12, "", "part 3")]
    public void A_part_is_named_from_every_token_of_the_pattern(string pattern, int total, string bookmark, string expected)
    {
        // Pages 4, 5, 6 and 9 are 0-based, so from, to and range read 5, 10 and "5-7, 10". {nn} is
        // padded to the width of the total: "03" for 12, "003" for 120. Per the cases, '/' and ':'
        // give way to spaces or vanish, and an empty bookmark becomes "part 3".
        var part = new SplitPart { Pages = { 4, 5, 6, 9 }, Bookmark = bookmark };
        Assert.Equal(expected, Engine.PartName(pattern, "Report", 3, total, part));
    }

    [Fact]
    public void A_split_writes_each_part_and_never_over_a_taken_name()
    {
        var spec = Job(Open(MakePdf("seven.pdf", 7)), new SplitSpec { Mode = "ranges", Ranges = "1-2, 3-4, 5-" });
        spec.Output = Path.Combine(Dir, "out");
        Directory.CreateDirectory(spec.Output);
        // An unrelated file holding the name the second part would take.
        string taken = Path.Combine(spec.Output, "seven - part 2.pdf");
        File.WriteAllText(taken, "mine");

        var result = Engine.Run(spec, (_, _) => { });

        Assert.True(result.Ok, result.Message);
        // The second part takes " (2)" instead of replacing the existing file.
        Assert.Equal(new[] { "seven - part 1.pdf", "seven - part 2 (2).pdf", "seven - part 3.pdf" },
            result.Files.Select(f => Path.GetFileName(f.Path)));
        Assert.Equal(new[] { "Page 1, Page 2", "Page 3, Page 4", "Page 5, Page 6, Page 7" }, result.Files.Select(f => Texts(f.Path)));
        Assert.Equal("mine", File.ReadAllText(taken));
    }

    [Theory]
    [InlineData(40_000, "2 2 2", 0)]
    [InlineData(10_000, "1 1 1 1 1 1", 6)]
    public void A_size_split_keeps_each_part_under_the_limit(long limit, string pages, int notes)
    {
        // Six pages, each with 15000 random bytes. A 40000 limit fits two pages per part; a 10000
        // limit is below a single page, so every page stands alone.
        var spec = Job(Open(Heavy("heavy.pdf", 6, 15_000)), new SplitSpec { Mode = "size", MaxBytes = limit });
        spec.Output = Dir;

        var result = Engine.Run(spec, (_, _) => { });

        Assert.True(result.Ok, result.Message);
        Assert.Equal(pages, string.Join(" ", result.Files.Select(f => f.Pages)));
        // Only parts of more than one page are checked against the limit. The 10000 case writes
        // six single-page parts and reports one note for each.
        Assert.All(result.Files.Where(f => f.Pages > 1), f => Assert.InRange(new FileInfo(f.Path).Length, 1, limit));
        Assert.Equal("Page 1, Page 2, Page 3, Page 4, Page 5, Page 6", string.Join(", ", result.Files.Select(f => Texts(f.Path))));
        Assert.Equal(notes, result.Notes.Count);
    }
}
