/*
 * Exercises the static Work workspace through its public operations: test PDFs are built with
 * MakePdf and added the way the app adds them, then selected, rotated, moved, extracted,
 * duplicated or padded with blanks, and checked through undo and redo. Work is shared static
 * state, so the class sits in the "state" collection, and xUnit does not run it alongside other
 * classes in that collection. After an edit, assertions look the document up again by id through
 * Now rather than trusting the object returned at open.
 */
using Binder.Core;
using Binder.Pdf;

namespace Binder.Tests;

[Collection("state")]
public sealed class WorkTests : Fresh
{
    /// <summary>Opens a file into the workspace as AddPaths does.</summary>
    static Doc Add(string path, string? password = null)
    {
        var doc = Open(path, password);
        // Add returns the object it was given, not whatever Work now holds for that id.
        Work.Add([doc]);
        return doc;
    }

    /// <summary>
    /// Every test file has pages of 300 by 400, which the blank-page test relies on.
    /// </summary>
    Doc Open(string name, int pages) => Add(MakePdf(name, pages, 300, 400));

    /// <summary>
    /// The null-forgiving operator assumes the document is still open; once a document has been
    /// emptied, Find returns null.
    /// </summary>
    static Doc Now(Doc doc) => Work.Find(doc.Id)!;
    static IEnumerable<long> Ids(Doc doc) => Now(doc).Pages.Select(p => p.Id);

    [Fact]
    public void A_PDF_opens_a_protected_one_only_with_its_password_and_a_restricted_one_view_only()
    {
        var plain = Open("plain.pdf", 2);
        Assert.Equal(2, plain.Pages.Count);
        Assert.False(plain.ViewOnly);

        // With a user password set, Inspect rejects a wrong one with WrongPassword rather than
        // opening the file.
        string locked = MakePdf("locked.pdf", 1, options: new WriteOptions { UserPassword = "open", OwnerPassword = "owner" });
        // Flow.Open asks again on a wrong password, and keeps the one that opened the file.
        Assert.True(Assert.Throws<PdfException>(() => Engine.Inspect(locked, "wrong")).WrongPassword);
        var opened = Add(locked, "open");
        Assert.Equal("open", opened.Origin!.Password);
        Assert.Equal(1, opened.Origin.Reader?.PageCount);

        // Only a permissions password: it opens without asking, but view-only.
        var restricted = Add(MakePdf("restricted.pdf", 1, options: new WriteOptions { OwnerPassword = "owner", AllowCopy = false }));
        Assert.True(restricted.ViewOnly);
    }

    [Fact]
    public void Turning_left_from_0_gives_270_and_undo_and_redo_step_through_it()
    {
        var doc = Open("a.pdf", 2);
        Work.Select(doc.Id, [1]);
        Work.Rotate(-90);
        // A left turn of -90 from 0 comes out as 270, never as -90.
        Assert.Equal(new[] { 0, 270 }, Now(doc).Pages.Select(p => p.Rot));

        Work.Undo();
        Assert.True(Now(doc).Untouched);
        Assert.True(Work.CanRedo);
        Work.Redo();
        Assert.Equal(270, Now(doc).Pages[1].Rot);

        // A fresh edit after an undo drops what could have been redone.
        Work.Undo();
        Work.Select(doc.Id, [0]);
        Work.Rotate(90);
        Assert.False(Work.CanRedo);
    }

    [Fact]
    public void Pages_move_within_a_document_and_a_drop_on_their_own_place_is_no_undo_step()
    {
        var doc = Open("a.pdf", 4);
        var p = doc.Pages.Select(x => x.Id).ToArray();
        Work.Select(doc.Id, [0]);

        var before = Work.Docs;
        // Page 0 dropped at place 1 lands where it already is, so Docs keeps the very same
        // instance and no undo step is recorded.
        Work.Move(doc.Id, 1);
        Assert.Same(before, Work.Docs);

        // Place 3 counts positions before the move: page 0 goes in front of p[3], giving p1, p2,
        // p0, p3.
        Work.Move(doc.Id, 3);
        Assert.Equal(new[] { p[1], p[2], p[0], p[3] }, Ids(doc));
        Work.Undo();
        Assert.Equal(p, Ids(doc));
        // The only step left is the opening of the file.
        Work.Undo();
        Assert.Empty(Work.Docs);
    }

    [Fact]
    public void Pages_move_between_documents_and_an_emptied_document_goes()
    {
        var a = Open("a.pdf", 3);
        var b = Open("b.pdf", 2);
        var pa = a.Pages.Select(x => x.Id).ToArray();
        var pb = b.Pages.Select(x => x.Id).ToArray();

        Work.Select(a.Id, [0, 2]);
        // Pages 0 and 2 of a go in front of b's page at place 1, keeping their order.
        Work.Move(b.Id, 1);
        Assert.Equal(new[] { pa[1] }, Ids(a));
        Assert.Equal(new[] { pb[0], pa[0], pa[2], pb[1] }, Ids(b));
        // The moved pages stay selected in the document they went to.
        Assert.Equal(b.Id, Work.Current);
        Assert.Equal(new[] { 1, 2 }, Work.SelectedPlaces());

        Work.Select(a.Id, [0]);
        // A place past the end appends, and moving a's only remaining page leaves it empty, so it
        // is removed.
        Work.Move(b.Id, 99);
        Assert.Null(Work.Find(a.Id));
        Assert.Equal(pa[1], Now(b).Pages[^1].Id);

        // Each move is one undo step, and undoing the second brings the removed document back.
        Work.Undo(); Work.Undo();
        Assert.Equal(pa, Ids(a));
        Assert.Equal(pb, Ids(b));
    }

    [Fact]
    public void Extract_makes_a_new_document_after_the_one_it_came_from()
    {
        var a = Open("a.pdf", 4);
        var b = Open("b.pdf", 1);
        Work.Select(a.Id, [0, 2, 3]);
        Work.Extract();

        Assert.Equal(new[] { a.Id, Work.Current, b.Id }, Work.Docs.Select(d => d.Id));
        var made = Work.CurrentDoc!;
        // Places are shown 1-based, with the run 3 to 4 written as 3-4.
        Assert.Equal("a - pages 1+3-4", made.Name);
        Assert.Equal(new[] { 0, 2, 3 }, made.Pages.Select(p => p.Index));
        // The pages get new ids and a keeps all four pages, so extracting copies rather than
        // moves.
        Assert.Empty(made.Pages.Select(p => p.Id).Intersect(Ids(a)));
        Assert.Null(made.Origin);
        Assert.Equal(4, Now(a).Pages.Count);
    }

    [Fact]
    public void Duplicate_puts_each_copy_after_its_page_and_selects_the_copies()
    {
        var doc = Open("a.pdf", 3);
        Work.Select(doc.Id, [0, 2]);
        Work.Duplicate();

        var pages = Now(doc).Pages;
        // Places 0 and 2 become original, copy, 1, original, copy, so the copies sit at places 1
        // and 4.
        Assert.Equal(new[] { 0, 0, 1, 2, 2 }, pages.Select(p => p.Index));
        Assert.Equal(5, pages.Select(p => p.Id).Distinct().Count());
        Assert.Equal(new[] { 1, 4 }, Work.SelectedPlaces());

        // An anchor whose page was deleted is no anchor: Shift+click selects just the page clicked.
        Work.Click(doc.Id, pages[0].Id, ctrl: false, shift: false);
        Work.Delete();
        // pages was read before the delete, so pages[3] is the third original page, now at place
        // 2.
        Work.Click(doc.Id, pages[3].Id, ctrl: false, shift: true);
        Assert.Equal(new[] { 2 }, Work.SelectedPlaces());
    }

    [Fact]
    public void A_blank_goes_after_the_selection_in_the_size_of_the_page_before_it()
    {
        var doc = Open("a.pdf", 3);
        // As the window measures a page: the size read from its file.
        (double, double) SizeOf(PageItem p) => p.Src!.Reader!.Size(p.Index);

        Work.Select(doc.Id, [0]);
        Work.InsertBlank(SizeOf);
        var blank = Now(doc).Pages[1];
        Assert.True(blank.IsBlank);
        // The blank takes the 300 by 400 size of page 0, the page just before it.
        Assert.Equal((300.0, 400.0), (blank.W, blank.H));
        Assert.Equal(new[] { 1 }, Work.SelectedPlaces());

        // With nothing selected it goes at the end.
        Work.SelectNone();
        Work.InsertBlank(SizeOf);
        // The first blank stays at place 1, and the second is appended after the four pages.
        Assert.Equal(new[] { false, true, false, false, true }, Now(doc).Pages.Select(p => p.IsBlank));
    }
}
