/*
 * Test helpers: Await blocks until a task finishes while pumping the Windows Forms message loop,
 * and SamePixels compares two bitmaps byte by byte as 32-bit ARGB. The four static delegate fields
 * share one shape: two bitmaps and a cancellation token in, a task yielding an integer out.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static partial class FeatureSelfTest
{
    private static Func<Bitmap, Bitmap, CancellationToken, Task<int>> overlaySearch;
    private static Func<Bitmap, Bitmap, CancellationToken, Task<int>> concurrentOverlaySearch;
    private static Func<Bitmap> baseLoad;
    private static Func<Bitmap, Bitmap, CancellationToken, Task<int>> productionOverlaySearch;

    private static void Await(Task task)
    {
        Stopwatch guard = Stopwatch.StartNew();
        while (!task.IsCompleted)
        {
            // Polls until the task is done; after 5000 ms it throws, and DoEvents lets
            // continuations posted to the UI thread run meanwhile.
            if (guard.ElapsedMilliseconds > 5000)
            {
                throw new TimeoutException("Synthetic async operation timed out");
            }
            Application.DoEvents();
            Thread.Sleep(1);
        }
        // GetResult rethrows the task's own exception, not an AggregateException, and throws if
        // the task was canceled.
        task.GetAwaiter().GetResult();
    }

    private static bool SamePixels(Bitmap first, Bitmap second)
    {
        // The rectangle comes from first alone, so second must be at least as large; any extra
        // area in second is never compared.
        Rectangle rect = new Rectangle(Point.Empty, first.Size);
        BitmapData a = first.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        BitmapData b = second.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            // A row holds Width*4 bytes, so reading each row at its Stride offset skips any
            // padding past the pixels.
            byte[] left = new byte[first.Width * 4];
            byte[] right = new byte[left.Length];
            for (int y = 0; y < first.Height; y++)
            {
                Marshal.Copy(IntPtr.Add(a.Scan0, y * a.Stride), left, 0, left.Length);
                Marshal.Copy(IntPtr.Add(b.Scan0, y * b.Stride), right, 0, right.Length);
                for (int i = 0; i < left.Length; i++)
                {
                    if (left[i] != right[i]) return false;
                }
            }
            return true;
        }
        finally
        {
            // Runs on every path, including the early false return, so both bitmaps are unlocked.
            first.UnlockBits(a);
            second.UnlockBits(b);
        }
    }
}
