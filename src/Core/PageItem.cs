/*
 * Marks a page as a source page (file, no image) or blank (neither file nor image).
 */
namespace Binder.Core;

public sealed record PageItem(
    long Id,
    SourceFile? Src,
    int Index,
    int Rot = 0,
    double W = 0,
    double H = 0,
    string? Image = null)
{
    public bool IsSource => Src is not null && Image is null;
    public bool IsBlank => Src is null && Image is null;
}
