/*
 * Tests for Db. They cover the preset library and its built-ins, export and import of presets,
 * history with its CSV export, and settings. Several tests dispose one Db and open another to show
 * that a change is still there afterwards.
 */
using Binder.Core;
using Binder.Pdf;

namespace Binder.Tests;

[Collection("state")]
public sealed class DbTests : Fresh
{
    /// <summary>
    /// Joins each preset's id, name, built-in flag and options JSON, so two calls show whether an
    /// import changed anything at all.
    /// </summary>
    static string Library(Db db) =>
        string.Join("\n", db.Presets().Select(p => $"{p.Id} {p.Name} {p.BuiltIn} {p.Options.ToJson()}"));

    [Fact]
    public void Built_ins_are_seeded_once_and_a_deleted_one_stays_deleted()
    {
        using (var db = new Db())
        {
            // Sorting both sides makes the comparison ignore the order of the presets.
            Assert.Equal(Db.BuiltIn.Select(b => b.Name).Order(), db.Presets().Select(p => p.Name).Order());
            Assert.All(db.Presets(), p => Assert.True(p.BuiltIn));
            // The name is given with a leading space and other casing, and the test needs it to
            // find the "Remove metadata" built-in.
            db.DeletePreset(db.FindPreset(" remove METADATA")!.Id);
        }
        // A second Db shows that the deletion was stored and that the built-in was not seeded
        // again.
        using var again = new Db();
        Assert.Equal(Db.BuiltIn.Length - 1, again.Presets().Count);
        Assert.Null(again.FindPreset("Remove metadata"));
    }

    [Fact]
    public void The_library_exports_without_passwords_and_imports_back_once()
    {
        using var db = new Db();
        db.SavePreset("Mine", new PresetOptions { Tool = "protect", Protect = new ProtectSpec { Mode = "set", Open = "secret", Owner = "boss", AllowCopy = false } });
        string file = Path.Combine(Dir, "presets.json");
        // ExportPresets returns how many presets it wrote: every built-in plus "Mine".
        Assert.Equal(Db.BuiltIn.Length + 1, db.ExportPresets(file));
        string text = File.ReadAllText(file);
        Assert.DoesNotContain("secret", text);
        Assert.DoesNotContain("boss", text);

        db.DeletePreset(db.FindPreset("Mine")!.Id);
        var names = db.ImportPresets(file);
        Assert.Equal(Db.BuiltIn.Length + 1, names.Count);
        // AllowCopy false comes back after import, so the protect options other than the passwords
        // survive the round trip.
        Assert.False(db.FindPreset("Mine")!.Options.Protect!.AllowCopy);
        // Unchanged built-ins are left alone, so they stay built-in.
        Assert.Equal(Db.BuiltIn.Length, db.Presets().Count(p => p.BuiltIn));

        string once = Library(db);
        // A second import gives the same names and leaves the library unchanged, so no preset is
        // duplicated.
        Assert.Equal(names, db.ImportPresets(file));
        Assert.Equal(once, Library(db));
    }

    [Theory]
    [InlineData("name,size\nreport.pdf,3")]
    [InlineData("""{ "Kind": "something-else", "Version": 1, "Presets": [] }""")]
    public void A_file_that_is_not_a_presets_file_is_refused(string content)
    {
        using var db = new Db();
        string file = Path.Combine(Dir, "other.json");
        File.WriteAllText(file, content);
        Assert.Equal("That is not a Binder presets file.", Assert.Throws<InvalidDataException>(() => db.ImportPresets(file)).Message);
    }

    [Theory]
    [InlineData("oddeven")]
    [InlineData("bookmarks")]
    [InlineData("blank")]
    public void Each_split_mode_of_the_Split_page_has_its_own_summary(string mode) =>
        Assert.DoesNotContain("Split by " + mode, new PresetOptions { Tool = "split", Split = new SplitSpec { Mode = mode } }.Summary());

    [Fact]
    public void History_lists_newest_first_and_exports_quoted_csv_oldest_first()
    {
        using var db = new Db();
        // This input path holds a comma and quotes, which the CSV must quote and escape.
        db.AddHistory("Merge", ["/in/a, \"b\".pdf", "/in/c.pdf"], ["/out/merged.pdf"], 1000, 800, "/out", "");
        db.AddHistory("Split", ["/in/d.pdf"], [], 50, 0, "", "nothing written");

        var rows = db.History();
        // The entry added last comes first.
        Assert.Equal(new[] { "Split", "Merge" }, rows.Select(r => r.Action));
        Assert.Equal(new[] { "/in/a, \"b\".pdf", "/in/c.pdf" }, rows[1].Inputs);
        Assert.Equal((1000L, 800L, "/out"), (rows[1].BytesBefore, rows[1].BytesAfter, rows[1].Folder));
        // "/out" is still returned after the Split entry, whose folder is empty.
        Assert.Equal("/out", db.LastOutputFolder());

        string file = Path.Combine(Dir, "history.csv");
        Assert.Equal(2, db.ExportHistoryCsv(file));
        // The file starts with the UTF-8 byte order mark.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(file)[..3]);
        var lines = File.ReadAllText(file).Split("\r\n");
        // The date never holds a comma, so what follows the first comma is the rest of the row.
        Assert.Equal("\"Merge\",\"/in/a, \"\"b\"\".pdf; /in/c.pdf\",1000,800,\"/out\",\"merged.pdf\",\"\"", lines[1].Split(',', 2)[1]);
        Assert.Equal("\"Split\",\"/in/d.pdf\",50,0,\"\",\"\",\"nothing written\"", lines[2].Split(',', 2)[1]);
    }

    [Fact]
    public void Settings_are_saved_and_read_back()
    {
        using (var db = new Db())
        {
            Assert.Equal("system", db.LoadSettings().Theme);
            db.Change(s => { s.Theme = "dark"; s.ThumbSize = 220; });
        }
        using var again = new Db();
        var read = again.LoadSettings();
        // PicturePage was never changed, so it reads back as its default "A4".
        Assert.Equal(("dark", 220, "A4"), (read.Theme, read.ThumbSize, read.PicturePage));

        // A value that no longer reads as settings falls back to the defaults.
        again.SetState("settings", 5);
        // A plain number stored under "settings" cannot be read as settings.
        Assert.Equal("system", again.LoadSettings().Theme);
    }
}
