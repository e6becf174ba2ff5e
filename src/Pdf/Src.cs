using System.Text;

namespace Binder.Pdf;

/// <summary>
/// One source file of a job, opened through qpdf, with what <see cref="Builder"/> reads of it:
/// its outline, named destinations, page labels, attachments and logical structure. Each is read
/// the first time it is asked for.
/// </summary>
internal sealed class Src : IDisposable
{
    readonly string _path;
    readonly string? _password;
    Q? _q;
    Dictionary<int, int>? _pageAt;
    List<OutlineNode>? _outline;
    Dictionary<string, (O Dest, int Page)>? _dests;
    List<(int From, O Label)>? _labels;
    List<(string Name, O File)>? _attachments;
    bool? _tagged;
    readonly Dictionary<int, IEnumerable<SElem>> _byPage = new();
    readonly Dictionary<int, SElem> _byId = new();
    readonly Dictionary<long, O> _parentTree = new();
    SElem? _root;

    public Src(string path, string? password)
    {
        _path = path;
        _password = password;
        _q = Q.Open(path, password);
    }

    /// <summary>The document; opened again after <see cref="Spend"/>.</summary>
    public Q Q => _q ??= Q.Open(_path, _password);

    public int PageCount => Q.PageCount;

    /// <summary>Forgets the document after it was changed in place (Builder changes a source that
    /// is written whole), so the next use reads the file afresh.</summary>
    public void Spend()
    {
        Dispose();
        _pageAt = null; _outline = null; _dests = null; _labels = null; _attachments = null; _tagged = null; _root = null;
        _byPage.Clear(); _byId.Clear(); _parentTree.Clear();
    }

    public void Dispose()
    {
        _q?.Dispose();
        _q = null;
    }

    public int PageId(int page) => Q.Page(page).Id;

    /// <summary>The index of the page an explicit destination points at, or -1.</summary>
    int PageOf(O dest)
    {
        if (_pageAt == null)
        {
            _pageAt = new();
            for (int i = 0; i < PageCount; i++) _pageAt.TryAdd(PageId(i), i);
        }
        return dest.IsArray && dest.Count > 0 && _pageAt.TryGetValue(dest.At(0).Id, out int p) ? p : -1;
    }

    /// <summary>A destination as written (an array, a dictionary with /D, or a name) made explicit.</summary>
    O Explicit(O d)
    {
        if (d.IsName || d.IsString)
            return Dests.TryGetValue(DestKey(d), out var to) ? to.Dest : Q.Null();
        return d.IsDict ? d["/D"] : d;
    }

    // ---------- outline ----------

    /// <summary>The top-level items of the outline.</summary>
    public IEnumerable<OutlineNode> Outline => _outline ??= Items(Q.Root["/Outlines"], new HashSet<int>());

    /// <summary>The items under <paramref name="parent"/>; an item met twice ends the walk, so a
    /// looping outline is read once.</summary>
    List<OutlineNode> Items(O parent, HashSet<int> seen)
    {
        var list = new List<OutlineNode>();
        for (var it = parent["/First"]; it.IsDict && (it.Id == 0 || seen.Add(it.Id)); it = it["/Next"])
        {
            var a = it["/A"];
            bool goTo = a.IsDict && a["/S"].Name == "/GoTo";
            // A go-to action is read as the destination it goes to; any other action is kept as it is.
            var dest = it.Has("/Dest") ? Explicit(it["/Dest"]) : goTo ? Explicit(a["/D"]) : Q.Null();
            list.Add(new OutlineNode
            {
                Item = it, Dest = dest, Page = PageOf(dest), HasAction = a.IsDict && !goTo,
                Open = it["/Count"].Int() > 0, Kids = Items(it, seen),
            });
        }
        return list;
    }

    // ---------- named destinations ----------

    /// <summary>The name of a destination, from a name or a string.</summary>
    public static string DestKey(O nameOrString) =>
        nameOrString.IsName ? nameOrString.Name[1..] : Encoding.Latin1.GetString(nameOrString.Bytes);

    /// <summary>Every named destination, from the old /Dests dictionary and the name tree, with
    /// its explicit destination and page.</summary>
    public IReadOnlyDictionary<string, (O Dest, int Page)> Dests
    {
        get
        {
            if (_dests != null) return _dests;
            _dests = new();
            var cat = Q.Root;
            var old = cat["/Dests"];
            var found = new List<(string, O)>();
            foreach (string k in old.Keys) found.Add((k[1..], old[k]));
            Tree(cat["/Names"]["/Dests"], "/Names", 0, (k, v) => found.Add((DestKey(k), v)));
            foreach (var (name, v) in found)
            {
                var d = v.IsDict ? v["/D"] : v;
                _dests.TryAdd(name, (d, PageOf(d)));
            }
            return _dests;
        }
    }

    /// <summary>Walks a name or number tree (<paramref name="leaf"/> is /Names or /Nums) and hands
    /// each key and value over.</summary>
    static void Tree(O node, string leaf, int depth, Action<O, O> each)
    {
        if (!node.IsDict || depth > 32) return;
        var pairs = node[leaf];
        for (int i = 0; i + 1 < pairs.Count; i += 2) each(pairs.At(i), pairs.At(i + 1));
        foreach (var kid in node["/Kids"].Items) Tree(kid, leaf, depth + 1, each);
    }

    // ---------- page labels ----------

    List<(int From, O Label)> Labels
    {
        get
        {
            if (_labels != null) return _labels;
            _labels = new();
            Tree(Q.Root["/PageLabels"], "/Nums", 0, (k, v) => { if (k.IsInt && v.IsDict) _labels.Add(((int)k.Int(), v)); });
            _labels.Sort((a, b) => a.From.CompareTo(b.From));
            return _labels;
        }
    }

    public bool HasLabels => Labels.Count > 0;

    /// <summary>The label of a page: which range it is in (-1 for none), the numbering style, the
    /// prefix, and the number this page has.</summary>
    public (int Range, string Kind, O Prefix, bool WithPrefix, int Start) Label(int page)
    {
        int at = Labels.FindLastIndex(l => l.From <= page);
        if (at < 0) return (-1, "", Q.Null(), false, 1);
        var (from, d) = Labels[at];
        return (at, d["/S"].Name, d["/P"], d.Has("/P"), (int)d["/St"].Int(1) + page - from);
    }

    // ---------- attachments ----------

    public IEnumerable<(string Name, O File)> Attachments
    {
        get
        {
            if (_attachments != null) return _attachments;
            _attachments = new();
            Tree(Q.Root["/Names"]["/EmbeddedFiles"], "/Names", 0, (k, v) => _attachments.Add((Encoding.Latin1.GetString(k.Bytes), v)));
            return _attachments;
        }
    }

    // ---------- logical structure ----------

    public SElem StructRoot => _root!;
    public IReadOnlyDictionary<int, IEnumerable<SElem>> StructByPage => _byPage;
    public IReadOnlyDictionary<int, SElem> StructById => _byId;
    public IReadOnlyDictionary<long, O> ParentTree => _parentTree;

    /// <summary>Reads the structure tree and the parent tree; false when the source is not tagged.</summary>
    public bool ReadStruct()
    {
        if (_tagged is bool done) return done;
        var root = Q.Root["/StructTreeRoot"];
        if (root.IsDict)
        {
            _root = Elem(root, null, 0, new HashSet<int>());
            Tree(root["/ParentTree"], "/Nums", 0, (k, v) => { if (k.IsInt) _parentTree[k.Int()] = v; });
        }
        return (bool)(_tagged = root.IsDict);
    }

    /// <summary>One element and everything under it; <paramref name="pg"/> is the page it
    /// inherits. An element met twice is not walked again.</summary>
    SElem Elem(O h, SElem? parent, int pg, HashSet<int> seen)
    {
        var e = new SElem { H = h, Parent = parent, PgId = h["/Pg"].Id };
        if (h.Id != 0) _byId[h.Id] = e;
        int page = e.PgId != 0 ? e.PgId : pg;
        if (e.PgId != 0) On(e.PgId, e);
        foreach (var k in h["/K"].Items)
        {
            if (k.IsInt)
            {
                e.Kids.Add(new SKid { Kind = 0, Mcid = (int)k.Int() });
                On(page, e);
                continue;
            }
            if (!k.IsDict) continue;
            string type = k["/Type"].Name;
            if (type is "/MCR" or "/OBJR")
            {
                int kp = k.Has("/Pg") ? k["/Pg"].Id : page;
                e.Kids.Add(new SKid { Kind = type == "/MCR" ? 1 : 2, Mcid = (int)k["/MCID"].Int(), PgId = kp, H = k });
                On(kp, e);
            }
            else if (k.Id == 0 || seen.Add(k.Id))
                e.Kids.Add(new SKid { Kind = 3, Elem = Elem(k, e, page, seen) });
        }
        return e;
    }

    void On(int page, SElem e)
    {
        if (page == 0) return;
        if (!_byPage.TryGetValue(page, out var held)) _byPage[page] = held = new List<SElem>();
        var list = (List<SElem>)held;
        if (list.Count == 0 || list[^1] != e) list.Add(e);
    }
}

/// <summary>One outline item of a source: where it goes, and the items under it.</summary>
internal sealed class OutlineNode
{
    public IEnumerable<OutlineNode> Kids { get; init; } = [];
    /// <summary>The page it points at, or -1.</summary>
    public int Page { get; init; }
    /// <summary>It carries an action other than going to a page of its own file.</summary>
    public bool HasAction { get; init; }
    public O Item { get; init; }
    public O Dest { get; init; }
    public bool Open { get; init; }
}

/// <summary>A structure element; compared by reference.</summary>
internal sealed class SElem
{
    public SElem? Parent { get; init; }
    public O H { get; init; }
    /// <summary>The object id of its /Pg, or 0.</summary>
    public int PgId { get; init; }
    public List<SKid> Kids { get; } = new();
}

/// <summary>One kid of a structure element. Kind 0: a marked-content id; 1: a marked-content
/// reference; 2: an object reference; 3: a child element.</summary>
internal sealed class SKid
{
    public int Kind { get; init; }
    public SElem Elem { get; init; } = null!;
    public int Mcid { get; init; }
    public int PgId { get; init; }
    public O H { get; init; }
}
