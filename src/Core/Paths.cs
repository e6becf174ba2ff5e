using System.IO;

namespace Binder.Core;

/// <summary>Where Binder keeps things on disk.</summary>
public static class Paths
{
    private static string? _override;

    /// <summary>A folder given with <c>--data</c> or in <c>BINDER_DATA_DIR</c> takes
    /// priority over the default. Settings, the history and the presets live in one
    /// SQLite file there.</summary>
    public static string DataDir =>
        _override
        ?? (Environment.GetEnvironmentVariable("BINDER_DATA_DIR")
            is string env && env.Length > 0 ? env
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Binder"));

    /// <summary>True when the data folder came from the override or the environment rather
    /// than the default AppData\Local\Binder.</summary>
    public static bool Overridden =>
        _override is not null || Environment.GetEnvironmentVariable("BINDER_DATA_DIR") is { Length: > 0 };

    /// <summary>Reads the <c>--data</c> folder the process was started with, so a
    /// portable install finds its own data rather than falling back to the
    /// machine-wide AppData\Local\Binder folder.</summary>
    public static void Init(string[] args)
    {
        var at = Array.IndexOf(args, "--data");
        // A trailing "--data" with no value, or an empty value, is ignored, and the default folder
        // is used.
        if (at >= 0 && at + 1 < args.Length && args[at + 1].Length > 0) _override = args[at + 1];
    }

    public static string DbFile => Path.Combine(DataDir, "binder.db");
    public static string LogFile => Path.Combine(DataDir, "binder.log");
    public static string LicenceDir => Path.Combine(DataDir, "Licence");

    /// <summary>Where incoming files are handed over.</summary>
    public static string InboxDir => Path.Combine(DataDir, "Inbox");

    /// <summary>Working files: previews, split output, and anything too big to keep in memory.</summary>
    public static string TempDir => Path.Combine(DataDir, "Temp");

    public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);

    /// <summary>Deletes leftover temp files.</summary>
    public static void EmptyTemp()
    {
        // Cleanup is best effort. A missing folder, a file still open, or a file with no access is
        // skipped, and the rest is still tried.
        try
        {
            if (!Directory.Exists(TempDir)) return;
            // Only the top level is cleared; subfolders under Temp are left alone.
            foreach (var file in Directory.GetFiles(TempDir))
            {
                try { File.Delete(file); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* still in use */ }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    public static string NewTemp(string extension)
    {
        // The folder is created on every call, because EmptyTemp or the user may have removed it.
        Directory.CreateDirectory(TempDir);
        // A random GUID name means parallel workers sharing the temp folder do not collide.
        return Path.Combine(TempDir, Guid.NewGuid().ToString("N") + extension);
    }
}

/// <summary>A small rolling log, started afresh once it passes about 2 MB.</summary>
public static class Log
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                Paths.EnsureDataDir();
                var info = new FileInfo(Paths.LogFile);
                // The log is deleted and started again, not trimmed, so the older entries are lost
                // when it passes the limit.
                if (info.Exists && info.Length > 2_000_000) info.Delete();
                File.AppendAllText(Paths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch { /* logging must never take the app down */ }
    }
}
