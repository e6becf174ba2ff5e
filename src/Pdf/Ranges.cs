using System.Globalization;

namespace Binder.Pdf;

/// <summary>
/// Page ranges as typed, returned as 0-based indices.
/// </summary>
public static class Ranges
{
    /// <summary>Groups, in the order typed. Null on a syntax error or when
    /// nothing was typed.</summary>
    public static List<List<int>>? Groups(string text, int pageCount, out string error)
    {
        error = "";
        var groups = new List<List<int>>();
        // Commas and semicolons both separate groups; empty pieces are skipped.
        foreach (var part in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var s = part.Trim().ToLowerInvariant();
            if (s.Length == 0) continue;

            var pages = new List<int>();
            if (s is "odd" or "even")
            {
                // Indices are 0-based, so "odd" starts at index 0 (page 1) and "even" at index 1
                // (page 2).
                for (int p = s == "odd" ? 0 : 1; p < pageCount; p += 2) pages.Add(p);
            }
            else
            {
                // The first dash separates the two ends; a leading one leaves the start open.
                int dash = s.IndexOf('-', s.StartsWith('-') ? 0 : 1);
                if (s.StartsWith('-')) dash = 0;   // "-2" means "from the start"

                int from, to;
                if (dash < 0)
                {
                    if (!One(s, pageCount, out from)) { error = $"\"{part.Trim()}\" is not a page number."; return null; }
                    to = from;
                }
                else
                {
                    string a = s[..dash].Trim(), b = s[(dash + 1)..].Trim();
                    // An open end defaults to the first or last page: "12-" on 20 pages gives 12
                    // to 20, and "-3" gives 1 to 3.
                    from = 1; to = pageCount;
                    if ((a.Length > 0 && !One(a, pageCount, out from)) || (b.Length > 0 && !One(b, pageCount, out to)))
                    { error = $"\"{part.Trim()}\" is not a page range."; return null; }
                }

                // Page 0 and numbers past the end are rejected here, after parsing, so the message
                // can give the valid range.
                if (from < 1 || to < 1 || from > pageCount || to > pageCount)
                { error = pageCount == 1 ? $"\"{part.Trim()}\": there is only 1 page." : $"\"{part.Trim()}\": the pages run from 1 to {pageCount}."; return null; }

                if (from <= to) for (int p = from; p <= to; p++) pages.Add(p - 1);
                else for (int p = from; p >= to; p--) pages.Add(p - 1);   // reading backwards is a real answer
            }
            // "odd" or "even" on a document with too few pages yields an empty group, which is
            // dropped.
            if (pages.Count > 0) groups.Add(pages);
        }
        // Reached when the text had only separators, or only empty odd or even groups.
        if (groups.Count == 0) error = "Type the pages, for example 1-5, 8, 12-";
        return groups.Count > 0 ? groups : null;
    }

    private static bool One(string s, int pageCount, out int n)
    {
        if (s is "last" or "end") { n = pageCount; return true; }
        // NumberStyles.None rejects signs, spaces and thousands separators, so only plain digits
        // parse.
        return int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out n);
    }

    /// <summary>The pages of all the groups, in the order typed. Null on a syntax error.
    /// Blank means all of them.</summary>
    public static List<int>? Flat(string? text, int pageCount, out string error)
    {
        error = "";
        // Blank text gives every page; duplicates from overlapping groups are kept, not merged.
        if (string.IsNullOrWhiteSpace(text)) return Enumerable.Range(0, pageCount).ToList();
        return Groups(text, pageCount, out error)?.SelectMany(g => g).ToList();
    }

    /// <summary>Pages as a short list, for example "1, 3-5, 9".</summary>
    public static string Describe(IReadOnlyList<int> pages)
    {
        var parts = new List<string>();
        for (int i = 0; i < pages.Count; )
        {
            int j = i;
            while (j + 1 < pages.Count && pages[j + 1] == pages[j] + 1) j++;
            parts.Add(j == i ? $"{pages[i] + 1}" : $"{pages[i] + 1}-{pages[j] + 1}");
            i = j + 1;
        }
        return string.Join(", ", parts);
    }
}
