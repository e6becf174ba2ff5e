namespace Binder.Pdf;

public static class Engine
{
    public static string RepairedCopy(string path, string? password) => throw new NotImplementedException("issue 4");
    public static JobResult Run(JobSpec job, Action<double, string> progress) => throw new NotImplementedException("issue 4");
    public static void Sweep(JobSpec spec) => throw new NotImplementedException("issue 4");
    public static void Commit(OutFile file, bool replace) => throw new NotImplementedException("issue 4");
    public static string Clean(string name) => throw new NotImplementedException("issue 4");
    public static string Free(string path) => throw new NotImplementedException("issue 4");
    public static string Friendly(Exception e) => throw new NotImplementedException("issue 4");
    public static DocInfo Inspect(string path, string? password) => throw new NotImplementedException("issue 4");
    public static double[] Ink(JobSpec spec, Action<double> progress) => throw new NotImplementedException("issue 6");
    public static List<SplitPart> AtBlankPages(JobSpec spec, bool[] blank, bool dropBlank) => throw new NotImplementedException("issue 6");
    public static List<SplitPart> Plan(JobSpec spec, out string error) => throw new NotImplementedException("issue 6");
    public static string PartName(string pattern, string name, int n, int total, SplitPart part) => throw new NotImplementedException("issue 6");
}
