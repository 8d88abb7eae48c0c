/*
 * Collects desktop window rectangles and finds the one under a point. Snapshot walks top-level
 * windows through EnumWindows and skips hidden and minimized ones, and any for which the Cloaked
 * query succeeds with a nonzero value. Where available it uses the FrameBounds result instead of
 * GetWindowRect, clips each rectangle to the desktop and stores it relative to the desktop's
 * origin. At returns the first stored rectangle, clipped to a viewport, that contains the point.
 * The order Snapshot records therefore decides which of two overlapping windows wins.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Tesseract;

internal static class CaptureSnap
{
    private delegate bool EnumerateWindow(IntPtr window, IntPtr state);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumerateWindow callback, IntPtr state);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);
    [StructLayout(LayoutKind.Sequential)] private struct NativeRect { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr window, out NativeRect rectangle);
    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
    private static extern int FrameBounds(IntPtr window, int attribute, out NativeRect rectangle, int size);
    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
    private static extern int Cloaked(IntPtr window, int attribute, out int value, int size);

    internal static Rectangle[] Snapshot(Rectangle desktop)
    {
        // Test mode throws here rather than returning an empty array.
        if (PasteApp.testing) throw new InvalidOperationException("Synthetic tests cannot enumerate desktop windows");
        var windows = new System.Collections.Generic.List<Rectangle>();
        EnumWindows(delegate(IntPtr window, IntPtr state)
        {
            if (!IsWindowVisible(window) || IsIconic(window)) return true;
            try
            {
                int cloaked;
                // The Cloaked result counts only when the query itself returns 0; a failed query
                // or a missing DLL keeps the window.
                if (Cloaked(window, 14, out cloaked, 4) == 0 && cloaked != 0) return true;
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            NativeRect native;
            if (!GetWindowRect(window, out native)) return true;
            NativeRect frame;
            // frame replaces the GetWindowRect result only on success; otherwise the plain window
            // rectangle is kept.
            try { if (FrameBounds(window, 9, out frame, Marshal.SizeOf(typeof(NativeRect))) == 0) native = frame; }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            Rectangle visible = Rectangle.Intersect(desktop, Rectangle.FromLTRB(native.Left, native.Top, native.Right, native.Bottom));
            // Windows whose visible part is under 8 pixels in either dimension are dropped.
            // Coordinates become desktop-relative, e.g. desktop at (-1920,0) and a window at
            // (-1800,100) store (120,100).
            if (visible.Width >= 8 && visible.Height >= 8)
                windows.Add(new Rectangle(visible.X - desktop.X, visible.Y - desktop.Y, visible.Width, visible.Height));
            // Returning false stops EnumWindows, so at most 512 rectangles are collected.
            return windows.Count < 512;
        }, IntPtr.Zero);
        return windows.ToArray();
    }

    internal static Rectangle At(Rectangle[] windows, Point point, Rectangle viewport)
    {
        // A null list yields Rectangle.Empty, as does a point that lies inside no window.
        if (windows == null) return Rectangle.Empty;
        foreach (var window in windows)
        {
            var visible = Rectangle.Intersect(window, viewport);
            // The same 8-pixel minimum is applied again after clipping to the viewport, and the
            // clipped rectangle is returned rather than the stored one.
            if (visible.Width >= 8 && visible.Height >= 8 && visible.Contains(point)) return visible;
        }
        return Rectangle.Empty;
    }
}
