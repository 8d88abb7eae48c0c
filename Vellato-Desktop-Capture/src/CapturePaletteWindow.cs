/*
 * A borderless, topmost toolbar window tied to a CaptureWindow. It appears without taking focus,
 * and it sends each command key to the editor first.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal sealed class CapturePaletteWindow : Form
{
    private readonly CaptureWindow editor;
    internal CapturePaletteWindow(CaptureWindow value)
    {
        editor = value;
        Font = editor.Font;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Color.White;
        AutoScaleMode = AutoScaleMode.None;
        Text = "青尖贴图 · 标注工具栏";
    }

    protected override bool ShowWithoutActivation { get { return true; } }

    protected override bool ProcessCmdKey(ref Message message, Keys key)
    {
        // If TestKey handles the key, it is consumed here. Otherwise normal form processing runs.
        if (editor.TestKey(key)) return true;
        return base.ProcessCmdKey(ref message, key);
    }
}
