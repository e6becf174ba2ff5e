namespace Binder.Core;

public sealed record PageItem(
    long Id,
    SourceFile? Src,
    int Index,
    int Rot,
    double W,
    double H,
    string? Image)
{
    /// <summary>
    /// A page counts as drawn from a source only when it has a source file and no image; when both
    /// are set, neither property is true.
    /// </summary>
    public bool IsSource => Src is not null && Image is null;
    public bool IsBlank => Src is null && Image is null;
}
