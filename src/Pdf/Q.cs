namespace Binder.Pdf;

/// <summary>
/// One open PDF document. Owns the underlying <c>qpdf_data</c> handle and the
/// <see cref="O"/> handles issued from it.
///
/// Not thread-safe. One <see cref="Q"/> per document, one thread at a time.
/// <see cref="Q"/>, not <c>Pdf</c>: the library namespace is <c>Binder.Pdf</c>,
/// and inside it a class named <c>Pdf</c> shadows the namespace.
/// </summary>
public sealed class Q : IDisposable
{
    private IntPtr _q;

    /// <summary>The qpdf_progress_t delegate has to outlive the write call, or
    /// the callback pointer is dangling.</summary>
    private N.ProgressFn? _progress;

    /// <summary>Every handle issued, in order, so they can be released by mark.</summary>
    private readonly List<uint> _live = new();

    /// <summary>The file this document was read from. Empty for a document
    /// that does not come from a file.</summary>
    public string Path { get; private set; } = "";

    private Q()
    {
        _q = N.qpdf_init();
        // Errors and warnings are collected through Check and Drain instead of being printed by
        // the library.
        N.qpdf_silence_errors(_q);
        N.qpdf_set_suppress_warnings(_q, 1);
    }

    internal IntPtr P => _q;

    public static string LibraryVersion => N.S(N.qpdf_get_qpdf_version());

    /// <summary>Open a file, with the given password if there is one. A wrong
    /// password or a damaged file throws <see cref="PdfException"/>.</summary>
    public static Q Open(string path, string? password = null)
    {
        if (!File.Exists(path))
            throw new PdfException( $"{path} is no longer there.");

        // The password is tried as UTF-8, then as Latin-1 (ISO 8859-1) if it
        // has characters in that range outside ASCII.
        var candidates = new List<byte[]?>{ password == null ? null : N.Z(password) };
        // Only a password with a character between 128 and 255 gets a second, Latin-1 candidate;
        // characters outside that range cannot be encoded in Latin-1 anyway.
        if (password != null && password.Any(c => c > 127 && c < 256))
            candidates.Add(N.Z(password, System.Text.Encoding.Latin1));

        PdfException? firstError = null;
        foreach (byte[]? pw in candidates)
        {
            // Each attempt gets a fresh native handle, because a failed read leaves the previous
            // one unusable.
            var q = new Q { Path = path };
            try
            {
                q.Check(N.qpdf_read(q._q, N.Z(path), pw));
                // Pushing inherited attributes down to each page lets pages be copied or removed
                // later without losing a resource, box or rotation kept on a parent node.
                q.Check(N.qpdf_push_inherited_attributes_to_page(q._q));
                return q;
            }
            catch (PdfException ex)
            {
                q.Dispose();
                firstError = ex;
                // Only a wrong-password failure moves on to the next candidate; when every
                // candidate is a wrong password, the first candidate's error is thrown.
                if (!ex.WrongPassword) break;   // damaged file: a second try will not help
            }
        }
        throw firstError!;
    }

    /// <summary>An empty document. Has a catalog and a trailer and
    /// nothing else.</summary>
    public static Q Empty()
    {
        var q = new Q();
        q.Check(N.qpdf_empty_pdf(q._q));
        return q;
    }

    public void Dispose()
    {
        // qpdf_cleanup frees the native document and every object handle issued from it, so any O
        // still held is invalid afterwards; Dispose may be called more than once.
        if (_q != IntPtr.Zero) N.qpdf_cleanup(ref _q);
        _q = IntPtr.Zero;
    }

    /// <summary>Warnings qpdf reported for this document, at most 40.</summary>
    public List<string> Warnings { get; } = new();

    private void Drain()
    {
        // Warnings are drained on every check, even past the cap of 40, so they do not build up in
        // the native queue.
        while (N.qpdf_more_warnings(_q) != 0)
        {
            var text = N.S(N.qpdf_get_error_full_text(_q, N.qpdf_next_warning(_q)));
            if (Warnings.Count < 40) Warnings.Add(text);
        }
    }

    /// <summary>Check a qpdf return code; an error becomes a <see cref="PdfException"/>.</summary>
    internal void Check(int code)
    {
        Drain();
        // Bit 2 of the return code marks an error; a code with only warnings set still returns
        // normally.
        if ((code & 2) == 0) return;
        // An error bit without a stored error is still thrown, so failure is never silently
        // ignored.
        if (N.qpdf_has_error(_q) == 0)
            throw new PdfException("The PDF library reported an error it did not describe.");

        IntPtr e = N.qpdf_get_error(_q);
        throw new PdfException(N.S(N.qpdf_get_error_full_text(_q, e)), N.qpdf_get_error_code(_q, e));
    }

    public O ById(int id, int gen = 0) => Own(N.qpdf_get_object_by_id(_q, id, gen));

    /// <summary>The text of an error from an operation whose return code was 0.</summary>
    public string? TakeObjectError()
    {
        Drain();
        // Drain runs first so warnings queued by the same operation are not mistaken for its
        // error.
        return N.qpdf_has_error(_q) == 0 ? null : N.S(N.qpdf_get_error_full_text(_q, N.qpdf_get_error(_q)));
    }

    internal O Own(uint h) { _live.Add(h); return new O(this, h); }

    /// <summary>The number of handles issued so far; pass it to
    /// <see cref="Release"/> to free the ones issued after it.</summary>
    public int Mark() { return _live.Count; }

    /// <summary>Release every handle issued since <paramref name="mark"/>,
    /// except those in <paramref name="keep"/>.</summary>
    public void Release(int mark, params O[] keep)
    {
        // A mark at or past the current count leaves nothing to release.
        if (mark >= _live.Count) return;
        List<uint>? kept = null;
        for (int i = mark; i < _live.Count; i++)
        {
            uint h = _live[i];
            // A keep handle counts only if it belongs to this document, since handle numbers
            // repeat across documents.
            if (keep.Length != 0 && System.Array.Exists(keep, k => k.H == h && ReferenceEquals(k.Q, this)))
                (kept ??= new List<uint>()).Add(h);
            else
                N.qpdf_oh_release(_q, h);
        }
        // Kept handles move to the end of the list, so they are freed by any later Release whose
        // mark is below their new position.
        _live.RemoveRange(mark, _live.Count - mark);
        if (kept != null) _live.AddRange(kept);
    }

    public O Root => Own(N.qpdf_get_root(_q));
    public O Trailer => Own(N.qpdf_get_trailer(_q));
    public int PageCount => N.qpdf_get_num_pages(_q);
    public O Page(int index) => Own(N.qpdf_get_page_n(_q, (nuint)index));
    /// <summary>Resolve an object reference to which page it is, or -1.</summary>
    public int FindPage(int id, int gen = 0) => N.qpdf_find_page_by_id(_q, id, gen);

    public string Version => N.S(N.qpdf_get_pdf_version(_q));

    public bool Encrypted => N.qpdf_is_encrypted(_q) != 0;

    // qpdf's allow_* answer "yes" when there is no encryption at all, so they
    // say what the file asks for rather than what it gets.
    public bool AllowExtract => N.qpdf_allow_extract_all(_q) != 0;
    public bool AllowPrintLow => N.qpdf_allow_print_low_res(_q) != 0;
    public bool AllowPrintHigh => N.qpdf_allow_print_high_res(_q) != 0;
    public bool AllowAssembly => N.qpdf_allow_modify_assembly(_q) != 0;
    public bool AllowForm => N.qpdf_allow_modify_form(_q) != 0;
    public bool AllowAnnotate => N.qpdf_allow_modify_annotation(_q) != 0;
    public bool AllowModifyOther => N.qpdf_allow_modify_other(_q) != 0;

    // ---------- building objects ----------

    public O Null() => Own(N.qpdf_oh_new_null(_q));
    public O Bool(bool v) => Own(N.qpdf_oh_new_bool(_q, v ? 1 : 0));
    public O Int(long v) => Own(N.qpdf_oh_new_integer(_q, v));
    public O Real(double v) => Own(N.qpdf_oh_new_real_from_string(_q, N.Z(Num(v))));
    public O Name(string name) => Own(N.qpdf_oh_new_name(_q, N.Z(name)));
    public O Dict() => Own(N.qpdf_oh_new_dictionary(_q));
    public O Array() => Own(N.qpdf_oh_new_array(_q));
    public O Stream() => Own(N.qpdf_oh_new_stream(_q));

    /// <summary>Numbers in PDF syntax: no exponent notation, which qpdf's
    /// scanner will not read back. Periods always.</summary>
    public static string Num(double v) => double.IsNaN(v) || double.IsInfinity(v)
        ? "0"
        : v.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture) is { } s && s != "-0" ? s : "0";

    /// <summary>Parse a PDF object out of its text form.</summary>
    public O Parse(string text) => Own(N.qpdf_oh_parse(_q, N.Z(text)));

    /// <summary>A text string object from a .NET string, passed as UTF-8. An
    /// empty string still passes a one-byte buffer, with length 0.</summary>
    public O Text(string s)
    {
        byte[] b = System.Text.Encoding.UTF8.GetBytes(s);
        // A zero-length buffer is never passed to the native call; a one-byte buffer with length 0
        // stands in for it.
        return Own(N.qpdf_oh_new_binary_unicode_string(_q, b.Length == 0 ? new byte[1] : b, (nuint)b.Length));
    }

    /// <summary>Raw bytes as a string object, unchanged.</summary>
    public O Bytes(byte[] b) => Own(N.qpdf_oh_new_binary_string(_q, b.Length == 0 ? new byte[1] : b, (nuint)b.Length));

    /// <summary>/Rect [llx lly urx ury] with qpdf-safe rounding.</summary>
    public O Rect(double x0, double y0, double x1, double y1) =>
        Parse($"[{Num(x0)} {Num(y0)} {Num(x1)} {Num(y1)}]");

    /// <summary>Bring an object across from another document.</summary>
    public O Copy(Q from, O foreign) => Own(N.qpdf_oh_copy_foreign_object(_q, from._q, foreign.H));

    /// <summary>Append a page from another document.</summary>
    public void AddPage(Q from, O page)
    {
        Check(N.qpdf_add_page(_q, from._q, page.H, 0));
    }

    /// <summary>Remove a page by handle.</summary>
    public void RemovePage(O page) => Check(N.qpdf_remove_page(_q, page.H));

    /// <summary>Rebuild the cached page list after changing the page tree
    /// directly.</summary>
    public void RefreshPages() => Check(N.qpdf_update_all_pages_cache(_q));

    /// <summary>The id a new indirect object gets here - one past the highest
    /// in the document. The probe's handles are released again.</summary>
    public int MaxId()
    {
        int mark = Mark();
        // Making a fresh null indirect assigns the next free object id, which is what is read
        // here.
        O probe = Null().Indirect();
        int id = probe.Id;
        // Releasing frees the handles but the indirect object already created stays in the
        // document.
        Release(mark);
        return id;
    }

    public void Write(string path, WriteOptions o, Action<int>? progress = null)
    {
        Check(N.qpdf_init_write(_q, N.Z(path)));
        N.qpdf_set_object_stream_mode(_q, o.ObjectStreams ? N.qpdf_o_generate : N.qpdf_o_preserve);

        if (o.UserPassword != null || o.OwnerPassword != null)
        {
            // A missing user password becomes empty, and a missing or empty owner password takes
            // the user password instead.
            var user = o.UserPassword ?? "";
            var owner = string.IsNullOrEmpty(o.OwnerPassword) ? user : o.OwnerPassword;
            // AllowCopy and AllowEdit deny only when set to false; null counts as allowed.
            int extract = o.AllowCopy == false ? 0 : 1;
            int mod = o.AllowEdit == false ? 0 : 1;

            // Revisions 2, 3 and 4 take Latin-1 passwords; any other value, including none, writes
            // revision 6 with UTF-8 passwords.
            if (o.OldRevision == 2)
                N.qpdf_set_r2_encryption_parameters_insecure(_q, N.Z(user, System.Text.Encoding.Latin1), N.Z(owner, System.Text.Encoding.Latin1),
                    o.Print == Print.None ? 0 : 1, mod, extract, mod);
            else if (o.OldRevision == 3)
                N.qpdf_set_r3_encryption_parameters_insecure(_q, N.Z(user, System.Text.Encoding.Latin1), N.Z(owner, System.Text.Encoding.Latin1),
                    1, extract, mod, mod, mod, mod, (int)o.Print);
            else if (o.OldRevision == 4)
                N.qpdf_set_r4_encryption_parameters_insecure(_q, N.Z(user, System.Text.Encoding.Latin1), N.Z(owner, System.Text.Encoding.Latin1),
                    1, extract, mod, mod, mod, mod, (int)o.Print, 1, 1);
            else
                N.qpdf_set_r6_encryption_parameters2(_q, N.Z(user), N.Z(owner), 1,
                    extract, mod, mod, mod, mod, (int)o.Print, 1);
        }
        else if (o.KeepEncryption == false)
        {
            // Without new passwords, encryption is kept unless KeepEncryption is explicitly false.
            N.qpdf_set_preserve_encryption(_q, 0);
        }

        if (o.MinVersion is { Length: > 0 } ver) N.qpdf_set_minimum_pdf_version(_q, N.Z(ver));

        if (progress != null)
        {
            // The delegate is stored in a field so the garbage collector cannot collect it while
            // native code still holds its pointer.
            _progress = (percent, _) => progress(percent);
            N.qpdf_register_progress_reporter(_q, _progress, IntPtr.Zero);
        }

        Check(N.qpdf_write(_q));
        // Keeps the delegate reachable until the write has finished calling it.
        GC.KeepAlive(_progress);
    }
}

/// <summary>
/// A handle to an object inside a <see cref="Q"/>. Cheap to copy: one index
/// and a reference to the document that owns it. Objects stay owned by the
/// document - the handles this issues are released when it is disposed.
/// </summary>
public readonly struct O
{
    public readonly Q Q;
    public readonly uint H;

    public O(Q q, uint h) { Q = q; H = h; }

    private IntPtr P => Q.P;

    /// <summary>Null, but also the answer for a handle that was never set.
    /// qpdf distinguishes the two; almost nothing asked of one wants to know.</summary>
    public bool IsNull => N.qpdf_oh_is_null(P, H) != 0 || N.qpdf_oh_is_initialized(P, H) == 0;
    public bool IsDict => N.qpdf_oh_is_dictionary(P, H) != 0;
    public bool IsStream => N.qpdf_oh_is_stream(P, H) != 0;
    public bool HasKeys => IsDict || IsStream;
    public bool IsArray => N.qpdf_oh_is_array(P, H) != 0;
    public bool IsName => N.qpdf_oh_is_name(P, H) != 0;
    public bool IsString => N.qpdf_oh_is_string(P, H) != 0;
    public bool IsInt => N.qpdf_oh_is_integer(P, H) != 0;
    public bool IsReal => N.qpdf_oh_is_real(P, H) != 0;
    public bool IsNumber => N.qpdf_oh_is_number(P, H) != 0;
    public bool IsBool => N.qpdf_oh_is_bool(P, H) != 0;
    public bool IsIndirect => N.qpdf_oh_is_indirect(P, H) != 0;

    /// <summary>The indirect object number, or 0 for a direct object.</summary>
    public int Id => N.qpdf_oh_get_object_id(P, H);

    /// <summary>A stream's dictionary, or the object itself if it is not a
    /// stream.</summary>
    public O D => IsStream ? Q.Own(N.qpdf_oh_get_dict(P, H)) : this;

    /// <summary>Lookup by key. Dictionaries and streams only.</summary>
    public O this[string key]
    {
        get
        {
            var d = D;
            return d.IsDict ? Q.Own(N.qpdf_oh_get_key(P, d.H, N.Z(key))) : Q.Null();
        }
    }

    public bool Has(string key)
    {
        var d = D;
        return d.IsDict && N.qpdf_oh_has_key(P, d.H, N.Z(key)) != 0;
    }

    /// <summary>The keys of the dictionary, or of the stream's dictionary.</summary>
    public List<string> Keys
    {
        get
        {
            var list = new List<string>();
            var d = D;
            if (!d.IsDict) return list;
            N.qpdf_oh_begin_dict_key_iter(P, d.H);
            while (N.qpdf_oh_dict_more_keys(P) != 0) list.Add(N.S(N.qpdf_oh_dict_next_key(P)));
            return list;
        }
    }

    public int Count => IsArray ? N.qpdf_oh_get_array_n_items(P, H) : 0;
    public O At(int i) => Q.Own(N.qpdf_oh_get_array_item(P, H, i));
    public IEnumerable<O> Items
    {
        get
        {
            if (IsArray) { int n = Count; for (int i = 0; i < n; i++) yield return At(i); }
            else if (!IsNull) yield return this;
        }
    }

    /// <summary>The integer value; a real is truncated.</summary>
    public long Int(long otherwise = 0) => IsInt ? N.qpdf_oh_get_int_value(P, H) : IsReal ? (long)N.qpdf_oh_get_numeric_value(P, H) : otherwise;
    public double Num(double otherwise = 0) => IsNumber ? N.qpdf_oh_get_numeric_value(P, H) : otherwise;
    public bool Bool(bool otherwise = false) => IsBool ? N.qpdf_oh_get_bool_value(P, H) != 0 : otherwise;
    /// <summary>With the slash.</summary>
    public string Name => IsName ? N.S(N.qpdf_oh_get_name(P, H)) : "";
    /// <summary>Decoded as UTF-8.</summary>
    public string Text
    {
        get
        {
            if (!IsString) return "";
            IntPtr p = N.qpdf_oh_get_binary_utf8_value(P, H, out nuint len);
            return p == IntPtr.Zero || len == 0 ? "" : System.Runtime.InteropServices.Marshal.PtrToStringUTF8(p, (int)len)!;
        }
    }

    /// <summary>Raw bytes, all of them.</summary>
    public byte[] Bytes
    {
        get
        {
            if (!IsString) return Array.Empty<byte>();
            IntPtr p = N.qpdf_oh_get_binary_string_value(P, H, out nuint len);
            var b = new byte[(int)len];
            if (len > 0) System.Runtime.InteropServices.Marshal.Copy(p, b, 0, b.Length);
            return b;
        }
    }

    public string RealText => IsReal ? N.S(N.qpdf_oh_get_real_value(P, H)) : "";
    public string Unparse => N.S(N.qpdf_oh_unparse(P, H));
    public string UnparseResolved => N.S(N.qpdf_oh_unparse_resolved(P, H));

    // ---------- mutation ----------

    /// <summary>Set a key on the dictionary, or on the stream's dictionary.</summary>
    public O Set(string key, O value)
    {
        // On a stream the key goes into its dictionary.
        N.qpdf_oh_replace_key(P, D.H, N.Z(key), value.H);
        return this;
    }

    public O Set(string key, string name) => Set(key, Q.Name(name));
    public O Set(string key, long value) => Set(key, Q.Int(value));

    public void Remove(string key)
    {
        var d = D;
        if (d.IsDict) N.qpdf_oh_remove_key(P, d.H, N.Z(key));
    }

    public O Add(O item)
    {
        N.qpdf_oh_append_item(P, H, item.H);
        return this;
    }

    public void Insert(int at, O item) => N.qpdf_oh_insert_item(P, H, at, item.H);
    public void SetAt(int at, O item) => N.qpdf_oh_set_array_item(P, H, at, item.H);
    public void Erase(int at) => N.qpdf_oh_erase_item(P, H, at);

    // ---------- streams ----------

    /// <summary>Make this object indirect and return the handle to it.</summary>
    public O Indirect() => Q.Own(N.qpdf_make_indirect_object(P, H));

    /// <summary>Stream bytes, decoded up to <paramref name="level"/>.
    /// <paramref name="decoded"/> reports whether they were decoded.</summary>
    public unsafe byte[] Data(int level, out bool decoded)
    {
        Q.Check(N.qpdf_oh_get_stream_data(P, H, level, out int d, out IntPtr p, out nuint len));
        decoded = d != 0;
        var b = new byte[(long)len];
        if (len > 0) System.Runtime.InteropServices.Marshal.Copy(p, b, 0, b.Length);
        // The buffer belongs to the caller after the call and is freed once it is copied.
        if (p != IntPtr.Zero) System.Runtime.InteropServices.NativeMemory.Free((void*)p);
        return b;
    }

    public unsafe byte[] PageContent()
    {
        Q.Check(N.qpdf_oh_get_page_content_data(P, H, out IntPtr p, out nuint len));
        var b = new byte[(long)len];
        if (len > 0) System.Runtime.InteropServices.Marshal.Copy(p, b, 0, b.Length);
        if (p != IntPtr.Zero) System.Runtime.InteropServices.NativeMemory.Free((void*)p);
        return b;
    }

    /// <summary>Replace a stream's bytes, with an optional filter name and
    /// decode parms; both are null when not given.</summary>
    public void Replace(byte[] data, string? filter = null, O? parms = null)
    {
        // An empty body is passed as a one-byte buffer with length 0, as the native call needs a
        // real pointer.
        var body = data.Length == 0 ? new byte[1] : data;
        var bodyLen = (UIntPtr)data.Length;
        // A null filter or parms sets a PDF null object, which removes any existing filter or
        // parms.
        uint f = filter == null ? Q.Null().H : Q.Name(filter).H;
        uint p = parms == null ? Q.Null().H : parms.GetValueOrDefault().H;
        N.qpdf_oh_replace_stream_data(P, H, body, bodyLen, f, p);
    }
}
