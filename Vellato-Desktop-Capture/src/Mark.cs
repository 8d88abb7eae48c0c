/*
 * Holds one drawn annotation: its kind, text, freehand points, two corner points, stroke, color,
 * font and fill settings. It also provides a copy, a font builder and a shift of every point.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

internal class Mark
{
    public string kind,text;
    public List<PointF> points = new List<PointF>();
    public PointF a,b; public float width = 3; public Color color;
    public float fontSize;
    public int fillOpacity=100;
    public int number; public bool filled,bold,italic,outline;
    public string fontFamily="Microsoft YaHei"; public bool eraserRectangle;
    /// <summary>
    /// MemberwiseClone shares the points list, so a new list is made; otherwise offsetting the copy
    /// would move the original's points.
    /// </summary>
    internal Mark Clone() { var mark=(Mark)MemberwiseClone(); mark.points=new List<PointF>(points); return mark; }
    /// <summary>
    /// When fontSize is 0 or less, the size follows the stroke width in points, converted to
    /// pixels: width 3 gives max(12, 18) = 18, times 96/72 = 24 px.
    /// </summary>
    internal Font Font() { return new Font(fontFamily, fontSize>0?fontSize:Math.Max(12,width*4+6)*96/72, (bold?FontStyle.Bold:FontStyle.Regular)|(italic?FontStyle.Italic:FontStyle.Regular), GraphicsUnit.Pixel); }
    internal void Offset(float x,float y) { a=new PointF(a.X+x,a.Y+y); b=new PointF(b.X+x,b.Y+y); for(int i=0;i<points.Count;i++) points[i]=new PointF(points[i].X+x,points[i].Y+y); }
}
