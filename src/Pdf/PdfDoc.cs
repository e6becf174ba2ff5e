using F = Binder.Pdf.Pdfium;
using System.Linq;

namespace Binder.Pdf;

/// <summary>What a PDF says about itself, without rendering anything.</summary>
public sealed class DocInfo
{
    public string Path = "";
    public long Bytes;
    public string Version = "";
    public int Pages;

    public bool Encrypted;
    public bool OwnerAccess = true;
    public bool OpenPassword;

    public Print Print;
    public int Signatures;
    public int Attachments;
    public bool Tagged;
    public bool HasForm;
    public bool HasBookmarks;

    public bool AllowCopy = true;
    public bool AllowEdit = true;

    /// <summary>
    /// A document is restricted only when it is encrypted, was opened without owner access, and
    /// actually limits something.
    /// </summary>
    public bool Restricted => Encrypted && !OwnerAccess &&
                              (!AllowCopy || !AllowEdit || Print != Print.Full);

    // From the document's own fields. Empty strings if the file has none.
    public string Title = "";
    public string Author = "";
    public string Subject = "";
    public string Keywords = "";

    public bool Repaired;
}

/// <summary>
/// Reads one PDF through PDFium, read-only.
///
/// Every document is serialised behind <see cref="Gate"/>. PDFium is not
/// thread-safe, and jobs run on a background thread while the window
/// may be open on the same file.
/// </summary>
public sealed class PdfReader : System.IDisposable
{
    public static readonly object Gate = new();
    static bool _started;
    nint _doc;
    readonly System.IO.FileStream _file;
    readonly F.GetBlockFn _read;
    readonly unsafe F.FileAccess* _access;

    public int PageCount { get; }
    public string Path { get; }

    unsafe PdfReader(string path, System.IO.FileStream file, string? password)
    {
        Path = path;
        _file = file;

        // PDFium pulls blocks from the stream as it needs them, so the whole file is never held in memory.
        _read = new F.GetBlockFn(Read);
        _access = (F.FileAccess*)System.Runtime.InteropServices.Marshal.AllocHGlobal(sizeof(F.FileAccess));
        *_access = new F.FileAccess
        {
            FileLen = (uint)file.Length,
            GetBlock = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(_read),
            Param = System.IntPtr.Zero,
        };

        // PDFium gets only a pointer to the FileAccess block, so the block lives in unmanaged
        // memory for as long as the document is open, and the delegate stays in _read so its
        // function pointer is not collected. Both are released together in Dispose.
        _doc = F.FPDF_LoadCustomDocument(_access, password == null ? null : N.Z(password));

        // A password with accented letters may have been set in Latin-1 rather than UTF-8.
        if (_doc == 0 && password != null && password.Any(c => c > 127 && c < 256))
            _doc = F.FPDF_LoadCustomDocument(_access, N.Z(password, System.Text.Encoding.Latin1));

        if (_doc == 0)
        {
            // The error is read before anything else is released, because later calls may
            // overwrite it. 4 means a wrong password and 3 a bad format, and PdfException passes 4
            // on so callers can ask for the password again.
            uint error = F.FPDF_GetLastError();
            System.Runtime.InteropServices.Marshal.FreeHGlobal((nint)_access);
            file.Dispose();
            throw new PdfException(
                error == 4 ? "The password is not right for this file." :
                error == 3 ? "The file is not a PDF, or is too damaged to read." :
                $"The file could not be opened for viewing (reader error {error}).",
                error == 4 ? 4 : 5);
        }

        PageCount = F.FPDF_GetPageCount(_doc);
    }

    /// <summary>Opens a document, or throws PdfException explaining why not.</summary>
    public static PdfReader Open(string path, string? password = null)
    {
        lock (Gate)
        {
            if (!_started)
            {
                F.FPDF_InitLibrary();
                _started = true;
            }

            var file = new System.IO.FileStream(path, System.IO.FileMode.Open,
                System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite |
                System.IO.FileShare.Delete, 1, System.IO.FileOptions.RandomAccess);

            // FileAccess carries the length as a uint and Read gets positions as uint, so
            // 4294967295 bytes is the most this path can address.
            if (file.Length > uint.MaxValue)
            {
                file.Dispose();
                throw new PdfException("Files larger than 4 GB cannot be shown.", 5);
            }

            return new PdfReader(path, file, password);
        }
    }

    /// <summary>Fills PDFium's buffer from the file; 1 when it was filled, 0 when not.</summary>
    unsafe int Read(nint param, uint position, byte* buffer, uint size)
    {
        try
        {
            // PDFium may ask for blocks in any order, so each call seeks first. The stream was
            // opened with a one-byte buffer and RandomAccess for the same reason.
            _file.Position = position;
            var target = new System.Span<byte>(buffer, (int)size);
            int done = 0;
            while (done < target.Length)
            {
                int got = _file.Read(target[done..]);
                if (got <= 0) break;
                done += got;
            }
            // A short read counts as a failure. PDFium is never handed a partly filled block as if
            // it were whole.
            return done == target.Length ? 1 : 0;
        }
        catch (System.IO.IOException)
        {
            return 0;
        }
    }

    public unsafe void Dispose()
    {
        lock (Gate)
        {
            // Calling Dispose a second time does nothing, since _doc is zero after the first call.
            if (_doc == 0) return;

            F.FPDF_CloseDocument(_doc);
            _doc = 0;
            System.Runtime.InteropServices.Marshal.FreeHGlobal((nint)_access);
            _file.Dispose();
        }

        // This keeps the callback delegate reachable until the document is closed, because PDFium
        // may still call it while FPDF_CloseDocument runs.
        System.GC.KeepAlive(_read);
    }

    /// <summary>The size of a page in points, or A4 when it cannot be read.</summary>
    public (double W, double H) Size(int page)
    {
        lock (Gate)
        {
            // A page that cannot be measured is treated as roughly A4 in points, so callers can
            // still lay it out.
            if (_doc == 0 || F.FPDF_GetPageSizeByIndexF(_doc, page, out F.SizeF size) == 0)
                return (595, 842);
            return (size.Width, size.Height);
        }
    }

    /// <summary>
    /// Renders a page at width x height on white, turned by the given number of quarter turns.
    ///
    /// Returns BGRA, top row first. Both viewers want exactly that shape so
    /// the buffer can be handed straight to a WriteableBitmap.
    /// </summary>
    public unsafe byte[]? Render(int page, int width, int height, int turns = 0, bool annotations = true)
    {
        width = System.Math.Max(1, width);
        height = System.Math.Max(1, height);

        lock (Gate)
        {
            if (_doc == 0) return null;

            nint handle = F.FPDF_LoadPage(_doc, page);
            if (handle == 0) return null;

            // The buffer is 4 bytes per pixel with a stride of width * 4, matching the BGRA layout
            // of the PDFium bitmap. For example, 100 x 50 gives 20000 bytes.
            byte[] buffer = new byte[width * height * 4];
            try
            {
                fixed (byte* pixels = buffer)
                {
                    nint bitmap = F.FPDFBitmap_CreateEx(width, height, 4, (nint)pixels, width * 4);
                    if (bitmap == 0) return null;

                    // The page is filled with opaque white first, so transparent areas render as
                    // paper rather than black.
                    F.FPDFBitmap_FillRect(bitmap, 0, 0, width, height, 0xFFFFFFFF);
                    F.FPDF_RenderPageBitmap(bitmap, handle, 0, 0, width, height,
                        (turns % 4 + 4) % 4, annotations ? 1 : 0);
                    F.FPDFBitmap_Destroy(bitmap);
                }
            }
            finally
            {
                F.FPDF_ClosePage(handle);
            }

            return buffer;
        }
    }

    /// <summary>How much of a page is ink (dark pixels), as a fraction.
    /// Looks at a small rendering only.</summary>
    public double Ink(int page, int tolerance = 24)
    {
        var (pw, ph) = Size(page);
        // The longer side is scaled to about 110 pixels, with at least 8 on each side. An A4 page
        // of 595 x 842 points renders at about 77 x 110.
        double scale = 110.0 / System.Math.Max(pw, ph);
        int w = System.Math.Max(8, (int)(pw * scale));
        int h = System.Math.Max(8, (int)(ph * scale));

        var bgra = Render(page, w, h, 0, true);
        if (bgra == null) return 0;

        // The margins are left out.
        int m = w / 16, mH = h / 16, dark = 0, total = 0;
        for (int y = mH; y < h - mH; y++)
        for (int x = m; x < w - m; x++)
        {
            // BGRA, grey = the weighted mean, as the eye sees it.
            int i = (y * w + x) * 4;
            // The weights 11/59/30 apply to blue, green and red, which is why bgra[i] is
            // multiplied by 11. A pixel counts as ink when its grey is below 255 minus the
            // tolerance, which with the default of 24 means below 231.
            int g = (bgra[i] * 11 + bgra[i + 1] * 59 + bgra[i + 2] * 30) / 100;
            total++;
            if (g < 255 - tolerance) dark++;
        }

        return total == 0 ? 0 : (double)dark / total;
    }

    /// <summary>Reads a UTF-16 string from a PDFium call that is asked first for its length.</summary>
    static string Utf16(System.Func<byte[]?, uint, uint> get)
    {
        uint length = get(null, 0);
        // The length is in bytes and includes a two-byte UTF-16 terminator, so 2 or less means an
        // empty string.
        if (length <= 2) return "";

        var bytes = new byte[length];
        get(bytes, length);
        // The last two bytes are the terminator and are dropped.
        return System.Text.Encoding.Unicode.GetString(bytes, 0, (int)length - 2);
    }

    // --- Information about the document itself, not its pages ---

    public int EncryptionRevision
    {
        get { lock (Gate) return F.FPDF_GetSecurityHandlerRevision(_doc); }
    }

    public uint Permissions
    {
        get { lock (Gate) return F.FPDF_GetDocPermissions(_doc); }
    }

    public int Signatures
    {
        get { lock (Gate) return System.Math.Max(0, F.FPDF_GetSignatureCount(_doc)); }
    }

    public bool Tagged
    {
        get { lock (Gate) return F.FPDFCatalog_IsTagged(_doc) != 0; }
    }

    public bool HasForm
    {
        get { lock (Gate) return F.FPDF_GetFormType(_doc) > 0; }
    }

    public int Attachments
    {
        get { lock (Gate) return System.Math.Max(0, F.FPDFDoc_GetAttachmentCount(_doc)); }
    }

    public int FileVersion
    {
        get
        {
            lock (Gate)
                return F.FPDF_GetFileVersion(_doc, out int version) != 0 ? version : 0;
        }
    }

    public string Meta(string tag)
    {
        lock (Gate)
            return Utf16((b, n) => F.FPDF_GetMetaText(_doc, N.Z(tag), b, n));
    }

    public string Label(int page)
    {
        lock (Gate)
            return Utf16((b, n) => F.FPDF_GetPageLabel(_doc, page, b, n));
    }

    /// <summary>The name of each file attached to the document. Not the contents: their
    /// names are enough to say that a document carries some.</summary>
    public System.Collections.Generic.List<string> AttachmentNames()
    {
        var names = new System.Collections.Generic.List<string>();
        lock (Gate)
        {
            int count = F.FPDFDoc_GetAttachmentCount(_doc);
            for (int i = 0; i < count; i++)
            {
                nint attachment = F.FPDFDoc_GetAttachment(_doc, i);
                if (attachment != 0)
                    names.Add(Utf16((b, n) => F.FPDFAttachment_GetName(attachment, b, n)));
            }
        }
        return names;
    }

    /// <summary>The words on a page, for reading it aloud.</summary>
    public string Text(int page)
    {
        lock (Gate)
        {
            nint handle = F.FPDF_LoadPage(_doc, page);
            if (handle == 0) return "";

            try
            {
                nint text = F.FPDFText_LoadPage(handle);
                if (text == 0) return "";

                int chars = F.FPDFText_CountChars(text);
                string result = "";
                if (chars > 0)
                {
                    // One extra character of room is allowed for the terminator that
                    // FPDFText_GetText writes.
                    var bytes = new byte[(chars + 1) * 2];
                    int written = F.FPDFText_GetText(text, 0, chars, bytes);
                    // The count includes the closing null.
                    result = System.Text.Encoding.Unicode.GetString(bytes, 0, System.Math.Max(0, written - 1) * 2);
                }

                F.FPDFText_ClosePage(text);
                return result;
            }
            finally
            {
                F.FPDF_ClosePage(handle);
            }
        }
    }

    public int Rotation(int page)
    {
        lock (Gate)
        {
            nint handle = F.FPDF_LoadPage(_doc, page);
            if (handle == 0) return 0;

            int rotation = F.FPDFPage_GetRotation(handle);
            F.FPDF_ClosePage(handle);
            return rotation;
        }
    }

    /// <summary>The document's table of contents, in reading order, each entry with its depth.</summary>
    public System.Collections.Generic.List<ReadBookmark> Bookmarks()
    {
        var list = new System.Collections.Generic.List<ReadBookmark>();

        void Walk(nint parent, int depth)
        {
            // Guards against files whose outline loops or is absurdly large.
            if (depth > 40 || list.Count > 200000) return;

            nint item = F.FPDFBookmark_GetFirstChild(_doc, parent);
            while (item != 0 && list.Count <= 200000)
            {
                nint dest = F.FPDFBookmark_GetDest(_doc, item);
                // A bookmark can point at its page either directly or through a go-to action, and
                // both are tried. An entry with neither is given page -1.
                if (dest == 0)
                {
                    nint action = F.FPDFBookmark_GetAction(item);
                    if (action != 0) dest = F.FPDFAction_GetDest(_doc, action);
                }

                list.Add(new ReadBookmark(
                    Utf16((b, n) => F.FPDFBookmark_GetTitle(item, b, n)),
                    dest == 0 ? -1 : F.FPDFDest_GetDestPageIndex(_doc, dest),
                    depth));

                Walk(item, depth + 1);
                item = F.FPDFBookmark_GetNextSibling(_doc, item);
            }
        }

        lock (Gate)
            Walk(0, 0);

        return list;
    }

    /// <summary>The links on a page, each with the page it goes to (or -1), and whether it
    /// goes to an address.</summary>
    public System.Collections.Generic.List<ReadLink> Links(int page)
    {
        var links = new System.Collections.Generic.List<ReadLink>();
        lock (Gate)
        {
            nint handle = F.FPDF_LoadPage(_doc, page);
            if (handle == 0) return links;

            int position = 0;
            while (F.FPDFLink_Enumerate(handle, ref position, out nint link) != 0)
            {
                nint dest = F.FPDFLink_GetDest(_doc, link);
                bool isUri = false;
                // A link's own destination takes priority. Only when it has none is the action
                // consulted, both to flag a URI and to find a page.
                if (dest == 0)
                {
                    nint action = F.FPDFLink_GetAction(link);
                    if (action != 0)
                    {
                        // 3 is a URI action.
                        isUri = F.FPDFAction_GetType(action) == 3;
                        dest = F.FPDFAction_GetDest(_doc, action);
                    }
                }

                links.Add(new ReadLink(dest == 0 ? -1 : F.FPDFDest_GetDestPageIndex(_doc, dest), isUri));
            }

            F.FPDF_ClosePage(handle);
        }
        return links;
    }

    /// <summary>The notes on a page, as (kind, who, text), for reading aloud.</summary>
    public System.Collections.Generic.List<(int Kind, string Name, string Text)> Annotations(int page)
    {
        var notes = new System.Collections.Generic.List<(int Kind, string Name, string Text)>();
        lock (Gate)
        {
            nint handle = F.FPDF_LoadPage(_doc, page);
            if (handle == 0) return notes;

            int count = F.FPDFPage_GetAnnotCount(handle);
            for (int i = 0; i < count; i++)
            {
                nint annot = F.FPDFPage_GetAnnot(handle, i);
                if (annot == 0) continue;

                notes.Add((F.FPDFAnnot_GetSubtype(annot),
                    Utf16((b, n) => F.FPDFAnnot_GetStringValue(annot, N.Z("T"), b, n)),
                    Utf16((b, n) => F.FPDFAnnot_GetStringValue(annot, N.Z("Contents"), b, n))));
                F.FPDFPage_CloseAnnot(annot);
            }

            F.FPDF_ClosePage(handle);
        }
        return notes;
    }

    /// <summary>The logical structure of a page: (role, alt text) for each marked piece of it.</summary>
    public System.Collections.Generic.List<(string Role, string AltText)> TagsOn(int page)
    {
        var list = new System.Collections.Generic.List<(string Role, string AltText)>();

        void Walk(nint element, int depth)
        {
            // Depth is capped at 60 and the list at 5000 entries, which bounds deep or cyclic
            // structure trees.
            if (element == 0 || depth > 60 || list.Count > 5000) return;

            // Only elements tied to marked content are listed; pure grouping elements are walked
            // through but not reported.
            if (F.FPDF_StructElement_GetMarkedContentID(element) >= 0)
            {
                list.Add((Utf16((b, n) => F.FPDF_StructElement_GetType(element, b, n)),
                          Utf16((b, n) => F.FPDF_StructElement_GetAltText(element, b, n))));
            }

            int children = F.FPDF_StructElement_CountChildren(element);
            for (int k = 0; k < children; k++)
                Walk(F.FPDF_StructElement_GetChildAtIndex(element, k), depth + 1);
        }

        lock (Gate)
        {
            nint handle = F.FPDF_LoadPage(_doc, page);
            if (handle == 0) return list;

            nint tree = F.FPDF_StructTree_GetForPage(handle);
            if (tree != 0)
            {
                int count = F.FPDF_StructTree_CountChildren(tree);
                for (int i = 0; i < count; i++)
                    Walk(F.FPDF_StructTree_GetChildAtIndex(tree, i), 0);
                // The structure tree is closed before the page it was read from.
                F.FPDF_StructTree_Close(tree);
            }

            F.FPDF_ClosePage(handle);
        }
        return list;
    }
}

public sealed record ReadLink(int TargetPage, bool IsUri);

/// <summary>One entry in a document's table of contents.</summary>
public sealed record ReadBookmark(string Title, int Page, int Depth);

/// <summary>A failure with a reason a person can read, not a number.
/// Code is 4 for a wrong password, 5 for any other failure to open, 0 otherwise.</summary>
public sealed class PdfException : System.Exception
{
    /// <summary>
    /// Open uses 4 for a wrong password and 5 for any other failure to open.
    /// </summary>
    int _code;
    public PdfException(string message, int code = 0) : base(message) => _code = code;
    public int Code => _code;
    public bool WrongPassword => _code == 4;
}
