using System.Globalization;

namespace Binder.Core;

/// <summary>Plain-English sizes and times: a person reads "2.3 MB", not 2411724.</summary>
public static class Fmt
{
    public static string Size(double bytes)
    {
        if (double.IsNaN(bytes) || bytes < 0) return "";
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        int i = 0;
        // The last unit caps the loop, so huge values stay in TB: 5 PB shows as "5120 TB".
        while (bytes >= 1024 && i < units.Length - 1) { bytes /= 1024; i++; }
        // Fewer decimals as the figure grows; none for bytes or three-digit figures.
        return bytes.ToString(i == 0 || bytes >= 100 ? "0" : bytes >= 10 ? "0.0" : "0.00",
                              CultureInfo.InvariantCulture) + " " + units[i];
    }

    public static string Count(long n, string one, string many) => n == 1 ? $"1 {one}" : $"{n:N0} {many}";

    public static string Date(DateTime t) => t == default ? "" : t.ToString("d MMM yyyy, HH:mm", CultureInfo.InvariantCulture);

    /// <summary>Local time for a Unix timestamp, which is how the database stores times in UTC.</summary>
    public static DateTime Local(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>"12% smaller" or "4% larger", for the list once a file has been done.</summary>
    public static string Change(long before, long after)
    {
        if (before <= 0) return "";
        // For example, 1000 bytes before and 880 after gives 12, shown as "12% smaller". Anything
        // within half a percent either way reads as "the same size".
        double pct = (before - after) * 100.0 / before;
        return pct >= 0.5 ? $"{pct:0}% smaller" : pct <= -0.5 ? $"{-pct:0}% larger" : "the same size";
    }

    /// <summary>Reads "2 MB", "300kb" or "1.5 MB" into bytes; 0 when it cannot be read.</summary>
    public static long ParseSize(string text)
    {
        text = text.Trim().ToLowerInvariant().Replace(" ", "");
        if (text.Length == 0) return 0;

        // A number with no unit is read as megabytes, so "5" means 5 MB.
        double multiplier = 1024.0 * 1024;
        // Two-letter suffixes are checked before single letters so "kb" is not read as "k" plus a
        // stray "b". Plain "b" comes last so it only catches bare bytes.
        foreach (var (suffix, factor) in new[] { ("kb", 1024.0), ("mb", 1048576.0), ("gb", 1073741824.0), ("k", 1024.0), ("m", 1048576.0), ("g", 1073741824.0), ("b", 1.0) })
        {
            if (text.EndsWith(suffix, StringComparison.Ordinal))
            {
                multiplier = factor;
                text = text[..^suffix.Length];
                break;
            }
        }

        // A comma is read as a decimal point, so "1,5mb" gives 1572864. Zero, negative values and
        // text that cannot be read all give 0.
        return double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && n > 0
            ? (long)(n * multiplier)
            : 0;
    }
}
