using System.Collections.Immutable;

namespace Binder.Core;

/// <summary>
/// A document in the open work: its pages in the order they'd be printed or exported, where it came from,
/// and where it would be saved.
/// </summary>
public sealed record Doc(
    long Id, // stable, for memory and for moving pages between documents
    string Name,
    ImmutableList<PageItem> Pages,
    SourceFile? Origin,      // null when this was built from pages or made by editing
    string Folder)           // where "Save" puts the file when you haven't chosen a name yet: the original's folder, the drop's folder, or your Documents
{
    /// <summary>Every page of the original still there, in its order and unrotated.</summary>
    public bool Untouched => Origin is not null && Pages.Count == Origin.Info.Pages &&
        !Pages.Where((p, i) => !ReferenceEquals(p.Src, Origin) || p.Index != i || p.Rot % 360 != 0).Any();

    /// <summary>
    /// Blank and image pages have no Src, so only pages for which IsSource is true are counted
    /// here.
    /// </summary>
    public IEnumerable<SourceFile> Sources => Pages.Where(p => p.IsSource).Select(p => p.Src!).Distinct();
    public bool ViewOnly => Sources.Any(s => s.Info.Restricted);
    public int Signatures => Sources.Sum(s => s.Info.Signatures);
}

public static class Work
{
    public static ImmutableList<Doc> Docs { get; private set; } = ImmutableList<Doc>.Empty;

    static readonly Stack<ImmutableList<Doc>> UndoStack = new(), RedoStack = new();
    static long _nextId = 1;

    public static long NewId() => _nextId++;

    public static event Action? Changed;    // the work gained, lost or reordered something
    public static event Action? SelectionChanged;

    static readonly Dictionary<string, string> Passwords = new(StringComparer.OrdinalIgnoreCase); // as typed, this session only
    static readonly Dictionary<string, SourceFile> Files = new(StringComparer.OrdinalIgnoreCase); // per path, shared
    public static long Current { get; private set; }                // the active document
    public static readonly HashSet<long> Selected = new();          // page ids, any documents

    public static bool CanUndo => UndoStack.Count > 0;
    public static bool CanRedo => RedoStack.Count > 0;

    public static Doc? CurrentDoc => Docs.FirstOrDefault(d => d.Id == Current) ?? Docs.FirstOrDefault();

    public static Doc? Find(long id) => Docs.FirstOrDefault(d => d.Id == id);

    // --- files ---

    /// <summary>The password remembered for this file; null if none was given.</summary>
    public static string? PasswordFor(string path) => Passwords.GetValueOrDefault(Path.GetFullPath(path));

    public static void Remember(string path, string password) => Passwords[Path.GetFullPath(path)] = password;

    /// <summary>One source per path, reused while its size and page count still match what was read.</summary>
    public static SourceFile Source(string path, string password, Pdf.DocInfo info)
    {
        path = Path.GetFullPath(path);
        // A cached source is reused only while its byte size and page count match the new read.
        // Otherwise a new SourceFile replaces it under the same path, and the old one is closed,
        // since Clear and CloseFiles no longer reach it; a page still drawn from it opens it again.
        if (Files.TryGetValue(path, out var held) && held.Info.Bytes == info.Bytes && held.Info.Pages == info.Pages)
            return held;
        held?.Close();
        return Files[path] = new SourceFile(path, password, info);
    }

    // --- undo/redo ---

    /// <summary>Every undoable change goes through here: the previous state goes on the undo stack and redo is cleared.</summary>
    static void Set(ImmutableList<Doc> docs, bool remember = true)
    {
        // The whole previous list is pushed, which is cheap because the lists and records are
        // immutable. Any new change empties redo, so a redo after a fresh edit can't bring back a
        // branch that no longer follows.
        if (remember) { UndoStack.Push(Docs); RedoStack.Clear(); }
        Docs = docs;
        Tidy();
        Changed?.Invoke();
        SelectionChanged?.Invoke();
    }

    static void Tidy()
    {
        // If the active document is gone, focus falls to the first document, or to 0 when none are
        // left. Selected is then cut down to page ids of the focused document only.
        if (Docs.All(d => d.Id != Current)) Current = Docs.FirstOrDefault()?.Id ?? 0;
        var d = CurrentDoc;
        var ids = d == null ? new HashSet<long>() : d.Pages.Select(p => p.Id).ToHashSet();
        Selected.RemoveWhere(id => !ids.Contains(id));
    }

    public static void Undo()
    {
        if (UndoStack.Count == 0) return;
        // The present state goes on the opposite stack before the swap, and remember is false so
        // Set doesn't push it again and clear redo.
        RedoStack.Push(Docs); Set(UndoStack.Pop(), remember: false);
    }

    public static void Redo()
    {
        if (RedoStack.Count == 0) return;
        UndoStack.Push(Docs); Set(RedoStack.Pop(), remember: false);
    }

    /// <summary>
    /// Closes every cached source and forgets the passwords, and undo history goes too, since old
    /// states point at the closed files.
    /// </summary>
    public static void Clear()
    {
        UndoStack.Clear(); RedoStack.Clear(); Selected.Clear();
        Docs = ImmutableList<Doc>.Empty;
        foreach (var s in Files.Values) s.Close();
        Files.Clear(); Passwords.Clear();
        Changed?.Invoke(); SelectionChanged?.Invoke();
    }

    public static void CloseFiles()
    {
        foreach (var s in Files.Values) s.Close();
    }

    // --- documents ---

    public static Doc FromFile(SourceFile s) => new(
        NewId(),
        Path.GetFileNameWithoutExtension(s.Path),
        Enumerable.Range(0, s.Info.Pages).Select(i => new PageItem(NewId(), s, i)).ToImmutableList(),
        s,
        Path.GetDirectoryName(s.Path) ?? "");

    public static void Add(IEnumerable<Doc> docs)
    {
        var list = docs.ToList();
        if (list.Count == 0) return;
        // The last added document takes the focus, and the selection is cleared before Set runs.
        Current = list[^1].Id; Selected.Clear();
        Set(Docs.AddRange(list));
    }

    public static void Close(long id)
    {
        var d = Find(id); if (d == null) return;
        Set(Docs.Remove(d));
    }

    public static void MoveDoc(long id, int to)
    {
        var d = Find(id); if (d == null) return;
        // The clamp is against the list with the document already removed, so an index past the
        // end puts it last.
        var list = Docs.Remove(d); Set(list.Insert(Math.Clamp(to, 0, list.Count), d));
    }

    public static void Rename(long id, string name)
    {
        var d = Find(id);
        // Names are stored trimmed, and a blank name or one that matches the current name after
        // trimming makes no undo step.
        if (d == null || name.Trim().Length == 0 || name.Trim() == d.Name) return;
        Set(Docs.Replace(d, d with { Name = name.Trim() }));
    }

    // --- selection and focus ---

    public static void Activate(long docId)
    {
        if (Current == docId) return;
        Current = docId; Selected.Clear();
        SelectionChanged?.Invoke();
    }

    /// <summary>Click, ctrl+click, shift+click: plain click selects just that page and moves the focus; the modifiers behave as in any file manager.</summary>
    public static void Click(long docId, long pageId, bool ctrl, bool shift)
    {
        // A click in another document moves the focus there and drops both the selection and the
        // shift anchor.
        if (Current != docId) { Current = docId; Selected.Clear(); _anchor = 0; }
        var d = Find(docId); if (d == null) return;
        // Shift with no anchor in this document falls through to ctrl or plain click handling.
        // Shift together with ctrl adds the range to the selection instead of replacing it.
        if (shift && d.Pages.Exists(p => p.Id == _anchor))
        {
            int a = d.Pages.FindIndex(p => p.Id == _anchor), b = d.Pages.FindIndex(p => p.Id == pageId);
            if (a >= 0 && b >= 0)
            {
                if (!ctrl) Selected.Clear();
                for (int i = Math.Min(a, b); i <= Math.Max(a, b); i++) Selected.Add(d.Pages[i].Id);
            }
        }
        else if (ctrl)
        { if (!Selected.Remove(pageId)) Selected.Add(pageId); _anchor = pageId; }
        else
        { Selected.Clear(); Selected.Add(pageId); _anchor = pageId; }
        SelectionChanged?.Invoke();
    }

    static long _anchor;

    public static void Select(long docId, IEnumerable<int> places)
    {
        var d = Find(docId); if (d == null) return;
        Current = docId; Selected.Clear();
        foreach (var i in places) if (i >= 0 && i < d.Pages.Count) Selected.Add(d.Pages[i].Id);
        // The anchor becomes the first selected page in document order, not the first place given.
        _anchor = Selected.Count > 0 ? d.Pages.First(p => Selected.Contains(p.Id)).Id : 0;
        SelectionChanged?.Invoke();
    }

    public static void SelectAll() { var d = CurrentDoc; if (d != null) Select(d.Id, Enumerable.Range(0, d.Pages.Count)); }
    public static void SelectNone() { Selected.Clear(); SelectionChanged?.Invoke(); }

    public static List<int> SelectedPlaces()
    {
        var d = CurrentDoc; var r = new List<int>();
        if (d == null) return r;
        for (int i = 0; i < d.Pages.Count; i++) if (Selected.Contains(d.Pages[i].Id)) r.Add(i);
        return r;
    }

    // --- edits on the selected pages, and on the set (between documents, blanks, duplicates, extraction) ---

    static void Replace(Doc doc, ImmutableList<PageItem> pages) =>
        Set(pages.Count == 0 ? Docs.Remove(doc) : Docs.Replace(doc, doc with { Pages = pages }));

    public static void Rotate(int degrees)
    {
        var d = CurrentDoc;
        if (d == null || Selected.Count == 0) return;
        // Keeps the rotation in 0..359 for negative turns as well. A page at 0 turned by -90 gives
        // (-90 % 360 + 360) % 360 = 270.
        Replace(d, d.Pages.Select(p => Selected.Contains(p.Id) ? p with { Rot = ((p.Rot + degrees) % 360 + 360) % 360 } : p).ToImmutableList());
    }

    public static void Delete()
    {
        var d = CurrentDoc;
        if (d == null || Selected.Count == 0) return;
        var rest = d.Pages.Where(p => !Selected.Contains(p.Id)).ToImmutableList();
        Selected.Clear(); Replace(d, rest);
    }

    public static void Duplicate()
    {
        var d = CurrentDoc;
        if (d == null || Selected.Count == 0) return;
        var insert = new List<PageItem>();
        var newIds = new List<long>();
        foreach (var p in d.Pages)
        {
            insert.Add(p);
            // Each copy is placed right after its original and gets a new id, and the copies
            // become the new selection.
            if (Selected.Contains(p.Id)) { var copy = p with { Id = NewId() }; insert.Add(copy); newIds.Add(copy.Id); }
        }
        Selected.Clear(); foreach (var id in newIds) Selected.Add(id);
        Replace(d, insert.ToImmutableList());
    }

    public static void InsertBlank(Func<PageItem, (double W, double H)> sizeOf)
    {
        var d = CurrentDoc;
        if (d == null) return;
        var places = SelectedPlaces();
        // The blank goes after the last selected page, or at the end when nothing is selected.
        int at = places.Count > 0 ? places[^1] + 1 : d.Pages.Count;
        // The size comes from the page just before the insertion point.
        var (w, h) = at > 0 ? sizeOf(d.Pages[at - 1]) : (595.276, 841.89); // A4 when nothing's here at all
        var blank = new PageItem(NewId(), null, 0, 0, w, h);
        Selected.Clear(); Selected.Add(blank.Id);
        Replace(d, d.Pages.Insert(at, blank));
    }

    public static void Extract()
    {
        var d = CurrentDoc;
        if (d == null || Selected.Count == 0) return;
        var pages = d.Pages.Where(p => Selected.Contains(p.Id)).ToList();
        string range = Pdf.Ranges.Describe(SelectedPlaces());
        // The new document has no Origin, so it never counts as Untouched, and it sits right after
        // the document it came from.
        var res = new Doc(NewId(),
            d.Name + " - pages " + range.Replace(", ", "+"),
            pages.Select(p => p with { Id = NewId() }).ToImmutableList(),
            null, d.Folder);
        Current = res.Id; Selected.Clear();
        Set(Docs.Insert(Docs.IndexOf(d) + 1, res));
    }

    /// <summary>Moves the selected pages of the active document to a place in another document, or to another place in the same one.</summary>
    public static void Move(long targetDoc, int index)
    {
        var from = CurrentDoc;                 // the document the drag started on
        var to = Find(targetDoc);
        if (from == null || to == null || Selected.Count == 0) return;
        var moving = from.Pages.Where(p => Selected.Contains(p.Id)).ToList();

        if (from.Id == to.Id)
        {
            // within one document, the indexes are shifted by what's leaving it, and it's allowed to end up
            // back where it was — that's a no-op and mustn't become an undo step.
            int before = from.Pages.Take(Math.Clamp(index, 0, from.Pages.Count)).Count(p => Selected.Contains(p.Id));
            var rest = from.Pages.Where(p => !Selected.Contains(p.Id)).ToList();
            int at = Math.Clamp(index - before, 0, rest.Count);
            rest.InsertRange(at, moving);
            // A drop back onto the same place leaves the order unchanged, and returning here keeps
            // it from becoming an undo step.
            if (rest.SequenceEqual(from.Pages)) return;
            Replace(from, rest.ToImmutableList());
            return;
        }

        var a = from.Pages.Where(p => !Selected.Contains(p.Id)).ToImmutableList();
        var b = to.Pages.InsertRange(Math.Clamp(index, 0, to.Pages.Count), moving);
        var docs = Docs.Replace(to, to with { Pages = b });
        // If every page of the source document moved out, that document is dropped instead of
        // being kept with no pages.
        docs = a.Count == 0 ? docs.Remove(from) : docs.Replace(from, @from with { Pages = a });
        // Current is set before Set, so Tidy keeps the moved pages selected in their new document
        // rather than clearing them.
        Current = to.Id;                       // the document they're going to is the place you meant to work on
        Set(docs);
    }

    public static void Append(long docId, IEnumerable<PageItem> pages)
    {
        var d = Find(docId); if (d != null) Replace(d, d.Pages.AddRange(pages));
    }

    /// <summary>Swap a document for a fresh read of its file, keeping its place in the set, its id and its name; this is not an undo step.</summary>
    public static void Reload(long docId, Core.SourceFile fresh)
    {
        var d = Find(docId); if (d == null) return;
        var loaded = FromFile(fresh) with { Id = d.Id, Name = d.Name };
        // This goes around Set on purpose, so neither stack changes. Snapshots on the stacks still
        // refer to the old pages.
        Docs = Docs.Replace(d, loaded);
        Tidy();
        Changed?.Invoke(); SelectionChanged?.Invoke();
    }

    /// <summary>What the engine is asked to print or build: each source file listed once, and the pages in the order they'll appear, with their rotation.</summary>
    public static Pdf.JobSpec Job(Doc doc, string action, IReadOnlyList<int>? places = null)
    {
        var job = new Pdf.JobSpec { Action = action, BaseName = doc.Name };
        var seen = new Dictionary<SourceFile, int>();
        // Places are indexes into doc.Pages and aren't range-checked here. Passing null prints
        // every page in order.
        foreach (int i in places ?? Enumerable.Range(0, doc.Pages.Count))
        {
            var p = doc.Pages[i];
            // An image page is tested before Src, so an image is never listed as a source. Pages
            // with no Src and no image are blanks that carry only their size.
            if (p.Image != null) { job.Pages.Add(new Pdf.PageRef { Image = p.Image, W = p.W, H = p.H, Rot = p.Rot }); continue; }
            if (p.Src == null) { job.Pages.Add(new Pdf.PageRef { W = p.W, H = p.H, Rot = p.Rot }); continue; }
            // Each SourceFile gets a source index the first time it appears, and later pages point
            // back to that index.
            if (!seen.TryGetValue(p.Src, out int s))
            {
                seen[p.Src] = s = job.Sources.Count;
                job.Sources.Add(new Pdf.SourceSpec { Path = p.Src.Path, Password = p.Src.Password });
            }
            job.Pages.Add(new Pdf.PageRef { Doc = s, Page = p.Index, Rot = p.Rot });
        }
        return job;
    }

    public static string Suggest(Doc doc, string suffix, string extension = ".pdf")
    {
        string dir = Directory.Exists(doc.Folder) ? doc.Folder : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        string name = Pdf.Engine.Clean(doc.Name + (suffix.Length > 0 ? " - " + suffix : ""));
        // When cleaning leaves nothing of the name, this fallback keeps the file name from being
        // only the extension.
        if (name.Length == 0) name = "document";
        return Pdf.Engine.Free(Path.Combine(dir, name + extension));
    }
}
