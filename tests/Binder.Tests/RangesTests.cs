/*
 * Tests the pure parsing and wording helpers Ranges and Fmt. They hold no shared state, so this
 * class runs outside the "state" collection and may run in parallel. Ranges turns typed page text
 * into 0-based page groups or an error message, and Fmt words sizes, changes, counts and dates.
 */
using Binder.Core;
using Binder.Pdf;

namespace Binder.Tests;

public sealed class RangesTests
{
    /// <summary>Groups as 1-based pages: "1 2 3|5".</summary>
    static string Show(List<List<int>> groups) => string.Join("|", groups.Select(g => string.Join(" ", g.Select(p => p + 1))));

    [Theory]
    [InlineData("1-3, 5; 7", 10, "1 2 3|5|7")]
    [InlineData("odd, EVEN", 5, "1 3 5|2 4")]
    [InlineData("-2, 8-, last", 10, "1 2|8 9 10|10")]
    [InlineData("End - 8", 10, "10 9 8")]
    [InlineData("odd, even", 1, "1")]
    public void Groups_read_what_was_typed(string text, int pages, string expected)
    {
        // Example: "-2, 8-, last" on 10 pages. An open start runs from page 1, an open end runs to
        // page 10, and "last" is page 10. Commas and semicolons both start a new group. "End - 8"
        // counts down, and on a single page the empty even group is left out.
        Assert.Equal(expected, Show(Ranges.Groups(text, pages, out string error)!));
        Assert.Equal("", error);
    }

    [Theory]
    [InlineData("+3", 10, "\"+3\" is not a page number.")]
    [InlineData("2-x", 10, "\"2-x\" is not a page range.")]
    [InlineData("4, 0", 10, "\"0\": the pages run from 1 to 10.")]
    [InlineData("2", 1, "\"2\": there is only 1 page.")]
    [InlineData(" ; ,", 10, "Type the pages, for example 1-5, 8, 12-")]
    public void Groups_refuse_with_a_reason(string text, int pages, string expected)
    {
        // Every refusal returns null and words the reason, quoting the part typed.
        Assert.Null(Ranges.Groups(text, pages, out string error));
        Assert.Equal(expected, error);
    }

    [Fact]
    public void Flat_lists_every_page_for_blank_text_and_keeps_repeats()
    {
        // Blank text means every page; a repeated page is kept twice.
        Assert.Equal(new[] { 0, 1, 2 }, Ranges.Flat(" ", 3, out _));
        Assert.Equal(new[] { 0, 1, 1 }, Ranges.Flat("1-2, 2", 3, out _));
        Assert.Null(Ranges.Flat("4", 3, out string error));
        Assert.Equal("\"4\": the pages run from 1 to 3.", error);
    }

    [Fact]
    public void Describe_joins_runs()
    {
        // Consecutive pages merge into one run: 0, 2-4, 8 read as "1, 3-5, 9".
        Assert.Equal("1, 3-5, 9", Ranges.Describe([0, 2, 3, 4, 8]));
        Assert.Equal("", Ranges.Describe([]));
    }

    /// <summary>
    /// Per the cases, a negative size reads as "". Sizes show three significant figures: 1536 bytes
    /// is 1.50 KB, 10752 is 10.5 KB and 153600 is 150 KB. TB is the largest unit, so 5 × 2^50 bytes
    /// is 5120 TB.
    /// </summary>
    [Theory]
    [InlineData(-1, "")]
    [InlineData(1023, "1023 B")]
    [InlineData(1536, "1.50 KB")]
    [InlineData(10752, "10.5 KB")]
    [InlineData(153600, "150 KB")]
    [InlineData(5.0 * (1L << 50), "5120 TB")]
    public void Size_reads_as_a_person_would_say_it(double bytes, string expected) => Assert.Equal(expected, Fmt.Size(bytes));

    /// <summary>
    /// 880 of 1000 is 12% smaller and 1040 is 4% larger. A 0.4% change reads as the same size, and
    /// a zero starting size gives "".
    /// </summary>
    [Theory]
    [InlineData(0, 5, "")]
    [InlineData(1000, 880, "12% smaller")]
    [InlineData(1000, 1040, "4% larger")]
    [InlineData(1000, 1004, "the same size")]
    public void Change_says_how_much_smaller(long before, long after, string expected) => Assert.Equal(expected, Fmt.Change(before, after));

    /// <summary>
    /// A bare number is taken as megabytes (5 &lt;&lt; 20). A comma works as the decimal point, so
    /// "1,5mb" is 1.5 × 1048576. Empty, negative or wordy text gives 0.
    /// </summary>
    [Theory]
    [InlineData("5", 5L << 20)]
    [InlineData("1,5mb", 1572864)]
    [InlineData("", 0)]
    [InlineData("-3 MB", 0)]
    [InlineData("lots", 0)]
    public void ParseSize_reads_sizes_as_typed(string text, long expected) => Assert.Equal(expected, Fmt.ParseSize(text));

    [Fact]
    public void Count_and_Date_word_their_values()
    {
        // The singular is used only for 1; 0 takes the plural.
        Assert.Equal("1 file", Fmt.Count(1, "file", "files"));
        Assert.Equal("0 files", Fmt.Count(0, "file", "files"));
        // The default date gives an empty string.
        Assert.Equal("", Fmt.Date(default));
        Assert.Equal("3 Feb 2025, 14:05", Fmt.Date(new DateTime(2025, 2, 3, 14, 5, 0)));
    }
}
