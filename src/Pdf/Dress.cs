namespace Binder.Pdf;

public static class Dress
{
    public static bool Printable(string text) => throw new NotImplementedException("issue 5");
    /// <summary>Page numbers on the pages the spec names.</summary>
    internal static void Numbers(Q q, NumberSpec spec) => throw new NotImplementedException("issue 5");
    /// <summary>The watermark on the pages the spec names.</summary>
    internal static void Watermark(Q q, WatermarkSpec spec) => throw new NotImplementedException("issue 5");
}
