namespace Binder.Pdf;

public static partial class Engine
{
    /// <summary>A build job that carries Compress: the ladder's rungs, the target, and keeping
    /// the original when nothing is gained.</summary>
    static JobResult RunCompress(JobSpec job, List<Src> srcs, Action<double, string> progress) => throw new NotImplementedException("issue 5");
}
