using System;
using System.Drawing;
using System.Windows.Forms;
// SKELETON: replaced by the real editor.
internal sealed class CaptureWindow : Form {
    internal CaptureWindow(Bitmap image, Rectangle bounds, string action = null, Rectangle[] windows = null, Bitmap original = null, Action<Bitmap> complete = null) { throw new NotImplementedException(); }
    internal Rectangle Selection { get { throw new NotImplementedException(); } }
    internal Point ResultOrigin { get { throw new NotImplementedException(); } }
    internal Rectangle ToolbarBounds { get { throw new NotImplementedException(); } }
    internal int MarkCount { get { throw new NotImplementedException(); } }
    internal string SizeLabel { get { throw new NotImplementedException(); } }
    internal string TestMode { get { throw new NotImplementedException(); } }
    internal bool TestFontDisplayed { get { throw new NotImplementedException(); } }
    internal bool TestInlineActive { get { throw new NotImplementedException(); } }
    internal bool TestLineActive { get { throw new NotImplementedException(); } }
    internal Bitmap Result(bool decorated) { throw new NotImplementedException(); }
    internal bool TrySaveResult(Func<Bitmap, bool> save) { throw new NotImplementedException(); }
    internal bool PinSelection() { throw new NotImplementedException(); }
    internal void Choose(string name) { throw new NotImplementedException(); }
    internal bool TestKey(Keys key) { throw new NotImplementedException(); }
    internal void TestDrag(Point from, Point to) { throw new NotImplementedException(); }
    internal void TestDragStart(Point from, Point to) { throw new NotImplementedException(); }
    internal void TestMove(Point point) { throw new NotImplementedException(); }
    internal void TestRelease(Point point) { throw new NotImplementedException(); }
    internal void TestRightClick(Point point) { throw new NotImplementedException(); }
    internal void TestDoubleClick(Point point) { throw new NotImplementedException(); }
    internal void TestSelectMove(Point from, Point to) { throw new NotImplementedException(); }
    internal void TestWheel(int delta) { throw new NotImplementedException(); }
    internal void TestPaint(Graphics graphics, Region clip) { throw new NotImplementedException(); }
    internal void TestAppearance(int radius, bool shadow) { throw new NotImplementedException(); }
    internal void TestText(Point at, string text) { throw new NotImplementedException(); }
    internal void TestTextEdit(int index, string text, bool cancel) { throw new NotImplementedException(); }
    internal void TestInlineValue(string text) { throw new NotImplementedException(); }
    internal void TestCommitInline(string text) { throw new NotImplementedException(); }
    internal void TestColor(Color color) { throw new NotImplementedException(); }
    internal void TestSetFill(bool value) { throw new NotImplementedException(); }
    internal void TestSetFillOpacity(int value) { throw new NotImplementedException(); }
    internal void TestEraserShape(bool rectangle) { throw new NotImplementedException(); }
    internal Mark TestMark(int index) { throw new NotImplementedException(); }
    internal static Rectangle Adjust(Rectangle area, string handle, Point delta, Size bounds) { throw new NotImplementedException(); }
    internal static Rectangle ResizeByKey(Rectangle area, Keys key, Size bounds) { throw new NotImplementedException(); }
    internal static Rectangle PlaceToolbar(Rectangle selection, Size size, Rectangle display) { throw new NotImplementedException(); }
    internal static string TooltipFor(string name, ShortcutSettings settings) { throw new NotImplementedException(); }
    internal static string QuickSaveFile(DateTime time) { throw new NotImplementedException(); }
}
