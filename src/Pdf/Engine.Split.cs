namespace Binder.Pdf;

public static partial class Engine
{
    static JobResult RunSplit(JobSpec job, Action<double, string> progress) => throw new NotImplementedException("issue 6");
    static JobResult RunImages(JobSpec job, Action<double, string> progress) => throw new NotImplementedException("issue 6");
    public static double[] Ink(JobSpec spec, Action<double> progress) => throw new NotImplementedException("issue 6");
    public static List<SplitPart> AtBlankPages(JobSpec spec, bool[] blank, bool dropBlank) => throw new NotImplementedException("issue 6");
    public static List<SplitPart> Plan(JobSpec spec, out string error) => throw new NotImplementedException("issue 6");
    public static string PartName(string pattern, string name, int n, int total, SplitPart part) => throw new NotImplementedException("issue 6");
}
