/*
 * Builds rounded-corner paths, a layered drop shadow and a final composited bitmap with an
 * optional transparent margin, plus a text label for a color. Render calls Shadow, which calls
 * Rounded for each layer, and then fills the image through a texture brush confined to the same
 * rounded shape.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

internal static class CaptureAppearance
{
    internal static GraphicsPath Rounded(RectangleF box, float radius)
    {
        GraphicsPath path = new GraphicsPath();
        // The corner diameter is twice the radius, capped by the shorter side and floored at 0;
        // e.g. a 100x30 box with radius 20 gets 30, so its short ends become half circles.
        float diameter = Math.Max(0, Math.Min(radius * 2, Math.Min(box.Width, box.Height)));
        // Below 1 px there is no visible rounding, so a plain rectangle is used.
        if (diameter < 1) { path.AddRectangle(box); return path; }
        path.AddArc(box.Left, box.Top, diameter, diameter, 180, 90);
        path.AddArc(box.Right - diameter, box.Top, diameter, diameter, 270, 90);
        path.AddArc(box.Right - diameter, box.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(box.Left, box.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    internal static void Shadow(Graphics g, RectangleF box, float radius)
    {
        // Fourteen layers at alpha 5 run from widest to narrowest, each 4 px lower; pixels near
        // the image are covered by more layers, so the shadow darkens toward it.
        for (int i = 14; i >= 1; i--)
        {
            RectangleF layer = box; layer.Offset(0, 4); layer.Inflate(i, i);
            using (GraphicsPath path = Rounded(layer, radius + i))
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(5, 0, 0, 0))) g.FillPath(brush, path);
        }
    }

    // Rendering keeps every saved result independent of screen paint state.
    // The backdrop uses a separate transparent margin, so shadow blur can never
    // be cut off by the image rectangle itself.
    internal static Bitmap Render(Bitmap source, int radius, bool shadow)
    {
        // 18 px equals the largest 14 px inflate plus the 4 px downward offset, so the whole
        // shadow fits inside the margin.
        int margin = shadow ? 18 : 0;
        Bitmap result = new Bitmap(source.Width + margin * 2, source.Height + margin * 2, PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(result))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle image = new Rectangle(margin, margin, source.Width, source.Height);
            if (shadow) Shadow(g, image, radius);
            // The brush is shifted by the margin so that source pixel (0,0) lands on the image
            // rectangle's corner.
            using (GraphicsPath path = Rounded(image, radius))
            using (TextureBrush brush = new TextureBrush(source)) { brush.TranslateTransform(margin, margin); g.FillPath(brush, path); }
        }
        return result;
    }

    internal static string ColorLabel(Color value, bool hex)
    {
        // Alpha is ignored; e.g. (255,128,0) gives #FF8000 or RGB(255, 128, 0).
        return hex
            ? "#" + value.R.ToString("X2") + value.G.ToString("X2") + value.B.ToString("X2")
            : "RGB(" + value.R + ", " + value.G + ", " + value.B + ")";
    }
}
