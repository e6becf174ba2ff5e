/*
 * Each test builds PDFs with the Fresh helpers and opens them into Work documents. It arranges
 * pages through Work's static selection, builds a JobSpec with Work.Job or by hand, and runs it
 * through Engine.Run or Runner.RunAsync. It then reads the output back with PdfReader, Q or
 * Engine.Inspect. Work, Paths and Runner.WorkerPath are static and shared, so the class joins the
 * "state" collection, and any test that changes Runner.WorkerPath puts it back before it ends.
 * Several tests also check that Paths.TempDir is empty afterwards, so a run leaves none of its
 * temporary files behind.
 */
using Binder.Core;
using Binder.Pdf;

namespace Binder.Tests;

[Collection("state")]
public sealed class EngineTests : Fresh
{
    /// <summary>
    /// Points the job's output into this test's folder and runs it with a progress callback that
    /// does nothing. Passing result.Message to Assert.True makes a failed run show the engine's own
    /// reason. The job is changed in place, so its Output stays set after the call.
    /// </summary>
    JobResult Run(JobSpec job, string name)
    {
        job.Output = Path.Combine(Dir, name);
        var result = Engine.Run(job, (_, _) => { });
        Assert.True(result.Ok, result.Message);
        return result;
    }

    /// <summary>
    /// Returns one string per page, in page order. Trimming lets a blank page compare equal to "".
    /// </summary>
    static string[] Texts(string path, string? password = null)
    {
        using var r = PdfReader.Open(path, password);
        return Enumerable.Range(0, r.PageCount).Select(i => r.Text(i).Trim()).ToArray();
    }

    [Fact]
    public void Saving_an_arrangement_writes_its_pages_in_order_and_turned()
    {
        // Worked trace: a holds Page 1-3 and b holds Page 1-2. Turning a's index 1 and then
        // deleting index 0 leaves a as [Page 2 (turned), Page 3]. Moving b's index 1 into a at
        // position 2 appends b's "Page 2", which gives the texts and rotations asserted below.
        var a = Open(MakePdf("a.pdf", 3));
        var b = Open(MakePdf("b.pdf", 2));
        Work.Add([a, b]);
        Work.Select(a.Id, [1]);
        Work.Rotate(90);
        Work.Select(a.Id, [0]);
        Work.Delete();
        Work.Select(b.Id, [1]);
        Work.Move(a.Id, 2);

        var result = Run(Work.Job(Work.Find(a.Id)!, "Save"), "saved.pdf");

        string output = Path.Combine(Dir, "saved.pdf");
        Assert.Equal(output, result.Files[0].Path);
        Assert.Equal(["Page 2", "Page 3", "Page 2"], Texts(output));
        using var r = PdfReader.Open(output);
        // Rotation gives quarter turns, so it is multiplied by 90 to compare in degrees.
        Assert.Equal([90, 0, 0], Enumerable.Range(0, 3).Select(i => r.Rotation(i) * 90));
        Assert.Empty(Directory.GetFiles(Paths.TempDir));
    }

    [Fact]
    public void Merging_gives_a_bookmark_per_file_and_a_blank_after_the_odd_one()
    {
        var docs = new[] { Open(MakePdf("a.pdf", 3)), Open(MakePdf("b.pdf", 2, 800, 400)) };
        // As MergePage.Build fills it for every page of each file, with a bookmark per file and a
        // blank page after a file of an odd number of pages.
        var spec = new JobSpec { Action = "Merge", BaseName = "a", Protect = new ProtectSpec { Mode = "remove" } };
        foreach (var doc in docs)
        {
            // Taken before this file's pages are added, so it counts any blank page padded after
            // the previous file. That is why b's section starts at index 4, not 3.
            int first = spec.Pages.Count;
            spec.Sources.Add(new SourceSpec { Path = doc.Origin!.Path });
            // Doc is the index of the source just added, so each page points at its own file.
            foreach (var p in doc.Pages) spec.Pages.Add(new PageRef { Doc = spec.Sources.Count - 1, Page = p.Index });
            spec.Sections.Add(new Section { Title = doc.Name, Start = first, Count = doc.Pages.Count, Doc = spec.Sources.Count - 1 });
            // A PageRef with no source but a letter size is a blank page. a has 3 pages and gets
            // one; b is last and is never padded.
            if (doc.Pages.Count % 2 == 1 && doc != docs[^1]) spec.Pages.Add(new PageRef { W = 612, H = 792 });
        }
        // Every page is fitted onto A4; b's 800×400 pages are wider than tall and come out in
        // landscape.
        spec.Resize = ResizeSpec.Named("A4");

        Run(spec, "merged.pdf");

        string output = Path.Combine(Dir, "merged.pdf");
        Assert.Equal(["Page 1", "Page 2", "Page 3", "", "Page 1", "Page 2"], Texts(output));
        using var r = PdfReader.Open(output);
        // Section titles come from doc.Name, so the bookmarks read "a" and "b", at page indexes 0
        // and 4.
        Assert.Equal([new ReadBookmark("a", 0, 0), new ReadBookmark("b", 4, 0)], r.Bookmarks());
        // Fitted onto A4, the wide pages sideways.
        Assert.Equal([(595, 842), (595, 842), (842, 595)], new[] { 0, 3, 5 }.Select(i => ((int)Math.Round(r.Size(i).W), (int)Math.Round(r.Size(i).H))));
    }

    [Fact]
    public void Protecting_sets_passwords_and_limits_and_removing_lifts_them()
    {
        var job = Work.Job(Open(MakePdf("a.pdf", 2)), "Protect");
        job.Protect = new ProtectSpec { Mode = "set", Open = "open", Owner = "owner", AllowCopy = false, AllowEdit = true, Print = "low" };
        var result = Run(job, "protected.pdf");
        string output = result.Files[0].Path;
        // The result carries the open password so the written file can be opened again by whoever
        // runs the job.
        Assert.Equal("open", result.Files[0].Password);

        // Without a password, Inspect throws a PdfException flagged as a wrong password rather
        // than as damage.
        Assert.True(Assert.Throws<PdfException>(() => Engine.Inspect(output, null)).WrongPassword);
        var user = Engine.Inspect(output, "open");
        // The user password opens the file but gives no owner access, so the set limits apply.
        Assert.True(user.Encrypted && user.OpenPassword && !user.OwnerAccess && user.Restricted);
        Assert.True(!user.AllowCopy && user.AllowEdit && user.Print == Print.Low);
        var owner = Engine.Inspect(output, "owner");
        Assert.True(owner.OwnerAccess && !owner.Restricted);

        // Opening with the owner password lets the job read the file; "remove" writes it
        // unencrypted, so the result has no password.
        var unlock = Work.Job(Open(output, "owner"), "Remove protection");
        unlock.Protect = new ProtectSpec { Mode = "remove" };
        var removed = Run(unlock, "plain.pdf").Files[0];
        Assert.Null(removed.Password);
        var plain = Engine.Inspect(removed.Path, null);
        Assert.False(plain.Encrypted || plain.OpenPassword);
        Assert.Equal(2, plain.Pages);
    }

    [Fact]
    public void Properties_are_set_and_metadata_is_stripped()
    {
        var job = Work.Job(Open(MakePdf("a.pdf", 2)), "Edit properties");
        job.Meta = new MetaSpec { Title = "Annual report", Author = "Ann", Subject = "", Keywords = "money, year" };
        string output = Run(job, "properties.pdf").Files[0].Path;
        var info = Engine.Inspect(output, null);
        // An empty Subject is written and read back as "", not dropped.
        Assert.Equal(("Annual report", "Ann", "", "money, year"), (info.Title, info.Author, info.Subject, info.Keywords));

        var strip = Work.Job(Open(output), "Remove metadata");
        strip.Meta = new MetaSpec { Strip = true };
        string stripped = Run(strip, "stripped.pdf").Files[0].Path;
        Assert.Equal("", Engine.Inspect(stripped, null).Title);
        // Inspect's empty Title alone cannot show that the XMP stream went too. Q checks both the
        // trailer's /Info and the catalog's /Metadata directly.
        using var q = Q.Open(stripped);
        Assert.False(q.Trailer.Has("/Info") || q.Root.Has("/Metadata"));
    }

    [Fact]
    public void An_existing_file_is_never_replaced_unless_asked()
    {
        string existing = MakePdf("there.pdf", 1), before = File.ReadAllText(existing);
        var job = Work.Job(Open(MakePdf("a.pdf", 2)), "Save");
        // Run is not used here because it asserts success.
        job.Output = existing;

        var result = Engine.Run(job, (_, _) => { });
        Assert.False(result.Ok);
        Assert.Contains("already exists", result.Message);
        // Comparing the text read before and after proves the existing file was left untouched,
        // and the empty temp folder shows nothing was half-written.
        Assert.Equal(before, File.ReadAllText(existing));
        Assert.Empty(Directory.GetFiles(Paths.TempDir));

        // The runner path refuses with the same message; .Result blocks until the task ends.
        var refused = Runner.RunAsync(job, null, CancellationToken.None).Result;
        Assert.False(refused.Ok);
        Assert.Contains("already exists", refused.Message);
    }

    [Fact]
    public void A_worker_that_cannot_start_is_reported()
    {
        // Kept so the finally block can restore it; later tests in the collection rely on the real
        // worker.
        string worker = Runner.WorkerPath;
        // Points the worker at a name that was never created in the test folder.
        Runner.WorkerPath = Path.Combine(Dir, "missing-worker");
        try
        {
            var job = Work.Job(Open(MakePdf("a.pdf", 1)), "Save");
            job.Output = Path.Combine(Dir, "out.pdf");
            var result = Runner.RunAsync(job, null, CancellationToken.None).Result;
            Assert.False(result.Ok);
            Assert.StartsWith("Binder could not start its worker", result.Message);
            // A failed start writes no output file.
            Assert.False(File.Exists(job.Output));
        }
        finally { Runner.WorkerPath = worker; }
    }

    [Fact]
    public void A_damaged_file_opens_through_a_repaired_copy()
    {
        string good = MakePdf("good.pdf", 2), path = Path.Combine(Dir, "damaged.pdf");
        // Junk in front of the header: PDFium gives up, qpdf finds the objects again.
        File.WriteAllBytes(path, new byte[2000].Concat(File.ReadAllBytes(good)).ToArray());
        // PdfReader alone cannot open the file with 2000 zero bytes before its header.
        Assert.Throws<PdfException>(() => PdfReader.Open(path).Dispose());

        // Inspect reports that it repaired the file and still counts both pages.
        var info = Engine.Inspect(path, null);
        Assert.True(info.Repaired);
        Assert.Equal(2, info.Pages);
        // The Source built from the repaired Inspect result has a working reader.
        var source = Work.Source(path, null!, info);
        Assert.Equal(2, source.Reader?.PageCount);
    }

    [Fact]
    public void Bookmarks_labels_links_and_tags_follow_the_pages_kept()
    {
        string path = Path.Combine(Dir, "rich.pdf");
        using (var q = Q.Open(MakePdf("plain.pdf", 3)))
        {
            var root = q.Root;
            // Builds an explicit destination, [page /Fit], for the given page index.
            O To(int page) => q.Array().Add(q.Page(page)).Add(q.Name("/Fit"));
            // A name tree in which "first" points at page 0 and "third" at page 2.
            var names = q.Array().Add(q.Text("first")).Add(To(0)).Add(q.Text("third")).Add(To(2));
            root.Set("/Names", q.Dict().Set("/Dests", q.Dict().Set("/Names", names)));
            // Lowercase roman labels start at index 0 and decimal labels from 1 start at index 2.
            // After page 0 is deleted, the old index 1 keeps "ii" and the old index 2 keeps "1".
            root.Set("/PageLabels", q.Parse("<< /Nums [0 << /S /r >> 2 << /S /D >>] >>"));
            var outlines = q.Parse("<< /Type /Outlines /Count 2 >>").Indirect();
            // "One" reaches page 0 through a named destination; "Three" reaches page 2 through a
            // GoTo action. The two paths show whether both kinds are followed.
            var one = q.Parse("<< /Title (One) /Dest (first) >>").Indirect();
            var three = q.Parse("<< /Title (Three) /A << /S /GoTo /D (third) >> >>").Indirect();
            one.Set("/Parent", outlines).Set("/Next", three);
            three.Set("/Parent", outlines).Set("/Prev", one);
            root.Set("/Outlines", outlines.Set("/First", one).Set("/Last", three));
            // A link on page 1 to the named destination "third" (page 2).
            q.Page(1).Set("/Annots", q.Parse("[<< /Type /Annot /Subtype /Link /Rect [0 0 100 100] /Dest (third) >>]"));

            // Each page is one paragraph of the structure tree.
            var tree = q.Parse("<< /Type /StructTreeRoot >>").Indirect();
            var kids = q.Array();
            var nums = q.Array();
            for (int i = 0; i < 3; i++)
            {
                // One paragraph element per page, marked content 0, tied to its page through /Pg.
                var p = q.Parse("<< /S /P /K 0 >>").Indirect().Set("/P", tree).Set("/Pg", q.Page(i));
                kids.Add(p);
                // The parent tree maps each page's /StructParents number to the array of elements
                // its marked content belongs to.
                nums.Add(q.Int(i)).Add(q.Array().Add(p));
                q.Page(i).Set("/StructParents", i);
                // Wraps the page's text in marked content 0 so it belongs to the paragraph.
                q.Page(i)["/Contents"].Replace(System.Text.Encoding.ASCII.GetBytes($"/P << /MCID 0 >> BDC BT /F1 24 Tf 72 700 Td (Page {i + 1}) Tj ET EMC"));
            }
            root.Set("/StructTreeRoot", tree.Set("/K", kids).Set("/ParentTree", q.Dict().Set("/Nums", nums)));
            q.Write(path, new WriteOptions());
        }
        var doc = Open(path);
        Work.Add([doc]);
        Work.Select(doc.Id, [0]);
        // Deleting page 0 removes the target of "One", the first label and the first paragraph.
        Work.Delete();

        string output = Run(Work.Job(Work.CurrentDoc!, "Save"), "kept.pdf").Files[0].Path;

        using var r = PdfReader.Open(output);
        // "One" pointed at the deleted page and is dropped; "Three" now points at index 1.
        Assert.Equal([new ReadBookmark("Three", 1, 0)], r.Bookmarks());
        Assert.Equal(("ii", "1"), (r.Label(0), r.Label(1)));
        // The link, now on page 0, still reaches the old page 2, now index 1.
        Assert.Equal([new ReadLink(1, false)], r.Links(0));
        Assert.Equal([("P", "")], r.TagsOn(1));
        using var written = Q.Open(output);
        // Only the paragraphs of the two kept pages remain in the structure tree.
        Assert.Equal(2, written.Root["/StructTreeRoot"]["/K"].Count);
    }

    [Fact]
    public void A_job_on_a_file_that_is_not_a_PDF_fails_in_words_naming_it()
    {
        string path = Path.Combine(Dir, "notes.pdf");
        File.WriteAllText(path, "not a PDF at all");
        // A job built by hand that takes page 0 of the one source, which is a text file named
        // .pdf.
        var job = new JobSpec { Sources = { new SourceSpec { Path = path } }, Pages = { new PageRef { Doc = 0 } }, Output = Path.Combine(Dir, "out.pdf") };

        var result = Engine.Run(job, (_, _) => { });

        Assert.False(result.Ok);
        // The message starts with the file's name alone, not its full path.
        Assert.Equal("notes.pdf: The file is damaged or uses something Binder cannot read (unable to find trailer dictionary while recovering damaged file).", result.Message);
        Assert.False(File.Exists(job.Output));
    }

    [Fact]
    public void A_suggested_name_is_safe_and_not_taken()
    {
        var doc = new Doc(1, "Q1: plans/costs?", [], null, Dir);
        File.WriteAllText(Path.Combine(Dir, "Q1 plans costs - edited.pdf"), "");
        // Per the assertions, ':', '/' and '?' are dropped or spaced out of "Q1: plans/costs?" to
        // give "Q1 plans costs", then " - edited" is added. That name is taken, so " (2)" follows.
        Assert.Equal(Path.Combine(Dir, "Q1 plans costs - edited (2).pdf"), Work.Suggest(doc, "edited"));
        // A name with nothing usable left falls back to "document"; an empty suffix adds nothing.
        Assert.Equal(Path.Combine(Dir, "document.pdf"), Work.Suggest(doc with { Name = "..." }, ""));
    }

    [Fact]
    public void A_source_written_whole_serves_a_second_write_unchanged()
    {
        // Compression writes the same sources once per rung; the turn must not add up.
        var doc = Open(MakePdf("a.pdf", 2));
        Work.Add([doc]);
        Work.Select(doc.Id, [0]);
        Work.Rotate(90);
        var job = Work.Job(Work.CurrentDoc!, "Compress");
        // The caller owns these opened sources and disposes them at the end; both writes below
        // reuse them.
        var srcs = Engine.OpenSources(job);
        foreach (string name in new[] { "one.pdf", "two.pdf" })
        {
            Engine.Write(job, srcs, [0, 1], Path.Combine(Dir, name), null, _ => { }, CancellationToken.None, out _);
            using var r = PdfReader.Open(Path.Combine(Dir, name));
            // The turn stays one quarter on the second write too, so reused sources are not turned
            // again.
            Assert.Equal(1, r.Rotation(0));
        }
        foreach (var s in srcs) s.Dispose();
    }
}
