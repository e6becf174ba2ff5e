namespace Binder.Pdf;

internal static partial class Compressor
{
    private static byte[] Down(byte[] px, int w, int h, int comps, int nw, int nh) => throw new NotImplementedException("issue 5");
}
