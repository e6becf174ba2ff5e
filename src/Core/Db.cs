using System.IO;
using Binder.Pdf;
using Microsoft.Data.Sqlite;

namespace Binder.Core;

/// <summary>The local database: a <c>state</c> key/value table (the settings and the
/// window position), the preset library, and the run history.</summary>
public sealed class Db : IDisposable
{
    private readonly SqliteConnection _c;
    private readonly object _gate = new();

    /// <summary>The presets every install starts with. They are marked built-in and the
    /// list is sorted built-ins first. The user's own presets live in the same table
    /// and obey the same rules.</summary>
    public static readonly (string Name, PresetOptions Options)[] BuiltIn =
    [
        ("Compress for email under 5 MB", new PresetOptions
        {
            Tool = "compress",
            Compress = new CompressSpec { Target = 5L << 20 },
        }),
        ("Compress, no visible change", new PresetOptions
        {
            Tool = "compress",
            Compress = new CompressSpec(),
        }),
        ("Smallest, for screen reading", new PresetOptions
        {
            Tool = "compress",
            Compress = new CompressSpec { Dpi = 96, Quality = 42 },
        }),
        ("Merge into one PDF", new PresetOptions { Tool = "merge", Merge = new MergeOptions() }),
        ("Split per page", new PresetOptions
        {
            Tool = "split",
            Split = new SplitSpec { Mode = "each", Pattern = "{name} - page {nn}" },
        }),
        ("Split into parts under 10 MB", new PresetOptions
        {
            Tool = "split",
            Split = new SplitSpec { Mode = "size", MaxBytes = 10L << 20 },
        }),
        ("Lock with password", new PresetOptions
        {
            Tool = "protect",
            Protect = new ProtectSpec { Mode = "set" },
        }),
        ("Remove metadata", new PresetOptions { Tool = "strip" }),
        ("Pages as PNG pictures", new PresetOptions { Tool = "images", Images = new ImagesSpec() }),
    ];

    public Db()
    {
        Paths.EnsureDataDir();
        _c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Paths.DbFile }.ToString());
        _c.Open();
        // WAL lets reads proceed while a write is in progress, and busy_timeout makes a locked
        // database wait up to five seconds before failing instead of failing at once.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;");
        // CREATE IF NOT EXISTS makes this safe to run on every start. The preset name is unique
        // without regard to case, so "Split" and "split" are one preset, which the upsert in
        // SavePreset depends on.
        Exec("""
            CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS presets (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL UNIQUE COLLATE NOCASE, options TEXT NOT NULL,
                builtin INTEGER NOT NULL DEFAULT 0, pinned INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS history (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, action TEXT NOT NULL, inputs TEXT NOT NULL, outputs TEXT NOT NULL,
                bytes_before INTEGER NOT NULL, bytes_after INTEGER NOT NULL, folder TEXT NOT NULL, note TEXT NOT NULL DEFAULT '');
            """);
        // The flag is set once seeding has run, not by checking whether the table is empty, so
        // built-ins the user deleted are not brought back on the next start.
        if (GetState<string>("presets-seeded") is null)
        {
            // Every preset is saved before the flag is written. If the process dies part way, the
            // next start seeds again, and the upsert turns that into a harmless rewrite.
            foreach (var (name, options) in BuiltIn) SavePreset(name, options, builtIn: true);
            SetState("presets-seeded", "1");
        }
    }

    public void Dispose() => _c.Dispose();

    private SqliteCommand Cmd(string sql, params (string Name, object? Value)[] args)
    {
        var command = _c.CreateCommand();
        command.CommandText = sql;
        // A null value is sent as DBNull, because SQLite parameters do not accept a C# null.
        foreach (var (name, value) in args) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    private void Exec(string sql, params (string Name, object? Value)[] args)
    {
        // One connection is shared, and every command on it runs under this lock, so callers on
        // different threads never interleave on it.
        lock (_gate)
        {
            using var command = Cmd(sql, args);
            command.ExecuteNonQuery();
        }
    }

    public void SetState<T>(string key, T value) =>
        Exec("INSERT INTO state (key, value) VALUES (@k, @v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            ("@k", key), ("@v", System.Text.Json.JsonSerializer.Serialize(value)));

    /// <summary>
    /// Both a missing key and a value that no longer deserializes into T come back as null, so
    /// callers fall back to defaults rather than failing on an old or damaged row.
    /// </summary>
    public T? GetState<T>(string key) where T : class
    {
        string? json;
        lock (_gate)
        {
            using var command = Cmd("SELECT value FROM state WHERE key = @k", ("@k", key));
            json = command.ExecuteScalar() as string;
        }
        if (json is null) return null;
        try { return System.Text.Json.JsonSerializer.Deserialize<T>(json); }
        catch { return null; }
    }

    public Settings LoadSettings() => GetState<Settings>("settings") ?? new Settings();
    public void SaveSettings(Settings s) => SetState("settings", s);

    /// <summary>
    /// This is load, change, save with no lock around the whole, so two concurrent Change calls can
    /// each overwrite the other's edit.
    /// </summary>
    public void Change(Action<Settings> change)
    {
        var settings = LoadSettings();
        change(settings);
        SaveSettings(settings);
    }

    public List<Preset> Presets()
    {
        var list = new List<Preset>();
        lock (_gate)
        {
            using var command = Cmd("SELECT id, name, options, builtin, pinned FROM presets ORDER BY builtin DESC, name COLLATE NOCASE");
            using var reader = command.ExecuteReader();
            while (reader.Read())
                list.Add(new Preset
                {
                    Id = reader.GetInt64(0),
                    Name = reader.GetString(1),
                    Options = PresetOptions.FromJson(reader.GetString(2)),
                    BuiltIn = reader.GetInt64(3) != 0,
                    Pinned = reader.GetInt64(4) != 0,
                });
        }
        return list;
    }

    /// <summary>
    /// This reads the whole table and matches in memory, ignoring case and trimming the name, the
    /// same way the table's NOCASE name and SavePreset's trim work.
    /// </summary>
    public Preset? FindPreset(string name) =>
        Presets().FirstOrDefault(p => p.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Saving under an existing name replaces it. A saved preset is a remembered
    /// setup, not a remembered file, so the passwords that ride in the options, the open
    /// one and the owner one alike, never persist.</summary>
    public void SavePreset(string name, PresetOptions options, bool builtIn = false)
    {
        // The passwords are cleared on the caller's own options object, not on a copy, so the
        // caller sees them gone after saving.
        if (options.Protect is not null) options.Protect.Open = options.Protect.Owner = null;
        // Saving under an existing name also overwrites the builtin flag, so a user preset saved
        // under a built-in's name stops being built-in.
        Exec("INSERT INTO presets (name, options, builtin) VALUES (@n, @o, @b) ON CONFLICT(name) DO UPDATE SET options = excluded.options, builtin = excluded.builtin",
            ("@n", name.Trim()), ("@o", options.ToJson()), ("@b", builtIn ? 1 : 0));
    }

    public void SetPinned(long id, bool pinned) =>
        Exec("UPDATE presets SET pinned = @p WHERE id = @i", ("@p", pinned ? 1 : 0), ("@i", id));

    public void DeletePreset(long id) => Exec("DELETE FROM presets WHERE id = @i", ("@i", id));

    private sealed record PresetFile(string Name, PresetOptions Options);
    private sealed record PresetBundle(string Kind, int Version, List<PresetFile> Presets);

    /// <summary>Writes the whole library to a file, so a setup can move to another
    /// machine. Returns how many presets were written.</summary>
    public int ExportPresets(string file)
    {
        // Options already had their passwords removed when they were saved, so the file carries
        // none.
        var all = Presets().Select(p => new PresetFile(p.Name, p.Options)).ToList();
        var json = System.Text.Json.JsonSerializer.Serialize(
            new PresetBundle("binder-presets", 1, all),
            new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            });
        File.WriteAllText(file, json, new System.Text.UTF8Encoding(false));
        return all.Count;
    }

    /// <summary>Adds a file's presets, returning what was written. A name the library
    /// already holds, with the same settings, is left alone: importing the same file
    /// twice changes nothing. A name that exists with different settings is put down
    /// too, because the file is what the person asked to bring in.</summary>
    public List<string> ImportPresets(string file)
    {
        PresetBundle? bundle;
        try { bundle = System.Text.Json.JsonSerializer.Deserialize<PresetBundle>(File.ReadAllText(file)); }
        catch (System.Text.Json.JsonException) { throw new InvalidDataException("That is not a Binder presets file."); }

        if (bundle is null || bundle.Kind != "binder-presets" || bundle.Presets is null)
            throw new InvalidDataException("That is not a Binder presets file.");

        var written = new List<string>();
        foreach (var p in bundle.Presets)
        {
            // Entries with no name or no options are skipped, not rejected, so one bad entry does
            // not fail the whole file.
            if (string.IsNullOrWhiteSpace(p.Name) || p.Options is null) continue;
            var existing = FindPreset(p.Name);
            // Settings are compared as serialized JSON, so the comparison depends on ToJson
            // writing the same fields in the same order every time.
            if (existing is not null && existing.Options.ToJson() == p.Options.ToJson())
            {
                // An unchanged preset still counts as written, so importing the same file twice
                // reports the same list.
                written.Add(p.Name.Trim());
                continue;
            }
            // Imported presets are always saved as user presets, even if the name matches a
            // built-in.
            SavePreset(p.Name, p.Options);
            written.Add(p.Name.Trim());
        }
        return written;
    }

    // --- history -------------------------------------------------------------

    public void AddHistory(string action, IEnumerable<string> inputs, IEnumerable<string> outputs,
                           long before, long after, string folder, string note) =>
        Exec("INSERT INTO history (ts, action, inputs, outputs, bytes_before, bytes_after, folder, note) VALUES (@t, @a, @i, @o, @b, @f, @d, @n)",
            ("@t", Fmt.Now), ("@a", action),
            ("@i", System.Text.Json.JsonSerializer.Serialize(inputs.ToList())),
            ("@o", System.Text.Json.JsonSerializer.Serialize(outputs.ToList())),
            ("@b", before), ("@f", after), ("@d", folder), ("@n", note));

    public List<HistoryRow> History(int limit = 500)
    {
        List<string> Names(string json)
        {
            // A damaged list reads as empty, so one bad row cannot stop the history from loading.
            try { return System.Text.Json.JsonSerializer.Deserialize<List<string>>(json) ?? []; }
            catch (System.Text.Json.JsonException) { return []; }
        }

        var list = new List<HistoryRow>();
        lock (_gate)
        {
            // The newest rows come first. A limit of 500 keeps the list the UI shows bounded.
            using var command = Cmd("SELECT id, ts, action, inputs, outputs, bytes_before, bytes_after, folder, note FROM history ORDER BY id DESC LIMIT @l",
                ("@l", limit));
            using var reader = command.ExecuteReader();
            while (reader.Read())
                list.Add(new HistoryRow
                {
                    Id = reader.GetInt64(0), Ts = reader.GetInt64(1), Action = reader.GetString(2),
                    Inputs = Names(reader.GetString(3)), Outputs = Names(reader.GetString(4)),
                    BytesBefore = reader.GetInt64(5), BytesAfter = reader.GetInt64(6),
                    Folder = reader.GetString(7), Note = reader.GetString(8),
                });
        }
        return list;
    }

    public long HistoryCount()
    {
        lock (_gate)
        {
            using var command = Cmd("SELECT count(*) FROM history");
            return (long)command.ExecuteScalar()!;
        }
    }

    /// <summary>The folder most recently written into, for "Open output folder" once the
    /// file being looked at has been renamed by later steps.</summary>
    public string LastOutputFolder()
    {
        lock (_gate)
        {
            using var command = Cmd("SELECT folder FROM history WHERE folder <> '' ORDER BY id DESC LIMIT 1");
            return command.ExecuteScalar() as string ?? "";
        }
    }

    public void DeleteHistory(long id) => Exec("DELETE FROM history WHERE id = @i", ("@i", id));
    public void ClearHistory() => Exec("DELETE FROM history");

    /// <summary>Writes the run history to a CSV file for a spreadsheet or an audit log.
    /// UTF-8 with a byte order mark, so Excel reads accented names as accented rather
    /// than as mojibake. Every field is quoted with doubled quotes inside, so a name
    /// holding a comma or a quote stays in its own column.</summary>
    public int ExportHistoryCsv(string file)
    {
        static string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";

        // A large limit reads effectively the whole history for the export.
        var rows = History(limit: 1_000_000);
        var csv = new System.Text.StringBuilder();
        csv.Append("Date,Action,Files,Size before (bytes),Size after (bytes),Output folder,Written,Note\r\n");
        // The history comes newest first; it is reversed so the CSV runs oldest to newest.
        foreach (var r in rows.AsEnumerable().Reverse())
        {
            // Times are stored as UTC seconds and shown in the machine's local time.
            csv.Append(Q(Fmt.Local(r.Ts).ToString("yyyy-MM-dd HH:mm:ss")))
               .Append(',').Append(Q(r.Action))
               .Append(',').Append(Q(string.Join("; ", r.Inputs)))
               .Append(',').Append(r.BytesBefore)
               .Append(',').Append(r.BytesAfter)
               .Append(',').Append(Q(r.Folder))
               .Append(',').Append(Q(string.Join("; ", r.Outputs.Select(Path.GetFileName))))
               .Append(',').Append(Q(r.Note))
               .Append("\r\n");
        }
        // The argument true writes the byte order mark described in the summary above.
        File.WriteAllText(file, csv.ToString(), new System.Text.UTF8Encoding(true));
        // The count is of every exported row, which is every history row up to the limit.
        return rows.Count;
    }
}
