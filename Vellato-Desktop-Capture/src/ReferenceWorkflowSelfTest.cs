/*
 * Runs a scripted self-test of the capture, annotation, pin and OCR viewer workflows, and reports
 * every expectation through the caller's check callback as a pass flag with a description. It
 * builds synthetic bitmaps in memory instead of reading the desktop. It drives CaptureWindow,
 * ImageResultWindow and Pin through their Test* hooks and public members, and saves selected
 * renders as PNG files into the given folder. Find locates controls by AccessibleName, Wait pumps
 * the message loop until an asynchronous condition holds, and Sample supplies the shared 1000x700
 * source picture. Inside each using block, every step relies on the state the earlier steps left
 * behind, so reordering them changes what is tested.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

static class ReferenceWorkflowSelfTest {
    /// <summary>
    /// Depth-first, pre-order search of the control tree by AccessibleName, not Name. A child is
    /// tested before its own descendants and before later siblings, so the first match in that
    /// order wins. Returns null when nothing matches, which several checks use to assert that a
    /// control is absent.
    /// </summary>
    static Control Find(Control root, string name) {
        foreach (Control child in root.Controls) {
            if (child.AccessibleName == name) return child;
            var found = Find(child, name);
            if (found != null) return found;
        }
        return null;
    }
    /// <summary>
    /// Polls done while pumping the message loop, so messages and work queued to this UI thread can
    /// run while it waits. Throws TimeoutException once more than 5000 ms pass without done
    /// returning true. The 1 ms sleep keeps the loop from spinning at full speed.
    /// </summary>
    static void Wait(Func<bool> done) {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!done()) {
            if (clock.ElapsedMilliseconds > 5000) throw new TimeoutException("Reference workflow test timed out");
            Application.DoEvents();
            Thread.Sleep(1);
        }
    }
    /// <summary>
    /// Builds the shared test picture: an off-white background, two lines of text near the top, and
    /// a white panel covering x 60–910, y 230–600. Many pixel checks below land inside that panel,
    /// which is why restored or untouched pixels there are expected to be pure white.
    /// </summary>
    static Bitmap Sample() {
        var image = new Bitmap(1000, 700);
        using (var graphics = Graphics.FromImage(image)) {
            graphics.Clear(Color.FromArgb(248, 250, 253));
            using (var font = new Font("Microsoft YaHei", 23f, FontStyle.Bold))
                graphics.DrawString("云帆截图 · 操作体验验收", font, Brushes.DarkSlateGray, 70, 70);
            using (var font = new Font("Microsoft YaHei", 15f))
                graphics.DrawString("生成的测试图片，不读取桌面。\n订单 A1846：请核对收货地址。", font, Brushes.DimGray, 70, 130);
            graphics.FillRectangle(Brushes.White, 60, 230, 850, 370);
        }
        return image;
    }
    /// <summary>
    /// folder receives the saved PNG renders, and check receives each outcome with its message. A
    /// TimeoutException from Wait, or any exception thrown by the tested windows, propagates to the
    /// caller.
    /// </summary>
    internal static void Run(string folder, Action<bool, string> check) {
        using (var tall = new Bitmap(640, 2000)) {
            using (var graphics = Graphics.FromImage(tall)) {
                graphics.Clear(Color.White);
                using (var font = new Font("Microsoft YaHei", 14f)) {
                    // Draws 27 rows at 73 px spacing (y = 20, 93, …, 1918), with plain white gaps
                    // between them. Each order number is 197 higher than the previous one, so no
                    // two rows have the same content.
                    for (int y = 20, number = 0; y < 1980; y += 73, number++)
                        graphics.DrawString("订单 " + (174613 + number * 197) + "  请核对收货地址及对应客户备注。", font, Brushes.Black, 30, y);
                }
            }
            // The stitcher starts from the page's top 400 rows. Every later frame is another
            // 400-row window of the same page at a larger scroll offset.
            using (var first = tall.Clone(new Rectangle(0, 0, 640, 400), PixelFormat.Format32bppArgb))
            using (var stitcher = new ScrollStitcher(first)) {
                // The offsets step by 24, 48, 47, 101 and 130 rows. If the output grows by each
                // reported movement, outputBefore − 400 is the page row where the previous frame
                // began, so the expected movement is the count of new rows. For y = 72 after y =
                // 24, the output is 424 tall and 72 − (424 − 400) = 48.
                foreach (int y in new[] { 24, 72, 119, 220, 350 }) {
                    using (var later = tall.Clone(new Rectangle(0, y, 640, 400), PixelFormat.Format32bppArgb)) {
                        int outputBefore = stitcher.Height;
                        int movement = stitcher.Add(later);
                        check(movement == y - (outputBefore - 400), "Ordinary white text page with broad blank gaps aligns scroll position " + y);
                    }
                }
                using (var output = stitcher.Render()) {
                    // The last frame starts at page row 350, so a gap-free result is 350 + 400 =
                    // 750 rows tall, and its row 745 must match row 745 of the page.
                    check(output.Height == 750 && output.GetPixel(45, 745) == tall.GetPixel(45, 745), "Continuous wheel scrolling neither drops rows nor adds blank gaps");
                }
            }
        }
        // Repeats the mosaic check for stroke widths from 1 up to 30.
        foreach (var width in new[] { 1, 3, 6, 12, 30 }) {
            using (var source = new Bitmap(320, 180))
            using (var original = new Bitmap(320, 180)) {
                using (var graphics = Graphics.FromImage(source))
                using (var font = new Font("Segoe UI", 20f)) {
                    graphics.Clear(Color.White);
                    graphics.DrawString("SECRET 123456", font, Brushes.Black, 36, 48);
                }
                using (var graphics = Graphics.FromImage(original)) {
                    graphics.Clear(Color.White);
                    graphics.FillRectangle(Brushes.Red, 36, 48, 228, 60);
                }
                // The mark corners are fractional and sit just outside the red block at x 36–264,
                // y 48–108, so partly covered edge pixels fall inside the check.
                var mosaic = new Mark { kind = "马赛克", a = new PointF(35.4f, 47.7f), b = new PointF(264.2f, 108.1f), width = width };
                // actual starts from the text image and reference from the red block, and both
                // receive the same single mosaic mark.
                using (var actual = new Bitmap(source))
                using (var reference = new Bitmap(original)) {
                    using (var graphics = Graphics.FromImage(actual)) AnnotationRenderer.Draw(graphics, new List<Mark> { mosaic }, source);
                    using (var graphics = Graphics.FromImage(reference)) AnnotationRenderer.Draw(graphics, new List<Mark> { mosaic }, original);
                    // Every pixel in a box one or two pixels larger than the mark must be opaque
                    // and identical between the two renders. Because the sources differ, identical
                    // output means the mosaic inside the box does not depend on what lay
                    // underneath.
                    bool opaque = true;
                    for (int y = 46; y < 111; y++)
                        for (int x = 34; x < 267; x++)
                            if (actual.GetPixel(x, y).A != 255 || actual.GetPixel(x, y) != reference.GetPixel(x, y)) opaque = false;
                    check(opaque, "Mosaic width " + width + " is fully opaque through every covered edge pixel and carries no original text information");
                    if (width == 30) actual.Save(Path.Combine(folder, "security-mosaic.png"));
                }
            }
        }
        // Runs the eraser scenario twice, once with the round shape and once with the rectangular
        // one.
        foreach (var rectangle in new[] { false, true }) {
            using (var window = new CaptureWindow(Sample(), new Rectangle(0, 0, 1000, 700))) {
                // The first drag picks the screenshot selection from (25,25) to (960,650). Later
                // drags in the same window draw annotations instead.
                window.TestDrag(new Point(25, 25), new Point(960, 650));
                window.Choose("矩形");
                window.TestSetFill(true);
                window.TestColor(Color.Red);
                // A filled red rectangle from (100,280) to (380,450) on the white panel gives the
                // eraser something to remove.
                window.TestDrag(new Point(100, 280), new Point(380, 450));
                // The shape is chosen after the rectangle exists and before the stroke. The
                // stroke's mark, index 1 after the rectangle, must record that shape.
                window.TestEraserShape(rectangle);
                window.TestMove(new Point(180, 350));
                check(Find(window, "橡皮擦形状") != null, "Eraser shape dropdown is adjacent to the primary toolbar");
                // The eraser stroke runs from (180,350) to (270,380), through the middle of the
                // red fill.
                window.TestDrag(new Point(180, 350), new Point(270, 380));
                check(window.TestMark(1).eraserRectangle == rectangle, "Eraser stroke stores its independently selected shape");
                using (var draft = window.Result(false)) {
                    // Result pixels are read relative to the selection corner (25,25). Here
                    // (180,335) is window point (205,360), next to the stroke, which passes y ≈
                    // 358 at x = 205. The red fill there must be gone and the white panel visible
                    // again.
                    check(draft.GetPixel(180, 335).ToArgb() == Color.White.ToArgb(), "Eraser restores source pixels throughout its continuous swept stroke");
                    // (90,310) is window point (115,335), inside the red rectangle but left of the
                    // stroke, so it must still be red.
                    check(draft.GetPixel(90, 310).R > 200 && draft.GetPixel(90, 310).G < 100, "Eraser preserves annotations outside its swept footprint");
                }
                using (var preview = new Bitmap(1000, 700))
                using (var graphics = Graphics.FromImage(preview))
                using (var region = new Region(new Rectangle(0, 0, 1000, 700))) {
                    // Paints the live window view, including the eraser preview, into an
                    // off-screen bitmap so it can be saved for inspection.
                    window.TestPaint(graphics, region);
                    preview.Save(Path.Combine(folder, rectangle ? "rectangular-eraser-preview.png" : "round-eraser-preview.png"));
                }
            }
        }
        using (var bitmap = new Bitmap(380, 160)) {
            using (var graphics = Graphics.FromImage(bitmap)) {
                graphics.Clear(Color.White);
                // A red arrow whose only segment is 2 px long, from (260,80) to (262,80), drawn at
                // width 30.
                Pin.DrawMarks(graphics, new List<Mark> { new Mark { kind = "箭头", a = new PointF(260, 80), b = new PointF(262, 80), width = 30, color = Color.Red, points = new List<PointF> { new PointF(260, 80), new PointF(262, 80) } } }, null);
            }
            bitmap.Save(Path.Combine(folder, "short-arrow-tip.png"));
            bool greenBehind = false;
            // Scans everything left of x = 235, which is more than 25 px behind the start point.
            // On the white background, any red ink there would drop the green channel below 200.
            for (int y = 0; y < 160; y++)
                for (int x = 0; x < 235; x++)
                    if (bitmap.GetPixel(x, y).G < 200) greenBehind = true;
            check(!greenBehind, "A two-pixel arrow segment with thick stroke cannot grow a reversed oversized head far behind its start");
        }
        // Six 2 px segments from (100,100): right, left, down, up and both diagonals.
        foreach (var target in new[] { new PointF(102, 100), new PointF(98, 100), new PointF(100, 102), new PointF(100, 98), new PointF(102, 102), new PointF(98, 98) }) {
            var points = new List<PointF> { new PointF(100, 100), target };
            // At width 30 an ordinary head would be far longer than the 2 px segment. The checks
            // require exactly three points, with the tip first and placed on the target.
            var head = ArrowGeometry.Head(points, 30);
            // A head point lies within the segment exactly when its dot product with (dx,dy) falls
            // between 0 and the squared segment length, with 0.001 of float tolerance.
            float dx = target.X - 100, dy = target.Y - 100, squaredLength = dx * dx + dy * dy;
            check(head.Length == 3 && head[0] == target, "Short arrow head ends at the pointer in every direction");
            foreach (var point in head) {
                // For the (102,102) target, dx = dy = 2 and squaredLength = 8, so every head point
                // must project into the range −0.001 to 8.001.
                float projection = (point.X - 100) * dx + (point.Y - 100) * dy;
                check(projection >= -0.001f && projection <= squaredLength + 0.001f, "Short arrowhead stays within its final segment rather than reversing or extending past it");
            }
        }
        using (var window = new CaptureWindow(Sample(), new Rectangle(0, 0, 1000, 700))) {
            window.TestDrag(new Point(25, 25), new Point(960, 650));
            window.Choose("矩形");
            window.TestDrag(new Point(100, 280), new Point(300, 450));
            var bounds = MarkGeometry.Bounds(window.TestMark(0));
            // The cursor expectations treat handles 0 and 2 as NW–SE corners, 1 and 3 as NE–SW
            // corners, 4 and 6 as top and bottom edges, and 5 and 7 as left and right edges.
            var handles = MarkGeometry.Handles(window.TestMark(0));
            foreach (int handle in new[] { 0, 1, 2, 3, 4, 5, 6, 7 }) {
                // Hovering on each rounded handle point must switch the window cursor to the
                // matching resize cursor.
                window.TestMove(Point.Round(handles[handle]));
                check(window.Cursor == (handle == 0 || handle == 2 ? Cursors.SizeNWSE : handle == 1 || handle == 3 ? Cursors.SizeNESW : handle == 4 || handle == 6 ? Cursors.SizeNS : Cursors.SizeWE), "Annotation handle cursor matches resize direction " + handle);
            }
            // (200,360) lies inside the hollow rectangle from (100,280) to (300,450), well away
            // from its edges and handles.
            window.TestMove(new Point(200, 360));
            check(window.Cursor == Cursors.SizeAll, "Selected hollow rectangle interior shows the move cursor");
            // The selection is kept here so the check can prove the drag did not move the
            // screenshot region.
            var screenshot = window.Selection;
            // Dragging by (30,20) shifts the rectangle's corner a from (100,280) to (130,300). The
            // mark count and the selection must stay the same.
            window.TestDrag(new Point(200, 360), new Point(230, 380));
            check(window.MarkCount == 1 && window.Selection == screenshot && window.TestMark(0).a == new PointF(130, 300), "Dragging a selected hollow rectangle interior moves the annotation, not the screenshot region or a new rectangle");
            bounds = MarkGeometry.Bounds(window.TestMark(0));
            // The midpoint of the moved rectangle's right edge, truncated to whole pixels. The
            // drag adds 30 horizontally and 15 vertically, and only Right may change, by 30 within
            // 0.01.
            var rightEdge = new Point((int)bounds.Right, (int)(bounds.Top + bounds.Height / 2));
            window.TestDrag(rightEdge, new Point(rightEdge.X + 30, rightEdge.Y + 15));
            var widthOnly = MarkGeometry.Bounds(window.TestMark(0));
            check(Math.Abs(widthOnly.Right - bounds.Right - 30) < .01 && Math.Abs(widthOnly.Top - bounds.Top) < .01 && Math.Abs(widthOnly.Bottom - bounds.Bottom) < .01, "Right-edge drag changes only width despite vertical pointer movement");
            // A zero-length drag with the 文字 tool acts as a click and opens an inline editor at
            // (100,490). The value is typed into it without being committed.
            window.Choose("文字"); window.TestDrag(new Point(100, 490), new Point(100, 490)); window.TestInlineValue("第一处文字");
            // A second blank click must commit the first text, making two marks with the
            // rectangle, and open a fresh editor with the tool still active.
            window.TestDrag(new Point(550, 490), new Point(550, 490));
            check(window.MarkCount == 2 && window.TestInlineActive && window.TestMode == "文字", "Blank click commits text and opens the next text editor without clicking the tool again");
            // The second commit adds a third mark instead of replacing the first text.
            window.TestCommitInline("第二处文字"); check(window.MarkCount == 3, "Consecutive text edits produce two separate annotations");
            // A zero-length selection move on the first text selects it, and the double-click then
            // reopens its editor with the 选择 tool active.
            window.Choose("选择"); window.TestSelectMove(new Point(105, 495), new Point(105, 495)); window.TestDoubleClick(new Point(105, 495));
            window.TestInlineValue("修改第一处");
            // The mark count stays at 3, which shows the edit replaced the existing text. The
            // blank click must still switch to 文字 and open a new editor.
            window.TestDrag(new Point(550, 570), new Point(550, 570));
            check(window.TestMode == "文字" && window.TestInlineActive && window.MarkCount == 3, "Editing text from select mode also keeps text creation active on the next blank click");
            // Closes the editor opened by the last blank click, using an empty value.
            window.TestCommitInline("");
        }
        using (var window = new CaptureWindow(Sample(), new Rectangle(0, 0, 1000, 700))) {
            window.TestDrag(new Point(25, 25), new Point(960, 650));
            window.Choose("序号");
            // A click places a numbered marker at (130,300) and leaves it selected, which is when
            // the 序号说明 control is expected to exist.
            window.TestDrag(new Point(130, 300), new Point(130, 300));
            check(Find(window, "序号说明") != null, "Selected numbered marker exposes a discoverable add-description control");
            window.TestDoubleClick(new Point(130, 300));
            check(window.TestInlineActive, "Double-click a numbered marker opens its connected text editor");
            window.TestCommitInline("请核对地址");
            // Committing a description switches the kind to 序号标注 and stores the text on the same
            // mark, not on a second one.
            check(window.MarkCount == 1 && window.TestMark(0).kind == "序号标注" && window.TestMark(0).text == "请核对地址", "Number and optional description remain one editable annotation");
            using (var exported = window.Result(false)) exported.Save(Path.Combine(folder, "number-callout.png"));
            // Reopens the description editor from the toolbar. Committing whitespace alone must
            // revert the kind to 序号.
            window.Choose("序号说明");
            window.TestCommitInline("  ");
            check(window.TestMark(0).kind == "序号", "Removing all description text keeps only the number");
            using (var exported = window.Result(false)) {
                // (140,300) is window point (165,325), just right of the marker, where a
                // description box or connector would appear. It sits on the white panel, so it
                // must be pure white.
                check(exported.GetPixel(140, 300).ToArgb() == Color.White.ToArgb(), "Empty description exports neither an empty box nor a stray connector");
                exported.Save(Path.Combine(folder, "number-without-callout.png"));
            }
            // Opening the description editor and then cancelling must leave a plain 序号 mark.
            window.TestDoubleClick(new Point(130, 300));
            window.Choose("取消");
            check(window.TestMark(0).kind == "序号", "Cancelling an optional description restores its plain numbered marker");
        }
        // Each of the three line tools goes through the same click-built sequence.
        foreach (var shape in new[] { "箭头", "直线", "折线" }) {
            using (var window = new CaptureWindow(Sample(), new Rectangle(0, 0, 1000, 700))) {
                window.TestDrag(new Point(25, 25), new Point(960, 650));
                window.Choose(shape);
                // A zero-length drag is a click. It starts a line with one committed point, and
                // the later hover only moves the preview.
                window.TestDrag(new Point(100, 300), new Point(100, 300));
                window.TestMove(new Point(260, 310));
                check(window.TestLineActive && window.TestMark(0).points.Count == 1, "First " + shape + " click keeps a live, editable line without committing the moving preview");
                // Wheel and palette changes made while the line is active must apply to mark 0
                // itself.
                window.TestWheel(240); window.TestColor(Color.Red);
                check(window.TestMark(0).width == 5 && window.TestMark(0).color == Color.Red, "Wheel and palette update the current " + shape + ", not only the next annotation");
                // Two more clicks commit vertices at (260,310) and (340,430), giving three points
                // in one mark.
                window.TestDrag(new Point(260, 310), new Point(260, 310));
                window.TestDrag(new Point(340, 430), new Point(340, 430));
                check(window.TestMark(0).points.Count == 3, "Three clicks create one connected " + shape + " with three committed vertices");
                // While the line is active, Ctrl+Z and Ctrl+Y act on its vertices rather than on
                // the whole annotation history.
                window.TestKey(Keys.Z | Keys.Control);
                check(window.TestMark(0).points.Count == 2, "Active " + shape + " undo removes only the last committed vertex");
                window.TestKey(Keys.Y | Keys.Control);
                check(window.TestMark(0).points.Count == 3, "Active " + shape + " redo restores its last vertex");
                // (180,305) lies on the first leg from (100,300) to (260,310): at x = 180 that leg
                // is at y = 300 + 80/160 × 10 = 305.
                window.TestRightClick(new Point(180, 305));
                check(window.TestLineActive, "Right-clicking the actual " + shape + " does not end editing");
                // The hover away first creates a preview segment. The blank right click must end
                // the line at its last committed vertex (340,430) and return to 选择 mode.
                window.TestMove(new Point(600, 470));
                window.TestRightClick(new Point(800, 530));
                check(!window.TestLineActive && window.TestMode == "选择" && window.MarkCount == 1 && window.TestMark(0).b == new PointF(340, 430), "Blank-space right click ends " + shape + " without committing a phantom preview segment; active=" + window.TestLineActive + ", mode=" + window.TestMode + ", count=" + window.MarkCount + ", endpoint=" + window.TestMark(0).b);
                // After the line is finished, wheel and palette input must leave its width of 5
                // and its red color unchanged.
                window.TestWheel(120); window.TestColor(Color.Blue);
                check(window.TestMark(0).width == 5 && window.TestMark(0).color == Color.Red, "After blank-space right click, wheel and color cannot silently change completed " + shape);
                using (var result = window.Result(false)) {
                    // Result pixel (155,280) is window point (180,305) on the first leg. A single
                    // stroke from (100,300) to (340,430) would pass y ≈ 343 at that x, so this
                    // pixel tells the two apart.
                    check(result.GetPixel(155, 280).R > 200 && result.GetPixel(155, 280).G < 100, "Connected " + shape + " exports its first leg rather than only the first-to-last diagonal");
                    result.Save(Path.Combine(folder, "connected-" + (shape == "箭头" ? "arrow" : shape == "直线" ? "line" : "polyline") + ".png"));
                }
                // Toolbar undo and redo are reached through Choose with their command names.
                window.Choose("撤销");
                check(window.MarkCount == 0, "A finished " + shape + " is one undoable annotation");
                window.Choose("重做");
                check(window.MarkCount == 1 && window.TestMark(0).points.Count == 3, "A finished " + shape + " redo preserves vertices and style");
            }
        }
        using (var window = new CaptureWindow(Sample(), new Rectangle(0, 0, 1000, 700))) {
            window.TestDrag(new Point(25, 25), new Point(960, 650));
            // The rectangle is drawn, and the wheel and palette changes that follow must reach it
            // without a separate selection click.
            window.Choose("矩形"); window.TestDrag(new Point(80, 280), new Point(300, 450));
            window.TestWheel(120); window.TestColor(Color.Red);
            check(window.TestMark(0).width == 4 && window.TestMark(0).color == Color.Red, "A newly drawn rectangle stays editable without another selection click");
            // A real drag with the arrow tool gives a straight two-point arrow and does not enter
            // connected-line mode.
            window.Choose("箭头"); window.TestDrag(new Point(400, 300), new Point(520, 390));
            check(window.TestMark(1).points.Count == 2 && !window.TestLineActive, "Dragging an arrow commits one straight arrow on release, rather than entering connected-line mode");
            window.TestMove(new Point(600, 470));
            check(window.TestMark(1).b == new PointF(520, 390), "Hover after a straight arrow cannot extend its endpoint");
            window.TestWheel(120); window.TestColor(Color.Blue);
            check(window.TestMark(1).width == 5 && window.TestMark(1).color == Color.Blue, "A completed straight arrow remains selected for wheel and color edits");

            // Switching to 矩形 must leave the finished arrow's endpoint at (520,390).
            window.Choose("矩形"); check(window.TestMark(1).b == new PointF(520, 390), "Switching tools freezes only committed line segments");
            // A click starts a new arrow and Esc cancels it. The window must stay open and keep
            // the two earlier marks.
            window.Choose("箭头"); window.TestDrag(new Point(600, 280), new Point(600, 280)); window.TestKey(Keys.Escape);
            check(window.MarkCount == 2 && !window.IsDisposed, "Esc cancels an unfinished line without throwing away prior annotations");
            // A single-point arrow that is abandoned by switching tools must not become a mark.
            window.Choose("箭头"); window.TestDrag(new Point(600, 280), new Point(600, 280));
            window.Choose("选择"); check(window.MarkCount == 2, "An abandoned single-point arrow never appears in the final screenshot");
            // The text is placed at (100,490) as mark 2, and the wheel then acts on its font size
            // while it is being edited.
            window.Choose("文字"); window.TestText(new Point(100, 490), "核对地址");
            window.TestWheel(120); check(window.TestMark(2).fontSize == 25, "Wheel changes the font size of currently edited text");
            // A manual position at (−32000,−32000) keeps the shown window off the visible screen.
            // Show still creates the window, so layout and DrawToBitmap can run.
            window.StartPosition = FormStartPosition.Manual;
            window.Location = new Point(-32000, -32000);
            window.TopMost = false;
            window.Show();
            Application.DoEvents();
            using (var screenshot = new Bitmap(window.Width, window.Height)) {
                window.DrawToBitmap(screenshot, new Rectangle(Point.Empty, screenshot.Size));
                screenshot.Save(Path.Combine(folder, "reference-toolbar-ui.png"));
            }
            // The width and height limits express the two-row toolbar layout as measurable bounds.
            check(window.ToolbarBounds.Width < 710 && window.ToolbarBounds.Height >= 60 && window.ToolbarBounds.Height <= 78, "Primary tools and all additional actions occupy two adjacent visible rows");
            // Find returning null proves the 更多 control is gone, while the secondary actions must
            // be present by their accessible names.
            check(Find(window, "更多") == null && Find(window, "打印") != null && Find(window, "清空标注") != null, "More menu is replaced with visible secondary-row actions");
            window.Close();
        }
        using (var window = new CaptureWindow(Sample(), new Rectangle(0, 0, 1000, 700))) {
            window.TestDrag(new Point(25, 25), new Point(960, 650));
            window.Choose("箭头");
            // TestDragStart presses at (100,300) and moves to (220,310) without releasing. Another
            // move and the release at (300,400) follow, and only the press and release points may
            // end up in the arrow.
            window.TestDragStart(new Point(100, 300), new Point(220, 310));
            window.TestMove(new Point(180, 350));
            window.TestRelease(new Point(300, 400));
            check(!window.TestLineActive && window.TestMark(0).points.Count == 2 && window.TestMark(0).a == new PointF(100, 300) && window.TestMark(0).b == new PointF(300, 400), "A curved drag path creates only the straight start-to-release arrow, not bends at mousemove positions");
            window.TestDrag(new Point(450, 300), new Point(700, 330));
            check(window.MarkCount == 2 && !window.TestLineActive, "A second drag on blank space creates an independent straight arrow without clicking the toolbar again");
            window.Choose("撤销"); check(window.MarkCount == 1, "Undo removes the second straight arrow as one annotation");
            window.Choose("重做"); check(window.MarkCount == 2 && window.TestMark(1).points.Count == 2, "Redo restores the second straight arrow with just its two endpoints");
            // A 2 px distance between press and release counts as a click. It starts click-built
            // mark 2 with a single point at (100,480).
            window.TestDrag(new Point(100, 480), new Point(102, 482));
            check(window.TestLineActive && window.TestMark(2).points.Count == 1 && window.TestMark(2).b == new PointF(100, 480), "Small click jitter does not finish a straight arrow or add a phantom first segment");
            // A move and a release with no press in between must not add a vertex.
            window.TestMove(new Point(280, 490));
            window.TestRelease(new Point(280, 490));
            check(window.TestMark(2).points.Count == 1, "Mouseup without an active left press cannot commit the rubber-band preview");
            // The press at (280,490) is committed even though the release lands 1 px away. The
            // click at (350,570) then adds the third vertex.
            window.TestDrag(new Point(280, 490), new Point(281, 491));
            window.TestDrag(new Point(350, 570), new Point(350, 570));
            check(window.TestLineActive && window.TestMark(2).points.Count == 3 && window.TestMark(2).points[1] == new PointF(280, 490), "Click-started arrow commits exactly one vertex per click, ignoring release jitter");
            window.TestMove(new Point(500, 590)); window.TestRightClick(new Point(800, 590));
            check(!window.TestLineActive && window.TestMark(2).b == new PointF(350, 570), "Blank right click ends a click-built arrow at its last clicked vertex");
            using (var result = window.Result(false)) result.Save(Path.Combine(folder, "arrow-drag-and-click-gestures.png"));
            check(CaptureWindow.TooltipFor("箭头", null).Contains("松手画直箭头"), "Arrow tooltip describes the separate drag and click workflows");
        }
        // Stub OCR that counts its calls and completes at once with fixed text, so the viewer
        // checks need no real recognizer.
        var recognitionCalls = 0;
        Func<Bitmap, string, CancellationToken, Task<string>> recognize =
            (image, languages, token) => {
                recognitionCalls++;
                return Task.FromResult("订单 A1846\r\n请核对收货地址。");
            };
        using (var viewer = new ImageResultWindow(Sample(), null, recognize)) {
            viewer.StartPosition = FormStartPosition.Manual;
            viewer.Location = new Point(-32000, -32000);
            viewer.ShowInTaskbar = false;
            viewer.Show();
            Application.DoEvents();
            check(recognitionCalls == 0 && !viewer.TextVisible, "Opening the image viewer does not start OCR or a network request");
            // Asking for text starts recognition. Wait pumps messages until the stub has run once
            // and the 识别原文 box has received its text.
            viewer.ShowText("识字");
            Wait(() => recognitionCalls == 1 && ((TextBox)Find(viewer, "识别原文")).Text.Length > 0);
            check(viewer.TextVisible && !viewer.TextPanel.TopLevel, "OCR is embedded in the same dark image viewer, not a second popup");
            // Hiding and showing the text again must reuse the first result and make no new
            // recognize call.
            viewer.HideText(); viewer.ShowText("识字");
            check(recognitionCalls == 1, "Hiding and reopening text reuses results without repeating recognition");
            // Pans by (80,50) at scale 1.0. TestImage must still return the full 1000x700 source.
            viewer.View.SetScale(1.0); viewer.View.TestPan(new Point(300, 200), new Point(380, 250));
            using (var panned = viewer.TestImage()) check(panned.Size == new Size(1000, 700), "Sidebar zoom and pan preserve full-resolution source pixels");
            var source = (TextBox)Find(viewer, "识别原文");
            // Selects the first 7 characters of the recognised text, and the export must return
            // exactly that selection.
            source.Select(0, 7);
            check(viewer.TextPanel.ExportValue() == source.SelectedText, "Text export respects the current selection");
            Application.DoEvents();
            using (var screenshot = new Bitmap(viewer.Width, viewer.Height)) {
                viewer.DrawToBitmap(screenshot, new Rectangle(Point.Empty, screenshot.Size));
                screenshot.Save(Path.Combine(folder, "qq-image-text-view-ui.png"));
            }
            viewer.Close();
        }
        using (var screenshot = Sample())
        using (var pin = new Pin(new Bitmap(screenshot), new Point(100, 60))) {
            // At zoom 0.5 the pin shows the 1000x700 image as 500x350, so editor point (x,y) maps
            // to original pixel (2x,2y).
            pin.Zoom(0.5);
            check(pin.HandleKey(Keys.Space) && pin.Editor != null, "Space opens the same annotation engine for a desktop pin");
            var editor = pin.Editor;
            check(editor.Selection.Size == pin.ClientSize, "Pin annotation uses the actual displayed pin bounds, without a jump to original-size pixels");
            using (var rendered = editor.Result(false)) check(rendered.Size == screenshot.Size && rendered.GetPixel(400, 100) == screenshot.GetPixel(400, 100), "A zoomed pin editor exports original pixels rather than its scaled preview");
            editor.Choose("矩形");
            editor.TestSetFill(true);
            editor.TestColor(Color.Black);
            // A filled black rectangle from editor (100,130) to (170,170) covers original
            // (200,260) to (340,340). (250,290) lies inside it and (450,500) well outside.
            editor.TestDrag(new Point(100, 130), new Point(170, 170));
            using (var annotated = editor.Result(false)) {
                check(annotated.Size == screenshot.Size && annotated.GetPixel(250, 290).ToArgb() == Color.Black.ToArgb(), "Pin annotation positions map back to original-resolution pixels");
                check(annotated.GetPixel(450, 500) == screenshot.GetPixel(450, 500), "Outside the annotation, scaled pin editing does not resample the original image");
            }
            // 完成 must write the edit into this pin, keeping its size of 500x350 and its position
            // at (100,60).
            editor.Choose("完成");
            using (var committed = pin.RenderImage())
                check(committed.Size == screenshot.Size && committed.GetPixel(250, 290).ToArgb() == Color.Black.ToArgb(), "Completing pin editing applies real pixels to the existing pin, without creating another one");
            check(pin.Size == new Size(500, 350) && pin.Location == new Point(100, 60), "Completing pin editing retains the current zoom and pin position");
            // Pin undo and redo swap the whole editing session at once, checked at the pixel
            // inside the black rectangle.
            pin.Undo();
            using (var restored = pin.RenderImage()) check(restored.GetPixel(250, 290) == screenshot.GetPixel(250, 290), "Pin undo restores the pre-edit full-resolution source");
            pin.Redo();
            using (var restored = pin.RenderImage()) check(restored.GetPixel(250, 290).ToArgb() == Color.Black.ToArgb(), "Pin redo restores the entire editing session");
            // The arrow from editor (220,200) to (340,250) spans original (440,400) to (680,500)
            // and passes y ≈ 425 at x = 500, so (500,420) sits beside it. Closing without 完成 must
            // leave that pixel as it was in the source.
            pin.OpenEditor("箭头");
            var editing = pin.Editor;
            editing.TestDrag(new Point(220, 200), new Point(340, 250));
            editing.Close();
            using (var cancelled = pin.RenderImage()) check(cancelled.GetPixel(500, 420) == screenshot.GetPixel(500, 420), "Cancelling a pin editing session cannot modify the existing pin");
        }
        int delayedCalls = 0;
        // The TaskCompletionSource keeps recognition pending, so the repeated ShowText calls all
        // arrive while the first request is still running.
        var delayedRecognition = new TaskCompletionSource<string>();
        Func<Bitmap, string, CancellationToken, Task<string>> delayed =
            (image, languages, token) => { delayedCalls++; return delayedRecognition.Task; };
        using (var viewer = new ImageResultWindow(Sample(), null, delayed)) {
            viewer.ShowText("识字"); viewer.ShowText("识字"); viewer.ShowText("识字");
            check(delayedCalls == 1, "Repeated OCR sidebar clicks share the same initial work");
            // Completing the pending task lets Wait pump messages until the panel reports source
            // text. The export must then carry the delayed result.
            delayedRecognition.SetResult("Delayed OCR text");
            Wait(() => viewer.TextPanel.HasSourceText);
            check(viewer.TextPanel.ExportValue() == "Delayed OCR text", "Delayed OCR result appears in the original viewer");
        }
    }
}
