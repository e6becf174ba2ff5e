/*
 * Turns picture files into PDF content: IsPicture filters paths by extension, Probe reports the
 * upright size and resolution of the first frame, and AddPage makes a one-picture page. Probe and
 * AddPage both use Turns to read the EXIF orientation as clockwise quarter turns. AddPage writes
 * the image data, a soft mask when needed, a content stream that draws the picture rotated and
 * fitted, and a page linking them.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Binder.Pdf;

public sealed record PictureInfo( int Width, int Height, double DpiX, double DpiY, int Turns );

public static class Pictures
{
    public static bool IsPicture( string path )
    {
        var x = Path.GetExtension( path ).ToLowerInvariant( );
        return x is ".jpg" or ".jpeg" or ".png";
    }

    public static PictureInfo Probe( string path )
    {
        using var s = File.OpenRead( path );
        // All reads happen before the stream closes at the method's end.
        var frame = BitmapDecoder.Create( s, BitmapCreateOptions.IgnoreColorProfile | BitmapCreateOptions.DelayCreation, BitmapCacheOption.None ).Frames[ 0 ];
        var turns = Turns( frame );
        var w = frame.PixelWidth;
        var h = frame.PixelHeight;
        // Resolutions of 1 or less are taken as 96.
        var dx = frame.DpiX > 1 ? frame.DpiX : 96;
        var dy = frame.DpiY > 1 ? frame.DpiY : 96;
        // Odd turns swap sizes and resolutions, so a 4000 by 3000 photo with orientation 6 reports
        // 3000 by 4000.
        return turns % 2 == 1 ? new( h, w, dy, dx, turns ) : new PictureInfo( w, h, dx, dy, turns );
    }

    private static int Turns( BitmapFrame frame )
    {
        // EXIF Orientation on the IFD root. Quarter turns clockwise.
        try
        {
            if ( frame.Metadata is BitmapMetadata meta )
            {
                var o = meta.GetQuery( "/app1/ifd/{ushort=274}" );
                // Orientation 6 gives one turn, 3 gives two and 8 gives three; any other value,
                // including the mirrored ones, gives 0.
                if ( o is ushort v ) return v switch { 6 => 1, 3 => 2, 8 => 3, _ => 0 };
            }
        }
        catch ( Exception ex ) when ( ex is NotSupportedException or InvalidOperationException or ArgumentException or IOException ) { }
        // A missing tag, or a failure of the listed kinds while reading it, counts as upright.
        return 0;
    }

    // One page per picture, the picture scaled to fit and centred.
    internal static void AddPage( Q dst, PageRef r )
    {
        string path = r.Image;
        if ( !File.Exists( path ) ) throw new PdfException( path + " is no longer there.", 0 );
        var bytes = File.ReadAllBytes( path );
        BitmapFrame frame;
        try
        {
            // Decoding from memory with OnLoad keeps the bytes at hand for the JPEG copy below.
            frame = BitmapDecoder.Create( new MemoryStream( bytes ), BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad ).Frames[ 0 ];
        }
        catch ( Exception ex ) when ( ex is NotSupportedException or FileFormatException or ArgumentException or IOException )
        {
            throw new PdfException( Path.GetFileName( path ) + " is not a picture Binder can read.", 0 );
        }
        int w = frame.PixelWidth, h = frame.PixelHeight, turns = Turns( frame );
        var img = dst.Stream( );
        img.Set( "/Type", "/XObject" ).Set( "/Subtype", "/Image" ).Set( "/Width", w ).Set( "/Height", h ).Set( "/BitsPerComponent", 8 );
        // JPEG is recognised by its FF D8 start marker, not by the extension.
        bool jpeg = bytes.Length > 3 && bytes[ 0 ] == 0xFF && bytes[ 1 ] == 0xD8;
        // Only gray and RGB JPEGs are copied; other JPEG formats fall through to raw pixels.
        if ( jpeg && ( frame.Format == PixelFormats.Gray8 || frame.Format == PixelFormats.Bgr24 || frame.Format == PixelFormats.Bgr32 || frame.Format == PixelFormats.Rgb24 ) )
        {
            // Copied through untouched.
            img.Set( "/ColorSpace", frame.Format == PixelFormats.Gray8 ? "/DeviceGray" : "/DeviceRGB" );
            img.Replace( bytes, "/DCTDecode", null );
        }
        else if ( frame.Format == PixelFormats.Gray8 || frame.Format == PixelFormats.Gray4 || frame.Format == PixelFormats.Gray2 || frame.Format == PixelFormats.BlackWhite )
        {
            // Expands 1, 2 and 4 bit gray to one byte per pixel, so the stride is w.
            var g = new FormatConvertedBitmap( frame, PixelFormats.Gray8, null, 0 );
            var px = new byte[ w * h ];
            g.CopyPixels( px, w, 0 );
            img.Set( "/ColorSpace", "/DeviceGray" );
            img.Replace( px, null, null );
        }
        else
        {
            var b = new FormatConvertedBitmap( frame, PixelFormats.Bgra32, null, 0 );
            var bgra = new byte[ w * h * 4 ];
            b.CopyPixels( bgra, w * 4, 0 );
            var rgb = new byte[ w * h * 3 ];
            var alpha = new byte[ w * h ];
            bool any = false;
            for ( int p = 0, q = 0, i = 0; i < alpha.Length; i++, p += 4, q += 3 )
            {
                // BGRA becomes RGB, with alpha split into its own plane.
                rgb[ q ] = bgra[ p + 2 ]; rgb[ q + 1 ] = bgra[ p + 1 ]; rgb[ q + 2 ] = bgra[ p ];
                alpha[ i ] = bgra[ p + 3 ];
                // One pixel below full alpha adds the soft mask; opaque pictures get none.
                if ( bgra[ p + 3 ] != 255 ) any = true;
            }
            img.Set( "/ColorSpace", "/DeviceRGB" );
            img.Replace( rgb, null, null );
            if ( any )
            {
                var mask = dst.Stream( );
                mask.Set( "/Type", "/XObject" ).Set( "/Subtype", "/Image" ).Set( "/Width", w ).Set( "/Height", h ).Set( "/BitsPerComponent", 8 ).Set( "/ColorSpace", "/DeviceGray" );
                mask.Replace( alpha, null, null );
                img.Set( "/SMask", mask );
            }
        }
        // The picture is fitted into the page's size if there is one, else into A4.
        double page_w = r.W >= 10 ? r.W : 595.276, page_h = r.H >= 10 ? r.H : 841.89;
        double pw = turns % 2 == 1 ? h : w, ph = turns % 2 == 1 ? w : h;
        // For a 1000 by 2000 picture on A4, s is about 0.421, giving 420.95 by 841.89 at x 87.17,
        // y 0.
        double s = Math.Min( page_w / pw, page_h / ph ), iw = pw * s, ih = ph * s, x = ( page_w - iw ) / 2, y = ( page_h - ih ) / 2;
        var cm = turns switch
        {
            1 => new Mx( 0, -ih, iw, 0, x, y + ih ),
            2 => new Mx( -iw, 0, 0, -ih, x + iw, y + ih ),
            3 => new Mx( 0, ih, -iw, 0, x + iw, y ),
            _ => new Mx( iw, 0, 0, ih, x, y )
        };
        var cs = dst.Stream( );
        cs.Replace( Encoding.ASCII.GetBytes( "q " + cm.Text + " cm /Im0 Do Q\n" ), null, null );
        var page = dst.Dict( );
        // The resource name /Im0 must match the name drawn in the content stream.
        page.Set( "/Type", "/Page" ).Set( "/MediaBox", dst.Rect( 0, 0, page_w, page_h ) ).Set( "/Resources", dst.Dict( ).Set( "/XObject", dst.Dict( ).Set( "/Im0", img ) ) ).Set( "/Contents", cs );
        dst.AddPage( dst, page.Indirect( ) );
    }
}
