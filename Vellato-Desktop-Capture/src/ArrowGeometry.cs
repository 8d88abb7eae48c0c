/*
 * Turns an arrow mark into a cleaned polyline, builds a triangular head on its last segment, draws
 * the shaft and head, and hit-tests the mark. Points feeds both Draw and Hit, and Head takes that
 * list. Draw then ends the shaft at the middle of the head's base, so the flat line end meets the
 * triangle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

internal static class ArrowGeometry
{
    internal static List<PointF> Points(Mark mark)
    {
        var points = new List<PointF>();
        // With no stored points, the line starts at mark.a. Otherwise the stored points are used
        // and a is skipped. Either way mark.b is the final point.
        if (mark.points.Count == 0) Add(points, mark.a);
        else foreach (var point in mark.points) Add(points, point);
        Add(points, mark.b);
        return points;
    }

    static void Add(List<PointF> points, PointF point)
    {
        // NaN or infinite coordinates are dropped.
        if (float.IsNaN(point.X) || float.IsNaN(point.Y) || float.IsInfinity(point.X) || float.IsInfinity(point.Y)) return;
        if (points.Count > 0)
        {
            PointF previous = points[points.Count - 1];
            float dx = point.X - previous.X, dy = point.Y - previous.Y;
            // A squared distance under 0.0001 means the points are closer than 0.01 apart.
            // Skipping them keeps zero-length segments out, so Head never gets a degenerate last
            // direction.
            if (dx * dx + dy * dy < 0.0001f) return;
        }
        points.Add(point);
    }

    internal static PointF[] Head(List<PointF> points, float width)
    {
        if (points.Count < 2) return new PointF[0];
        PointF tip = points[points.Count - 1], previous = points[points.Count - 2];
        float dx = tip.X - previous.X, dy = tip.Y - previous.Y;
        float length = (float)Math.Sqrt(dx * dx + dy * dy);
        if (length < 0.01f) return new PointF[0];
        // For example, width 5 gives fullLength 16 and a half-width of 6.5. If the last segment is
        // only 10 long, the head shrinks to 10 long and 4.0625 wide on each side.
        float fullLength = Math.Max(8, Math.Max(1, width) * 3.2f);
        float drawLength = Math.Min(fullLength, length), drawHalf = Math.Max(4, Math.Max(1, width) * 1.3f) * (drawLength / fullLength);
        float ux = dx / length, uy = dy / length;
        var back = new PointF(tip.X - ux * drawLength, tip.Y - uy * drawLength);
        // The two base corners sit at back, offset by the perpendicular (-uy, ux) times the
        // half-width on either side.
        return new[] { tip, new PointF(back.X - uy * drawHalf, back.Y + ux * drawHalf), new PointF(back.X + uy * drawHalf, back.Y - ux * drawHalf) };
    }

    internal static void Draw(Graphics graphics, Pen pen, List<PointF> points)
    {
        PointF[] head = Head(points, pen.Width);
        if (head.Length == 0) return;
        var shaft = new List<PointF>(points);
        shaft.RemoveAt(shaft.Count - 1);
        // The tip is replaced by the base midpoint, so the round-capped shaft does not poke
        // through the point of the arrow.
        Add(shaft, new PointF((head[1].X + head[2].X) / 2, (head[1].Y + head[2].Y) / 2));
        pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Flat; pen.LineJoin = LineJoin.Round;
        if (shaft.Count > 1) graphics.DrawLines(pen, shaft.ToArray());
        using (var brush = new SolidBrush(pen.Color)) graphics.FillPolygon(brush, head);
    }

    internal static bool Hit(Mark mark, Point point)
    {
        // Only the head triangle counts as a hit, not the shaft.
        PointF[] head = Head(Points(mark), mark.width);
        if (head.Length == 0) return false;
        using (var path = new GraphicsPath()) { path.AddPolygon(head); return path.IsVisible(point); }
    }
}
