using System.Windows.Media.Imaging;
using Binder.Core;

namespace Binder.Ui
{
    public static partial class Thumbs
    {
        /// <summary>
        /// The background thread: sleeps until Get wakes it, then draws the waiting requests
        /// oldest first, keeps each picture, and tells the interface thread.
        /// </summary>
        private static void Loop()
        {
            while (true)
            {
                Wake.WaitOne();
                while (true)
                {
                    Key key; PageItem item;
                    lock (Gate)
                    {
                        if (Queue.Count == 0) break;
                        (key, item) = Queue[0];
                        // The key stays in Pending while it is drawn, so Get does not queue it again.
                        Queue.RemoveAt(0);
                    }
                    BitmapSource? bitmap;
                    // Drawing is outside the lock, so the interface thread is never held up by it.
                    try { bitmap = Draw(item, key.Size); }
                    catch (Exception ex) when (ex is NotSupportedException or FileFormatException or IOException or UnauthorizedAccessException or ArgumentException)
                    { bitmap = null; }
                    lock (Gate)
                    {
                        // A page that cannot be drawn keeps its key in Pending, so it is not tried
                        // again on every redraw; Forget lets it be asked for afresh.
                        if (bitmap == null) continue;
                        // Gone from Pending means Forget ran during the draw: the picture may show
                        // what the file held before, so it is dropped.
                        if (!Pending.Remove(key)) continue;
                        Cache[key] = bitmap;
                        Recent.AddLast(key);
                        _bytes += Bytes(bitmap);
                        // The oldest pictures go first until the total is back within the budget;
                        // the one just made always stays.
                        while (_bytes > MaxBytes && Recent.First!.Value != key)
                        {
                            _bytes -= Bytes(Cache[Recent.First.Value]);
                            Cache.Remove(Recent.First.Value);
                            Recent.RemoveFirst();
                        }
                        // One announcement waits on the interface thread at a time: pictures made
                        // before it runs are announced together.
                        if (_announced) continue;
                        _announced = true;
                    }
                    _ui!.BeginInvoke(() =>
                    {
                        lock (Gate) _announced = false;
                        Ready?.Invoke();
                    }, System.Windows.Threading.DispatcherPriority.Background);
                }
            }
        }

        private static long Bytes(BitmapSource b) => (long)b.PixelWidth * b.PixelHeight * ((b.Format.BitsPerPixel + 7) / 8);
    }
}
