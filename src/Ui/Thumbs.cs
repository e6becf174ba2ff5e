using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Binder.Core;
using Binder.Pdf;

namespace Binder.Ui
{
    /// <summary>
    /// Page pictures at the size they are drawn at. Each size gets its own cache entry within a memory budget.
    /// </summary>
    public static partial class Thumbs
    {
        /// <summary>
        /// Total bytes of the pictures held in Cache, counted against MaxBytes; reset to zero only
        /// together with clearing the cache.
        /// </summary>
        private static long _bytes;
        /// <summary>The memory budget for cached page pictures.</summary>
        private const long MaxBytes = 220 << 20;

        /// <summary>
        /// Source is the picture path, or the page's source when there is no picture; the size is
        /// already rounded, so near sizes share one entry.
        /// </summary>
        private readonly record struct Key(object Source, int Page, int Size);

        private static readonly Dictionary<Key, BitmapSource> Cache = new();
        private static readonly LinkedList<Key> Recent = new();
        /// <summary>
        /// Requests waiting for the background thread, oldest first; Pending holds the same keys so
        /// a page is never queued twice.
        /// </summary>
        private static readonly List<(Key Key, PageItem Item)> Queue = new();
        private static readonly HashSet<Key> Pending = new();
        private static readonly object Gate = new();
        private static readonly System.Threading.AutoResetEvent Wake = new(false);
        private static System.Threading.Thread? _thread;
        private static System.Windows.Threading.Dispatcher? _ui;
        private static bool _announced;

        /// <summary>Raised on the interface thread when new pictures are ready.</summary>
        public static event Action? Ready;

        /// <summary>
        /// A page with neither a picture nor a source falls back to one shared string, so all such
        /// pages with the same index and size share a key.
        /// </summary>
        private static Key KeyOf(PageItem item, int size)
            => new(item.Image ?? (object?)item.Src ?? "blank", item.Index, size);

        /// <summary>The picture if it is ready; otherwise null, and it is made in the background.</summary>
        public static BitmapSource? Get(PageItem item, int size)
        {
            if (item.IsBlank) return null;
            // Rounded up to a multiple of 60 and held to 60..3600, so 61 becomes 120 and 10
            // becomes 60; fewer distinct sizes mean fewer entries.
            size = Math.Clamp((size + 59) / 60 * 60, 60, 3600);
            var key = KeyOf(item, size);
            lock (Gate)
            {
                if (Cache.TryGetValue(key, out var bitmap)) return bitmap;
                if (Pending.Add(key))
                {
                    Queue.Add((key, item));
                    // Past 260 waiting requests the oldest is dropped and taken out of Pending
                    // too, so it can be asked for again later.
                    if (Queue.Count > 260) { Pending.Remove(Queue[0].Key); Queue.RemoveAt(0); }
                }
            }
            // Start and Wake are outside the lock so the thread can take Gate without waiting on
            // this caller.
            Start();
            Wake.Set();
            lock (Gate)
            {
                // A nearby size already on hand.
                foreach (var alternative in new[] { 60, 120, 180, 240, 300, 360, 480 })
                    if (Cache.TryGetValue(key with { Size = alternative }, out var other)) return other;
            }
            return null;
        }

        private static void Start()
        {
            if (_thread != null) return;
            // Taken from the calling thread, so the first Get must come from the interface thread
            // for Ready to be raised there.
            _ui = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            _thread = new System.Threading.Thread(Loop) { IsBackground = true, Name = "Thumbnails", Priority = System.Threading.ThreadPriority.BelowNormal };
            // WPF imaging objects are created on this thread, which needs a single-threaded
            // apartment.
            _thread.SetApartmentState(System.Threading.ApartmentState.STA);
            _thread.Start();
        }

        private static BitmapSource? Draw(PageItem item, int size)
        {
            if (item.Image != null)
            {
                // Decoded at the size it is shown at, and turned there: a 40 megapixel picture
                // must not be decoded in full and then shrunk and turned pixel by pixel.
                var probe = Pictures.Probe(item.Image);
                var loaded = new BitmapImage();
                loaded.BeginInit();
                loaded.CacheOption = BitmapCacheOption.OnLoad;
                loaded.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                loaded.UriSource = new Uri(item.Image);
                // When the picture is turned a quarter or three quarters, its stored height
                // becomes the drawn width, so height is the side limited instead.
                if (probe.Turns % 2 == 0) loaded.DecodePixelWidth = Math.Min(size, probe.Width);
                else loaded.DecodePixelHeight = Math.Min(size, probe.Width);
                loaded.EndInit();
                BitmapSource bitmap = loaded;
                if (probe.Turns != 0)
                    bitmap = new TransformedBitmap(loaded, new RotateTransform(90 * probe.Turns));
                // Frozen so the picture made on the background thread can be used on the interface
                // thread.
                bitmap.Freeze();
                return bitmap;
            }
            var reader = item.Src?.Reader;
            if (reader == null) return null;
            var (width, height) = reader.Size(item.Index);
            if (width < 1 || height < 1) return null;
            // The page is fitted to the width; a very tall page is capped at three times the size
            // in height, so a 100 by 1000 page at size 120 draws 36 by 360.
            var scale = size / width;
            if (height * scale > size * 3) scale = size * 3 / height;
            int w = Math.Max(1, (int)Math.Round(width * scale)), h = Math.Max(1, (int)Math.Round(height * scale));
            var pixels = reader.Render(item.Index, w, h, turns: 0);
            if (pixels == null) return null;
            // Four bytes per pixel, so each row is w * 4 bytes long.
            var image = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr32, null, pixels, w * 4);
            image.Freeze();
            return image;
        }

        /// <summary>The page's size as it will be drawn, for sizing the frame ahead of the picture.</summary>
        public static (double W, double H) SizeOf(PageItem item)
        {
            // Without a usable size, an A4 page in points is assumed.
            if (item.Image != null || item.IsBlank) return item.W > 1 && item.H > 1 ? (item.W, item.H) : (595.276, 841.89);
            return item.Src?.Reader?.Size(item.Index) ?? (595.276, 841.89);
        }

        /// <summary>Call when cached pictures may be out of date (a file rewritten, or reopened with a password); every picture is drawn again when next asked for.</summary>
        public static void Forget()
        {
            // Clears the whole cache, not only the entries of one document.
            lock (Gate) { Cache.Clear(); Recent.Clear(); Queue.Clear(); Pending.Clear(); _bytes = 0; }
        }
    }
}
