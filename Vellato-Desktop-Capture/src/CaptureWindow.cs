using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// Region capture over the frozen desktop, and the annotation editor a pin opens over itself. The
/// window covers bounds and shows image unscaled, so client coordinates are image coordinates and
/// every mark is stored in them.
/// </summary>
internal sealed partial class CaptureWindow : Form
{
    static readonly string[] Tools = { "选择", "矩形", "椭圆", "直线", "箭头", "折线", "画笔", "记号笔", "文字", "序号", "马赛克", "模糊", "橡皮擦" };
    static readonly string[] Actions = { "上次截图区域", "清空标注", "圆角阴影", "查看截图", "识字", "识图", "长截图", "录屏", "打印", "快速保存", "保存", "复制", "贴图", "取消", "完成" };
    static readonly Color[] Palette = { Color.FromArgb(109, 70, 230), Color.FromArgb(230, 57, 70), Color.FromArgb(255, 159, 28), Color.FromArgb(46, 196, 120), Color.FromArgb(38, 139, 230), Color.Black, Color.White };
    static readonly string[] FontFamilies = { "Microsoft YaHei", "SimSun", "SimHei", "KaiTi", "Segoe UI", "Arial" };
    /// <summary>
    /// Region handles in the order nw, n, ne, e, se, s, sw, w; mark handles follow MarkGeometry.Handles:
    /// four corners, then four edge midpoints.
    /// </summary>
    static readonly string[] RegionHandles = { "nw", "n", "ne", "e", "se", "s", "sw", "w" };
    static readonly Cursor[] RegionCursors = { Cursors.SizeNWSE, Cursors.SizeNS, Cursors.SizeNESW, Cursors.SizeWE, Cursors.SizeNWSE, Cursors.SizeNS, Cursors.SizeNESW, Cursors.SizeWE };
    static readonly Cursor[] MarkCursors = { Cursors.SizeNWSE, Cursors.SizeNESW, Cursors.SizeNWSE, Cursors.SizeNESW, Cursors.SizeNS, Cursors.SizeWE, Cursors.SizeNS, Cursors.SizeWE };
    /// <summary>
    /// The last confirmed region in desktop coordinates, for 上次截图区域.
    /// </summary>
    static Rectangle lastRegion;
    readonly Bitmap image, original; readonly Rectangle desktop; readonly string action; readonly Rectangle[] windows; readonly Action<Bitmap> complete;
    readonly CaptureToolbar toolbar = new CaptureToolbar(), styles = new CaptureToolbar();
    readonly CapturePaletteWindow palette;
    readonly Dictionary<string, CaptureToolButton> buttons = new Dictionary<string, CaptureToolButton>();
    readonly List<CaptureColorChip> chips = new List<CaptureColorChip>();
    readonly StrokeWidthPicker picker = new StrokeWidthPicker();
    readonly CaptureChoiceButton fill = new CaptureChoiceButton(), opacity = new CaptureChoiceButton(), font = new CaptureChoiceButton(), eraser = new CaptureChoiceButton();
    readonly CaptureToolButton describe;
    readonly ToolTip tips = new ToolTip { InitialDelay = 300, ReshowDelay = 80, AutoPopDelay = 10000 };
    List<Mark> marks = new List<Mark>();
    readonly List<List<Mark>> undo = new List<List<Mark>>(), redo = new List<List<Mark>>();
    Rectangle selection, hover, dragRegion; string mode = "选择", drag; Point down, pointer;
    bool pressed, forceSelect, toolbarHidden, shadow, syncing;
    /// <summary>
    /// selected is the mark the style row and keys edit; drawing is the mark under the current drag;
    /// line is an open click-built line, which sits in marks until it is finished or cancelled.
    /// </summary>
    Mark selected, drawing, line, dragOrigin; int dragHandle; List<Mark> lineBefore, dragBefore; readonly List<PointF> lineRedo = new List<PointF>();
    Color color = Palette[0]; bool filled, eraserRectangle; int fillOpacity = 100, radius; float fontSize = 24; string fontFamily = "Microsoft YaHei";
    TextBox inline; Mark inlineMark; PointF inlineAt; List<Mark> inlineBefore;

    internal CaptureWindow(Bitmap image, Rectangle bounds, string action = null, Rectangle[] windows = null, Bitmap original = null, Action<Bitmap> complete = null)
    {
        this.image = image; desktop = bounds; this.action = action; this.windows = windows; this.original = original; this.complete = complete;
        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual; Bounds = bounds; TopMost = true; ShowInTaskbar = false;
        KeyPreview = true; AutoScaleMode = AutoScaleMode.None; Text = "青尖截图"; Font = new Font("Microsoft YaHei", 9F); Cursor = Cursors.Cross;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        // Tooltips name the shortcuts the tray host has actually saved; tests use the defaults.
        ShortcutSettings keys = PasteApp.testing ? null : ShortcutSettings.Load(ShortcutSettings.ConfigPath);
        foreach (string name in Tools) AddButton(toolbar, name, keys);
        AddButton(toolbar, "撤销", keys); AddButton(toolbar, "重做", keys); toolbar.SetFlowBreak(buttons["重做"], true);
        foreach (string name in Actions) AddButton(toolbar, name, keys);
        foreach (Color shade in Palette)
        {
            Color chosen = shade; var chip = new CaptureColorChip(shade) { AccessibleName = "颜色 " + CaptureAppearance.ColorLabel(shade, true), Selected = shade == color };
            chip.Click += delegate { SetColor(chosen); }; chips.Add(chip); styles.Controls.Add(chip);
        }
        picker.ValueChanged += delegate { if (!syncing) SetWidth((float)picker.Value); }; styles.Controls.Add(picker);
        Choice(fill, "填充", 64, new object[] { "描边", "填充" }, 0, index => SetFill(index == 1));
        Choice(opacity, "填充透明度", 64, new object[] { "100%", "75%", "50%", "25%" }, 0, index => SetFillOpacity(100 - index * 25));
        var names = new List<object>(); foreach (string family in FontFamilies) { string name = FontName(family); if (!names.Contains(name)) names.Add(name); }
        Choice(font, "字体", 118, names.ToArray(), names.IndexOf(FontName(fontFamily)), index => SetFont((string)font.Items[index]));
        Choice(eraser, "橡皮擦形状", 104, new object[] { "圆形橡皮擦", "矩形橡皮擦" }, 0, index => SetEraser(index == 1));
        // The description button joins the style row only while a number is selected.
        describe = AddButton(styles, "序号说明", keys); styles.Controls.Remove(describe);
        if (original == null) { Controls.Add(toolbar); Controls.Add(styles); toolbar.Visible = styles.Visible = false; }
        else { palette = new CapturePaletteWindow(this); palette.Controls.Add(toolbar); palette.Controls.Add(styles); }
        UpdateTools();
    }

    CaptureToolButton AddButton(Control parent, string name, ShortcutSettings keys)
    {
        var button = new CaptureToolButton(name); tips.SetToolTip(button, TooltipFor(name, keys)); buttons[name] = button;
        // Errors from an action are shown rather than escaping the click, so the capture stays open.
        button.Click += delegate { try { Choose(name); } catch (Exception error) { MessageBox.Show(this, "操作未完成，截图已保留。\n" + error.Message, "青尖截图"); } };
        parent.Controls.Add(button); return button;
    }

    void Choice(CaptureChoiceButton choice, string name, int width, object[] items, int index, Action<int> picked)
    {
        choice.AccessibleName = name; choice.Width = width; choice.Margin = new Padding(2, 0, 2, 0); choice.TabStop = false; choice.Items.AddRange(items); choice.SelectedIndex = Math.Max(0, index);
        tips.SetToolTip(choice, name); choice.SelectionChangeCommitted += delegate { picked(choice.SelectedIndex); }; styles.Controls.Add(choice);
    }

    static string FontName(string family) { using (var probe = new Font(family, 12F)) return probe.FontFamily.Name; }

    internal static string TooltipFor(string name, ShortcutSettings settings)
    {
        if (settings == null) settings = new ShortcutSettings();
        string hint; if (!Hints.TryGetValue(name, out hint)) hint = name;
        // The capture actions that also have a global shortcut show its current key.
        string global = name == "贴图" ? "paste" : name == "识字" ? "ocr" : name == "识图" ? "search" : name == "长截图" ? "long" : name == "录屏" ? "record" : null;
        return global == null ? hint : hint + " · " + ShortcutSettings.Label(settings.Get(global));
    }
    static readonly Dictionary<string, string> Hints = new Dictionary<string, string> {
        { "选择", "选择：拖动移动标注或选区，拖动控制点调整大小" }, { "矩形", "矩形" }, { "椭圆", "椭圆" },
        { "直线", "直线：拖动后松手画直线；单击逐点连线，右键空白处结束" }, { "箭头", "箭头：拖动后松手画直箭头；单击逐点连成折线箭头，右键空白处结束" },
        { "折线", "折线：拖动后松手画直线；单击逐点连线，右键空白处结束" }, { "画笔", "画笔" }, { "记号笔", "记号笔" },
        { "文字", "文字：单击输入，双击已有文字修改" }, { "序号", "序号：单击添加编号，拖动添加序号标注" }, { "马赛克", "马赛克" }, { "模糊", "模糊" },
        { "橡皮擦", "橡皮擦：擦去标注，露出原图" }, { "撤销", "撤销 · Ctrl+Z" }, { "重做", "重做 · Ctrl+Y" }, { "清空标注", "清空标注 · Ctrl+Shift+Z" },
        { "上次截图区域", "上次截图区域" }, { "圆角阴影", "圆角阴影" }, { "查看截图", "在截图视图中查看" }, { "识字", "截图识字" }, { "识图", "截图识图" },
        { "长截图", "滚动长截图" }, { "录屏", "区域录屏" }, { "打印", "打印" }, { "快速保存", "快速保存到截图文件夹" }, { "保存", "保存 · Ctrl+S" },
        { "复制", "复制 · Ctrl+C" }, { "贴图", "贴到桌面" }, { "取消", "取消 · Esc" }, { "完成", "完成 · Enter" }, { "序号说明", "添加序号说明" } };

    internal Rectangle Selection { get { return selection; } }
    internal Rectangle ToolbarBounds { get { return toolbar.Bounds; } }
    internal int MarkCount { get { return marks.Count; } }
    internal string SizeLabel { get { return selection.Width + " × " + selection.Height; } }
    Rectangle ImageArea { get { return new Rectangle(Point.Empty, image.Size); } }
    /// <summary>
    /// Desktop position of the result's top-left pixel; 18 is CaptureAppearance.Render's shadow margin.
    /// </summary>
    internal Point ResultOrigin { get { int margin = shadow ? 18 : 0; return new Point(desktop.X + selection.X - margin, desktop.Y + selection.Y - margin); } }
    Mark Selected
    {
        get { return selected; }
        set { selected = value; bool number = value != null && (value.kind == "序号" || value.kind == "序号标注"); if (number != (describe.Parent != null)) { if (number) styles.Controls.Add(describe); else styles.Controls.Remove(describe); PlaceToolbars(); } }
    }

    /// <summary>
    /// The selected pixels with every mark. A pin's editor shows scaled pixels, so its marks are
    /// scaled onto the original instead; decorated adds the rounded corners and shadow.
    /// </summary>
    internal Bitmap Result(bool decorated)
    {
        Rectangle area = selection.IsEmpty ? ImageArea : selection; Bitmap source = original ?? image; List<Mark> drawn = marks;
        if (original != null)
        {
            float sx = (float)original.Width / image.Width, sy = (float)original.Height / image.Height;
            area = Rectangle.Intersect(Rectangle.Round(new RectangleF(area.X * sx, area.Y * sy, area.Width * sx, area.Height * sy)), new Rectangle(Point.Empty, original.Size));
            drawn = marks.ConvertAll(mark => Scaled(mark, sx, sy));
        }
        Bitmap result = source.Clone(area, PixelFormat.Format32bppArgb);
        using (Graphics graphics = Graphics.FromImage(result)) { graphics.TranslateTransform(-area.X, -area.Y); AnnotationRenderer.Draw(graphics, drawn, source); }
        if (!decorated || (radius == 0 && !shadow)) return result;
        using (result) return CaptureAppearance.Render(result, radius, shadow);
    }
    static Mark Scaled(Mark mark, float sx, float sy)
    {
        Mark scaled = mark.Clone(); Func<PointF, PointF> map = p => new PointF(p.X * sx, p.Y * sy); float factor = Math.Min(sx, sy);
        scaled.a = map(mark.a); scaled.b = map(mark.b); scaled.points = mark.points.ConvertAll(p => map(p)); scaled.width *= factor; scaled.fontSize *= factor;
        return scaled;
    }

    /// <summary>
    /// The window closes only when save reports success; a cancel returns false and an exception
    /// reaches the caller, and either way the selection and marks stay.
    /// </summary>
    internal bool TrySaveResult(Func<Bitmap, bool> save) { using (Bitmap result = Result(true)) if (!save(result)) return false; Close(); return true; }
    internal bool PinSelection() { if (selection.IsEmpty) return false; Choose("贴图"); return true; }

    internal void Choose(string name)
    {
        if (name == "取消" && inline != null) { CancelInline(); return; }
        CommitInline();
        if (Array.IndexOf(Tools, name) >= 0) { FinishLine(); mode = name; Selected = null; UpdateTools(); Invalidate(); return; }
        switch (name)
        {
            case "撤销": Undo(); return;
            case "重做": Redo(); return;
            case "清空标注": FinishLine(); if (marks.Count > 0) { Push(); marks.Clear(); Selected = null; Invalidate(); } return;
            case "序号说明": if (Selected != null && describe.Parent != null) OpenInline(Selected, null, Selected.a); return;
            case "圆角阴影": bool on = radius == 0 && !shadow; TestAppearance(on ? 12 : 0, on); return;
            case "取消": Close(); return;
            case "上次截图区域":
                Rectangle last = lastRegion; last.Offset(-desktop.X, -desktop.Y); last.Intersect(ImageArea);
                if (palette == null && last.Width > 1 && last.Height > 1) SetSelection(last); return;
        }
        if (!selection.IsEmpty) Output(name);
    }

    void Output(string name)
    {
        FinishLine(); if (palette == null) lastRegion = new Rectangle(desktop.X + selection.X, desktop.Y + selection.Y, selection.Width, selection.Height);
        // A pin's editor hands its result back to the pin; a capture started for an action sends the
        // region there; a plain capture copies.
        if (name == "完成") name = complete != null ? null : action ?? "复制";
        if (name == null) { complete(Result(false)); Close(); return; }
        // The save and print dialogs must not open behind this topmost window.
        if (name == "保存") { TopMost = false; try { TrySaveResult(PasteApp.Save); } finally { if (!IsDisposed) TopMost = true; } return; }
        if (name == "打印") { Print(); return; }
        // The clipboard and a pin keep their bitmap, so neither is disposed here.
        if (name == "复制") { PasteApp.Copy(Result(true), ResultOrigin); Close(); return; }
        if (name == "贴图") { PasteApp.Show(Result(true), ResultOrigin); Close(); return; }
        if (name == "快速保存")
        {
            string file = QuickSaveFile(DateTime.Now); Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (Bitmap result = Result(true)) PasteApp.WriteImage(result, file);
            if (PasteApp.host != null) PasteApp.host.Notify("截图已保存：" + file);
            Close(); return;
        }
        // 识字, 识图, 长截图, 录屏 and 查看截图 get the undecorated pixels and the screen region; the
        // window closes first so the live capture of a long shot or recording does not contain it.
        Bitmap region = Result(false); Rectangle screen = new Rectangle(desktop.X + selection.X, desktop.Y + selection.Y, selection.Width, selection.Height);
        Close(); Application.DoEvents(); CaptureServices.Open(name, region, screen);
    }

    /// <summary>
    /// The guid part keeps two saves within the same second apart, so a file is never overwritten.
    /// </summary>
    internal static string QuickSaveFile(DateTime time) { return Path.Combine(AppPreferences.Current.ScreenshotDirectory, "Vellato-" + time.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".png"); }

    void Print()
    {
        using (Bitmap result = Result(true)) using (var document = new PrintDocument { DocumentName = "青尖截图" }) using (var dialog = new PrintDialog { Document = document, UseEXDialog = true })
        {
            // The image is fitted inside the page margins and never enlarged.
            document.PrintPage += (s, e) => { float scale = Math.Min(1, Math.Min(e.MarginBounds.Width / (float)result.Width, e.MarginBounds.Height / (float)result.Height)); e.Graphics.DrawImage(result, e.MarginBounds.X, e.MarginBounds.Y, result.Width * scale, result.Height * scale); };
            TopMost = false;
            if (dialog.ShowDialog(this) != DialogResult.OK) { TopMost = true; return; }
            document.Print(); Close();
        }
    }

    void SetSelection(Rectangle value) { selection = value; PlaceToolbars(); Invalidate(); }

    /// <summary>
    /// Moves the whole rectangle, or the edges a handle names (n, s, w, e and the corners), by delta;
    /// the result stays inside bounds and never gets smaller than 2 by 2 or turns inside out.
    /// </summary>
    internal static Rectangle Adjust(Rectangle area, string handle, Point delta, Size bounds)
    {
        if (handle == "move") return new Rectangle(Math.Max(0, Math.Min(bounds.Width - area.Width, area.X + delta.X)), Math.Max(0, Math.Min(bounds.Height - area.Height, area.Y + delta.Y)), area.Width, area.Height);
        int left = area.Left, top = area.Top, right = area.Right, bottom = area.Bottom;
        if (handle.Contains("w")) left = Math.Max(0, Math.Min(right - 2, left + delta.X));
        if (handle.Contains("e")) right = Math.Min(bounds.Width, Math.Max(left + 2, right + delta.X));
        if (handle.Contains("n")) top = Math.Max(0, Math.Min(bottom - 2, top + delta.Y));
        if (handle.Contains("s")) bottom = Math.Min(bounds.Height, Math.Max(top + 2, bottom + delta.Y));
        return Rectangle.FromLTRB(left, top, right, bottom);
    }

    /// <summary>
    /// Ctrl with an arrow moves that edge outward by one pixel; Shift moves it inward.
    /// </summary>
    internal static Rectangle ResizeByKey(Rectangle area, Keys key, Size bounds)
    {
        bool grow = (key & Keys.Control) != 0; if (grow == ((key & Keys.Shift) != 0)) return area;
        int step = grow ? 1 : -1; Keys code = key & Keys.KeyCode;
        if (code == Keys.Left) return Adjust(area, "w", new Point(-step, 0), bounds);
        if (code == Keys.Right) return Adjust(area, "e", new Point(step, 0), bounds);
        if (code == Keys.Up) return Adjust(area, "n", new Point(0, -step), bounds);
        if (code == Keys.Down) return Adjust(area, "s", new Point(0, step), bounds);
        return area;
    }

    internal static Rectangle PlaceToolbar(Rectangle selection, Size size, Rectangle display) { return CaptureControlWindow.Place(selection, size, display); }

    /// <summary>
    /// The display, in client coordinates, that holds most of the selection; the toolbar stays on it
    /// rather than in a gap of the virtual desktop.
    /// </summary>
    Rectangle Display()
    {
        if (palette != null) return PasteApp.testing ? new Rectangle(0, 0, 800, 600) : Screen.FromRectangle(desktop).WorkingArea;
        Rectangle best = ImageArea; long most = -1;
        if (!PasteApp.testing) foreach (Screen screen in Screen.AllScreens)
        {
            Rectangle bounds = screen.Bounds; bounds.Offset(-desktop.X, -desktop.Y); bounds.Intersect(ImageArea);
            Rectangle overlap = Rectangle.Intersect(bounds, selection); long area = (long)overlap.Width * overlap.Height;
            if (!bounds.IsEmpty && area > most) { most = area; best = bounds; }
        }
        return best;
    }

    /// <summary>
    /// The size a flow panel needs when it wraps at width, as FlowLayoutPanel lays it out.
    /// </summary>
    static Size Flow(FlowLayoutPanel panel, int width)
    {
        Padding pad = panel.Padding; int x = pad.Left, y = pad.Top, row = 0, right = 0;
        foreach (Control child in panel.Controls)
        {
            int w = child.Width + child.Margin.Horizontal, h = child.Height + child.Margin.Vertical;
            if (x > pad.Left && x + w > width - pad.Right) { x = pad.Left; y += row; row = 0; }
            x += w; row = Math.Max(row, h); right = Math.Max(right, x);
            if (panel.GetFlowBreak(child)) { x = pad.Left; y += row; row = 0; }
        }
        return new Size(right + pad.Right, y + row + pad.Bottom);
    }

    /// <summary>
    /// Two toolbar rows (tools, then actions) with the style row under them, beside the selection on
    /// its display; a pin's editor puts them in the palette window beside the pin.
    /// </summary>
    void PlaceToolbars()
    {
        Rectangle display = Display(); Size bar = Flow(toolbar, display.Width), row = Flow(styles, display.Width);
        toolbar.Size = bar; styles.Size = row; Size both = new Size(Math.Max(bar.Width, row.Width), bar.Height + 4 + row.Height);
        bool show = !selection.IsEmpty && !toolbarHidden;
        if (palette != null)
        {
            toolbar.Location = Point.Empty; styles.Location = new Point(0, bar.Height + 4);
            palette.Bounds = CaptureControlWindow.Place(desktop, both, display); if (Visible) palette.Visible = show; return;
        }
        Rectangle place = PlaceToolbar(selection, both, display);
        toolbar.Location = place.Location; styles.Location = new Point(place.X, place.Y + bar.Height + 4); toolbar.Visible = styles.Visible = show;
    }

    void UpdateTools()
    {
        foreach (KeyValuePair<string, CaptureToolButton> pair in buttons)
        {
            bool on = pair.Key == mode || (pair.Key == "圆角阴影" && (radius > 0 || shadow));
            pair.Value.BackColor = on ? Color.FromArgb(219, 238, 255) : Color.White; pair.Value.Invalidate();
        }
        Cursor = mode == "文字" ? Cursors.IBeam : mode == "选择" ? Cursors.Default : Cursors.Cross;
    }

    protected override void OnShown(EventArgs e) { base.OnShown(e); if (palette != null) { PlaceToolbars(); palette.Show(this); palette.Visible = !toolbarHidden; } }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { tips.Dispose(); if (describe.Parent == null) describe.Dispose(); if (palette != null) palette.Dispose(); image.Dispose(); if (original != null) original.Dispose(); }
        base.Dispose(disposing);
    }
}
