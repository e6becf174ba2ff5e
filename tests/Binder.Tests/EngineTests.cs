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
}
