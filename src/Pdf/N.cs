using System.Runtime.InteropServices;
using System.Text;

namespace Binder.Pdf;

/// <summary>
/// qpdf library imports (the C API of qpdf-c.h), with the helpers that turn
/// strings into and out of C strings. Handles are <c>qpdf_data</c> = IntPtr and
/// <c>qpdf_oh</c> = uint.
/// </summary>
internal static class N
{
    /// <summary>
    /// Name of the shared library: qpdf.dll on Windows, libqpdf.so elsewhere.
    /// </summary>
    private const string L = "qpdf";

    /// <summary>qpdf_object_stream_e: keep the file's object streams, or make new ones.</summary>
    public const int qpdf_o_preserve = 1, qpdf_o_generate = 2;

    /// <summary>Called while a file is written, with the percentage done.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ProgressFn(int percent, IntPtr data);

    /// <summary>A NUL-terminated UTF-8 string from the library, or "" for none.</summary>
    public static string S(IntPtr p) => p == IntPtr.Zero ? "" : Marshal.PtrToStringUTF8(p) ?? "";

    /// <summary>A string as NUL-terminated bytes, UTF-8 unless another encoding is given.</summary>
    public static byte[] Z(string s, Encoding? encoding = null)
    {
        var e = encoding ?? Encoding.UTF8;
        var b = new byte[e.GetByteCount(s) + 1];
        e.GetBytes(s, 0, s.Length, b, 0);
        return b;
    }

    [DllImport(L)]
    public static extern IntPtr qpdf_init();
    [DllImport(L)]
    public static extern void qpdf_cleanup(ref IntPtr qpdf);
    [DllImport(L)]
    public static extern void qpdf_silence_errors(IntPtr qpdf);
    [DllImport(L)]
    public static extern void qpdf_set_suppress_warnings(IntPtr qpdf, int value);
    [DllImport(L)]
    public static extern IntPtr qpdf_get_qpdf_version();
    [DllImport(L)]
    public static extern int qpdf_read(IntPtr qpdf, byte[] filename, byte[]? password);
    [DllImport(L)]
    public static extern int qpdf_push_inherited_attributes_to_page(IntPtr qpdf);
    [DllImport(L)]
    public static extern int qpdf_empty_pdf(IntPtr qpdf);
    [DllImport(L)]
    public static extern int qpdf_more_warnings(IntPtr qpdf);
    [DllImport(L)]
    public static extern IntPtr qpdf_next_warning(IntPtr qpdf);
    [DllImport(L)]
    public static extern IntPtr qpdf_get_error_full_text(IntPtr qpdf, IntPtr error);
    [DllImport(L)]
    public static extern int qpdf_has_error(IntPtr qpdf);
    [DllImport(L)]
    public static extern IntPtr qpdf_get_error(IntPtr qpdf);
    [DllImport(L)]
    public static extern int qpdf_get_error_code(IntPtr qpdf, IntPtr error);
    [DllImport(L)]
    public static extern uint qpdf_get_object_by_id(IntPtr qpdf, int objid, int generation);
    [DllImport(L)]
    public static extern void qpdf_oh_release(IntPtr qpdf, uint oh);
    [DllImport(L)]
    public static extern uint qpdf_get_root(IntPtr qpdf);
    [DllImport(L)]
    public static extern uint qpdf_get_trailer(IntPtr qpdf);
    [DllImport(L)]
    public static extern int qpdf_get_num_pages(IntPtr qpdf);
    [DllImport(L)]
    public static extern uint qpdf_get_page_n(IntPtr qpdf, nuint zero_based_index);
    [DllImport(L)]
    public static extern int qpdf_find_page_by_id(IntPtr qpdf, int objid, int generation);
    [DllImport(L)]
    public static extern IntPtr qpdf_get_pdf_version(IntPtr qpdf);
    [DllImport(L)]
    public static extern int qpdf_is_encrypted(IntPtr qpdf);
    [DllImport(L)]
    public static extern int qpdf_allow_extract_all(IntPtr qpdf);
    [DllImport(L)]
    public static extern int qpdf_allow_print_low_res(IntPtr qpdf);
    [DllImport(L)]
    public static extern int qpdf_allow_print_high_res(IntPtr qpdf);
    [DllImport(L)]
    public static extern int qpdf_allow_modify_assembly(IntPtr qpdf);
    [DllImport(L)]
    public static extern int qpdf_allow_modify_form(IntPtr qpdf);
    [DllImport(L)]
    public static extern int qpdf_allow_modify_annotation(IntPtr qpdf);
    [DllImport(L)]
    public static extern int qpdf_allow_modify_other(IntPtr qpdf);
    [DllImport(L)]
    public static extern uint qpdf_oh_new_null(IntPtr qpdf);
    [DllImport(L)]
    public static extern uint qpdf_oh_new_bool(IntPtr qpdf, int value);
    [DllImport(L)]
    public static extern uint qpdf_oh_new_integer(IntPtr qpdf, long value);
    [DllImport(L)]
    public static extern uint qpdf_oh_new_real_from_string(IntPtr qpdf, byte[] value);
    [DllImport(L)]
    public static extern uint qpdf_oh_new_name(IntPtr qpdf, byte[] name);
    [DllImport(L)]
    public static extern uint qpdf_oh_new_dictionary(IntPtr qpdf);
    [DllImport(L)]
    public static extern uint qpdf_oh_new_array(IntPtr qpdf);
    [DllImport(L)]
    public static extern uint qpdf_oh_new_stream(IntPtr qpdf);
    [DllImport(L)]
    public static extern uint qpdf_oh_parse(IntPtr qpdf, byte[] object_str);
    [DllImport(L)]
    public static extern uint qpdf_oh_new_binary_unicode_string(IntPtr qpdf, byte[] utf8_str, nuint length);
    [DllImport(L)]
    public static extern uint qpdf_oh_new_binary_string(IntPtr qpdf, byte[] str, nuint length);
    [DllImport(L)]
    public static extern uint qpdf_oh_copy_foreign_object(IntPtr qpdf, IntPtr other_qpdf, uint foreign_oh);
    [DllImport(L)]
    public static extern int qpdf_add_page(IntPtr qpdf, IntPtr newpage_qpdf, uint newpage, int first);
    [DllImport(L)]
    public static extern int qpdf_remove_page(IntPtr qpdf, uint page);
    [DllImport(L)]
    public static extern int qpdf_update_all_pages_cache(IntPtr qpdf);
    [DllImport(L)]
    public static extern int qpdf_init_write(IntPtr qpdf, byte[] filename);
    [DllImport(L)]
    public static extern void qpdf_set_object_stream_mode(IntPtr qpdf, int mode);
    [DllImport(L)]
    public static extern void qpdf_set_r2_encryption_parameters_insecure(IntPtr qpdf, byte[] user_password, byte[] owner_password, int allow_print, int allow_modify, int allow_extract, int allow_annotate);
    [DllImport(L)]
    public static extern void qpdf_set_r3_encryption_parameters_insecure(IntPtr qpdf, byte[] user_password, byte[] owner_password, int allow_accessibility, int allow_extract, int allow_assemble, int allow_annotate_and_form, int allow_form_filling, int allow_modify_other, int print);
    [DllImport(L)]
    public static extern void qpdf_set_r4_encryption_parameters_insecure(IntPtr qpdf, byte[] user_password, byte[] owner_password, int allow_accessibility, int allow_extract, int allow_assemble, int allow_annotate_and_form, int allow_form_filling, int allow_modify_other, int print, int encrypt_metadata, int use_aes);
    [DllImport(L)]
    public static extern void qpdf_set_r6_encryption_parameters2(IntPtr qpdf, byte[] user_password, byte[] owner_password, int allow_accessibility, int allow_extract, int allow_assemble, int allow_annotate_and_form, int allow_form_filling, int allow_modify_other, int print, int encrypt_metadata);
    [DllImport(L)]
    public static extern void qpdf_set_preserve_encryption(IntPtr qpdf, int value);
    [DllImport(L)]
    public static extern void qpdf_set_minimum_pdf_version(IntPtr qpdf, byte[] version);
    [DllImport(L)]
    public static extern void qpdf_register_progress_reporter(IntPtr qpdf, ProgressFn report_progress, IntPtr data);
    [DllImport(L)]
    public static extern int qpdf_write(IntPtr qpdf);
    [DllImport(L)]
    public static extern int qpdf_oh_is_null(IntPtr qpdf, uint oh);
    [DllImport(L)]
    public static extern int qpdf_oh_is_initialized(IntPtr qpdf, uint oh);
    [DllImport(L)]
    public static extern int qpdf_oh_is_dictionary(IntPtr qpdf, uint oh);
    [DllImport(L)]
    public static extern int qpdf_oh_is_stream(IntPtr qpdf, uint oh);
    [DllImport(L)]
    public static extern int qpdf_oh_is_array(IntPtr qpdf, uint oh);
    [DllImport(L)]
    public static extern int qpdf_oh_is_name(IntPtr qpdf, uint oh);
    [DllImport(L)]
    public static extern int qpdf_oh_is_string(IntPtr qpdf, uint oh);
    [DllImport(L)]
    public static extern int qpdf_oh_is_integer(IntPtr qpdf, uint oh);
    [DllImport(L)]
    public static extern int qpdf_oh_is_real(IntPtr qpdf, uint oh);
    [DllImport(L)]
    public static extern int qpdf_oh_is_number(IntPtr qpdf, uint oh);
    [DllImport(L)]
    public static extern int qpdf_oh_is_bool(IntPtr qpdf, uint oh);
    [DllImport(L)]
    public static extern int qpdf_oh_is_indirect(IntPtr qpdf, uint oh);
    [DllImport(L)]
    public static extern int qpdf_oh_get_object_id(IntPtr qpdf, uint oh);
    [DllImport(L)]
    public static extern uint qpdf_oh_get_dict(IntPtr qpdf, uint oh);
    [DllImport(L)]
    public static extern uint qpdf_oh_get_key(IntPtr qpdf, uint oh, byte[] key);
    [DllImport(L)]
    public static extern int qpdf_oh_has_key(IntPtr qpdf, uint oh, byte[] key);
    [DllImport(L)]
    public static extern void qpdf_oh_begin_dict_key_iter(IntPtr qpdf, uint dict);
    [DllImport(L)]
    public static extern int qpdf_oh_dict_more_keys(IntPtr qpdf);
    [DllImport(L)]
    public static extern IntPtr qpdf_oh_dict_next_key(IntPtr qpdf);
    [DllImport(L)]
    public static extern int qpdf_oh_get_array_n_items(IntPtr qpdf, uint oh);
    [DllImport(L)]
    public static extern uint qpdf_oh_get_array_item(IntPtr qpdf, uint oh, int n);
    [DllImport(L)]
    public static extern long qpdf_oh_get_int_value(IntPtr qpdf, uint oh);
    [DllImport(L)]
    public static extern double qpdf_oh_get_numeric_value(IntPtr qpdf, uint oh);
    [DllImport(L)]
    public static extern int qpdf_oh_get_bool_value(IntPtr qpdf, uint oh);
    [DllImport(L)]
    public static extern IntPtr qpdf_oh_get_name(IntPtr qpdf, uint oh);
    [DllImport(L)]
    public static extern IntPtr qpdf_oh_get_binary_utf8_value(IntPtr qpdf, uint oh, out nuint length);
    [DllImport(L)]
    public static extern IntPtr qpdf_oh_get_binary_string_value(IntPtr qpdf, uint oh, out nuint length);
    [DllImport(L)]
    public static extern IntPtr qpdf_oh_get_real_value(IntPtr qpdf, uint oh);
    [DllImport(L)]
    public static extern IntPtr qpdf_oh_unparse(IntPtr qpdf, uint oh);
    [DllImport(L)]
    public static extern IntPtr qpdf_oh_unparse_resolved(IntPtr qpdf, uint oh);
    [DllImport(L)]
    public static extern void qpdf_oh_replace_key(IntPtr qpdf, uint oh, byte[] key, uint item);
    [DllImport(L)]
    public static extern void qpdf_oh_remove_key(IntPtr qpdf, uint oh, byte[] key);
    [DllImport(L)]
    public static extern void qpdf_oh_append_item(IntPtr qpdf, uint oh, uint item);
    [DllImport(L)]
    public static extern void qpdf_oh_insert_item(IntPtr qpdf, uint oh, int at, uint item);
    [DllImport(L)]
    public static extern void qpdf_oh_set_array_item(IntPtr qpdf, uint oh, int at, uint item);
    [DllImport(L)]
    public static extern void qpdf_oh_erase_item(IntPtr qpdf, uint oh, int at);
    [DllImport(L)]
    public static extern uint qpdf_make_indirect_object(IntPtr qpdf, uint oh);
    [DllImport(L)]
    public static extern int qpdf_oh_get_stream_data(IntPtr qpdf, uint stream_oh, int decode_level, out int filtered, out IntPtr bufp, out nuint len);
    [DllImport(L)]
    public static extern int qpdf_oh_get_page_content_data(IntPtr qpdf, uint page_oh, out IntPtr bufp, out nuint len);
    [DllImport(L)]
    public static extern void qpdf_oh_replace_stream_data(IntPtr qpdf, uint stream_oh, byte[] buf, nuint len, uint filter, uint decode_parms);
}
