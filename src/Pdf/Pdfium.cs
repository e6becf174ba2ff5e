using System.Runtime.InteropServices;

namespace Binder.Pdf;

/// <summary>
/// PDF Print type.
/// </summary>
public enum Print
{
    /// <summary>
    /// Full printing quality
    /// </summary>
    Full,
    /// <summary>
    /// May discard some content, e.g. images, but must print at approximately the
    /// physical size of the content.
    /// </summary>
    Low,
    /// <summary>
    /// Not allowed.
    /// </summary>
    None,
}

/// <summary>
/// PDfium library imports.
/// </summary>
internal static class Pdfium
{
    /// <summary>
    /// Name of the dynamic link library.
    /// </summary>
    private const string L = "pdfium";

    /// <summary>
    /// Initializes the PDF library.
    /// </summary>
    [DllImport(L)]
    public static extern void FPDF_InitLibrary();

    /// <summary>
    /// Callback function that should return a block of data.
    /// </summary>
    /// <param name="param">From <see cref="FileAccess.Param"/>.</param>
    /// <param name="position">File position to read from.</param>
    /// <param name="buffer">Place to store bytes read.</param>
    /// <param name="size">Number of bytes to read.</param>
    /// <returns>0 on error otherwise 1 on success.</returns>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate int GetBlockFn(
        IntPtr param,
        uint position,
        byte* buffer,
        uint size
    );

    /// <summary>
    /// The file's length and the function that reads blocks of it.
    /// </summary>
    public struct FileAccess
    {
        /// <summary>
        /// Length of file.
        /// </summary>
        public uint FileLen;

        /// <summary>
        /// Function that gives data.
        /// </summary>
        public IntPtr GetBlock;

        /// <summary>
        /// Parameter to <see cref="GetBlock"/>.
        /// </summary>
        public IntPtr Param;
    }

    /// <summary>
    /// Loads a PDF document from a custom access handler.
    /// </summary>
    /// <param name="access">Handler of the PDF document.</param>
    /// <param name="password">Password of the PDF.</param>
    /// <returns>Handle to a document or 0 if a PDF document cannot be loaded.</returns>
    [DllImport(L)]
    public static extern unsafe IntPtr FPDF_LoadCustomDocument(
        FileAccess* access,
        byte[]? password
    );

    /// <summary>
    /// Gets last error.
    /// </summary>
    [DllImport(L)]
    public static extern uint FPDF_GetLastError();

    /// <summary>
    /// Closes a loaded PDF document.
    /// </summary>
    /// <param name="doc"> Handle to the loaded document.</param>
    [DllImport(L)]
    public static extern void FPDF_CloseDocument(IntPtr doc);

    /// <summary>
    /// Returns the number of pages in the document.
    /// </summary>
    /// <param name="doc"> Handle to document. Returned by FPDF_LoadDocument. </param>
    [DllImport(L)]
    public static extern int FPDF_GetPageCount(IntPtr doc);

    /// <summary>
    /// Page size.
    /// </summary>
    public struct SizeF
    {
        /// <summary>
        /// Width in points.
        /// </summary>
        public float Width;

        /// <summary>
        /// Height in points.
        /// </summary>
        public float Height;
    }

    /// <summary>
    /// Returns the size of the page at the given index without loading it.
    /// </summary>
    /// <param name="doc">Document.</param>
    /// <param name="index">Page number.</param>
    /// <param name="size">Size in points.</param>
    /// <returns>True on success, false otherwise.</returns>
    [DllImport(L)]
    public static extern int FPDF_GetPageSizeByIndexF(IntPtr doc, int index, out SizeF size);

    /// <summary>
    /// Loads a page of the document.
    /// </summary>
    /// <param name="doc">Handle to document. Returned by <see cref="FPDF_LoadCustomDocument"/>.</param>
    /// <param name="index">Page number.</param>
    /// <returns>Handle to a page, or NULL on an error.</returns>
    [DllImport(L)]
    public static extern IntPtr FPDF_LoadPage(IntPtr doc, int index);

    /// <summary>
    /// Closes the page.
    /// </summary>
    /// <param name="page">Handle to the loaded page.</param>
    [DllImport(L)]
    public static extern void FPDF_ClosePage(IntPtr page);

    /// <summary>
    /// Gets the width of the page.
    /// </summary>
    /// <param name="page">Handle to the loaded page.</param>
    /// <returns>Width in points.</returns>
    [DllImport(L)]
    public static extern float FPDF_GetPageWidthF(IntPtr page);

    /// <summary>
    /// Gets the height of the page.
    /// </summary>
    /// <param name="page">Handle to the loaded page.</param>
    /// <returns>Height in points.</returns>
    [DllImport(L)]
    public static extern float FPDF_GetPageHeightF(IntPtr page);

    /// <summary>
    /// Get the rotation of the page.
    /// </summary>
    /// <param name="page">Handle to the page. Returned by FPDF_LoadPage.</param>
    [DllImport(L)]
    public static extern int FPDFPage_GetRotation(IntPtr page);

    /// <summary>
    /// Create a device independent bitmap.
    /// </summary>
    /// <param name="width">Number of pixels wide.</param>
    /// <param name="height">Number of pixels.</param>
    /// <param name="format">1 = Gray, 2 = (24 BGR), 3 = (32 BGRx), 4 = (32 BGRA)</param>
    /// <param name="firstScan">Pointer to the first byte of the first line, or NULL to auto-allocate.</param>
    /// <param name="stride">Number of bytes for each scan line.</param>
    [DllImport(L)]
    public static extern IntPtr FPDFBitmap_CreateEx(
        int width,
        int height,
        int format,
        IntPtr firstScan,
        int stride
    );

    /// <summary>
    /// Paint on a bitmap.
    /// </summary>
    /// <param name="bitmap">The bitmap.</param>
    /// <param name="left">Left of rectangle.</param>
    /// <param name="top">Top of rectangle.</param>
    /// <param name="width">Width of rectangle.</param>
    /// <param name="height">Height of rectangle.</param>
    /// <param name="color">32-bit color to paint with.</param>
    [DllImport(L)]
    public static extern void FPDFBitmap_FillRect(
        IntPtr bitmap,
        int left,
        int top,
        int width,
        int height,
        uint color
    );

    /// <summary>
    /// Render contents of a page to a device independent bitmap.
    /// </summary>
    /// <param name="bitmap">Handle to the device independent bitmap.</param>
    /// <param name="page">Handle to the page.</param>
    /// <param name="x">Boundary left.</param>
    /// <param name="y">Boundary top.</param>
    /// <param name="width">Boundary width.</param>
    /// <param name="height">Boundary height.</param>
    /// <param name="rotate">Rotation.</param>
    /// <param name="flags">0 for normal display, or combination of flags.</param>
    [DllImport(L)]
    public static extern void FPDF_RenderPageBitmap(
        IntPtr bitmap,
        IntPtr page,
        int x,
        int y,
        int width,
        int height,
        int rotate,
        int flags
    );

    /// <summary>
    /// Destroys the bitmap and releases all resources allocated for that bitmap.
    /// </summary>
    [DllImport(L)]
    public static extern void FPDFBitmap_Destroy(IntPtr bitmap);

    /// <summary>
    /// Security handler revision.
    /// </summary>
    /// <param name="doc">Document.</param>
    /// <returns>Revision number, or -1 if not protected.</returns>
    [DllImport(L)]
    public static extern int FPDF_GetSecurityHandlerRevision(IntPtr doc);

    /// <summary>
    /// Page permissions.
    /// </summary>
    /// <param name="doc">Document.</param>
    /// <returns>Permissions, or 0xffffffff on error.</returns>
    [DllImport(L)]
    public static extern uint FPDF_GetDocPermissions(IntPtr doc);

    /// <summary>
    /// Gets PDF file version.
    /// </summary>
    /// <param name="doc">Doument.</param>
    /// <param name="version">Version storing number as 14, 15, 16, 17.</param>
    /// <returns>True if version was retrieved, false otherwise.</returns>
    [DllImport(L)]
    public static extern int FPDF_GetFileVersion(IntPtr doc, out int version);

    /// <summary>
    /// Retrieves the document's information.
    /// </summary>
    /// <param name="doc">Document.</param>
    /// <param name="tag">One of the key strings: Title, Author, Subject, Keywords, Creator, Producer, CreationDate, or ModDate.</param>
    /// <param name="buffer">It records the information.</param>
    /// <param name="length">Buffer length.</param>
    /// <returns>Number of bytes filled to the buffer.</returns>
    [DllImport(L)]
    public static extern uint FPDF_GetMetaText(IntPtr doc, byte[] tag, byte[] buffer, uint length);

    /// <summary>
    /// Gets the document's page label.
    /// </summary>
    /// <param name="doc">Document.</param>
    /// <param name="index">Index.</param>
    /// <param name="buffer">Result.</param>
    /// <param name="length">Buffer length.</param>
    /// <returns>Number of bytes of a given page of character array.</returns>
    [DllImport(L)]
    public static extern uint FPDF_GetPageLabel(IntPtr doc, int index, byte[] buffer, uint length);

    /// <summary>
    /// Gets the first child of a bookmark item, or the first top-level bookmark item of the document.
    /// </summary>
    /// <param name="doc">Document.</param>
    /// <param name="bookmark">Item, or null.</param>
    /// <returns>First bookmark item</returns>
    [DllImport(L)]
    public static extern IntPtr FPDFBookmark_GetFirstChild(IntPtr doc, IntPtr bookmark);

    /// <summary>
    /// Gets the next sibling of a bookmark item.
    /// </summary>
    /// <param name="doc">Document.</param>
    /// <param name="bookmark">Item.</param>
    /// <returns>Next bookmark item.</returns>
    [DllImport(L)]
    public static extern IntPtr FPDFBookmark_GetNextSibling(IntPtr doc, IntPtr bookmark);

    /// <summary>
    /// Gets the title of a bookmark.
    /// </summary>
    /// <param name="bookmark">Item.</param>
    /// <param name="buffer">Result.</param>
    /// <param name="length">Buffer length.</param>
    [DllImport(L)]
    public static extern uint FPDFBookmark_GetTitle(IntPtr bookmark, byte[] buffer, uint length);

    /// <summary>
    /// Gets the destination associated with a bookmark item.
    /// </summary>
    /// <param name="doc">Document.</param>
    /// <param name="bookmark">Item.</param>
    /// <returns>Dest.</returns>
    [DllImport(L)]
    public static extern IntPtr FPDFBookmark_GetDest(IntPtr doc, IntPtr bookmark);

    /// <summary>
    /// Gets the action associated with a bookmark item.
    /// </summary>
    /// <param name="bookmark">Item.</param>
    /// <returns>Action.</returns>
    [DllImport(L)]
    public static extern IntPtr FPDFBookmark_GetAction(IntPtr bookmark);

    /// <summary>
    /// Gets the destination associated with a PDF action.
    /// </summary>
    /// <param name="doc">Document.</param>
    /// <param name="action">Action.</param>
    /// <returns>Dest.</returns>
    [DllImport(L)]
    public static extern IntPtr FPDFAction_GetDest(IntPtr doc, IntPtr action);

    /// <summary>
    /// Gets the type of an action.
    /// </summary>
    /// <param name="action">Action.</param>
    [DllImport(L)]
    public static extern uint FPDFAction_GetType(IntPtr action);

    /// <summary>
    /// Gets the 0-based page index containing a specific dest.
    /// </summary>
    /// <param name="doc">Document.</param>
    /// <param name="dest">Dest.</param>
    [DllImport(L)]
    public static extern int FPDFDest_GetDestPageIndex(IntPtr doc, IntPtr dest);

    /// <summary>
    /// Enumerates all the link annotations in a page.
    /// </summary>
    /// <param name="page">Page.</param>
    /// <param name="start">Offset.</param>
    /// <param name="link">Link annotation.</param>
    /// <returns>True on success, false otherwise.</returns>
    [DllImport(L)]
    public static extern int FPDFLink_Enumerate(IntPtr page, ref int start, out IntPtr link);

    /// <summary>
    /// Gets the destination associated with a link.
    /// </summary>
    /// <param name="doc">Document.</param>
    /// <param name="link">Link.</param>
    /// <returns>Dest, or null.</returns>
    [DllImport(L)]
    public static extern IntPtr FPDFLink_GetDest(IntPtr doc, IntPtr link);

    /// <summary>
    /// Gets the action associated with a link.
    /// </summary>
    /// <param name="link">Link.</param>
    /// <returns>Action, or null.</returns>
    [DllImport(L)]
    public static extern IntPtr FPDFLink_GetAction(IntPtr link);

    /// <summary>
    /// Gets number of annotations in a page.
    /// </summary>
    /// <param name="page">Page.</param>
    /// <returns>Count.</returns>
    [DllImport(L)]
    public static extern int FPDFPage_GetAnnotCount(IntPtr page);

    /// <summary>
    /// Gets handle to an annotation.
    /// </summary>
    /// <param name="page">Page.</param>
    /// <param name="index">Index.</param>
    /// <returns>Annotation instance, or null.</returns>
    [DllImport(L)]
    public static extern IntPtr FPDFPage_GetAnnot(IntPtr page, int index);

    /// <summary>
    /// Gets the subtype of an annotation.
    /// </summary>
    /// <param name="annot">Annotation.</param>
    /// <returns>One of these: Unknown, Text, Link, FreeText, Line, Square, Circle,
    /// Polygon, Polyline, Highlight, Underline, Squiggly, StrikeOut, Stamp, Caret, 
    /// Ink, Popup, FileAttachment, Sound, Movie, Widget, Screen, PrinterMark, 
    /// TrapNet, Watermark, ThreeD, RichMedia, XFAWidget
    /// </returns>
    [DllImport(L)]
    public static extern int FPDFAnnot_GetSubtype(IntPtr annot);

    /// <summary>
    /// Gets a string value from a annotation's dictionary.
    /// </summary>
    /// <param name="annot">Handle to an annotation.</param>
    /// <param name="key">String value to be retrieved.</param>
    /// <param name="buffer">Buffer to receive the value.</param>
    /// <param name="length">Buffer length.</param>
    /// <returns>Number of bytes.</returns>
    [DllImport(L)]
    public static extern uint FPDFAnnot_GetStringValue(
        IntPtr annot,
        byte[] key,
        byte[] buffer,
        uint length
    );

    /// <summary>
    /// Closes an annotation. 
    /// </summary>
    /// <param name="annot">Annotation to be closed.</param>
    [DllImport(L)]
    public static extern void FPDFPage_CloseAnnot(IntPtr annot);

    /// <summary>
    /// Get number of embedded files in a document.
    /// </summary>
    /// <param name="doc">Document.</param>
    /// <returns>Number of embedded files.</returns>
    [DllImport(L)]
    public static extern int FPDFDoc_GetAttachmentCount(IntPtr doc);

    /// <summary>
    /// Gets an embedded attachment at index.
    /// </summary>
    /// <param name="doc">Document.</param>
    /// <param name="index">Index.</param>
    /// <returns>The handle of the attachment, or null.</returns>
    [DllImport(L)]
    public static extern IntPtr FPDFDoc_GetAttachment(IntPtr doc, int index);

    /// <summary>
    /// Gets the name of the attachment.
    /// </summary>
    /// <param name="attachment">Handle to an attachment.</param>
    /// <param name="buffer">Buffer to receive the file name. Can be null.</param>
    /// <param name="length">Buffer length.</param>
    /// <returns>Number of bytes.</returns>
    [DllImport(L)]
    public static extern uint FPDFAttachment_GetName(
        IntPtr attachment,
        byte[] buffer,
        uint length
    );

    /// <summary>
    /// Gets the number of signatures in a document.
    /// </summary>
    /// <param name="doc">Document.</param>
    /// <returns>Number of signatures.</returns>
    [DllImport(L)]
    public static extern int FPDF_GetSignatureCount(IntPtr doc);

    /// <summary>
    /// Determines if the document is marked as containing tagged content.
    /// </summary>
    /// <param name="doc">Document.</param>
    /// <returns>1 for tagged, 0 otherwise.</returns>
    [DllImport(L)]
    public static extern int FPDFCatalog_IsTagged(IntPtr doc);

    /// <summary>
    /// Gets the structure tree.
    /// </summary>
    /// <param name="page">Page.</param>
    /// <returns>Tree, or null.</returns>
    [DllImport(L)]
    public static extern IntPtr FPDF_StructTree_GetForPage(IntPtr page);

    /// <summary>
    /// Releases a structure tree.
    /// </summary>
    /// <param name="tree">Tree.</param>
    [DllImport(L)]
    public static extern void FPDF_StructTree_Close(IntPtr tree);

    /// <summary>
    /// Counts the number of children in a structure tree.
    /// </summary>
    /// <param name="tree">Tree</param>
    /// <returns>Count.</returns>
    [DllImport(L)]
    public static extern int FPDF_StructTree_CountChildren(IntPtr tree);

    /// <summary>
    /// Retrieves a child using the structure tree.
    /// </summary>
    /// <param name="tree">Structure tree.</param>
    /// <param name="index">Index.</param>
    /// <returns>Child.</returns>
    [DllImport(L)]
    public static extern IntPtr FPDF_StructTree_GetChildAtIndex(IntPtr tree, int index);

    /// <summary>
    /// Counts a structure element's children.
    /// </summary>
    /// <param name="element">Element.</param>
    /// <returns>Count.</returns>
    [DllImport(L)]
    public static extern int FPDF_StructElement_CountChildren(IntPtr element);

    /// <summary>
    /// Gets a child of a structure element.
    /// </summary>
    /// <param name="element">Element.</param>
    /// <param name="index">Index.</param>
    /// <returns>Child.</returns>
    [DllImport(L)]
    public static extern IntPtr FPDF_StructElement_GetChildAtIndex(IntPtr element, int index);

    /// <summary>
    /// Gets the alt text of an element in a structure tree.
    /// </summary>
    /// <param name="element">Element.</param>
    /// <param name="buffer">Array of bytes. COnsider setting to null to obtain length.</param>
    /// <param name="length">Buffer size in bytes.</param>
    /// <returns>Length.</returns>
    [DllImport(L)]
    public static extern uint FPDF_StructElement_GetAltText(
        IntPtr element,
        byte[]? buffer,
        uint length
    );

    /// <summary>
    /// Gets the element type.
    /// </summary>
    /// <param name="element">Element.</param>
    /// <param name="buffer">Buffer of null to get length.</param>
    /// <param name="length">Size of buffer in bytes.</param>
    /// <returns>Length</returns>
    [DllImport(L)]
    public static extern uint FPDF_StructElement_GetType(
        IntPtr element,
        byte[]? buffer,
        uint length
    );

    /// <summary>
    /// Gets the marked content Id.
    /// </summary>
    /// <param name="element">Element.</param>
    /// <returns>Id, or -1.</returns>
    [DllImport(L)]
    public static extern int FPDF_StructElement_GetMarkedContentID(IntPtr element);

    /// <summary>
    /// Gets the type of fields in the Form.
    /// </summary>
    /// <returns>One of these: None, AcroForm, XFAFull, XFAForeground, or Unknown</returns>
    [DllImport(L)]
    public static extern int FPDF_GetFormType(IntPtr doc);


    /// <summary>
    /// Prepares information about all characters in a page.
    /// </summary>
    /// <param name="page">Page.</param>
    /// <returns>Text handle.</returns>
    [DllImport(L)]
    public static extern IntPtr FPDFText_LoadPage(IntPtr page);

    /// <summary>
    /// Closes a loaded text page instance.
    /// </summary>
    /// <param name="textPage">Text page.</param>
    [DllImport(L)]
    public static extern void FPDFText_ClosePage(IntPtr textPage);

    /// <summary>
    /// Counts number of characters in a text page.
    /// </summary>
    /// <param name="textPage">Text page.</param>
    /// <returns>Count.</returns>
    [DllImport(L)]
    public static extern int FPDFText_CountChars(IntPtr textPage);

    /// <summary>
    /// Extract unicode text string of the page.
    /// </summary>
    /// <param name="textPage">Text page.</param>
    /// <param name="start">Start.</param>
    /// <param name="count">Count.</param>
    /// <param name="result">Result.</param>
    /// <returns>Length.</returns>
    [DllImport(L)]
    public static extern int FPDFText_GetText(IntPtr textPage, int start, int count, byte[] result);
}
