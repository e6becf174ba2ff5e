/*
 * Plain counters of pictures and their byte totals before and after.
 */
namespace Binder.Pdf;

internal sealed class CompressReport
{
    public int Pictures, Changed, Duplicates;
    public long PictureBytesBefore, PictureBytesAfter;
}
