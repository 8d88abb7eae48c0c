/*
 * Computes mark layout for selection and editing: bounding boxes, the callout text box, hit tests,
 * resize handles and a rescaled copy. Bounds is the common base for Hit, Handles and Resize, and
 * its badge and callout sizes match what AnnotationRenderer draws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

internal static class MarkGeometry
{
    internal static RectangleF Bounds(Mark mark)
    {
        if (mark.kind == "序号标注")
        {
            float diameter = Math.Max(26, mark.width * 5 + 12);
            // A numbered callout spans both its badge circle around a and its text box anchored at
            // b.
            return RectangleF.Union(new RectangleF(mark.a.X - diameter / 2, mark.a.Y - diameter / 2, diameter, diameter), CalloutBox(mark));
        }
        if (mark.kind == "文字")
        {
            using (Bitmap bitmap = new Bitmap(1, 1))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Font font = mark.Font())
            {
                // A null or empty text is measured as a single space, so an empty text mark still
                // has a size.
                SizeF size = graphics.MeasureString(string.IsNullOrEmpty(mark.text) ? " " : mark.text, font);
                return new RectangleF(mark.a, size);
            }
        }
        if (mark.kind == "序号")
        {
            float diameter = Math.Max(26, mark.width * 5 + 12);
            return new RectangleF(mark.a.X - diameter / 2, mark.a.Y - diameter / 2, diameter, diameter);
        }
        // Other kinds start from the box between a and b and widen it to include every freehand
        // point.
        float left = Math.Min(mark.a.X, mark.b.X), top = Math.Min(mark.a.Y, mark.b.Y);
        float right = Math.Max(mark.a.X, mark.b.X), bottom = Math.Max(mark.a.Y, mark.b.Y);
        foreach (PointF point in mark.points)
        {
            left = Math.Min(left, point.X); right = Math.Max(right, point.X);
            top = Math.Min(top, point.Y); bottom = Math.Max(bottom, point.Y);
        }
        // Arrow heads can reach outside the shaft, so their points are included too.
        if (mark.kind == "箭头")
            foreach (PointF point in ArrowGeometry.Head(ArrowGeometry.Points(mark), mark.width))
            {
                left = Math.Min(left, point.X); right = Math.Max(right, point.X);
                top = Math.Min(top, point.Y); bottom = Math.Max(bottom, point.Y);
            }
        // Width and height are at least 1, so Resize never divides by zero.
        return new RectangleF(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top));
    }

    internal static RectangleF CalloutBox(Mark mark)
    {
        using (Bitmap bitmap = new Bitmap(1, 1))
        using (Graphics graphics = Graphics.FromImage(bitmap))
        using (Font font = mark.Font())
        {
            // Empty text is measured as a fixed placeholder so the box keeps a usable size;
            // padding is 12x8 and the box is at least 40x24.
            SizeF size = graphics.MeasureString(string.IsNullOrEmpty(mark.text) ? "说明" : mark.text, font);
            return new RectangleF(mark.b.X, mark.b.Y, Math.Max(40, size.Width + 12), Math.Max(24, size.Height + 8));
        }
    }

    internal static bool Hit(Mark mark, Point point)
    {
        RectangleF bounds = Bounds(mark);
        // The cheap box test runs first, with a tolerance of at least 5 px.
        bounds.Inflate(Math.Max(5, mark.width), Math.Max(5, mark.width));
        if (!bounds.Contains(point)) return false;
        if (mark.kind == "序号标注")
        {
            // A callout hit lands in the box, in a square around the badge (half-size at least
            // 18), or in a 10 px band along the leader.
            RectangleF callout = CalloutBox(mark); float reach = Math.Max(18, (mark.width * 5 + 12) / 2);
            if (callout.Contains(point) || (Math.Abs(point.X - mark.a.X) < reach && Math.Abs(point.Y - mark.a.Y) < reach)) return true;
            using (GraphicsPath path = new GraphicsPath()) using (Pen pen = new Pen(Color.Black, 10))
            { path.AddLine(mark.a, new PointF(callout.Left, callout.Top + callout.Height / 2)); return path.IsOutlineVisible(point, pen); }
        }
        // These kinds, and any filled mark, count as hit anywhere inside the padded bounds.
        if (mark.kind == "文字" || mark.kind == "序号" || mark.kind == "马赛克" || mark.kind == "模糊" || mark.filled) return true;
        if (mark.kind == "箭头" && ArrowGeometry.Hit(mark, point)) return true;
        // The remaining marks are hit only near their outline, using a pen at least 10 px wide;
        // e.g. width 8 gives 14.
        using (GraphicsPath path = new GraphicsPath())
        using (Pen pen = new Pen(Color.Black, Math.Max(10, mark.width + 6)))
        {
            RectangleF rectangle = Bounds(mark);
            if (mark.kind == "矩形") path.AddRectangle(rectangle);
            else if (mark.kind == "椭圆") path.AddEllipse(rectangle);
            else if (mark.kind == "箭头" || mark.kind == "直线" || mark.kind == "折线")
            { List<PointF> points = ArrowGeometry.Points(mark); if (points.Count < 2) return false; path.AddLines(points.ToArray()); }
            else if (mark.points.Count > 1) path.AddLines(mark.points.ToArray());
            else path.AddLine(mark.a, mark.b);
            return path.IsOutlineVisible(point, pen);
        }
    }

    internal static PointF[] Handles(Mark mark)
    {
        // Callouts offer just two handles: the badge and the box anchor.
        if (mark.kind == "序号标注") return new[] { mark.a, mark.b };
        // Otherwise the order is the four corners clockwise from top-left, then the midpoints of
        // the top, right, bottom and left edges.
        RectangleF bounds = Bounds(mark);
        return new[] {
            new PointF(bounds.Left, bounds.Top), new PointF(bounds.Right, bounds.Top),
            new PointF(bounds.Right, bounds.Bottom), new PointF(bounds.Left, bounds.Bottom),
            new PointF(bounds.Left + bounds.Width / 2, bounds.Top), new PointF(bounds.Right, bounds.Top + bounds.Height / 2),
            new PointF(bounds.Left + bounds.Width / 2, bounds.Bottom), new PointF(bounds.Left, bounds.Top + bounds.Height / 2)
        };
    }

    internal static Mark Resize(Mark original, RectangleF target)
    {
        RectangleF source = Bounds(original);
        Mark resized = original.Clone();
        // Per-axis scale from the current bounds to the target; e.g. 50 wide to 100 wide gives sx
        // 2.
        float sx = target.Width / source.Width, sy = target.Height / source.Height;
        // Each point is placed relative to the old top-left, so the shape stretches to fill the
        // target.
        Func<PointF, PointF> map = delegate(PointF p) { return new PointF(target.Left + (p.X - source.Left) * sx, target.Top + (p.Y - source.Top) * sy); };
        resized.a = map(original.a); resized.b = map(original.b);
        // points gets a new list, so the original mark's list is left unchanged.
        resized.points = original.points.ConvertAll<PointF>(delegate(PointF p) { return map(p); });
        // Text scales from the size Font() draws (an unset size follows the width) by the smaller
        // axis factor and is clamped to 8–200.
        if (resized.kind == "文字") using (Font font = original.Font()) resized.fontSize = Math.Max(8, Math.Min(200, font.Size * Math.Min(sx, sy)));
        // Badge width scales by the smaller factor and is clamped to 1–30; e.g. width 4 at factors
        // 2 and 1.5 becomes 6.
        if (resized.kind == "序号") resized.width = Math.Max(1, Math.Min(30, original.width * Math.Min(sx, sy)));
        return resized;
    }
}
