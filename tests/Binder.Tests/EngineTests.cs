using Binder.Core;
using Binder.Pdf;

namespace Binder.Tests;

[Collection("state")]
public sealed class EngineTests : Fresh
{
    Doc Open(string path, string? password = null) =>
        Work.FromFile(Work.Source(path, password!, Engine.Inspect(path, password)));

    JobResult Run(JobSpec job, string name)
    {
        job.Output = Path.Combine(Dir, name);
        var result = Engine.Run(job, (_, _) => { });
        Assert.True(result.Ok, result.Message);
        return result;
    }

    static string[] Texts(string path, string? password = null)
    {
        using var r = PdfReader.Open(path, password);
        return Enumerable.Range(0, r.PageCount).Select(i => r.Text(i).Trim()).ToArray();
    }

    [Fact]
    public void Saving_an_arrangement_writes_its_pages_in_order_and_turned()
    {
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
        Assert.Equal([90, 0, 0], Enumerable.Range(0, 3).Select(i => r.Rotation(i) * 90));
        Assert.Empty(Directory.GetFiles(Paths.TempDir));
    }

    [Fact]
    public void Merging_gives_a_bookmark_per_file_and_a_blank_after_the_odd_one()
    {
        var docs = new[] { Open(MakePdf("a.pdf", 3)), Open(MakePdf("b.pdf", 2)) };
        // As MergePage.Build fills it for every page of each file, with a bookmark per file and a
        // blank page after a file of an odd number of pages.
        var spec = new JobSpec { Action = "Merge", BaseName = "a", Protect = new ProtectSpec { Mode = "remove" } };
        foreach (var doc in docs)
        {
            int first = spec.Pages.Count;
            spec.Sources.Add(new SourceSpec { Path = doc.Origin!.Path });
            foreach (var p in doc.Pages) spec.Pages.Add(new PageRef { Doc = spec.Sources.Count - 1, Page = p.Index });
            spec.Sections.Add(new Section { Title = doc.Name, Start = first, Count = doc.Pages.Count, Doc = spec.Sources.Count - 1 });
            if (doc.Pages.Count % 2 == 1 && doc != docs[^1]) spec.Pages.Add(new PageRef { W = 612, H = 792 });
        }

        Run(spec, "merged.pdf");

        string output = Path.Combine(Dir, "merged.pdf");
        Assert.Equal(["Page 1", "Page 2", "Page 3", "", "Page 1", "Page 2"], Texts(output));
        using var r = PdfReader.Open(output);
        Assert.Equal([new ReadBookmark("a", 0, 0), new ReadBookmark("b", 4, 0)], r.Bookmarks());
    }

    [Fact]
    public void Protecting_sets_passwords_and_limits_and_removing_lifts_them()
    {
        var job = Work.Job(Open(MakePdf("a.pdf", 2)), "Protect");
        job.Protect = new ProtectSpec { Mode = "set", Open = "open", Owner = "owner", AllowCopy = false, AllowEdit = true, Print = "low" };
        var result = Run(job, "protected.pdf");
        string output = result.Files[0].Path;
        Assert.Equal("open", result.Files[0].Password);

        Assert.True(Assert.Throws<PdfException>(() => Engine.Inspect(output, null)).WrongPassword);
        var user = Engine.Inspect(output, "open");
        Assert.True(user.Encrypted && user.OpenPassword && !user.OwnerAccess && user.Restricted);
        Assert.True(!user.AllowCopy && user.AllowEdit && user.Print == Print.Low);
        var owner = Engine.Inspect(output, "owner");
        Assert.True(owner.OwnerAccess && !owner.Restricted);

        var unlock = Work.Job(Open(output, "owner"), "Remove protection");
        unlock.Protect = new ProtectSpec { Mode = "remove" };
        var plain = Engine.Inspect(Run(unlock, "plain.pdf").Files[0].Path, null);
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
        Assert.Equal(("Annual report", "Ann", "", "money, year"), (info.Title, info.Author, info.Subject, info.Keywords));

        var strip = Work.Job(Open(output), "Remove metadata");
        strip.Meta = new MetaSpec { Strip = true };
        string stripped = Run(strip, "stripped.pdf").Files[0].Path;
        Assert.Equal("", Engine.Inspect(stripped, null).Title);
        using var q = Q.Open(stripped);
        Assert.False(q.Trailer.Has("/Info") || q.Root.Has("/Metadata"));
    }

    [Fact]
    public void An_existing_file_is_never_replaced_unless_asked()
    {
        string existing = MakePdf("there.pdf", 1), before = File.ReadAllText(existing);
        var job = Work.Job(Open(MakePdf("a.pdf", 2)), "Save");
        job.Output = existing;

        var result = Engine.Run(job, (_, _) => { });
        Assert.False(result.Ok);
        Assert.Contains("already exists", result.Message);
        Assert.Equal(before, File.ReadAllText(existing));
        Assert.Empty(Directory.GetFiles(Paths.TempDir));

        var refused = Runner.RunAsync(job, null, CancellationToken.None).Result;
        Assert.False(refused.Ok);
        Assert.Contains("already exists", refused.Message);
    }

    [Fact]
    public void A_worker_that_cannot_start_is_reported()
    {
        string worker = Runner.WorkerPath;
        Runner.WorkerPath = Path.Combine(Dir, "missing-worker");
        try
        {
            var job = Work.Job(Open(MakePdf("a.pdf", 1)), "Save");
            job.Output = Path.Combine(Dir, "out.pdf");
            var result = Runner.RunAsync(job, null, CancellationToken.None).Result;
            Assert.False(result.Ok);
            Assert.StartsWith("Binder could not start its worker", result.Message);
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
        Assert.Throws<PdfException>(() => PdfReader.Open(path).Dispose());

        var info = Engine.Inspect(path, null);
        Assert.True(info.Repaired);
        Assert.Equal(2, info.Pages);
        var source = Work.Source(path, null!, info);
        Assert.Equal(2, source.Reader?.PageCount);
    }
}
