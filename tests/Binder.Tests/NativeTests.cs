/*
 * Checks Q and PdfReader directly on files that MakePdf writes. Both must open the same file, and
 * PdfReader must render pages and measure ink. A wrong password must be told apart from a damaged
 * file in both libraries, and both must accept an accented password stored by an older encryption
 * revision.
 */
using Binder.Pdf;

namespace Binder.Tests;

[Collection("state")]
public sealed class NativeTests : Fresh
{
    [Fact]
    public void A_file_written_through_qpdf_reads_back_in_both_libraries()
    {
        string path = MakePdf("three.pdf", 3, 300, 400);
        using (var q = Q.Open(path))
            Assert.Equal(3, q.PageCount);
        using var reader = PdfReader.Open(path, null);
        // Size gives width and height as floats, as set in the page's MediaBox.
        Assert.Equal((300f, 400f), reader.Size(1));
    }

    [Fact]
    public void A_page_renders_through_PdfReader()
    {
        using var reader = PdfReader.Open(MakePdf("one.pdf", 1), null);
        // 100×130 pixels at 4 bytes each (blue, green, red, alpha). The ! asserts the render
        // returned data.
        var bgra = reader.Render(0, 100, 130)!;
        Assert.Equal(100 * 130 * 4, bgra.Length);
        // White paper with the page's number in ink.
        Assert.Equal(255, bgra[^1]);
        // Ink is the share of the page that is inked; a single line of text is small but not zero.
        Assert.InRange(reader.Ink(0), 0.001, 0.2);
    }

    [Fact]
    public void A_wrong_password_is_told_apart_from_a_damaged_file()
    {
        string path = MakePdf("locked.pdf", 2, options: new WriteOptions { UserPassword = "right" });
        Assert.True(Assert.Throws<PdfException>(() => Q.Open(path, "wrong")).WrongPassword);
        Assert.True(Assert.Throws<PdfException>(() => PdfReader.Open(path, "wrong")).WrongPassword);
        using (var q = Q.Open(path, "right"))
            Assert.True(q.Encrypted);
        using (var reader = PdfReader.Open(path, "right"))
            Assert.Equal(2, reader.PageCount);

        string bad = Path.Combine(Dir, "bad.pdf");
        File.WriteAllText(bad, "not a PDF at all");
        // A file that is not a PDF fails without the wrong-password flag in either library.
        Assert.False(Assert.Throws<PdfException>(() => Q.Open(bad)).WrongPassword);
        Assert.False(Assert.Throws<PdfException>(() => PdfReader.Open(bad)).WrongPassword);
    }

    [Fact]
    public void An_accented_password_of_an_old_file_opens_in_both_libraries()
    {
        // Revision 4 stores the password in Latin-1; both readers try that after UTF-8.
        string path = MakePdf("old.pdf", 1, options: new WriteOptions { UserPassword = "café", OldRevision = 4 });
        using (var q = Q.Open(path, "café"))
            Assert.Equal(1, q.PageCount);
        using var reader = PdfReader.Open(path, "café");
        Assert.Equal(1, reader.PageCount);
    }
}
