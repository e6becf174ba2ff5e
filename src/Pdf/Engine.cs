namespace Binder.Pdf;

/// <summary>The PDF work of one job, as the worker process carries it out.</summary>
public static partial class Engine
{
    public static string RepairedCopy(string path, string? password) => throw new NotImplementedException("issue 4");

    /// <summary>The whole job: times it, catches its failure, and hands each kind to its own run
    /// (split and images: RunSplit and RunImages; build: RunBuild, and RunCompress when the job
    /// carries Compress).</summary>
    public static JobResult Run(JobSpec job, Action<double, string> progress) => throw new NotImplementedException("issue 4");

    /// <summary>The job's sources, opened with their passwords.</summary>
    internal static List<Src> OpenSources(JobSpec job) => throw new NotImplementedException("issue 4");

    /// <summary>A scratch path in Paths.TempDir named after the job's id and the tag.</summary>
    internal static string Scratch(JobSpec job, string tag) => throw new NotImplementedException("issue 4");

    /// <summary>Assembles the pages <paramref name="which"/> of the job, scales, sets the
    /// metadata, adds page numbers and the watermark, compresses when asked, writes the file to
    /// <paramref name="temp"/> with the job's protection, and reads it back.</summary>
    internal static OutFile Write(JobSpec job, IReadOnlyList<Src> srcs, IReadOnlyList<int> which, string temp,
        CompressSpec? compress, Action<double> progress, CancellationToken ct, out CompressReport? report) =>
        throw new NotImplementedException("issue 4");

    public static void Sweep(JobSpec spec) => throw new NotImplementedException("issue 4");
    public static void Commit(OutFile file, bool replace) => throw new NotImplementedException("issue 4");
    public static string Clean(string name) => throw new NotImplementedException("issue 4");
    public static string Free(string path) => throw new NotImplementedException("issue 4");
    public static string Friendly(Exception e) => throw new NotImplementedException("issue 4");
    public static DocInfo Inspect(string path, string? password) => throw new NotImplementedException("issue 4");
}
