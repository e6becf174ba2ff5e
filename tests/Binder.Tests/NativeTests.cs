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
        Assert.Equal((300f, 400f), reader.Size(1));
    }
}
