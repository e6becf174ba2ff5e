using Binder.Core;
using Binder.Pdf;

namespace Binder.Tests;

/// <summary>Work, Paths, Licensing and Session hold static state, so every test that
/// touches them runs in this one collection, never in parallel.</summary>
[CollectionDefinition("state", DisableParallelization = true)]
public sealed class StateCollection { }

/// <summary>A fresh data folder for each test, and PDFs made through Q.</summary>
public abstract class Fresh : IDisposable
{
    protected readonly string Dir = Path.Combine(Path.GetTempPath(), "binder-tests", Guid.NewGuid().ToString("N"));

    protected Fresh()
    {
        Directory.CreateDirectory(Dir);
        Paths.Init(new[] { "--data", Path.Combine(Dir, "data") });
        Paths.EnsureDataDir();
        Work.Clear();
    }

    public virtual void Dispose()
    {
        Work.Clear();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }

    /// <summary>A file made into a document as Flow.Open does it: Engine.Inspect, then Work.Source.</summary>
    protected static Doc Open(string path, string? password = null) =>
        Work.FromFile(Work.Source(path, password!, Engine.Inspect(path, password)));

    /// <summary>A PDF of <paramref name="pages"/> pages of the given size, each drawing its number.</summary>
    protected string MakePdf(string name, int pages, double w = 612, double h = 792, WriteOptions? options = null)
    {
        string path = Path.Combine(Dir, name);
        using var q = Q.Empty();
        for (int i = 0; i < pages; i++)
        {
            var font = q.Parse("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
            var page = q.Parse($"<< /Type /Page /MediaBox [0 0 {w} {h}] >>");
            var content = q.Stream();
            content.Replace(System.Text.Encoding.ASCII.GetBytes($"BT /F1 24 Tf 72 700 Td (Page {i + 1}) Tj ET"));
            page.Set("/Contents", content);
            page.Set("/Resources", q.Parse("<< /Font << >> >>"));
            page["/Resources"]["/Font"].Set("/F1", font);
            q.AddPage(q, page.Indirect());
        }
        q.Write(path, options ?? new WriteOptions());
        return path;
    }
}
