/*
 * Shows a bitmap as a borderless, topmost floating window that can be zoomed, rotated, flipped,
 * annotated, copied and saved. The bitmap lives in original and the overlay marks in marks.
 * Painting stretches the bitmap over the client area and draws the marks in image coordinates on
 * top. Added marks, transforms and replacements are recorded as PinStep entries for undo and redo.
 * Annotation hides the pin and hands a rendered copy to a CaptureWindow, whose result comes back
 * through Replace.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
internal class Pin : Form {
    /// <summary>
    /// zoom is the ratio of window size to original pixels. zoomX/zoomY keep the unrounded window
    /// position so repeated zooms do not drift. zoomBounds holds the bounds ApplyZoom last set, so
    /// any other move or resize resets that anchor. expanded is the size restored after collapsing.
    /// </summary>
    Bitmap original; double zoom = 1, zoomX, zoomY; Rectangle zoomBounds; bool collapsed; Size expanded;
    List<Mark> marks = new List<Mark>();
    CaptureWindow editor;
    /// <summary>
    /// Steps own the bitmaps they hold, so each one is disposed before the list is emptied.
    /// </summary>
    static void ClearSteps(List<PinStep> steps) { foreach (PinStep step in steps) step.Dispose(); steps.Clear(); }
    /// <summary>
    /// One undoable change. With image null it records a single added mark. Otherwise image and
    /// marks hold the state on the other side of the change, and Apply swaps them with the pin's
    /// state, so the same step serves both undo and redo.
    /// </summary>
    sealed class PinStep : IDisposable {
        internal Bitmap image; internal List<Mark> marks; internal Mark added;
        /// <summary>
        /// Memory weight used when trimming history; mark-only steps weigh zero.
        /// </summary>
        internal long Pixels => image == null ? 0 : (long)image.Width * image.Height;
        internal void Apply(Pin pin, bool undo) {
            if (image == null) { if (undo) pin.marks.Remove(added); else pin.marks.Add(added); return; }
            Bitmap previous = pin.original; List<Mark> previousMarks = pin.marks;
            // After the swap the step holds the state just left, so applying it again reverses the
            // change. Zoom(zoom) resizes the window to the new bitmap's shape; a 400×300 image at
            // zoom 1 becomes a 300×400 window after rotation.
            pin.original = image; pin.marks = marks; image = previous; marks = previousMarks; pin.Zoom(pin.zoom);
        }
        public void Dispose() { if (image != null) { image.Dispose(); image = null; } }
    }
    /// <summary>
    /// Any new step discards redo history. Oldest steps are then dropped while there are more than
    /// 80 or over 32,000,000 pixels, but the newest is kept. Three 4000×3000 steps total
    /// 36,000,000, so the first is dropped, leaving 24,000,000.
    /// </summary>
    void PushStep(PinStep step) {
        ClearSteps(redoSteps); undoSteps.Add(step); long total = 0; foreach (PinStep one in undoSteps) total += one.Pixels;
        while (undoSteps.Count > 1 && (undoSteps.Count > 80 || total > 32000000L)) { total -= undoSteps[0].Pixels; undoSteps[0].Dispose(); undoSteps.RemoveAt(0); }
    }
    /// <summary>
    /// The step keeps the same mark reference, so Undo can remove that exact object.
    /// </summary>
    void AddMark(Mark mark) { marks.Add(mark); PushStep(new PinStep { added = mark }); }
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, int w, int l);
    /// <summary>
    /// PinPlacement picks the bounds from the image size, optional origin, cursor, working area and
    /// every screen's bounds. Testing mode uses fixed values. Zoom follows from the placed width: a
    /// 1000-pixel image placed 500 wide starts at 0.5.
    /// </summary>
    public Pin(Bitmap image, Point? origin = null) {
        original = image; FormBorderStyle = FormBorderStyle.None; TopMost = true; ShowInTaskbar = false;
        DoubleBuffered = true; KeyPreview = true; AutoScaleMode = AutoScaleMode.None; Text = "星桥贴图";
        StartPosition = FormStartPosition.Manual; SetStyle(ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
        Point cursor = PasteApp.testing?new Point(400,300):Cursor.Position;
        Rectangle area = PasteApp.testing?new Rectangle(0,0,800,600):Screen.FromPoint(cursor).WorkingArea;
        var screens=new System.Collections.Generic.List<Rectangle>(); if(PasteApp.testing) screens.Add(area); else foreach(Screen one in Screen.AllScreens) screens.Add(one.Bounds);
        Rectangle b = PinPlacement.Place(image.Size, origin, cursor, area, screens.ToArray());
        Bounds = b; zoom = (double)b.Width / image.Width;
        // Items call the same methods as the shortcuts in HandleKey. The opacity item resets the
        // window to fully opaque.
        ContextMenuStrip menu=new ContextMenuStrip();
        menu.Items.Add("复制图片 · Ctrl+C", null, new EventHandler((s,e)=>Copy()));
        menu.Items.Add("保存图片 · Ctrl+S", null, new EventHandler((s,e)=>Save()));
        menu.Items.Add("置顶 / 取消置顶", null, new EventHandler((s,e)=>{TopMost=!TopMost;Invalidate();}));
        menu.Items.Add("恢复原始大小 · 0", null, new EventHandler((s,e)=>Zoom(1)));
        menu.Items.Add("顺时针旋转 90° · 1", null, new EventHandler((s,e)=>Rotate())); menu.Items.Add("逆时针旋转 90° · 2", null, new EventHandler((s,e)=>Rotate(false)));
        menu.Items.Add("水平翻转 · 3", null, new EventHandler((s,e)=>Flip(true))); menu.Items.Add("垂直翻转 · 4", null, new EventHandler((s,e)=>Flip(false)));
        menu.Items.Add("收起 / 展开", null, new EventHandler((s,e)=>Collapse()));
        ToolStripMenuItem annotate=new ToolStripMenuItem("标注");
        // Each entry opens the editor with its own tool name, except the first, which does
        // nothing.
        foreach (string tool in new[]{"移动","矩形","椭圆","直线","箭头","画笔","记号笔","文字","马赛克","模糊","橡皮擦"}) { string clicked=tool; annotate.DropDownItems.Add(tool,null,(s,e)=>{if(clicked!="移动")OpenEditor(clicked);}); }
        annotate.DropDownItems.Add("撤销 · Ctrl+Z",null,new EventHandler((s,e)=>Undo()));
        annotate.DropDownItems.Add("重做 · Ctrl+Y",null,new EventHandler((s,e)=>Redo()));
        menu.Items.Add(annotate);
        menu.Items.Add("标注工具栏 · 空格",null,new EventHandler((s,e)=>OpenEditor("选择")));
        menu.Items.Add("透明度：Ctrl + 滚轮",null,new EventHandler((s,e)=>Opacity=1));
        menu.Items.Add("关闭 · Esc / 双击",null,new EventHandler((s,e)=>Close()));
        ContextMenuStrip = menu;
    }
    internal void Zoom(double value) { ApplyZoom(value, null); }
    /// <summary>
    /// Zoom is clamped to 0.1–5. With a pointer, the image point under it stays fixed. Going from
    /// zoom 1 to 2 with the pointer 100 px in gives imageX 100, and zoomX moves left by 100.
    /// Collapsed windows skip this anchoring.
    /// </summary>
    void ApplyZoom(double value, Point? pointer) {
        double requested=Math.Max(0.1,Math.Min(5,value));
        if(zoomBounds!=Bounds){zoomX=Left;zoomY=Top;}
        if(pointer.HasValue&&!collapsed){double imageX=(pointer.Value.X+Left-zoomX)/zoom;double imageY=(pointer.Value.Y+Top-zoomY)/zoom;zoomX+=imageX*(zoom-requested);zoomY+=imageY*(zoom-requested);}
        zoom=requested;collapsed=false;
        // Width and height are at least one pixel, so tiny images at zoom 0.1 never produce an
        // empty window.
        Rectangle bounds=new Rectangle((int)Math.Round(zoomX),(int)Math.Round(zoomY),Math.Max(1,(int)Math.Round(original.Width*zoom)),Math.Max(1,(int)Math.Round(original.Height*zoom)));
        SetBounds(bounds.X,bounds.Y,bounds.Width,bounds.Height,BoundsSpecified.All);zoomBounds=Bounds;Invalidate();
    }
    /// <summary>
    /// A wheel delta of 120 is one notch, so one notch up multiplies zoom by 1.1 and one notch down
    /// divides by it.
    /// </summary>
    internal void WheelZoom(Point anchor, int delta) { if (delta!=0) ApplyZoom(zoom * Math.Pow(1.1, delta/120.0), anchor); }
    /// <summary>
    /// RenderImage bakes the marks into the new bitmap, so the mark list starts empty. If
    /// RotateFlip throws, only the new bitmap is disposed and the pin is unchanged.
    /// </summary>
    void Transform(RotateFlipType operation) { Bitmap next=RenderImage();
        try{ImageResultWindow.RotateFlip(next,operation);}catch{next.Dispose();throw;}
        PinStep step=new PinStep(){image=original,marks=marks}; original=next; marks=new System.Collections.Generic.List<Mark>();
        PushStep(step); Zoom(zoom); }
    internal void Rotate() { Rotate(true); }
    internal void Rotate(bool clockwise) { Transform(clockwise?RotateFlipType.Rotate90FlipNone:RotateFlipType.Rotate270FlipNone); }
    internal void Flip(bool horizontal) { Transform(horizontal?RotateFlipType.RotateNoneFlipX:RotateFlipType.RotateNoneFlipY); }
    /// <summary>
    /// The collapsed bar is 32 high and at most 220 wide. Expanding restores the saved size but
    /// keeps the current position.
    /// </summary>
    internal void Collapse() { if(collapsed){Size=expanded;collapsed=false;}else{expanded=Size;Size=new Size(Math.Min(220,Width),32);collapsed=true;}Invalidate(); }
    /// <summary>
    /// Undo moves the step onto the redo list, and Redo moves it back. Both repaint even when their
    /// list is empty.
    /// </summary>
    internal void Undo() { if(undoSteps.Count>0){PinStep step=undoSteps[undoSteps.Count-1];undoSteps.RemoveAt(undoSteps.Count-1);step.Apply(this,true);redoSteps.Add(step);}Invalidate(); }
    internal void Redo() { if(redoSteps.Count>0){PinStep step=redoSteps[redoSteps.Count-1];redoSteps.RemoveAt(redoSteps.Count-1);step.Apply(this,false);undoSteps.Add(step);}Invalidate(); }
    internal void AddTestMark(Mark mark) { AddMark(mark); }
    internal int MarkCount { get { return marks.Count; } }
    /// <summary>
    /// Scales each axis separately. A 500×250 client showing a 1000×500 image maps (10,10) to
    /// (20,20).
    /// </summary>
    internal System.Drawing.PointF ImagePoint(Point p) { return new System.Drawing.PointF(p.X * (float)original.Width / ClientSize.Width, p.Y * (float)original.Height / ClientSize.Height); }
    protected override void OnMouseDown(MouseEventArgs e){base.OnMouseDown(e);if(e.Button==MouseButtons.Left){ReleaseCapture();SendMessage(Handle,0xA1,2,0);} }
    protected override void WndProc(ref Message message){ if(message.Msg==0x203){Close();return;} base.WndProc(ref message); }
    /// <summary>
    /// Ctrl+wheel changes opacity by 0.05 per event whatever the delta, within 0.15–1. Without Ctrl
    /// the wheel zooms around the cursor.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e) { if ((Control.ModifierKeys & Keys.Control) != 0) Opacity=Math.Max(.15,Math.Min(1,Opacity+(e.Delta>0?.05:-.05)));
        else WheelZoom(e.Location, e.Delta); base.OnMouseWheel(e); }
    internal static void DrawMarks(Graphics g, List<Mark> list, Bitmap background = null) {
        AnnotationRenderer.Draw(g, list, background);
    }
    /// <summary>
    /// Returns a new bitmap with the marks drawn in; the caller must dispose it.
    /// </summary>
    internal Bitmap RenderImage() { Bitmap export=new Bitmap(original); using(Graphics g=Graphics.FromImage(export))DrawMarks(g,marks,original);return export; }
    protected override void OnPaint(PaintEventArgs e) {
        if(collapsed){e.Graphics.Clear(Color.FromArgb(56,43,96));e.Graphics.DrawString("星桥贴图 · 双击关闭",Font,Brushes.White,8,9);return;}
        e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        e.Graphics.DrawImage(original, ClientRectangle);
        // Marks use image coordinates, so the scale maps them onto the client area. The state is
        // restored so the border is drawn unscaled.
        System.Drawing.Drawing2D.GraphicsState state=e.Graphics.Save();
        e.Graphics.ScaleTransform(ClientSize.Width/(float)original.Width,ClientSize.Height/(float)original.Height);
        DrawMarks(e.Graphics,marks,original);
        e.Graphics.Restore(state);
        using (Pen pen = new Pen(TopMost?Color.FromArgb(127,98,246):Color.Gray, 2))
            e.Graphics.DrawRectangle(pen, 0, 0, Width-1, Height-1);
    }
    /// <summary>
    /// The rendered bitmap is disposed right after write returns, so write must not keep it.
    /// Exceptions go to failure, and the method returns false.
    /// </summary>
    internal bool TryExport(Action<Bitmap> write, Action<Exception> failure) { try{using(Bitmap export=RenderImage())write(export);return true;}catch(Exception error){failure(error);return false;} }
    void ExportFailure(Exception error) { MessageBox.Show(this,"操作未完成，当前贴图已保留。\n" + error.Message,"星桥贴图",MessageBoxButtons.OK,MessageBoxIcon.Information); }
    void Copy() { TryExport(image=>PasteApp.Copy(image),ExportFailure); }
    void Save() { TryExport(image=>PasteApp.Save(image),ExportFailure); }
    /// <summary>
    /// The key value includes modifiers, so only exact combinations match; Ctrl+Shift+C is not
    /// copy. It returns false for unhandled keys.
    /// </summary>
    internal bool HandleKey(Keys key) {
        if (key == Keys.Space) { OpenEditor("选择"); return true; }
        if (key == Keys.Escape || key == (Keys.Escape|Keys.Shift) || key == (Keys.W|Keys.Control)) { Close(); return true; }
        if (key == (Keys.C|Keys.Control)) { Copy(); return true; }
        if (key == (Keys.S|Keys.Control)) { Save(); return true; }
        if (key == (Keys.Z|Keys.Control)) { Undo(); return true; }
        if (key == (Keys.Y|Keys.Control)) { Redo(); return true; }
        if (key == Keys.D0) { Zoom(1); return true; }
        if (key == Keys.D1 || key == Keys.D2) { Rotate(key == Keys.D1); return true; }
        if (key == Keys.D3) { Flip(true); return true; }
        if (key == Keys.D4) { Flip(false); return true; }
        if (key == (Keys.P|Keys.Shift|Keys.Control)) { if(PasteApp.host!=null) PasteApp.host.Configure(); return true; }
        // The clipboard image replaces the pin through Replace, so the paste can be undone.
        if (key == (Keys.V|Keys.Control)) { Bitmap paste=PasteApp.ClipboardBitmap(Clipboard.GetDataObject());if(paste!=null)Replace(paste);return true; }
        // Arrow keys move the window by one pixel. This changes Bounds, so the next zoom
        // re-anchors at the new position.
        if (key == Keys.Left || key == Keys.Right || key == Keys.Up || key == Keys.Down) { Location=new Point(Left+(key==Keys.Right?1:key==Keys.Left?-1:0),Top+(key==Keys.Down?1:key==Keys.Up?-1:0));return true; }
        return false;
    }
    /// <summary>
    /// Takes ownership of image. The old bitmap and marks go into an undo step, and the current
    /// zoom is reapplied to the new size.
    /// </summary>
    internal void Replace(Bitmap image) { PinStep old=new PinStep{image=original,marks=marks};original=image;marks=new System.Collections.Generic.List<Mark>();PushStep(old);Zoom(zoom); }
    /// <summary>
    /// An exception from a shortcut is shown in a dialog, and the key still counts as handled.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys key) { try{if(HandleKey(key))return true;}catch(Exception error){ExportFailure(error);return true;}return base.ProcessCmdKey(ref msg,key); }
    /// <summary>
    /// Closes the editor first, then disposes the bitmaps held by both history lists.
    /// </summary>
    protected override void Dispose(bool disposing) { if(disposing){CloseEditor();original.Dispose();if(ContextMenuStrip!=null)ContextMenuStrip.Dispose();ClearSteps(undoSteps);ClearSteps(redoSteps);}base.Dispose(disposing); }
    readonly List<PinStep> undoSteps=new List<PinStep>(),redoSteps=new List<PinStep>();
    internal CaptureWindow Editor { get { return editor; } }
    /// <summary>
    /// An open editor is reused by switching tools. Otherwise the pin is expanded and rendered, and
    /// the rendering is scaled to the client size as the working bitmap. The editor takes ownership
    /// of both, so the locals are nulled before the catch could dispose them. When the editor
    /// closes, the field is cleared only if it still points to that editor, and the pin is shown
    /// again. The editor's result replaces the pin's image.
    /// </summary>
    internal void OpenEditor(string tool = "选择") {
        if (editor != null && !editor.IsDisposed) { editor.Choose(tool); if(!PasteApp.testing)editor.Activate(); return; }
        if (collapsed) Collapse();
        Bitmap annotated = RenderImage(); Bitmap working = null;
        try {
            working = new Bitmap(ClientSize.Width, ClientSize.Height);
            using (Graphics graphics = Graphics.FromImage(working)) {
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(annotated, new Rectangle(Point.Empty, working.Size));
            }
            editor = new CaptureWindow(working, Bounds, null, null, annotated, delegate(Bitmap image){Replace(image);}); working=null;annotated=null;
            CaptureWindow currentEditor = editor; currentEditor.Text = "星桥贴图 · 标注";
            currentEditor.FormClosed += delegate { if(editor == currentEditor)editor=null;if(!IsDisposed&&!Disposing&&!PasteApp.testing){Show();Activate();} };
            if (!PasteApp.testing) { Hide(); currentEditor.Show(); }
            currentEditor.TestKey(Keys.Control | Keys.A);
            currentEditor.Choose(tool);
        } catch { if(working!=null)working.Dispose();if(annotated!=null)annotated.Dispose();if(editor!=null){editor.Dispose();editor=null;}if(!PasteApp.testing)Show();throw; }
    }
    /// <summary>
    /// Clears the field before disposing, so Editor reports null from then on.
    /// </summary>
    internal void CloseEditor() {
        if (editor == null) return;
        CaptureWindow old = editor; editor = null; old.Dispose();
    }
}
