/*
 * Chooses the screen rectangle for a pinned image: its recorded capture origin at full size when
 * that spot still touches a display, otherwise a shrunk copy centred on the pointer and kept
 * inside the work area.
 */
using System;
using System.Drawing;

internal static class PinPlacement
{
    internal static Rectangle Place(Size image, Point? origin, Point pointer, Rectangle workArea, Rectangle[] displays)
    {
        if (origin.HasValue)
        {
            Rectangle exact = new Rectangle(origin.Value, image);
            foreach (Rectangle screen in displays) if (screen.IntersectsWith(exact)) return exact;
        }
        // The scale never enlarges and keeps the image within 80% of the work area; e.g. 2000x1000
        // in 1920x1040 gives 0.768, so 1536x768.
        double ratio = Math.Min(1, Math.Min(workArea.Width * 0.8 / image.Width, workArea.Height * 0.8 / image.Height));
        Size size = new Size(Math.Max(1, (int)(image.Width * ratio)), Math.Max(1, (int)(image.Height * ratio)));
        // The window is centred on the pointer, then pushed back so it starts no further left or
        // up than the work area and ends no further right or down.
        return new Rectangle(new Point(
            Math.Max(workArea.Left, Math.Min(workArea.Right - size.Width, pointer.X - size.Width / 2)),
            Math.Max(workArea.Top, Math.Min(workArea.Bottom - size.Height, pointer.Y - size.Height / 2))), size);
    }
}
