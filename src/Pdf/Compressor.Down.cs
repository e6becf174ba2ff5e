namespace Binder.Pdf;

internal static partial class Compressor
{
    /// <summary>Area-average resampling of 8-bit samples, w×h with comps channels, down to
    /// nw×nh: each new pixel is the mean of the block of old pixels it covers. It only ever
    /// shrinks, so every block holds at least one pixel.</summary>
    private static byte[] Down(byte[] px, int w, int h, int comps, int nw, int nh)
    {
        var r = new byte[nw * nh * comps];
        var sum = new long[comps];
        for (int y = 0; y < nh; y++)
        {
            // Block edges in long arithmetic, since (y + 1) * h can pass int's range.
            int y0 = (int)((long)y * h / nh), y1 = Math.Max(y0 + 1, (int)((long)(y + 1) * h / nh));
            for (int x = 0; x < nw; x++)
            {
                int x0 = (int)((long)x * w / nw), x1 = Math.Max(x0 + 1, (int)((long)(x + 1) * w / nw));
                Array.Clear(sum);
                for (int sy = y0; sy < y1; sy++)
                    for (int i = (sy * w + x0) * comps, end = (sy * w + x1) * comps; i < end; i += comps)
                        for (int c = 0; c < comps; c++)
                            sum[c] += px[i + c];
                int n = (y1 - y0) * (x1 - x0), o = (y * nw + x) * comps;
                // Rounded to the nearest, not truncated, so a flat area keeps its exact value.
                for (int c = 0; c < comps; c++)
                    r[o + c] = (byte)((sum[c] + n / 2) / n);
            }
        }
        return r;
    }
}
