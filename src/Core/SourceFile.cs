/*
 * Holds one chosen PDF's path, password and info, and opens its reader only on the first use of
 * Reader, under a lock on the instance. If the open fails, a repaired copy is tried. Close
 * disposes the reader, so the next use of Reader opens it again.
 */
using Binder.Pdf;

namespace Binder.Core;

/// <summary>
/// One chosen PDF. The reader is opened only when something is actually drawn from it,
/// so listing thirty files does not open thirty readers.
/// </summary>
public sealed class SourceFile
{
    private PdfReader? _reader;
    private bool _failed;

    public SourceFile(string path, string? password, DocInfo info)
    {
        Path = path;
        Password = password;
        Info = info;
    }

    public string Path { get; }
    public string? Password { get; }
    public DocInfo Info { get; }
    public string Name => System.IO.Path.GetFileName(Path);

    public PdfReader? Reader
    {
        get
        {
            lock (this)
            {
                // A failed open is remembered, so later reads return null at once instead of
                // trying again.
                if (_reader is not null || _failed) return _reader;
                try { _reader = PdfReader.Open(Path, Password); }
                catch (Exception ex) when (ex is PdfException or IOException or UnauthorizedAccessException)
                {
                    try
                    {
                        // The repaired copy is opened with the same password, and only this second
                        // failure marks the file as failed.
                        _reader = PdfReader.Open(Binder.Pdf.Engine.RepairedCopy(Path, Password), Password);
                        Log.Write($"Preview of {Name}: drawn from a repaired copy ({ex.Message})");
                    }
                    catch (Exception ex2) when (ex2 is PdfException or IOException or UnauthorizedAccessException)
                    {
                        _failed = true; Log.Write($"Preview of {Name}: {ex2.Message}");
                    }
                }
                return _reader;
            }
        }
    }

    public void Close()
    {
        lock (this) { _reader?.Dispose(); _reader = null; }
    }
}
