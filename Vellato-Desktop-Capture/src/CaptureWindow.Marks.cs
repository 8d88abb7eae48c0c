/*
 * Turns mouse, wheel and key input into edits of a list of marks drawn over the captured image,
 * then paints the image, the dimmed surround, the marks and their handles. A press chooses a
 * gesture kept in drag, moves feed DragTo while pressed, and the release replays the last point
 * and finishes that gesture. Undo steps are whole copies of the mark list from Snapshot, recorded
 * by Push before a change. An open line and the inline TextBox are states shared across handlers
 * that undo, keys and clicks check first. Each left press first commits any pending inline edit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// Mouse, keys, marks and their undo history, the inline text editor and painting.
/// </summary>
internal sealed partial class CaptureWindow
{
    /// <summary>
    /// A press and release within 3 pixels of each other count as a click, not a drag.
    /// </summary>
    static bool Jitter(Point a, Point b) { return Math.Abs(a.X - b.X) <= 3 && Math.Abs(a.Y - b.Y) <= 3; }

    /// <summary>
    /// Builds a new list from each mark's Clone(); Undo and Redo later install such a list as the
    /// live marks wholesale.
    /// </summary>
    List<Mark> Snapshot() { return marks.ConvertAll(mark => mark.Clone()); }
    /// <summary>
    /// Callers must call this before they change a mark, so the step holds the state from before
    /// the change.
    /// </summary>
    void Push() { Push(Snapshot()); }
    /// <summary>
    /// Each step keeps a copy of all marks as they were before it; a new step drops the redo list.
    /// </summary>
    void Push(List<Mark> before) { undo.Add(before); if (undo.Count > 100) undo.RemoveAt(0); redo.Clear(); }
    /// <summary>
    /// The push comes before the append, so undoing this step takes the new mark away again.
    /// </summary>
    void Add(Mark mark) { Push(); marks.Add(mark); Selected = mark; }

    /// <summary>
    /// While a line is open, undo and redo take back or restore its last vertex.
    /// </summary>
    void Undo()
    {
        // With points [A,B,C], undo leaves [A,B] with b at B and C on lineRedo. A line down to one
        // vertex is cancelled outright.
        if (line != null) { if (line.points.Count < 2) { CancelLine(); return; } lineRedo.Add(line.points[line.points.Count - 1]); line.points.RemoveAt(line.points.Count - 1); line.b = line.points[line.points.Count - 1]; Invalidate(); return; }
        if (undo.Count == 0) return;
        // The stored list itself becomes marks. Selected is cleared because it points into the
        // replaced list.
        redo.Add(Snapshot()); marks = undo[undo.Count - 1]; undo.RemoveAt(undo.Count - 1); Selected = null; Invalidate();
    }
    void Redo()
    {
        // lineRedo is cleared whenever a new vertex is placed, so only vertices taken back by Undo
        // can return.
        if (line != null) { if (lineRedo.Count > 0) { line.b = lineRedo[lineRedo.Count - 1]; line.points.Add(line.b); lineRedo.RemoveAt(lineRedo.Count - 1); Invalidate(); } return; }
        if (redo.Count == 0) return;
        undo.Add(Snapshot()); marks = redo[redo.Count - 1]; redo.RemoveAt(redo.Count - 1); Selected = null; Invalidate();
    }

    Mark NewMark(string kind, PointF at)
    {
        // Style comes from the current tool settings; only rectangles and ellipses can be filled.
        return new Mark { kind = kind, a = at, b = at, color = color, width = (float)picker.Value, filled = filled && (kind == "矩形" || kind == "椭圆"), fillOpacity = fillOpacity, fontSize = fontSize, fontFamily = fontFamily, eraserRectangle = eraserRectangle };
    }
    /// <summary>
    /// Numbered points and notes share one counter that continues after the highest number.
    /// </summary>
    int NextNumber() { int next = 1; foreach (Mark mark in marks) if (mark.kind == "序号" || mark.kind == "序号标注") next = Math.Max(next, mark.number + 1); return next; }

    /// <summary>
    /// A finished line with at least two vertices becomes one undo step; a single click is dropped.
    /// </summary>
    void FinishLine()
    {
        if (line == null) return;
        // The line is detached before the checks below, so later input treats the editor as having
        // no open line.
        Mark done = line; line = null; lineRedo.Clear();
        // A line opened by a click holds one vertex until a second is placed; with only one it is
        // removed and no undo step is taken. Otherwise lineBefore, taken when the line opened,
        // makes the whole line a single undo step.
        if (done.points.Count < 2) marks.Remove(done); else Push(lineBefore);
        Invalidate();
    }
    /// <summary>
    /// Removes the line without an undo step, so the history stays as it was before the line
    /// opened.
    /// </summary>
    void CancelLine() { if (line == null) return; marks.Remove(line); line = null; lineRedo.Clear(); Invalidate(); }

    /// <summary>
    /// Searches from the end, so the mark drawn last, and so on top, wins.
    /// </summary>
    Mark MarkAt(Point point) { for (int i = marks.Count - 1; i >= 0; i--) if (MarkGeometry.Hit(marks[i], point)) return marks[i]; return null; }
    /// <summary>
    /// A handle matches within 5 pixels on each axis. The first match in array order wins, and its
    /// index selects the cursor or drag name.
    /// </summary>
    static int HandleAt(PointF[] handles, Point point) { for (int i = 0; i < handles.Length; i++) if (Math.Abs(handles[i].X - point.X) <= 5 && Math.Abs(handles[i].Y - point.Y) <= 5) return i; return -1; }
    /// <summary>
    /// A selected hollow rectangle or ellipse is grabbed anywhere inside; other marks where they are drawn.
    /// </summary>
    static bool Grabs(Mark mark, Point point)
    {
        if (mark.kind != "矩形" && mark.kind != "椭圆") return MarkGeometry.Hit(mark, point);
        // For example, width 8 gives an 8-pixel margin around the bounds. Narrower marks get 5
        // pixels.
        RectangleF bounds = MarkGeometry.Bounds(mark); bounds.Inflate(Math.Max(5, mark.width), Math.Max(5, mark.width)); return bounds.Contains(point);
    }
    PointF[] RegionPoints()
    {
        Rectangle r = selection; int cx = r.Left + r.Width / 2, cy = r.Top + r.Height / 2;
        // Eight handles run clockwise from the top-left corner: the corners and the edge
        // midpoints. Integer halving puts the midpoint of a 101-wide region at Left+50.
        return new PointF[] { new Point(r.Left, r.Top), new Point(cx, r.Top), new Point(r.Right, r.Top), new Point(r.Right, cy), new Point(r.Right, r.Bottom), new Point(cx, r.Bottom), new Point(r.Left, r.Bottom), new Point(r.Left, cy) };
    }

    Cursor CursorAt(Point point)
    {
        // Before a region exists, and while a line is open, every press draws, so the cursor is
        // always a cross.
        if (selection.IsEmpty || line != null) return Cursors.Cross;
        if (Selected != null && mode != "橡皮擦")
        {
            int handle = HandleAt(MarkGeometry.Handles(Selected), point);
            // Both handles of a note move a point rather than an edge, so both show the move
            // cursor.
            if (handle >= 0) return Selected.kind == "序号标注" ? Cursors.SizeAll : MarkCursors[handle];
            if (Grabs(Selected, point)) return Cursors.SizeAll;
        }
        if (mode != "选择") return mode == "文字" ? Cursors.IBeam : Cursors.Cross;
        if (MarkAt(point) != null) return Cursors.SizeAll;
        // Region handles are active only when no palette is open.
        int region = palette == null ? HandleAt(RegionPoints(), point) : -1;
        return region >= 0 ? RegionCursors[region] : selection.Contains(point) && palette == null ? Cursors.SizeAll : Cursors.Default;
    }

    /// <summary>
    /// DragTo recomputes from this clone and the total offset from down on every move, so small
    /// moves never add up to drift. dragBefore is pushed only if the mark ended somewhere else.
    /// </summary>
    void BeginMarkDrag(int handle) { drag = "mark"; dragHandle = handle; dragOrigin = Selected.Clone(); dragBefore = Snapshot(); }

    /// <summary>
    /// Side and corner handles move only their own edges; a note's two handles move its number or
    /// its box.
    /// </summary>
    static Mark Resized(Mark origin, int handle, float dx, float dy)
    {
        Mark next = origin.Clone();
        // Handle 0 moves a, the number's circle; any other handle moves b, the text box.
        if (origin.kind == "序号标注") { if (handle == 0) next.a = new PointF(origin.a.X + dx, origin.a.Y + dy); else next.b = new PointF(origin.b.X + dx, origin.b.Y + dy); return next; }
        RectangleF r = MarkGeometry.Bounds(origin); float left = r.Left, top = r.Top, right = r.Right, bottom = r.Bottom;
        // Handle order here is 0 top-left, 1 top-right, 2 bottom-right, 3 bottom-left, then the
        // top, right, bottom and left midpoints. Each edge stays at least 1 pixel inside the
        // opposite edge; with left 10, right 50 and dx 60, left becomes 49.
        if (handle == 0 || handle == 3 || handle == 7) left = Math.Min(r.Right - 1, r.Left + dx);
        if (handle == 1 || handle == 2 || handle == 5) right = Math.Max(r.Left + 1, r.Right + dx);
        if (handle == 0 || handle == 1 || handle == 4) top = Math.Min(r.Bottom - 1, r.Top + dy);
        if (handle == 2 || handle == 3 || handle == 6) bottom = Math.Max(r.Top + 1, r.Bottom + dy);
        // Marks whose bounds are their two corners move those corners exactly.
        if (origin.points.Count == 0 && (origin.kind == "矩形" || origin.kind == "椭圆" || origin.kind == "马赛克" || origin.kind == "模糊"))
        {
            // Each corner follows the edge it lay on. With a=(10,10) and b=(50,40), a goes to
            // (left, top) and b goes to (right, bottom).
            next.a = new PointF(origin.a.X == r.Left ? left : right, origin.a.Y == r.Top ? top : bottom);
            // The extra a checks send b to the other edge when a and b share a coordinate, so the
            // two corners never both land on one side.
            next.b = new PointF(origin.b.X == r.Left && origin.a.X != r.Left ? left : right, origin.b.Y == r.Top && origin.a.Y != r.Top ? top : bottom);
            return next;
        }
        // Other kinds are refitted by MarkGeometry.Resize to the new box.
        return MarkGeometry.Resize(origin, RectangleF.FromLTRB(left, top, right, bottom));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Right) { RightClick(e.Location); return; }
        if (e.Button != MouseButtons.Left) return;
        // Committing first means that a click elsewhere ends the text edit before the new gesture
        // starts.
        Point p = e.Location; CommitInline(); pressed = true; down = pointer = p; drag = null; drawing = null;
        // Until a region exists, every left press starts drawing one.
        if (selection.IsEmpty) { drag = "region"; toolbar.Visible = styles.Visible = false; return; }
        // While a line is open, each press becomes a vertex, which is added on release.
        if (line != null) { drag = "vertex"; return; }
        string tool = forceSelect ? "选择" : mode;
        // The selected mark is moved or resized whatever the tool, except by the eraser.
        if (Selected != null && tool != "橡皮擦")
        {
            // A handle or a grab on the selected mark comes before the tool's own action, so
            // drawing never starts on top of it.
            int handle = HandleAt(MarkGeometry.Handles(Selected), p);
            if (handle >= 0 || Grabs(Selected, p)) { BeginMarkDrag(handle); return; }
        }
        if (tool == "选择")
        {
            // A hit mark is selected and dragged in the same press.
            Mark hit = MarkAt(p); if (hit != null) { Selected = hit; BeginMarkDrag(-1); return; }
            if (palette != null) return;
            int region = HandleAt(RegionPoints(), p);
            // The region handle's name becomes the drag kind, and dragRegion keeps the start state
            // that Adjust offsets from.
            if (region >= 0 || selection.Contains(p)) { drag = region >= 0 ? RegionHandles[region] : "move"; dragRegion = selection; toolbar.Visible = styles.Visible = false; }
            // A new region may be drawn outside the old one while it holds no marks.
            else if (marks.Count == 0) { drag = "region"; toolbar.Visible = styles.Visible = false; }
            return;
        }
        if (tool == "文字") { Mark hit = MarkAt(p); if (hit != null && hit.kind == "文字") { Selected = hit; BeginMarkDrag(-1); } else drag = "text"; return; }
        // The number tool always starts as a note; FinishDrawing turns a click into a plain
        // number.
        Selected = null; drag = "draw"; drawing = NewMark(tool == "序号" ? "序号标注" : tool, p);
        if (tool == "序号") drawing.number = NextNumber();
        // Freehand strokes and the eraser record the press point, so a click without movement
        // still has one point.
        if (tool == "画笔" || tool == "记号笔" || tool == "橡皮擦") drawing.points.Add(p);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e); Point p = e.Location; pointer = p;
        // Window snapping is tracked only until a region exists.
        if (!pressed) { if (selection.IsEmpty) hover = CaptureSnap.At(windows, p, ImageArea); Cursor = CursorAt(p); }
        else DragTo(p);
        Invalidate();
    }

    void DragTo(Point p)
    {
        // The corners are normalized so a drag in any direction works, then clipped to ImageArea.
        if (drag == "region") selection = Rectangle.Intersect(Rectangle.FromLTRB(Math.Min(down.X, p.X), Math.Min(down.Y, p.Y), Math.Max(down.X, p.X), Math.Max(down.Y, p.Y)), ImageArea);
        else if (drag == "move" || Array.IndexOf(RegionHandles, drag) >= 0) selection = Adjust(dragRegion, drag, new Point(p.X - down.X, p.Y - down.Y), image.Size);
        else if (drag == "mark")
        {
            // Handles resize from the press-time copy; a plain grab starts from a fresh clone and
            // is offset below.
            Mark next = dragHandle < 0 ? dragOrigin.Clone() : Resized(dragOrigin, dragHandle, p.X - down.X, p.Y - down.Y);
            if (dragHandle < 0) next.Offset(p.X - down.X, p.Y - down.Y);
            // The list entry and the backing field are swapped together, so IndexOf finds the new
            // object on the next move.
            marks[marks.IndexOf(selected)] = next; selected = next;
        }
        else if (drag == "draw") { drawing.b = p; if (drawing.points.Count > 0 && drawing.points[drawing.points.Count - 1] != p) drawing.points.Add(p); }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // A release without a left press of this window's own commits nothing.
        if (e.Button != MouseButtons.Left || !pressed) return;
        // Replaying the release point counts it even if no move event arrived. drag is cleared
        // before the switch so handlers see no active gesture.
        Point p = e.Location; DragTo(p); pressed = false; string gesture = drag; drag = null;
        if (gesture == "region")
        {
            // A click takes the window under the pointer.
            if (Jitter(down, p)) selection = hover;
            hover = Rectangle.Empty;
            // With a pending action, the region is output right away, and the toolbar placement
            // below is skipped.
            if (action != null && !selection.IsEmpty) { Output(action); return; }
        }
        else if (gesture == "mark") { if (p != down) Push(dragBefore); }
        else if (gesture == "text") OpenInline(null, null, down);
        else if (gesture == "vertex") { line.points.Add(down); line.b = down; lineRedo.Clear(); }
        else if (gesture == "draw") FinishDrawing(p);
        // Toolbars are placed again because they were hidden at press time for region gestures.
        PlaceToolbars(); Cursor = CursorAt(p); Invalidate();
    }

    /// <summary>
    /// A drag makes the mark; a click starts an open line, places a number, or leaves a pen dot.
    /// </summary>
    void FinishDrawing(Point p)
    {
        Mark mark = drawing; drawing = null; bool click = Jitter(down, p);
        if (mark.kind == "直线" || mark.kind == "箭头" || mark.kind == "折线")
        {
            // A drag gives a two-point line as one undo step. A click opens a line with one
            // vertex, and its snapshot is taken before the line joins marks.
            mark.b = click ? mark.a : (PointF)p; mark.points = new List<PointF> { mark.a };
            if (!click) { mark.points.Add(p); Add(mark); return; }
            lineBefore = Snapshot(); marks.Add(mark); line = mark; lineRedo.Clear(); return;
        }
        if (mark.kind == "序号标注")
        {
            // A click makes a plain number whose text is its own number.
            if (click) { mark.kind = "序号"; mark.b = mark.a; mark.text = mark.number.ToString(); Add(mark); return; }
            // The note joins the marks now so it shows while its text is typed; its undo step is
            // taken when the text is committed.
            List<Mark> before = Snapshot(); marks.Add(mark); Selected = mark; OpenInline(mark, before, mark.b); return;
        }
        // A shape made by a click is dropped. Freehand and eraser marks always hold their press
        // point, so a click leaves a dot.
        if (click && mark.points.Count == 0) return;
        Add(mark);
    }

    /// <summary>
    /// Right-clicking an open line keeps it; anywhere else the line is finished and the editor
    /// returns to selecting, without removing anything.
    /// </summary>
    void RightClick(Point point)
    {
        CommitInline(); pressed = false; drag = null; drawing = null;
        // A right-click on the open line itself changes nothing.
        if (line != null && MarkGeometry.Hit(line, point)) return;
        FinishLine(); mode = "选择"; Selected = null; UpdateTools(); Invalidate();
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        // Only texts, numbers and notes can be edited by double-click.
        Mark hit = MarkAt(e.Location); if (hit == null || (hit.kind != "文字" && hit.kind != "序号" && hit.kind != "序号标注")) return;
        // Editing a text from any tool keeps text creation active for the next blank click.
        CommitInline(); Selected = hit; if (hit.kind == "文字") { mode = "文字"; UpdateTools(); }
        OpenInline(hit, null, hit.a);
    }

    protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); Wheel(e.Delta); }
    /// <summary>
    /// One notch is one step: text size for a text, otherwise stroke width, of the open line or the
    /// selected mark, and the width for the next mark too.
    /// </summary>
    void Wheel(int delta)
    {
        // One notch is delta 120, so 240 gives 2 steps, while a partial delta such as 60 still
        // gives 1.
        int steps = delta / 120; if (steps == 0) steps = Math.Sign(delta);
        // An open line takes the change before the selected mark does.
        Mark target = line ?? Selected;
        // Font size is clamped to 8–200, counting from 24 when unset, and becomes the size for the
        // next text as well.
        if (target != null && target.kind == "文字") { Push(); target.fontSize = fontSize = Math.Max(8, Math.Min(200, (target.fontSize > 0 ? target.fontSize : 24) + steps)); Invalidate(); return; }
        // Width is clamped to 1–30, starting from the target's width or the picker's.
        float width = Math.Max(1, Math.Min(30, (target != null ? target.width : (float)picker.Value) + steps));
        syncing = true; picker.Value = (decimal)width; syncing = false;
        // An open line gets no step of its own, because the whole line becomes one step at
        // FinishLine.
        if (target != null && target != line) Push();
        if (target != null) target.width = width;
        Invalidate();
    }

    void SetColor(Color value)
    {
        // Chips are matched by ARGB value, so only a chip of exactly this colour shows as
        // selected.
        color = value; foreach (CaptureColorChip chip in chips) { chip.Selected = chip.Shade.ToArgb() == value.ToArgb(); chip.Invalidate(); }
        // An open line is recoloured without an undo step; a selected mark gets one first.
        if (line != null) line.color = value; else if (Selected != null) { Push(); Selected.color = value; }
        Invalidate();
    }
    void SetWidth(float value) { if (line != null) line.width = value; else if (Selected != null) { Push(); Selected.width = value; } Invalidate(); }
    void SetFill(bool value)
    {
        filled = value; Sync(fill, value ? 1 : 0);
        // Only rectangles and ellipses take the fill setting.
        if (Selected != null && (Selected.kind == "矩形" || Selected.kind == "椭圆")) { Push(); Selected.filled = value; }
        Invalidate();
    }
    void SetFillOpacity(int value)
    {
        // The list item is found by its "N%" text; Sync skips the update when no item has that
        // text.
        fillOpacity = value; Sync(opacity, opacity.Items.IndexOf(value + "%"));
        if (Selected != null && (Selected.kind == "矩形" || Selected.kind == "椭圆")) { Push(); Selected.fillOpacity = value; }
        Invalidate();
    }
    /// <summary>
    /// Only texts and notes have a font family.
    /// </summary>
    void SetFont(string family) { fontFamily = family; if (Selected != null && (Selected.kind == "文字" || Selected.kind == "序号标注")) { Push(); Selected.fontFamily = family; } Invalidate(); }
    /// <summary>
    /// Choosing an eraser shape also switches the tool to the eraser.
    /// </summary>
    void SetEraser(bool rectangle) { eraserRectangle = rectangle; Sync(eraser, rectangle ? 1 : 0); Choose("橡皮擦"); }
    static void Sync(CaptureChoiceButton choice, int index) { if (index >= 0) choice.SelectedIndex = index; }

    /// <summary>
    /// Opens the inline editor for a new text (target null), a text, or a number's note. before is
    /// the state to undo to when the mark was added for this edit.
    /// </summary>
    void OpenInline(Mark target, List<Mark> before, PointF at)
    {
        // These three fields carry the edit until CommitInline or CancelInline reads them.
        inlineMark = target; inlineBefore = before; inlineAt = at;
        // A new text takes its look from a mark styled like the next text would be.
        Mark style = target ?? NewMark("文字", at); bool note = target != null && target.kind != "文字";
        // For a note, the editor sits at the box's text origin, offset by +6 and +4 like the
        // renderer's text. A plain number gets the note position from NoteAt.
        if (note) at = target.kind == "序号标注" ? new PointF(MarkGeometry.CalloutBox(target).X + 6, MarkGeometry.CalloutBox(target).Y + 4) : NoteAt(target);
        // A plain number's text is its number, so its editor opens empty.
        inline = new TextBox { Multiline = true, AcceptsReturn = true, BorderStyle = BorderStyle.FixedSingle, Font = style.Font(), ForeColor = style.color, AccessibleName = "标注文字", Location = Point.Round(at), Text = target == null || (note && target.kind == "序号") ? "" : target.text };
        inline.TextChanged += delegate { FitInline(); }; FitInline(); Controls.Add(inline); inline.BringToFront(); inline.Focus(); Invalidate();
    }
    /// <summary>
    /// To the right of the circle by one diameter and 12 pixels higher; width 4 gives diameter 32,
    /// so the point is (a.X+32, a.Y-12).
    /// </summary>
    static PointF NoteAt(Mark number) { float diameter = Math.Max(26, number.width * 5 + 12); return new PointF(number.a.X + diameter, number.a.Y - 12); }
    /// <summary>
    /// The two trailing spaces leave room for the next character. The minimum width is 120.
    /// </summary>
    void FitInline() { Size text = TextRenderer.MeasureText(inline.Text + "  ", inline.Font); inline.Size = new Size(Math.Max(120, text.Width + 16), Math.Max(inline.Font.Height + 10, text.Height + 10)); }
    /// <summary>
    /// Fields are cleared before the box is removed, and focus returns to the window so keys reach
    /// ProcessCmdKey again.
    /// </summary>
    void CloseInline() { TextBox box = inline; inline = null; inlineMark = null; inlineBefore = null; Controls.Remove(box); box.Dispose(); Focus(); Invalidate(); }

    /// <summary>
    /// Blank text adds nothing, removes an edited text, and turns a note back into its plain number.
    /// </summary>
    void CommitInline()
    {
        if (inline == null) return;
        // Values are copied out first because CloseInline clears these fields.
        string text = inline.Text; Mark target = inlineMark; List<Mark> before = inlineBefore; PointF at = inlineAt; bool blank = string.IsNullOrWhiteSpace(text);
        CloseInline();
        // For a new text, blank input adds nothing, and non-blank input is added as one undo step.
        if (target == null) { if (!blank) { Mark mark = NewMark("文字", at); mark.text = text; Add(mark); } return; }
        // With no prior snapshot, an edit that changes nothing returns without an undo step. That
        // means unchanged text, blank input on a plain number, or unchanged text on a note.
        if (before == null) { if (target.kind == "文字" ? text == target.text : blank ? target.kind == "序号" : target.kind == "序号标注" && text == target.text) return; before = Snapshot(); }
        Push(before);
        if (target.kind == "文字") { if (blank) { marks.Remove(target); Selected = null; } else target.text = text; return; }
        // A blank note goes back to a plain number, with b on a and the number as its text.
        if (blank) { target.kind = "序号"; target.b = target.a; target.text = target.number.ToString(); }
        else { if (target.kind == "序号") { target.kind = "序号标注"; target.b = NoteAt(target); } target.text = text; }
        Selected = target;
    }
    /// <summary>
    /// Cancelling a note that was added for this edit takes the note away again.
    /// </summary>
    void CancelInline() { List<Mark> before = inlineBefore; CloseInline(); if (before != null) { marks = before; Selected = null; } }

    /// <summary>
    /// Keys are offered to HandleKey first; anything it does not take goes to the base handler.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message message, Keys key) { return HandleKey(key) || base.ProcessCmdKey(ref message, key); }
    bool HandleKey(Keys key)
    {
        // Escape closes the innermost state first: the text editor, then an open line, then the
        // window.
        if (key == Keys.Escape) { if (inline != null) CancelInline(); else if (line != null) CancelLine(); else Close(); return true; }
        // While text is typed only Ctrl+Enter is taken, to commit it.
        if (inline != null) { if (key != (Keys.Enter | Keys.Control)) return false; CommitInline(); return true; }
        switch (key)
        {
            case Keys.A | Keys.Control: SetSelection(ImageArea); return true;
            // Cases match exact key plus modifier values, so Ctrl+Shift+Z never reaches the Ctrl+Z
            // case.
            case Keys.Z | Keys.Control | Keys.Shift: Choose("清空标注"); return true;
            case Keys.Z | Keys.Control: Choose("撤销"); return true;
            case Keys.Y | Keys.Control: Choose("重做"); return true;
            case Keys.C | Keys.Control: Choose("复制"); return true;
            case Keys.S | Keys.Control: Choose("保存"); return true;
            case Keys.Enter: Choose("完成"); return true;
            case Keys.Space: toolbarHidden = !toolbarHidden; PlaceToolbars(); return true;
        }
        Keys code = key & Keys.KeyCode; bool plain = (key & Keys.Modifiers) == Keys.None;
        // Any other key combination is left to the base handler.
        if (code != Keys.Left && code != Keys.Right && code != Keys.Up && code != Keys.Down) return false;
        int dx = code == Keys.Left ? -1 : code == Keys.Right ? 1 : 0, dy = code == Keys.Up ? -1 : code == Keys.Down ? 1 : 0;
        // Plain arrows nudge the selected mark, or else the region; Ctrl and Shift resize the region.
        if (plain && Selected != null) { Push(); Selected.Offset(dx, dy); Invalidate(); return true; }
        // The region cannot be nudged while a palette is open.
        if (selection.IsEmpty || palette != null) return false;
        SetSelection(plain ? Adjust(selection, "move", new Point(dx, dy), image.Size) : ResizeByKey(selection, key, image.Size));
        return true;
    }

    /// <summary>
    /// Nothing is erased here, because Draw first covers ImageArea with the image.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) { }
    protected override void OnPaint(PaintEventArgs e) { Draw(e.Graphics); }
    void Draw(Graphics g)
    {
        g.DrawImage(image, ImageArea);
        using (var dim = new SolidBrush(Color.FromArgb(110, 0, 0, 0))) using (var accent = new Pen(Color.FromArgb(38, 139, 230), 2))
        {
            Rectangle clear = selection.IsEmpty ? hover : selection;
            // Everything outside the region, or outside the hovered window, is dimmed unless a
            // palette is open.
            if (palette == null) using (var outside = new Region(ImageArea)) { outside.Exclude(clear); g.FillRegion(dim, outside); }
            // Before a region exists, only the snap outline and the magnifier are drawn.
            if (selection.IsEmpty) { if (!hover.IsEmpty) g.DrawRectangle(accent, hover); DrawMagnifier(g); return; }
            // Marks and previews are clipped to the region; the state is restored before the
            // region frame is drawn.
            GraphicsState state = g.Save(); g.SetClip(selection, CombineMode.Intersect);
            // A text under the inline editor is hidden while it is edited.
            List<Mark> visible = marks.FindAll(mark => mark != inlineMark || mark.kind != "文字"); if (drawing != null) visible.Add(drawing);
            // The image is passed as the background that mosaic, blur and eraser marks read from.
            AnnotationRenderer.Draw(g, visible, image);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Between clicks, a dashed band runs from the line's last vertex to the pointer.
            if (line != null && !pressed) using (var band = new Pen(line.color, Math.Max(1, line.width)) { DashStyle = DashStyle.Dash }) g.DrawLine(band, line.b, pointer);
            if (Selected != null)
            {
                using (var outline = new Pen(Color.FromArgb(38, 139, 230), 1) { DashStyle = DashStyle.Dash }) { RectangleF r = MarkGeometry.Bounds(Selected); g.DrawRectangle(outline, r.X, r.Y, r.Width, r.Height); }
                foreach (PointF handle in MarkGeometry.Handles(Selected)) DrawHandle(g, Point.Round(handle));
            }
            // The eraser's outline follows the pointer inside the region, as a rectangle or an
            // ellipse.
            if (mode == "橡皮擦" && selection.Contains(pointer)) using (var ring = new Pen(Color.Gray)) { Mark stamp = NewMark("橡皮擦", pointer); RectangleF r = EraserGeometry.At(stamp, pointer); if (eraserRectangle) g.DrawRectangle(ring, r.X, r.Y, r.Width, r.Height); else g.DrawEllipse(ring, r); }
            g.Restore(state);
            if (palette != null) return;
            g.DrawRectangle(accent, selection);
            foreach (PointF handle in RegionPoints()) DrawHandle(g, Point.Round(handle));
            // The size label sits above the region when there are 26 pixels of room, otherwise
            // just inside it.
            Label(g, SizeLabel, new Point(selection.Left, selection.Top >= 26 ? selection.Top - 26 : selection.Top + 4));
            // The magnifier shows during region gestures, not while marks are drawn or edited.
            if (pressed && drag != "mark" && drag != "draw" && drag != "vertex" && drag != "text") DrawMagnifier(g);
        }
    }
    /// <summary>
    /// Handles are 6x6 squares centred on their points.
    /// </summary>
    static void DrawHandle(Graphics g, Point at) { var box = new Rectangle(at.X - 3, at.Y - 3, 6, 6); g.FillRectangle(Brushes.White, box); using (var pen = new Pen(Color.FromArgb(38, 139, 230))) g.DrawRectangle(pen, box); }
    void Label(Graphics g, string text, Point at)
    {
        SizeF size = g.MeasureString(text, Font);
        using (var back = new SolidBrush(Color.FromArgb(200, 30, 32, 40))) g.FillRectangle(back, at.X, at.Y, size.Width + 10, size.Height + 6);
        g.DrawString(text, Font, Brushes.White, at.X + 5, at.Y + 3);
    }
    /// <summary>
    /// A 4x view of the 30 by 30 pixels around the pointer, with the pixel's colour below it.
    /// </summary>
    void DrawMagnifier(Graphics g)
    {
        Point p = pointer; if (!ImageArea.Contains(p) || palette != null) return;
        var box = new Rectangle(p.X + 20, p.Y + 20, 120, 120);
        // The box flips to the left or upward when it would pass the image edge, keeping 48 pixels
        // free below it for the colour label.
        if (box.Right > image.Width) box.X = p.X - 140; if (box.Bottom + 48 > image.Height) box.Y = p.Y - 188;
        GraphicsState state = g.Save(); g.InterpolationMode = InterpolationMode.NearestNeighbor; g.PixelOffsetMode = PixelOffsetMode.Half;
        // A 30x30 source drawn into a 120x120 box is a 4x view; nearest-neighbour keeps pixels
        // sharp.
        g.DrawImage(image, box, new Rectangle(p.X - 15, p.Y - 15, 30, 30), GraphicsUnit.Pixel); g.Restore(state);
        // The crosshair bars are 4 pixels wide, near the box centre.
        using (var cross = new Pen(Color.FromArgb(160, 38, 139, 230), 4)) { g.DrawLine(cross, box.Left, box.Top + 62, box.Right, box.Top + 62); g.DrawLine(cross, box.Left + 62, box.Top, box.Left + 62, box.Bottom); }
        g.DrawRectangle(Pens.White, box);
        Color pixel = image.GetPixel(p.X, p.Y);
        Label(g, CaptureAppearance.ColorLabel(pixel, false) + "\n" + CaptureAppearance.ColorLabel(pixel, true), new Point(box.Left, box.Bottom + 2));
    }

    // Test hooks that run the same handlers as real mouse, key and paint input.
    internal void TestDrag(Point from, Point to) { TestDragStart(from, to); TestRelease(to); }
    /// <summary>
    /// Sends one move to the end point, so DragTo runs before the release replays it.
    /// </summary>
    internal void TestDragStart(Point from, Point to) { OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, from.X, from.Y, 0)); OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, to.X, to.Y, 0)); }
    /// <summary>
    /// The button matches pressed, as a real move during a drag would report.
    /// </summary>
    internal void TestMove(Point point) { OnMouseMove(new MouseEventArgs(pressed ? MouseButtons.Left : MouseButtons.None, 0, point.X, point.Y, 0)); }
    internal void TestRelease(Point point) { OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0)); }
    internal void TestRightClick(Point point) { OnMouseDown(new MouseEventArgs(MouseButtons.Right, 1, point.X, point.Y, 0)); OnMouseUp(new MouseEventArgs(MouseButtons.Right, 1, point.X, point.Y, 0)); }
    internal void TestDoubleClick(Point point) { OnMouseDoubleClick(new MouseEventArgs(MouseButtons.Left, 2, point.X, point.Y, 0)); }
    /// <summary>
    /// A drag as the 选择 tool makes it, whatever tool is chosen.
    /// </summary>
    internal void TestSelectMove(Point from, Point to) { forceSelect = true; try { TestDrag(from, to); } finally { forceSelect = false; } }
    internal void TestWheel(int delta) { OnMouseWheel(new MouseEventArgs(MouseButtons.None, 0, pointer.X, pointer.Y, delta)); }
    internal bool TestKey(Keys key) { return HandleKey(key); }
    /// <summary>
    /// Sets the clip that a paint event would supply, so clip-dependent rendering is exercised.
    /// </summary>
    internal void TestPaint(Graphics graphics, Region clip) { graphics.Clip = clip; Draw(graphics); }
    internal void TestAppearance(int corner, bool shade) { radius = corner; shadow = shade; UpdateTools(); }
    internal void TestText(Point at, string text) { OpenInline(null, null, at); TestCommitInline(text); }
    /// <summary>
    /// Follows the double-click editing path but leaves the tool mode unchanged.
    /// </summary>
    internal void TestTextEdit(int index, string text, bool cancel) { Selected = marks[index]; OpenInline(Selected, null, Selected.a); inline.Text = text; if (cancel) CancelInline(); else CommitInline(); }
    internal void TestInlineValue(string text) { inline.Text = text; }
    internal void TestCommitInline(string text) { inline.Text = text; CommitInline(); }
    internal void TestColor(Color value) { SetColor(value); }
    internal void TestSetFill(bool value) { SetFill(value); }
    internal void TestSetFillOpacity(int value) { SetFillOpacity(value); }
    internal void TestEraserShape(bool rectangle) { SetEraser(rectangle); }
    internal Mark TestMark(int index) { return marks[index]; }
    internal string TestMode { get { return mode; } }
    internal bool TestInlineActive { get { return inline != null; } }
    internal bool TestLineActive { get { return line != null; } }
    /// <summary>
    /// True only when the font list shows the name FontName gives for the current family.
    /// </summary>
    internal bool TestFontDisplayed { get { return font.SelectedIndex >= 0 && (string)font.Items[font.SelectedIndex] == FontName(fontFamily); } }
}
