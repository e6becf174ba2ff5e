using System.Text;

namespace Binder.Pdf;

/// <summary>
/// Assembles a new PDF file from pages of the sources. Only the pages that go into the
/// file are brought in; everything shared (fonts, embedded files) follows them along as
/// needed. Bookmarks, internal links, form fields, page labels, attachments and the
/// logical structure are rebuilt pointing at the new pages.
/// </summary>
internal static class Builder
{
    // Catalog entries that are copied from the first source; an open action that
    // points at a page left out is removed afterwards.
    static readonly string[] CatalogKeys = ["/ViewerPreferences", "/PageLayout", "/PageMode", "/Lang", "/MarkInfo", "/OutputIntents", "/Metadata", "/OpenAction", "/URI", "/Extensions", "/OCProperties", "/Collection"];

    /// <param name="which">Indexes into the job's pages, in the order in which they go
    /// into the file; they can repeat and be in any order.</param>
    /// <remarks>When the pages are the whole of one source in its own order (and
    /// <paramref name="whole"/> is on, with no sections), the rotations are applied to that
    /// source itself and it is returned; <paramref name="inPlace"/> is then set.</remarks>
    public static Q? Assemble(JobSpec spec, IReadOnlyList<Src> srcs, IReadOnlyList<int> which, bool whole, bool attachments, Action<double> progress, CancellationToken ct, out bool inPlace)
    {
        var refs = which.Select(i => spec.Pages[i]).ToList();

        if (refs.Count == 0)
            throw new PdfException("There are no pages to write.");

        // Only source pages are checked; blank and picture pages have no source page to lose.
        foreach (var r in refs)
            if (r.IsSource && (r.Doc >= srcs.Count || r.Page < 0 || r.Page >= srcs[r.Doc].PageCount))
                throw new PdfException("A page of the job is no longer in its file. Was the file changed while Binder had it open?");

        // When the pages are exactly those of one source in their own order, that source
        // is changed in place instead of building a new file
        inPlace = whole && spec.Sections.Count == 0 && refs.All(r => r.IsSource && r.Doc == refs[0].Doc) &&
            refs.Count == srcs[refs[0].Doc].PageCount && !refs.Where((r, i) => r.Page != i).Any();

        if (inPlace)
        {
            var own = srcs[refs[0].Doc].Q;

            for (int k = 0; k < refs.Count; k++)
            {
                if (refs[k].Rot % 360 != 0)
                {
                    int m = own.Mark();
                    Turn(own.Page(k), refs[k].Rot);
                    own.Release(m);
                }
            }

            progress(1);
            // The source's own document is returned, changed in place, instead of a new one.
            return own;
        }

        var dst = Q.Empty();

        try
        {
            // First appearances of the source pages, and whether this appearance is the
            // first one that appears in the new file
            var firstAt = new Dictionary<(int, int), int>();
            var isFirst = new bool[refs.Count];

            for (int k = 0; k < refs.Count; k++)
            {
                ct.ThrowIfCancellationRequested();

                var r = refs[k];
                int m = dst.Mark();

                if (r.Image != null)
                    Pictures.AddPage(dst, r);
                else if (r.Doc < 0)
                    AddBlank(dst, r.W, r.H);
                else
                {
                    var s = srcs[r.Doc];
                    int m2 = s.Q.Mark();
                    dst.AddPage(s.Q, s.Q.Page(r.Page));
                    s.Q.Release(m2);
                    // TryAdd succeeds only for the first appearance of a source page, so a page
                    // added several times is flagged once. Links, forms, tags and pruning are
                    // repaired on that copy only.
                    isFirst[k] = firstAt.TryAdd((r.Doc, r.Page), k);
                }

                if (r.Rot % 360 != 0)
                    Turn(dst.Page(k), r.Rot);

                dst.Release(m);

                // Progress is reported on pages 0, 32, 64 and so on. Copying the pages accounts
                // for the first 70 percent.
                if ((k & 31) == 0)
                    progress(0.7 * k / refs.Count);
            }

            // Distinct keeps the order of first appearance, so docs[0] is the source of the first
            // source page in the file.
            var docs = refs.Where(r => r.IsSource).Select(r => r.Doc).Distinct().ToList();

            // The first source's layout, names and open action are kept; the optional
            // layers of the other sources are put next to them
            if (docs.Count > 0)
                Basics(dst, srcs[docs[0]]);

            foreach (int d in docs.Skip(1))
                MergeLayers(dst, srcs[d]);

            ct.ThrowIfCancellationRequested();
            Outlines(dst, spec, srcs, docs, firstAt, whole);
            progress(0.76);

            Links(dst, srcs, refs, isFirst, firstAt);
            NamedDests(dst, srcs, docs, firstAt);
            progress(0.82);

            ct.ThrowIfCancellationRequested();
            Forms(dst, srcs, refs, isFirst, docs);
            Labels(dst, srcs, refs);

            if (attachments)
                Attached(dst, srcs, docs);

            progress(0.88);

            // The logical structure and the tags of the pages come along; references
            // that don't lead to the parts that are in the file are cleared, so that
            // screen readers won't announce empty headings
            ct.ThrowIfCancellationRequested();
            Tags(dst, srcs, refs, isFirst, docs, firstAt);

            // From a source of which only part has been added, each kept page drops the
            // resources its content doesn't use
            foreach (int d in docs)
                if (firstAt.Keys.Count(k => k.Item1 == d) < srcs[d].PageCount)
                    for (int k = 0; k < refs.Count; k++)
                        if (isFirst[k] && refs[k].Doc == d)
                        {
                            int m = dst.Mark();
                            Prune(dst.Page(k));
                            dst.Release(m);
                        }

            progress(1);
            return dst;
        }
        catch
        {
            // The half-built file is thrown away on any failure, cancellation included, and the
            // exception is passed on.
            dst.Dispose();
            throw;
        }
    }

    /// <summary>Changes a page's rotation by the given amount, added to any rotation the
    /// page already has.</summary>
    static void Turn(O page, int degrees)
    {
        int old = (int)page["/Rotate"].Int();
        // Adding 360 before the second modulo keeps the result in 0..359 for negative turns too:
        // an old rotation of 90 turned by -180 gives -90 % 360 = -90, then (-90 + 360) % 360 =
        // 270.
        page.Set("/Rotate", ((old + degrees) % 360 + 360) % 360);
    }

    static void AddBlank(Q dst, double w, double h)
    {
        // A size under 10 points on either side falls back to A4 in points.
        if (w < 10 || h < 10)
        {
            w = 595.276; h = 841.890;               // A4
        }

        var page = dst.Dict();
        page.Set("/Type", "/Page").Set("/MediaBox", dst.Rect(0, 0, w, h));
        page.Set("/Resources", dst.Dict());
        var content = dst.Stream();
        content.Replace([], null);
        page.Set("/Contents", content);
        dst.AddPage(dst, page.Indirect());
    }

    /// <summary>Brings an object of a source over to the new file.</summary>
    public static O Imp(Q dst, Q src, O face)
    {
        // Indirect objects are copied along with what they refer to; direct ones are
        // rebuilt piece by piece
        if (face.IsIndirect)
            return dst.Copy(src, face);

        if (face.IsDict)
        {
            var o = dst.Dict();
            foreach (string k in face.Keys)
                o.Set(k, Imp(dst, src, face[k]));
            return o;
        }
        if (face.IsArray)
        {
            var o = dst.Array();
            for (int n = face.Count, i = 0; i < n; i++)
                o.Add(Imp(dst, src, face.At(i)));
            return o;
        }
        if (face.IsName)
            return dst.Name(face.Name);
        if (face.IsInt)
            return dst.Int(face.Int());
        // Reals are rebuilt from their written text, so the number keeps exactly the digits it had
        // in the source.
        if (face.IsReal)
            return dst.Parse(face.RealText);
        if (face.IsString)
            return dst.Bytes(face.Bytes);
        if (face.IsBool)
            return dst.Bool(face.Bool());
        return dst.Null();
    }

    /// <summary>Brings over the part of the catalog that is shared by the whole file
    /// (viewer settings, the open action, the document scripts) and the document
    /// information.</summary>
    static void Basics(Q dst, Src s)
    {
        int m = dst.Mark();

        var cat = s.Q.Root;
        var dcat = dst.Root;

        // The catalog entries that apply to the whole file
        foreach (string key in CatalogKeys)
            if (cat.Has(key))
                dcat.Set(key, Imp(dst, s.Q, cat[key]));

        // The open action can refer to a page that is not in the new file
        var oa = dcat["/OpenAction"];
        var oad = oa.IsDict ? oa["/D"] : oa;

        // A destination whose page reference comes out null after import points at a page that
        // isn't in the new file.
        if (oad.IsArray && oad.Count > 0 && oad.At(0).IsNull)
            dcat.Remove("/OpenAction");

        // The document-level scripts are taken over
        var js = cat["/Names"]["/JavaScript"];
        if (!js.IsNull)
            Names(dst).Set("/JavaScript", Imp(dst, s.Q, js));

        // The document information, such as the title and the author
        var info = s.Q.Trailer["/Info"];
        if (info.IsDict)
            dst.Trailer.Set("/Info", Imp(dst, s.Q, info));

        dst.Release(m);
    }

    static O Names(Q dst)
    {
        var cat = dst.Root;
        var names = cat["/Names"];

        if (!names.IsDict)
        {
            names = dst.Dict();
            cat.Set("/Names", names);
            // The dictionary is read back from the catalog, so the one returned is the one the
            // catalog holds.
            names = cat["/Names"];
        }

        return names;
    }

    /// <summary>Puts the optional layers of a source next to those in the new file; if
    /// the new file has none, the source's are taken as they are.</summary>
    static void MergeLayers(Q dst, Src s)
    {
        var add = s.Q.Root["/OCProperties"];

        if (!add.IsDict)
            return;

        int m = dst.Mark();
        var cat = dst.Root;
        var exist = cat["/OCProperties"];

        if (!exist.IsDict)
            cat.Set("/OCProperties", Imp(dst, s.Q, add));
        else
            foreach (string path in new[] { "/OCGs", "/D/Order", "/D/OFF", "/D/ON" })
            {
                // The source's array is appended to the one in the new file
                var segs = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
                var d = add;
                var de = exist;

                // All but the last segment are walked first. For "/D/Order" this steps into /D on
                // both sides and then takes /Order.
                foreach (string seg in segs[..^1])
                {
                    d = d["/" + seg];
                    de = de["/" + seg];
                }

                var got = d["/" + segs[^1]];

                // If the new file's OCProperties has no dictionary at that level, this path is
                // skipped rather than created.
                if (got.IsArray && de.IsDict)
                {
                    var list = de["/" + segs[^1]];

                    if (!list.IsArray)
                    {
                        de.Set("/" + segs[^1], dst.Array());
                        list = de["/" + segs[^1]];
                    }

                    foreach (var x in got.Items)
                        list.Add(Imp(dst, s.Q, x));
                }
            }

        dst.Release(m);
    }

    /// <summary>Makes up the bookmark tree; a bookmark is kept if the page it points to
    /// is kept, if it has an action, or if any bookmark under it is kept.</summary>
    static void Outlines(Q dst, JobSpec spec, IReadOnlyList<Src> srcs, List<int> docs, Dictionary<(int, int), int> firstAt, bool whole)
    {
        int m = dst.Mark();
        var tops = new List<Out>();

        if (whole && spec.Sections.Count > 0)
        {
            // The sections of the job become the top bookmarks, with the bookmarks of
            // their source under each one
            foreach (var x in spec.Sections)
            {
                if (x.Start < 0 || x.Start >= dst.PageCount)
                    continue;

                var bm = dst.Dict().Indirect();
                bm.Set("/Title", dst.Text(x.Title));
                // x.Start is a page index in the new file, so the section bookmark shows that page
                // fitted to the window.
                bm.Set("/Dest", dst.Array().Add(dst.Page(x.Start)).Add(dst.Name("/Fit")));

                var o = new Out { D = bm };

                if (spec.KeepBookmarks && x.Doc >= 0 && x.Doc < srcs.Count)
                    foreach (var k in srcs[x.Doc].Outline)
                    {
                        var ko = Bookmark(k, srcs[x.Doc], x.Doc, 0);
                        if (ko != null) o.Kids.Add(ko);
                    }

                tops.Add(o);
            }
        }
        else if (spec.KeepBookmarks)
            foreach (int d in docs)
                foreach (var k in srcs[d].Outline)
                {
                    var ko = Bookmark(k, srcs[d], d, 0);
                    if (ko != null) tops.Add(ko);
                }

        if (tops.Count > 0)
        {
            var root = dst.Dict().Indirect();
            root.Set("/Type", "/Outlines");
            root.Set("/Count", Link(root, tops));

            var cat = dst.Root;
            cat.Set("/Outlines", root);

            if (whole && spec.Sections.Count > 0)
            {
                cat.Set("/PageMode", "/UseOutlines");
            }
        }

        dst.Release(m);

        Out? Bookmark(OutlineNode n, Src s, int doc, int depth)
        {
            // Beyond 60 levels the children are dropped, which bounds the recursion on cyclic or
            // very deep outlines.
            var kids = depth > 60 ? [] : n.Kids.Select(k => Bookmark(k, s, doc, depth + 1)).Where(k => k != null).Select(k => k!).ToList();
            bool here = n.Page >= 0 && firstAt.ContainsKey((doc, n.Page));

            if (!here && kids.Count == 0 && !n.HasAction)
                return null;

            var o = dst.Dict().Indirect();
            o.Set("/Title", Imp(dst, s.Q, n.Item["/Title"]));

            if (here)
                o.Set("/Dest", Imp(dst, s.Q, n.Dest));
            else if (n.HasAction)
                o.Set("/A", Imp(dst, s.Q, n.Item["/A"]));
            else
            {
                // Its page is left out: it points where its first child points
                var to = kids[0].D["/Dest"];
                if (!to.IsNull) o.Set("/Dest", to);
            }

            foreach (string k in new[] { "/C", "/F" })
                if (n.Item.Has(k))
                    o.Set(k, Imp(dst, s.Q, n.Item[k]));

            return new Out { D = o, Kids = kids, Open = n.Open };
        }
    }

    sealed class Out { public O D; public bool Open; public List<Out> Kids = []; }

    /// <remarks>Links the items to their parent and to each other; returns the number of
    /// items that are visible under the parent.</remarks>
    static int Link(O parent, List<Out> items)
    {
        int n = 0;

        for (int k = 0; k < items.Count; k++)
        {
            var o = items[k];
            o.D.Set("/Parent", parent);

            if (k > 0) o.D.Set("/Prev", items[k - 1].D);
            if (k < items.Count - 1) o.D.Set("/Next", items[k + 1].D);

            int sub = Link(o.D, o.Kids);

            if (o.Kids.Count > 0)
                o.D.Set("/Count", o.Open ? sub : -sub);

            // An open item counts itself plus its visible descendants, while a closed one counts
            // only itself. For example, an open item with two closed leaf kids adds 3, and its own
            // Count is set to 2; if it were closed, its Count would be -2.
            n += 1 + (o.Open ? sub : 0);
        }

        if (items.Count > 0)
        {
            parent.Set("/First", items[0].D);
            parent.Set("/Last", items[^1].D);
        }

        return n;
    }

    /// <summary>Repairs the links on the pages brought in: named destinations are
    /// resolved to explicit ones where their page is kept, and links that point at a
    /// page left out are removed.</summary>
    static void Links(Q dst, IReadOnlyList<Src> srcs, List<PageRef> refs, bool[] isFirst, Dictionary<(int, int), int> firstAt)
    {
        for (int k = 0; k < refs.Count; k++)
        {
            if (!isFirst[k])
                continue;

            var s = srcs[refs[k].Doc];
            int doc = refs[k].Doc;

            bool fix(O holder, string key)
            {
                var o = holder[key];
                if (o.IsNull) return true;

                if (o.IsName || o.IsString)
                {
                    // A named destination is turned into its explicit array only if the page it
                    // names was kept. Otherwise the key is removed and false is returned to the
                    // caller.
                    if (s.Dests.TryGetValue(Src.DestKey(o), out var to) && to.Item2 >= 0 && firstAt.ContainsKey((doc, to.Item2)))
                    {
                        holder.Set(key, Imp(dst, s.Q, to.Item1));
                        return true;
                    }
                    holder.Remove(key);
                    return false;
                }

                var dest = o.IsDict ? o["/D"] : o;

                if (dest.IsArray && dest.Count > 0 && dest.At(0).IsNull)
                {
                    holder.Remove(key);
                    return false;
                }

                return true;
            }

            int m = dst.Mark();

            foreach (var a in dst.Page(k)["/Annots"].Items)
            {
                if (!a.IsDict || a["/Subtype"].Name != "/Link")
                    continue;

                fix(a, "/Dest");

                var act = a["/A"];

                // Only GoTo actions are checked; other kinds, such as URI, are kept whatever they
                // do. When the GoTo's target is gone, the whole action is removed.
                if (act.IsDict && act["/S"].Name == "/GoTo" && !fix(act, "/D"))
                    a.Remove("/A");
            }

            dst.Release(m);
        }
    }

    /// <summary>Puts the named destinations whose pages come along into one sorted name
    /// tree; of two with the same name, the first one is kept.</summary>
    static void NamedDests(Q dst, IReadOnlyList<Src> srcs, List<int> docs, Dictionary<(int, int), int> firstAt)
    {
        // Names in a name tree must be in sorted order, so ordinal sorting is used. Because docs
        // are visited in order of first use, TryAdd keeps the name from the earliest source.
        var all = new SortedDictionary<string, (Src, O)>(StringComparer.Ordinal);

        foreach (int d in docs)
        {
            var cat = srcs[d].Q.Root;
            var dic = cat["/Dests"];

            // A source with no Dests, either in the old catalog entry or in the Names tree, adds
            // nothing.
            if (dic.IsNull)
            {
                dic = cat["/Names"]["/Dests"];
                if (dic.IsNull) continue;
            }

            foreach ((string name, (var o, int p)) in srcs[d].Dests)
                if (p >= 0 && firstAt.ContainsKey((d, p)))
                    all.TryAdd(name, (srcs[d], o));
        }

        if (all.Count == 0)
            return;

        int m = dst.Mark();
        var arr = dst.Array();

        foreach ((string name, (var s, var o)) in all)
        {
            // Names are written back as Latin-1 byte strings.
            arr.Add(dst.Bytes(Encoding.Latin1.GetBytes(name)));
            arr.Add(Imp(dst, s.Q, o));
        }

        Names(dst).Set("/Dests", dst.Dict().Set("/Names", arr).Indirect());
        dst.Release(m);
    }

    /// <summary>Makes up the form of the new file from the fields whose widgets are on
    /// the pages brought in.</summary>
    static void Forms(Q dst, IReadOnlyList<Src> srcs, List<PageRef> refs, bool[] isFirst, List<int> docs)
    {
        // Only when a source has a form
        if (!docs.Any(d => srcs[d].Q.Root["/AcroForm"].IsDict))
            return;

        int m = dst.Mark();
        var roots = dst.Array();

        // The top fields of the widgets on each page; when a name is already taken by
        // another source, the fields of this source go under a parent of their own, so
        // that fields of different files don't merge
        var seen = new HashSet<int>();
        var byName = new Dictionary<string, int>(StringComparer.Ordinal);
        var heads = new Dictionary<int, O>();

        for (int k = 0; k < refs.Count; k++)
        {
            if (!isFirst[k])
                continue;

            int doc = refs[k].Doc;

            foreach (var a in dst.Page(k)["/Annots"].Items)
            {
                if (!a.IsDict || a["/Subtype"].Name != "/Widget")
                    continue;

                var w = a;

                // The field at the top of the tree; the depth is limited so that a tree
                // that has cycles can't lead to an endless loop
                for (int j = 0; j < 40; j++)
                {
                    var parent = w["/Parent"];
                    if (!parent.IsDict) break;
                    w = parent;
                }

                int id = w.Id;
                // Direct objects (id 0) can't be told apart, so they are skipped. seen keeps a top
                // field that has several widgets from being added more than once.
                if (id == 0 || !seen.Add(id))
                    continue;

                var name = w["/T"];
                string n = name.Text;

                // && binds tighter than ||. A field goes under a per-source head either when
                // another source already took its name, or when this source already has a head. In
                // the second case all its later top fields follow it there.
                if (n.Length > 0 && byName.TryGetValue(n, out int who) && who != doc || heads.ContainsKey(doc))
                {
                    if (!heads.TryGetValue(doc, out var head))
                    {
                        head = dst.Dict().Indirect();
                        // Heads are named by the source's position in docs, so the first source in
                        // the file gives "file1" and the second "file2".
                        head.Set("/T", dst.Text($"file{docs.IndexOf(doc) + 1}"));
                        head.Set("/Kids", dst.Array());
                        heads.Add(doc, head);
                        roots.Add(head);
                    }

                    w.Set("/Parent", head);
                    var kids = head["/Kids"];
                    kids.Add(w);
                }
                else
                {
                    if (n.Length > 0)
                        byName.TryAdd(n, doc);

                    roots.Add(w);
                }
            }
        }

        if (roots.Count > 0)
        {
            O form = default;
            bool made = false;

            foreach (int d in docs)
            {
                var cat = srcs[d].Q.Root;
                var acro = cat["/AcroForm"];

                if (!acro.IsDict)
                    continue;

                if (!made)
                {
                    form = dst.Dict().Indirect();
                    made = true;

                    // The keys other than these three come along from the first source
                    // that has a form
                    foreach (string key in acro.Keys)
                        if (key != "/Fields" && key != "/CO" && key != "/XFA")
                            form.Set(key, Imp(dst, srcs[d].Q, acro[key]));
                    // The first form's default resources came along whole above, so only the later
                    // sources merge their fonts in.
                    continue;
                }

                // From the other sources, the fonts of the default resources that are not
                // there yet come along (without them their text fields can't be shown)
                var dr = acro["/DR"]["/Font"];

                if (dr.IsDict)
                {
                    var defr = form["/DR"];
                    if (!defr.IsDict) form.Set("/DR", dst.Dict());

                    var defa = form["/DR"];
                    var font = defa["/Font"];
                    if (!font.IsDict)
                        defa.Set("/Font", dst.Dict());

                    var fonta = defa["/Font"];

                    foreach (string key in dr.Keys)
                        if (!fonta.Has(key))
                            fonta.Set(key, Imp(dst, srcs[d].Q, dr[key]));
                }
            }

            if (made)
            {
                form.Set("/Fields", roots);
                var cat = dst.Root;
                cat.Set("/AcroForm", form);
            }
        }

        dst.Release(m);
    }

    /// <summary>Makes up the page labels of the new file from those of the sources.</summary>
    static void Labels(Q dst, IReadOnlyList<Src> srcs, List<PageRef> refs)
    {
        if (!refs.Any(r => r.IsSource && srcs[r.Doc].HasLabels))
            return;

        int m = dst.Mark();
        var nums = dst.Array();

        // The source, page and label range of the previous page
        (int, int, int) prev = (-2, -2, -2);

        for (int k = 0; k < refs.Count; k++)
        {
            var r = refs[k];

            if (!r.IsSource)
            {
                // A page not taken from a source gets a plain decimal label
                nums.Add(dst.Int(k));
                var lab = dst.Dict();
                // Indexes are 0-based but labels count from 1, so the page at k = 4 is labelled 5,
                // matching its position in the file.
                nums.Add(lab.Set("/S", "/D").Set("/St", k + 1));
                // Resetting prev means a source page that follows a blank or picture page always
                // starts a new range.
                prev = (-2, -2, -2);
                continue;
            }

            var s = srcs[r.Doc];
            var (range, kind, prefix, withPrefix, start) = s.Label(r.Page);

            // A page that continues the range of the previous one needs no entry
            if (prev.Item1 == r.Doc && prev.Item2 + 1 == r.Page && prev.Item3 == range)
            {
                prev = (r.Doc, r.Page, range);
                continue;
            }

            var lab2 = dst.Dict();

            if (kind.Length > 0)
                lab2.Set("/S", kind);
            if (withPrefix)
                lab2.Set("/P", Imp(dst, s.Q, prefix));
            // A start of 1 is the default, so it is written only when it differs.
            if (start != 1)
                lab2.Set("/St", start);

            nums.Add(dst.Int(k)).Add(lab2);
            prev = (r.Doc, r.Page, range);
        }

        var cat = dst.Root;
        cat.Set("/PageLabels", dst.Dict().Set("/Nums", nums));
        dst.Release(m);
    }

    /// <summary>Brings the attached files of the sources into the new file; a name that
    /// repeats gets a number.</summary>
    static void Attached(Q dst, IReadOnlyList<Src> srcs, List<int> docs)
    {
        var all = new SortedDictionary<string, (Src, O)>(StringComparer.Ordinal);

        foreach (int d in docs)
        {
            var cat = srcs[d].Q.Root;
            var names = cat["/Names"];
            var emb = names["/EmbeddedFiles"];

            if (emb.IsNull)
                continue;

            foreach ((string name, var o) in srcs[d].Attachments)
            {
                // The keys must be unique: a second file with the same name is still included
                string n = name;
                // Repeats are numbered starting at 2: "a.pdf", then "a.pdf (2)", then "a.pdf (3)".
                int k = 2;
                while (all.ContainsKey(n))
                    n = $"{name} ({k++})";
                all[n] = (srcs[d], o);
            }
        }

        if (all.Count == 0)
            return;

        int m = dst.Mark();
        var arr = dst.Array();

        foreach ((string name, (var s, var o)) in all)
        {
            arr.Add(dst.Bytes(Encoding.Latin1.GetBytes(name)));
            arr.Add(Imp(dst, s.Q, o));
        }

        Names(dst).Set("/EmbeddedFiles", dst.Dict().Set("/Names", arr).Indirect());
        dst.Release(m);
    }

    // The keys of a structure element that are copied to the new file
    static readonly HashSet<string> ElemKeys = new() { "/Type", "/S", "/ID", "/Lang", "/Alt", "/E", "/ActualText", "/T", "/C", "/A", "/R", "/NS", "/Phoneme", "/PhoneticAlphabet" };

    /// <summary>Makes up the logical structure (tags) around the pages that are kept and
    /// repairs the pages accordingly; the tags of pages left out are gone.</summary>
    static void Tags(Q dst, IReadOnlyList<Src> srcs, List<PageRef> refs, bool[] isFirst, List<int> docs, Dictionary<(int, int), int> firstAt)
    {
        var tagged = docs.Where(d => srcs[d].ReadStruct()).ToList();
        int m = dst.Mark();
        var cat = dst.Root;

        if (tagged.Count == 0)
        {
            // Without a structure tree the pages keep no references into one
            Untag(dst, refs.Count, _ => true);
            dst.Release(m);
            return;
        }
        var root = dst.Dict().Indirect();
        root.Set("/Type", "/StructTreeRoot");

        var rootKids = dst.Array();
        var nums = dst.Array();
        long next = 0;
        var obj = new HashSet<int>();

        bool any = false;

        foreach (int d in tagged)
        {
            var s = srcs[d];

            // The pages of this source that are in the new file
            var keptPages = new HashSet<int>();
            foreach (var k in firstAt.Keys)
                if (k.Item1 == d)
                    keptPages.Add(s.PageId(k.Item2));

            // Only the elements on the pages that come along and their ancestors are kept
            var keep = new HashSet<SElem>();
            foreach (int pid in keptPages)
                if (s.StructByPage.TryGetValue(pid, out var list))
                    foreach (var e in list)
                        for (var x = e; x != null && x != s.StructRoot && keep.Add(x); x = x.Parent) { }

            // With none, the source's pages keep no references into a tree they no longer have
            if (keep.Count == 0)
            {
                Untag(dst, refs.Count, i => refs[i].Doc == d);
                continue;
            }

            // Each kept element of the source and its copy in the new file
            var map = new Dictionary<SElem, O>();

            foreach (var k in s.StructRoot.Kids)
                if (k.Kind == 3 && keep.Contains(k.Elem))
                    rootKids.Add(CopyElem(k.Elem, root, 0, 0));

            any = true;

            O CopyElem(SElem e, O parent, int pg, int depth)
            {
                var node = dst.Dict().Indirect();
                // Only the listed keys are copied. /P, /Pg and /K are rebuilt below so they point
                // into the new file.
                foreach (string key in e.H.Keys)
                    if (ElemKeys.Contains(key))
                        node.Set(key, Imp(dst, s.Q, e.H[key]));

                node.Set("/P", parent);

                // /Pg is set only when that page was kept. Otherwise the element has no page of
                // its own and passes down the one it inherited.
                if (e.PgId != 0 && keptPages.Contains(e.PgId))
                    node.Set("/Pg", dst.Copy(s.Q, e.H["/Pg"]));

                int pgNow = e.PgId != 0 ? e.PgId : pg;
                var kids = dst.Array();

                foreach (var k in e.Kids)
                    switch (k.Kind)
                    {
                        // Marked content is kept along with its page
                        case 0:
                            // Marked-content ids belong to the page of the nearest element with a
                            // /Pg. That page is passed down in pgNow when an element has none of
                            // its own.
                            if (keptPages.Contains(pgNow))
                                kids.Add(dst.Int(k.Mcid));
                            break;
                        // References to marked content in other streams and to objects
                        // are kept only along with their page
                        case 1 or 2:
                            if (!keptPages.Contains(k.PgId))
                                break;
                            var sub = Imp(dst, s.Q, k.H);           // the reference is copied as it is
                            // An object reference whose /Obj did not come along is dropped rather
                            // than left pointing at nothing.
                            if (k.Kind == 2 && sub["/Obj"].IsNull)
                                break;
                            kids.Add(sub);
                            break;
                        default:
                            // Nesting deeper than 400 levels is cut off, so a cyclic or very deep
                            // tree can't exhaust the stack.
                            if (depth < 400 && keep.Contains(k.Elem))
                                kids.Add(CopyElem(k.Elem, node, pgNow, depth + 1));
                            break;
                    }

                if (kids.Count == 1) node.Set("/K", kids.At(0));
                else if (kids.Count > 1) node.Set("/K", kids);

                map[e] = node;
                return node;
            }

            // The copy of a source element, or null where it was left out
            bool CopyOf(O srcElem, out O objr)
            {
                // This depends on map, which CopyElem fills. The element copies above must be made
                // before any holder is renumbered, or every entry would come out null.
                if (srcElem.Id != 0 && s.StructById.TryGetValue(srcElem.Id, out var e) && map.TryGetValue(e, out objr))
                    return true;

                objr = dst.Null();
                return false;
            }

            // Gives the holder a new entry in the parent tree; a holder whose entry is
            // missing in the source loses the key
            void Renumber(O holder, string key)
            {
                var id = holder[key];
                if (!id.IsInt) return;

                if (!s.ParentTree.TryGetValue(id.Int(), out var kidsOrig))
                {
                    holder.Remove(key);
                    return;
                }

                O kids;
                if (kidsOrig.IsArray)
                {
                    kids = dst.Array();
                    for (int n = kidsOrig.Count, i = 0; i < n; i++)
                        kids.Add(CopyOf(kidsOrig.At(i), out var o) ? o : dst.Null());
                    // An array of kids goes into the parent tree as an indirect object.
                    kids = kids.Indirect();
                }
                else
                    kids = CopyOf(kidsOrig, out var one) ? one : dst.Null();

                // Keys are handed out from one counter that only ever increases, so the Nums array
                // stays in ascending order across all sources. The counter's final value becomes
                // ParentTreeNextKey.
                nums.Add(dst.Int(next)).Add(kids);
                holder.Set(key, next++);
            }

            // The pages, their annotations and their XObjects get entries in the new
            // parent tree
            for (int k = 0; k < refs.Count; k++)
                if (isFirst[k] && refs[k].Doc == d)
                {
                    var page = dst.Page(k);
                    Renumber(page, "/StructParents");

                    foreach (var a in page["/Annots"].Items)
                        if (a.IsDict && (a.Id == 0 || obj.Add(a.Id)))
                            Renumber(a, "/StructParent");

                    var xo = page["/Resources"]["/XObject"];

                    if (xo.IsDict)
                        foreach (string name in xo.Keys)
                        {
                            var o = xo[name];
                            // An XObject used by several kept pages is renumbered once. Both keys
                            // are tried because either one can hold its parent-tree index.
                            if (o.Id != 0 && obj.Add(o.Id))
                            {
                                Renumber(o, "/StructParents");
                                Renumber(o, "/StructParent");
                            }
                        }
                }

            // The role and class maps of the source come along; names already there stay
            foreach (string key in new[] { "/RoleMap", "/ClassMap" })
            {
                var dic = s.StructRoot.H[key];

                if (!dic.IsDict)
                    continue;

                var m1 = root[key];
                if (!m1.IsDict) root.Set(key, dst.Dict());

                var m2 = root[key];
                foreach (string k in dic.Keys)
                    if (!m2.Has(k))
                        m2.Set(k, Imp(dst, s.Q, dic[k]));
            }
        }

        // Pages that are repeats or come from an untagged source don't carry tags
        Untag(dst, refs.Count, i => !isFirst[i] || !tagged.Contains(refs[i].Doc));

        if (any)
        {
            root.Set("/K", rootKids);
            root.Set("/ParentTree", dst.Dict().Set("/Nums", nums).Indirect());
            root.Set("/ParentTreeNextKey", next);
            cat.Set("/StructTreeRoot", root);

            var mark = cat["/MarkInfo"];

            // A MarkInfo already taken over from the first source in Basics is left as it is.
            if (!mark.IsDict)
                cat.Set("/MarkInfo", dst.Dict().Set("/Marked", dst.Bool(true)));
        }
        else
            cat.Remove("/MarkInfo");

        dst.Release(m);
    }

    /// <summary>Removes the tags from the pages the given condition applies to.</summary>
    static void Untag(Q dst, int pages, Func<int, bool> which)
    {
        for (int k = 0; k < pages; k++)
            if (which(k))
            {
                int m = dst.Mark();
                var page = dst.Page(k);

                if (page.Has("/StructParents"))
                    page.Remove("/StructParents");

                dst.Release(m);
            }
    }

    /// <summary>Removes from a page's resources the XObjects and fonts that its content
    /// doesn't use, so that they aren't carried along with the page. Nothing is removed
    /// when the content can't be read fully or when a form XObject it draws has no
    /// resources of its own.</summary>
    static void Prune(O page)
    {
        var q = page.Q;
        var res = page["/Resources"];

        if (!res.IsDict)
            return;

        var ox = res["/XObject"];
        var ft = res["/Font"];

        // With fewer than two XObjects and fonts in all, the content is not scanned.
        if ((ox.IsDict ? ox.Keys.Count : 0) + (ft.IsDict ? ft.Keys.Count : 0) < 2)
            return;

        // Content that can't be read, or isn't read fully, is left as it is
        ContentUse use;
        // Only PdfException is caught; any other error from the scan is passed on.
        try { use = Content.Scan(page.PageContent()); }
        catch (PdfException) { return; }

        if (!use.Clean)
            return;

        // A form XObject without resources of its own uses the page's
        if (ox.IsDict)
            foreach (string name in use.XObjects)
            {
                var o = ox[name];
                // A form XObject drawn from the page's own resources could use any name there, so
                // nothing can be dropped safely.
                if (o.IsStream && o["/Subtype"].Name == "/Form" && !o["/Resources"].IsDict)
                    return;
            }

        // The page gets a new resource dictionary instead of having its own edited, since other
        // pages may share the original.
        var res2 = q.Dict();
        foreach (string k in res.Keys)
            res2.Set(k, res[k]);

        bool changed = false;

        if (ox.IsDict && ox.Keys.Any(k => !use.XObjects.Contains(k)))
        {
            var ox2 = q.Dict();
            foreach (string k in ox.Keys)
                if (use.XObjects.Contains(k))
                    ox2.Set(k, ox[k]);

            res2.Set("/XObject", ox2);
            changed = true;
        }

        if (ft.IsDict && ft.Keys.Any(k => !use.Fonts.Contains(k)))
        {
            var ft2 = q.Dict();
            foreach (string k in ft.Keys)
                if (use.Fonts.Contains(k))
                    ft2.Set(k, ft[k]);

            res2.Set("/Font", ft2);
            changed = true;
        }

        if (changed)
            page.Set("/Resources", res2);
    }
}
