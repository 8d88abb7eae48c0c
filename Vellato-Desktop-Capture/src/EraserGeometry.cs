/*
 * Builds the region an eraser mark covers. A stamp (an ellipse or a rectangle) goes at each point
 * of the polyline from ArrowGeometry.Points, and a band joins each pair of neighbouring points.
 * Size sets the stamp: the width is at least 12 and otherwise five times the mark width. For
 * example, width 4 gives 20×20, or 20×12 for the rectangular eraser.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

internal static class EraserGeometry
{
    internal static SizeF Size(Mark mark)
    {
        float width = Math.Max(12, mark.width * 5);
        return new SizeF(width, mark.eraserRectangle ? width * 0.6f : width);
    }

    internal static RectangleF At(Mark mark, PointF point)
    {
        SizeF size = Size(mark);
        return new RectangleF(point.X - size.Width / 2, point.Y - size.Height / 2, size.Width, size.Height);
    }

    /// <summary>
    /// The sign says which side of line ab the point c lies on. Zero means the three points are
    /// collinear.
    /// </summary>
    static float Cross(PointF a, PointF b, PointF c)
    {
        return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
    }

    /// <summary>
    /// Monotone-chain convex hull of the eight corners of the two rectangles centred at a and b.
    /// This gives the shape a rectangle sweeps as it moves between them.
    /// </summary>
    static PointF[] Hull(PointF a, PointF b, SizeF size)
    {
        var points = new List<PointF>();
        foreach (PointF center in new[] { a, b })
            foreach (int sx in new[] { -1, 1 })
                foreach (int sy in new[] { -1, 1 })
                    points.Add(new PointF(center.X + sx * size.Width / 2, center.Y + sy * size.Height / 2));
        points.Sort(delegate(PointF p, PointF q)
        {
            if (p.X != q.X) return p.X.CompareTo(q.X);
            return p.Y.CompareTo(q.Y);
        });
        var hull = new List<PointF>();
        foreach (PointF point in points)
        {
            // The "<= 0" test also drops collinear corners, so the hull keeps only true turning
            // points.
            while (hull.Count >= 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], point) <= 0)
                hull.RemoveAt(hull.Count - 1);
            hull.Add(point);
        }
        int lower = hull.Count;
        for (int i = points.Count - 2; i >= 0; i--)
        {
            PointF point = points[i];
            while (hull.Count > lower && Cross(hull[hull.Count - 2], hull[hull.Count - 1], point) <= 0)
                hull.RemoveAt(hull.Count - 1);
            hull.Add(point);
        }
        // The upper pass ends on the first point again, so that duplicate is removed.
        hull.RemoveAt(hull.Count - 1);
        return hull.ToArray();
    }

    internal static GraphicsPath Path(Mark mark)
    {
        // Winding fill makes overlapping stamps and bands merge into one area instead of
        // cancelling into holes.
        var path = new GraphicsPath(FillMode.Winding);
        List<PointF> points = ArrowGeometry.Points(mark);
        SizeF size = Size(mark);
        foreach (PointF point in points)
            if (mark.eraserRectangle) path.AddRectangle(At(mark, point));
            else path.AddEllipse(At(mark, point));
        for (int i = 1; i < points.Count; i++)
        {
            PointF start = points[i - 1], end = points[i];
            if (mark.eraserRectangle) path.AddPolygon(Hull(start, end, size));
            else
            {
                float dx = end.X - start.X, dy = end.Y - start.Y;
                float length = (float)Math.Sqrt(dx * dx + dy * dy);
                // Coincident points give no direction, so no band is added. The round stamps
                // already cover that spot.
                if (length < 0.01f) continue;
                // The offset is perpendicular to the segment and half the stamp width. This makes
                // the band exactly as wide as the circles it joins.
                float ox = -dy / length * size.Width / 2, oy = dx / length * size.Width / 2;
                path.AddPolygon(new[] { new PointF(start.X - ox, start.Y - oy), new PointF(end.X - ox, end.Y - oy), new PointF(end.X + ox, end.Y + oy), new PointF(start.X + ox, start.Y + oy) });
            }
        }
        return path;
    }
}
