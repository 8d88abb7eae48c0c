/*
 * Two owner-drawn toolbar controls. One is a colour swatch button that paints its shade, and adds
 * an outline and check mark when Selected. The other is a stroke-width picker showing five preset
 * dots and the current value. Clicking a dot or turning the wheel sets Value, whose setter clamps
 * the number, repaints and raises ValueChanged.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal sealed class CaptureColorChip : Button
{
    private readonly Color shade;
    /// <summary>
    /// Plain field: changing it does nothing until the chip next paints.
    /// </summary>
    internal bool Selected;
    internal Color Shade { get { return shade; } }

    internal CaptureColorChip(Color color)
    {
        shade = color;
        Size = new Size(22, 26);
        Margin = new Padding(1, 0, 1, 0);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        TabStop = false;
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        graphics.Clear(Color.White);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        RectangleF chip = new RectangleF(3, 5, 16, 16);
        using (GraphicsPath path = CaptureAppearance.Rounded(chip, 2))
        using (SolidBrush brush = new SolidBrush(Shade))
        using (Pen border = new Pen(Color.FromArgb(173, 183, 198), 1))
        {
            graphics.FillPath(brush, path);
            graphics.DrawPath(border, path);
        }
        if (Selected)
        {
            using (Pen outline = new Pen(Color.FromArgb(38, 139, 230), 1.5f))
                graphics.DrawRectangle(outline, 1, 3, 20, 20);
            // The check is black on light shades (brightness above 0.65) and white otherwise, so
            // it stays visible on the swatch.
            using (Pen check = new Pen(Shade.GetBrightness() > 0.65f ? Color.Black : Color.White, 1.6f))
            {
                check.StartCap = LineCap.Round;
                check.EndCap = LineCap.Round;
                graphics.DrawLines(check, new[] { new Point(6, 13), new Point(10, 17), new Point(16, 10) });
            }
        }
    }
}

internal sealed class StrokeWidthPicker : Control
{
    private readonly int[] widths = { 1, 3, 5, 8, 12 };
    private decimal value = 3;
    internal readonly decimal Minimum = 1, Maximum = 30;
    internal event EventHandler ValueChanged;

    internal decimal Value
    {
        get { return value; }
        set
        {
            // Clamped to 1–30. A repeated or already-clamped value, such as a wheel-up at 30,
            // returns early without a repaint or event.
            decimal next = Math.Max(Minimum, Math.Min(Maximum, value));
            if (this.value == next) return;
            this.value = next;
            Invalidate();
            if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
        }
    }

    internal StrokeWidthPicker()
    {
        Size = new Size(120, 26);
        Margin = new Padding(5, 0, 3, 0);
        TabStop = false;
        Cursor = Cursors.Hand;
        DoubleBuffered = true;
        AccessibleName = "线条粗细";
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        graphics.Clear(Color.White);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        for (int i = 0; i < widths.Length; i++)
        {
            // Dot centres fall at x = 9, 27, 45, 63 and 81. The highlight appears only when Value
            // equals a preset exactly, so a wheel value like 4 highlights none.
            int x = i * 18 + 9, width = widths[i];
            if (value == width)
                using (SolidBrush selected = new SolidBrush(Color.FromArgb(219, 238, 255)))
                    graphics.FillRectangle(selected, x - 8, 3, 16, 20);
            graphics.FillEllipse(Brushes.DimGray, x - width / 2f, 13 - width / 2f, width, width);
        }
        using (Font font = new Font("Segoe UI", 8))
            graphics.DrawString(value.ToString(), font, Brushes.DimGray, 94, 6);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            // Each 18-pixel column maps to one preset, so X = 40 gives index 2 and width 5. Clicks
            // at X of 90 or more fall past the last dot and are ignored.
            int index = e.X / 18;
            if (index >= 0 && index < widths.Length) Value = widths[index];
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // Each wheel message changes the width by exactly 1, whatever the size of Delta.
        if (e.Delta != 0) Value += e.Delta > 0 ? 1 : -1;
        base.OnMouseWheel(e);
    }
}
