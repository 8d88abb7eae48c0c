/*
 * Draws the capture toolbar. CaptureToolButton is a flat, owner-painted button whose icon and
 * colours are chosen by the name passed to its constructor. CaptureToolbar is a flow panel with a
 * rounded clip region and border that holds these buttons. Each button tracks hover and press
 * through mouse events and repaints on every change. OnPaint picks the background and icon colours
 * from theme, highlight, press and hover state, then draws strokes on a 24-unit grid scaled to a
 * centred 20-pixel box. Names with no case of their own get a default polygon.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal sealed class CaptureToolButton : Button
{
    /// <summary>
    /// action holds the constructor name and is the only key for the icon and colour choices.
    /// hovered and pressed are set by the mouse overrides below.
    /// </summary>
    private readonly string action; private bool hovered, pressed;
    /// <summary>
    /// A plain field, so changing it does not repaint by itself; it takes effect on the next paint.
    /// </summary>
    internal bool Dark;
    internal CaptureToolButton(string name)
    {
        // The name also becomes the accessible name, so the string announced by screen readers is
        // the same one that selects the icon.
        action = name; AccessibleName = name; Width = 28; Height = 30; Margin = new Padding(1);
        FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; BackColor = Color.White;
        ForeColor = Color.FromArgb(62, 65, 81); TabStop = false; Cursor = Cursors.Hand;
        // With UserPaint and AllPaintingInWmPaint, OnPaint draws the whole surface itself and
        // there is no separate background erase.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }
    protected override void OnMouseEnter(EventArgs e) { hovered = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears pressed, so releasing the mouse outside the button does not leave the
    /// pressed colour showing.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { hovered = false; pressed = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { pressed = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnPaint(PaintEventArgs e)
    {
        // The surface is cleared with the theme base colour, not BackColor, so the corners outside
        // the rounded chip match the toolbar.
        var g = e.Graphics; Color normal = Dark ? Color.FromArgb(29, 30, 37) : Color.White; g.Clear(normal);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Highlighted means any BackColor other than white in the light theme. It is separate from
        // the Enabled property, which only greys the icon. "完成" is always drawn as the filled
        // primary button.
        bool highlighted = !Dark && BackColor.ToArgb() != Color.White.ToArgb(), primary = action == "完成";
        var fill = Color.FromArgb(38, 139, 230);
        // Primary buttons darken from hover to press. Other buttons use the pale highlight, else a
        // hover tint, else the base colour. Highlight therefore outranks hover, and press changes
        // nothing on non-primary buttons.
        var background = primary
            ? (pressed ? Color.FromArgb(26, 102, 174) : (hovered ? Color.FromArgb(33, 122, 206) : fill))
            : (highlighted ? Color.FromArgb(219, 238, 255) : (hovered ? (Dark ? Color.FromArgb(54, 56, 68) : Color.FromArgb(239, 243, 248)) : normal));
        // "取消" overrides all of the above with a pale red while hovered, in either theme.
        if (action == "取消" && hovered) background = Color.FromArgb(255, 238, 242);
        // The chip is inset 1 pixel horizontally and 2 vertically. For example, a 28x30 button
        // gets a 26x26 chip at (1,2).
        using (var chip = CaptureAppearance.Rounded(new RectangleF(1, 2, Width - 2, Height - 4), 3F))
        {
            using (var fillBrush = new SolidBrush(background)) g.FillPath(fillBrush, chip);
            // Only highlighted non-primary buttons get the blue outline.
            if (highlighted && !primary) using (var border = new Pen(Color.FromArgb(161, 205, 245), 1)) g.DrawPath(border, chip);
        }
        // Icon coordinates below are on a 24x24 grid. Translating by half the spare space centres
        // a 20-pixel box, e.g. (28-20)/2 = 4 and (30-20)/2 = 5, and scaling by 20/24 maps the grid
        // into that box.
        g.TranslateTransform((Width - 20) / 2F, (Height - 20) / 2F); g.ScaleTransform(20F / 24F, 20F / 24F);
        // Disabled takes precedence. After it come white for primary, red for "取消" on hover, the
        // highlight blue, and finally the theme text colour.
        Color iconColor = !Enabled ? Color.Gray :
            (primary ? Color.White :
            (action == "取消" && hovered ? Color.FromArgb(213, 67, 89) :
            (highlighted ? fill : (Dark ? Color.FromArgb(223, 225, 235) : ForeColor))));
        using (var icon = new Pen(iconColor, 1.65F))
        {
            // Round caps and joins apply to every stroke. Cases that change Width or Color change
            // this shared pen, which is disposed after the switch.
            icon.StartCap = icon.EndCap = LineCap.Round; icon.LineJoin = LineJoin.Round;
            switch (action)
            {
                case "矩形": g.DrawRectangle(icon, 3, 5, 18, 14); break;
                // The shadow is made by shifting the transform 2 units, filling grey, then
                // shifting back before the white fill and the outline.
                case "圆角阴影": using (var p = CaptureAppearance.Rounded(new RectangleF(3, 3, 16, 16), 4F)) { g.TranslateTransform(2,2); g.FillPath(Brushes.LightGray,p); g.TranslateTransform(-2,-2); g.FillPath(Brushes.White,p); g.DrawPath(icon,p); } break;
                case "椭圆": g.DrawEllipse(icon, 3, 4, 18, 16); break;
                case "直线": g.DrawLine(icon, 4, 20, 20, 4); break;
                case "箭头": g.DrawLines(icon, new[]{new Point(4,20), new Point(20,4), new Point(11,4)}); g.DrawLine(icon,20,4,20,13); break;
                case "折线": g.DrawLines(icon, new[]{new Point(3,17), new Point(8,7), new Point(14,15), new Point(21,4)}); break;
                // "画笔" and "记号笔" share the pen body; "记号笔" also draws a 3-unit-wide base line.
                case "画笔": case "记号笔": g.DrawPolygon(icon, new[]{new Point(4,20), new Point(6,13), new Point(16,3), new Point(21,8), new Point(11,18)}); g.DrawLine(icon,14,5,19,10); if (action=="记号笔"){ icon.Width=3; g.DrawLine(icon,3,22,16,22);} break;
                case "橡皮擦": g.DrawPolygon(icon, new[]{new Point(3,14), new Point(14,3), new Point(22,11), new Point(11,22)}); g.DrawLine(icon,8,9,16,17); g.DrawLine(icon,11,22,22,22); break;
                case "文字": g.DrawLine(icon,4,4,20,4); g.DrawLine(icon,12,4,12,21); g.DrawLine(icon,8,21,16,21); break;
                case "序号": g.DrawEllipse(icon,3,3,18,18); g.DrawLines(icon,new[]{new Point(10,8), new Point(13,6), new Point(13,18)}); g.DrawLine(icon,10,18,16,18); break;
                // A 4x4 grid of 5-unit cells at steps of 6. Cells where (x+y) mod 4 is 2 are
                // filled, e.g. (3,3) gives 6 and is filled, while (9,3) gives 12 and is outlined.
                case "马赛克": for(int y=3;y<22;y+=6) for(int x=3;x<22;x+=6) if ((x+y)%4==2) g.FillRectangle(Brushes.SlateGray,x,y,5,5); else g.DrawRectangle(icon,x,y,5,5); break;
                // "重做" mirrors the "撤销" drawing by translating 24 units and flipping x, so the
                // same arc and hook are drawn reversed.
                case "撤销": case "重做": if(action=="重做"){g.TranslateTransform(24,0);g.ScaleTransform(-1,1);} g.DrawArc(icon,4,7,16,13,190,220); g.DrawLines(icon,new[]{new Point(3,4),new Point(3,11),new Point(10,11)}); break;
                case "保存": g.DrawLine(icon,12,3,12,17); g.DrawLines(icon,new[]{new Point(7,12),new Point(12,17),new Point(17,12)}); g.DrawLines(icon,new[]{new Point(3,16),new Point(3,22),new Point(21,22),new Point(21,16)}); break;
                case "复制": g.DrawRectangle(icon,7,7,14,14); g.DrawLines(icon,new[]{new Point(17,4),new Point(3,4),new Point(3,17)}); break;
                case "完成": g.DrawLines(icon,new[]{new Point(3,12),new Point(9,18),new Point(22,5)}); break;
                case "取消": g.DrawLine(icon,5,5,19,19); g.DrawLine(icon,19,5,5,19); break;
                case "更多": using(var b=new SolidBrush(iconColor)) for(int i=3;i<24;i+=8) g.FillEllipse(b,i,10,3,3); break;
                case "颜色": g.FillEllipse(Brushes.MediumPurple,3,3,18,18); g.DrawEllipse(icon,3,3,18,18); break;
                // Three lines at y = 5, 12 and 19, with pen widths (y-2)/5 of 0.6, 2 and 3.4
                // units.
                case "粗细": for(int w=5;w<=20;w+=7){icon.Width=(w-2)/5F; g.DrawLine(icon,3,w,21,w);} break;
                case "贴图": g.DrawPolygon(icon,new[]{new Point(7,3),new Point(17,3),new Point(16,9),new Point(20,14),new Point(4,14),new Point(8,9)}); g.DrawLine(icon,12,14,12,22); break;
                case "录屏": g.DrawRectangle(icon, 2, 5, 14, 14); g.DrawPolygon(icon, new[] { new Point(16, 10), new Point(22, 6), new Point(22, 18), new Point(16, 14) }); break;
                case "长截图": g.DrawLines(icon, new[] { new Point(14, 2), new Point(22, 2), new Point(22, 22), new Point(14, 22) }); g.DrawEllipse(icon, 1, 14, 6, 6); g.DrawEllipse(icon, 9, 14, 6, 6); g.DrawLine(icon, 5, 15, 15, 3); g.DrawLine(icon, 11, 15, 2, 3); g.DrawLine(icon, 18, 6, 20, 6); g.DrawLine(icon, 18, 11, 20, 11); break;
                case "序号说明": g.DrawEllipse(icon, 1, 2, 9, 9); g.DrawLine(icon, 6, 6, 14, 14); g.DrawRectangle(icon, 10, 13, 13, 9); g.DrawLine(icon, 13, 17, 20, 17); break;
                // Four lines at y = 5, 10, 15 and 20 with alpha 80 + (y mod 3)*40, which gives
                // 160, 120, 80 and 160.
                case "模糊": for (int y = 5; y <= 20; y += 5) { icon.Color = Color.FromArgb(80 + (y % 3) * 40, iconColor); g.DrawLine(icon, 3, y, 21, y); } break;
                case "清空标注": g.DrawRectangle(icon, 6, 7, 12, 14); g.DrawLine(icon, 4, 5, 20, 5); g.DrawLine(icon, 9, 2, 15, 2); g.DrawLine(icon, 10, 11, 10, 17); g.DrawLine(icon, 14, 11, 14, 17); break;
                case "上次截图区域": g.DrawRectangle(icon, 3, 5, 18, 16); g.DrawArc(icon, 6, 1, 11, 11, 200, 250); g.DrawLines(icon, new[] { new Point(5, 1), new Point(5, 7), new Point(11, 7) }); break;
                case "快速保存": g.DrawRectangle(icon, 3, 3, 18, 18); g.DrawLine(icon, 7, 3, 7, 9); g.DrawLine(icon, 7, 9, 16, 9); g.DrawLine(icon, 16, 9, 16, 3); g.DrawRectangle(icon, 7, 14, 10, 7); break;
                case "打印":
                    g.DrawRectangle(icon, 2, 8, 20, 10); g.DrawRectangle(icon, 6, 2, 12, 6); g.DrawRectangle(icon, 6, 14, 12, 8); g.DrawLine(icon, 17, 11, 19, 11); break;
                // Label draws through the current transform, so the text is centred in the same
                // 24-unit grid as the strokes.
                case "识字": g.DrawLines(icon,new[]{new Point(3,8),new Point(3,3),new Point(8,3)}); g.DrawLines(icon,new[]{new Point(16,21),new Point(21,21),new Point(21,16)}); Label(g,"A",12); break;
                case "查看截图": g.DrawRectangle(icon,2,3,20,15);g.DrawLine(icon,12,18,12,22);g.DrawLine(icon,7,22,17,22);g.DrawLines(icon,new[]{new Point(5,14),new Point(10,8),new Point(14,12),new Point(18,8)});break;
                case "−":g.DrawLine(icon,4,12,20,12);break;case "+":g.DrawLine(icon,4,12,20,12);g.DrawLine(icon,12,4,12,20);break;case "100%":Label(g,"1:1",10);break;
                case "适应":g.DrawRectangle(icon,5,5,14,14);g.DrawLines(icon,new[]{new Point(1,8),new Point(1,1),new Point(8,1)});g.DrawLines(icon,new[]{new Point(16,23),new Point(23,23),new Point(23,16)});break;
                case "旋转":g.DrawArc(icon,3,3,18,18,40,270);g.DrawLines(icon,new[]{new Point(22,4),new Point(22,11),new Point(15,11)});break;case "翻转":g.DrawLine(icon,12,2,12,22);g.DrawPolygon(icon,new[]{new Point(2,19),new Point(8,5),new Point(8,19)});g.DrawPolygon(icon,new[]{new Point(22,19),new Point(16,5),new Point(16,19)});break;
                case "收起文字":g.DrawRectangle(icon,2,3,20,18);g.DrawLine(icon,15,3,15,21);g.DrawLines(icon,new[]{new Point(7,8),new Point(11,12),new Point(7,16)});break;
                case "全屏":g.DrawLines(icon,new[]{new Point(3,9),new Point(3,3),new Point(9,3)});g.DrawLines(icon,new[]{new Point(15,3),new Point(21,3),new Point(21,9)});g.DrawLines(icon,new[]{new Point(3,15),new Point(3,21),new Point(9,21)});g.DrawLines(icon,new[]{new Point(15,21),new Point(21,21),new Point(21,15)});break;
                case "识图":g.DrawEllipse(icon,2,2,14,14);g.DrawLine(icon,14,14,22,22);g.DrawLines(icon,new[]{new Point(5,12),new Point(9,7),new Point(13,12)});break;default:g.DrawPolygon(icon,new[]{new Point(4,2),new Point(20,13),new Point(12,14),new Point(9,22)});break;
            }
        }
    }
    /// <summary>
    /// The text colour depends only on Dark and ForeColor; it does not follow the Enabled, primary
    /// or highlight colours used for strokes.
    /// </summary>
    private void Label(Graphics g, string text, float size)
    { using(var f=new Font("Microsoft YaHei",size,FontStyle.Bold,GraphicsUnit.Pixel))using(var b=new SolidBrush(Dark?Color.FromArgb(223,225,235):ForeColor))using(var sf=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center})g.DrawString(text,f,b,new RectangleF(0,0,24,24),sf); }
}
internal sealed class CaptureToolbar : FlowLayoutPanel
{
    internal CaptureToolbar(){DoubleBuffered=true;BackColor=Color.White;Padding=new Padding(4);}
    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // Sizes under 2 pixels in either dimension leave the existing region in place.
        if (Width < 2 || Height < 2) return;
        // The old region is kept and disposed only after the new one is assigned, so Region never
        // refers to a disposed object.
        var old = Region;
        using (var path = CaptureAppearance.Rounded(new RectangleF(0, 0, Width, Height), 4F))
            Region = new Region(path);
        if (old != null) old.Dispose();
    }
    /// <summary>
    /// The border path is inset half a pixel so the 1-pixel outline stays within the rounded region
    /// set in OnSizeChanged.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;using(var path=CaptureAppearance.Rounded(new RectangleF(.5F,.5F,Width-1,Height-1),3))using(var pen=new Pen(Color.FromArgb(209,216,225),1))e.Graphics.DrawPath(pen,path);}
}
