namespace Binder.Pdf;

internal sealed class Src
{
    public Q Q => throw new NotImplementedException("issue 4");
    public int PageCount => throw new NotImplementedException("issue 4");
    public IEnumerable<OutlineNode> Outline => throw new NotImplementedException("issue 4");
    public IReadOnlyDictionary<string, (O Dest, int Page)> Dests => throw new NotImplementedException("issue 4");
    public static string DestKey(O nameOrString) => throw new NotImplementedException("issue 4");
    public bool HasLabels => throw new NotImplementedException("issue 4");
    public (int Style, string Kind, O Prefix, bool WithPrefix, int Start) Label(int page) => throw new NotImplementedException("issue 4");
    public IEnumerable<(string Name, O File)> Attachments => throw new NotImplementedException("issue 4");
    public bool ReadStruct() => throw new NotImplementedException("issue 4");
    public int PageId(int page) => throw new NotImplementedException("issue 4");
    public IReadOnlyDictionary<int, IEnumerable<SElem>> StructByPage => throw new NotImplementedException("issue 4");
    public SElem StructRoot => throw new NotImplementedException("issue 4");
    public IReadOnlyDictionary<int, SElem> StructById => throw new NotImplementedException("issue 4");
    public IReadOnlyDictionary<long, O> ParentTree => throw new NotImplementedException("issue 4");
}

internal sealed class OutlineNode
{
    public IEnumerable<OutlineNode> Kids => throw new NotImplementedException("issue 4");
    public int Page => throw new NotImplementedException("issue 4");
    public bool HasAction => throw new NotImplementedException("issue 4");
    public O Item => throw new NotImplementedException("issue 4");
    public O Dest => throw new NotImplementedException("issue 4");
    public bool Open => throw new NotImplementedException("issue 4");
}

internal sealed class SElem
{
    public SElem? Parent => throw new NotImplementedException("issue 4");
    public O H => throw new NotImplementedException("issue 4");
    public int PgId => throw new NotImplementedException("issue 4");
    public IEnumerable<SKid> Kids => throw new NotImplementedException("issue 4");
}

internal sealed class SKid
{
    public int Kind => throw new NotImplementedException("issue 4");
    public SElem Elem => throw new NotImplementedException("issue 4");
    public int Mcid => throw new NotImplementedException("issue 4");
    public int PgId => throw new NotImplementedException("issue 4");
    public O H => throw new NotImplementedException("issue 4");
}
