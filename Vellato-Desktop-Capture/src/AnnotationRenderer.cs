/*
 * Paints a list of annotation marks onto a Graphics in list order, either straight onto the target
 * or, when a background bitmap is given and a 马赛克, 模糊 or 橡皮擦 mark is present, through an
 * off-screen copy of the visible part of that background. Shape, stroke, badge, callout and text
 * marks go through DrawBasic, while the three pixel kinds rewrite the copy's pixels, so each later
 * mark sees the result of all earlier ones. Target coordinates are treated as background pixel
 * coordinates throughout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

internal static class AnnotationRenderer
{
    internal static void Draw(Graphics target, List<Mark> marks, Bitmap background)
    {
        // Nothing to draw, so it returns before touching the target or cloning anything.
        if (marks.Count == 0) return;
        // Without a background, or without any pixel-reading kind, every mark can go straight onto
        // the target because none of them needs the pixels underneath.
        if (background == null || !marks.Exists(delegate(Mark mark) { return mark.kind == "马赛克" || mark.kind == "模糊" || mark.kind == "橡皮擦"; }))
        {
            foreach (Mark mark in marks) DrawBasic(target, mark);
            return;
        }
        // Only the part of the background that is inside both the image and the target's visible
        // clip is copied; e.g. a 1920x1080 background with clip (100,50,300,200) gives a 300x200
        // canvas at (100,50).
        Rectangle bounds = Rectangle.Intersect(new Rectangle(0, 0, background.Width, background.Height), Rectangle.Ceiling(target.VisibleClipBounds));
        // Clip and image do not overlap, so nothing visible could change.
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        // Clone first so paint events and save rendering cannot mutate the real
        // background. Marks still disappear in order: later marks draw on the
        // filter's output, while earlier marks can no longer be seen through it.
        using (Bitmap canvas = background.Clone(bounds, PixelFormat.Format32bppArgb))
        {
            foreach (Mark mark in marks)
            {
                // The eraser refills its path from the unmodified background, wiping whatever
                // earlier marks drew there; marks after it still draw on top.
                if (mark.kind == "橡皮擦")
                {
                    using (Graphics g = Graphics.FromImage(canvas))
                    using (TextureBrush brush = new TextureBrush(background, WrapMode.Clamp))
                    using (GraphicsPath eraser = EraserGeometry.Path(mark))
                    {
                        // The canvas starts at bounds.Location, so shifting by -bounds maps the
                        // background coordinates used by both the path and the texture brush onto
                        // canvas pixels; without it the restored pixels would be offset.
                        g.TranslateTransform(-bounds.X, -bounds.Y);
                        g.FillPath(brush, eraser);
                    }
                    continue;
                }
                // Other non-pixel kinds are drawn into the canvas rather than the target, so a
                // later blur or eraser can act on them.
                if (mark.kind != "马赛克" && mark.kind != "模糊")
                {
                    using (Graphics g = Graphics.FromImage(canvas))
                    {
                        g.TranslateTransform(-bounds.X, -bounds.Y);
                        DrawBasic(g, mark);
                    }
                    continue;
                }
                // A filter region is the normalised rectangle between the two corner points,
                // whichever way it was dragged.
                RectangleF raw = RectangleF.FromLTRB(Math.Min(mark.a.X, mark.b.X), Math.Min(mark.a.Y, mark.b.Y), Math.Max(mark.a.X, mark.b.X), Math.Max(mark.a.Y, mark.b.Y));
                // The 马赛克 region grows 2 px on every side beyond the dragged corners.
                if (mark.kind == "马赛克") raw.Inflate(2f, 2f);
                // Rounded outward to whole pixels and cut to the canvas area; e.g.
                // (10.4,20.6)-(50.2,60.1) becomes (10,20)-(51,61) before clipping.
                Rectangle covered = Rectangle.Intersect(bounds, Rectangle.FromLTRB((int)Math.Floor(raw.Left), (int)Math.Floor(raw.Top), (int)Math.Ceiling(raw.Right), (int)Math.Ceiling(raw.Bottom)));
                // A filter region lying entirely outside the visible area is skipped.
                if (covered.Width <= 0 || covered.Height <= 0) continue;
                // Same region expressed in canvas pixel coordinates.
                Rectangle local = new Rectangle(covered.X - bounds.X, covered.Y - bounds.Y, covered.Width, covered.Height);
                // Cell size grows with stroke width but never drops below 8 px: width 1 gives 8,
                // width 3 gives 12.
                int cell = Math.Max(8, (int)mark.width * 4);
                if (mark.kind == "马赛克")
                {
                    using (Graphics g = Graphics.FromImage(canvas))
                    {
                        // SourceCopy replaces pixels instead of blending, so the covered region
                        // ends fully opaque.
                        g.CompositingMode = CompositingMode.SourceCopy;
                        g.SetClip(local);
                        for (int y = local.Top; y < local.Bottom; y += cell)
                        {
                            for (int x = local.Left; x < local.Right; x += cell)
                            {
                                // Tone follows column plus row modulo 3, giving gray levels 48, 68
                                // and 88 in diagonal bands; cell (0,0) is 48, (1,0) is 68, (1,1)
                                // is 88 and (2,1) is 48 again.
                                int tone = 48 + ((((x - local.Left) / cell) + ((y - local.Top) / cell)) % 3) * 20;
                                // The last row and column are shortened with Math.Min so no cell
                                // spills past the region.
                                using (SolidBrush brush = new SolidBrush(Color.FromArgb(255, tone, tone, tone)))
                                    g.FillRectangle(brush, x, y, Math.Min(cell, local.Right - x), Math.Min(cell, local.Bottom - y));
                            }
                        }
                    }
                    continue;
                }
                // The remaining kind is 模糊: the region as it stands now, earlier marks included,
                // is copied and shrunk by the cell factor, e.g. 100x50 with cell 8 becomes 12x6;
                // Math.Max keeps at least one pixel for regions smaller than a cell.
                using (Bitmap source = canvas.Clone(local, PixelFormat.Format32bppArgb))
                using (Bitmap small = new Bitmap(Math.Max(1, local.Width / cell), Math.Max(1, local.Height / cell)))
                {
                    using (Graphics g = Graphics.FromImage(small))
                    {
                        // Bilinear downscaling averages neighbouring pixels into each small pixel.
                        g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                        g.DrawImage(source, new Rectangle(0, 0, small.Width, small.Height));
                    }
                    using (Graphics g = Graphics.FromImage(canvas))
                    {
                        g.SetClip(local);
                        // Bicubic upscaling of the tiny copy back over the region smooths it into
                        // the blurred look.
                        g.InterpolationMode = mark.kind == "模糊" ? InterpolationMode.HighQualityBicubic : InterpolationMode.NearestNeighbor;
                        // Half pixel offset samples at pixel centres, so the enlarged image is not
                        // shifted by half a source pixel.
                        g.PixelOffsetMode = PixelOffsetMode.Half;
                        using (ImageAttributes wrap = new ImageAttributes())
                        {
                            // TileFlipXY mirrors the small image at its edges, so interpolation
                            // near the borders samples real pixels instead of fading toward
                            // transparent.
                            wrap.SetWrapMode(WrapMode.TileFlipXY);
                            g.DrawImage(small, local, 0, 0, small.Width, small.Height, GraphicsUnit.Pixel, wrap);
                        }
                    }
                }
            }
            // The canvas goes back to the same place it was copied from, because target
            // coordinates are background coordinates here.
            target.DrawImageUnscaled(canvas, bounds.Location);
        }
    }

    /// <summary>
    /// Draws one non-pixel mark onto any Graphics, whether the target or the off-screen canvas;
    /// unrecognised kinds, and rectangles or ellipses with zero width or height, draw nothing.
    /// </summary>
    private static void DrawBasic(Graphics graphics, Mark mark)
    {
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Fill alpha is the color's own alpha scaled by fillOpacity clamped to 0–100; e.g. alpha
        // 255 at 40 gives 102, and -5 gives 0.
        Color fill = Color.FromArgb((int)Math.Round(mark.color.A * Math.Max(0, Math.Min(100, mark.fillOpacity)) / 100.0), mark.color);
        // Outline strokes are at least 1 px wide, even when width is zero or negative.
        using (Pen pen = new Pen(mark.color, Math.Max(1f, mark.width)))
        {
            float x = Math.Min(mark.a.X, mark.b.X), y = Math.Min(mark.a.Y, mark.b.Y), w = Math.Abs(mark.a.X - mark.b.X), h = Math.Abs(mark.a.Y - mark.b.Y);
            if (mark.kind == "矩形" && w > 0 && h > 0)
            {
                if (mark.filled) using (SolidBrush brush = new SolidBrush(fill)) graphics.FillRectangle(brush, x, y, w, h);
                else graphics.DrawRectangle(pen, x, y, w, h);
            }
            else if (mark.kind == "椭圆" && w > 0 && h > 0)
            {
                if (mark.filled) using (SolidBrush brush = new SolidBrush(fill)) graphics.FillEllipse(brush, x, y, w, h);
                else graphics.DrawEllipse(pen, x, y, w, h);
            }
            else if (mark.kind == "箭头" || mark.kind == "直线" || mark.kind == "折线")
            {
                // Round caps and joins soften the line ends and corners; with fewer than two
                // points nothing is drawn.
                List<PointF> points = ArrowGeometry.Points(mark); pen.StartCap = pen.EndCap = LineCap.Round; pen.LineJoin = LineJoin.Round;
                if (points.Count > 1) { if (mark.kind == "箭头") ArrowGeometry.Draw(graphics, pen, points); else graphics.DrawLines(pen, points.ToArray()); }
            }
            else if (mark.kind == "画笔" || mark.kind == "记号笔")
            {
                pen.StartCap = pen.EndCap = LineCap.Round; pen.LineJoin = LineJoin.Round;
                // 记号笔 uses a translucent pen (alpha 75) at least 14 px wide: width 2 gives 14,
                // width 4 gives 20.
                if (mark.kind == "记号笔") { pen.Color = Color.FromArgb(75, mark.color); pen.Width = Math.Max(14f, mark.width * 5); }
                List<PointF> points = new List<PointF>(mark.points);
                // A stroke with one point or none becomes a dot of pen width centred on a, so a
                // single click still leaves a mark.
                if (points.Count > 1) graphics.DrawLines(pen, points.ToArray());
                else using (SolidBrush brush = new SolidBrush(pen.Color)) graphics.FillEllipse(brush, mark.a.X - pen.Width / 2, mark.a.Y - pen.Width / 2, pen.Width, pen.Width);
            }
            else if (mark.kind == "序号" || mark.kind == "序号标注")
            {
                // The badge diameter is at least 26 px, otherwise 5 px per width unit plus 12,
                // e.g. width 4 gives 32; MarkGeometry uses the same formula for bounds.
                float diameter = Math.Max(26, mark.width * 5 + 12);
                RectangleF circle = new RectangleF(mark.a.X - diameter / 2, mark.a.Y - diameter / 2, diameter, diameter);
                if (mark.kind == "序号标注" && !string.IsNullOrWhiteSpace(mark.text))
                {
                    RectangleF box = MarkGeometry.CalloutBox(mark);
                    // The leader endpoint is a clamped onto the box edges, using the box's
                    // vertical middle when a is level with it; e.g. box (100,100,80,30) and a at
                    // (50,110) give (100,115).
                    PointF attach = new PointF(mark.a.X < box.Left ? box.Left : mark.a.X > box.Right ? box.Right : Math.Max(box.Left, Math.Min(box.Right, mark.a.X)), mark.a.Y < box.Top ? box.Top : mark.a.Y > box.Bottom ? box.Bottom : box.Top + box.Height / 2);
                    pen.Width = Math.Max(1, mark.width / 2f);
                    graphics.DrawLine(pen, mark.a, attach);
                    // Order matters here: the leader is drawn first, then the near-white box over
                    // it so the line stops at the box, and the badge is filled last so it sits
                    // above both.
                    using (SolidBrush brush = new SolidBrush(Color.FromArgb(235, Color.White))) graphics.FillRectangle(brush, box);
                    graphics.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height);
                    using (Font font = mark.Font())
                    using (SolidBrush brush = new SolidBrush(mark.color)) graphics.DrawString(mark.text, font, brush, box.X + 6, box.Y + 4);
                }
                using (SolidBrush brush = new SolidBrush(mark.color)) graphics.FillEllipse(brush, circle);
                // The label font is 44% of the diameter in pixels; the callout kind shows its
                // number and the plain kind shows its text.
                using (Font font = new Font("Segoe UI", diameter * 0.44f, FontStyle.Bold, GraphicsUnit.Pixel))
                using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    graphics.DrawString(mark.kind == "序号标注" ? mark.number.ToString() : mark.text, font, Brushes.White, circle, format);
            }
            else if (mark.kind == "文字" && !string.IsNullOrEmpty(mark.text))
            {
                using (Font font = mark.Font())
                using (SolidBrush brush = new SolidBrush(mark.color))
                if (mark.outline)
                {
                    // Outline mode turns the glyphs into a path, strokes it white at least 2 px
                    // wide and then fills on top, so only the outer half of the stroke stays
                    // visible.
                    using (GraphicsPath path = new GraphicsPath())
                    {
                        path.AddString(mark.text, font.FontFamily, (int)font.Style, font.Size, mark.a, StringFormat.GenericDefault);
                        using (Pen outline = new Pen(Color.White, Math.Max(2f, font.Size / 12f)))
                        { outline.LineJoin = LineJoin.Round; graphics.DrawPath(outline, path); }
                        graphics.FillPath(brush, path);
                    }
                }
                else graphics.DrawString(mark.text, font, brush, mark.a);
            }
        }
    }
}
