/*
 * Drives the capture window on the live screen and on a generated white 640×400 desktop, and
 * checks each output it offers: the clipboard, a chosen file, a new file in the screenshot folder,
 * a pin and the text viewer. Selected builds a window with a region already dragged out, Until
 * pumps the message loop until a condition holds, and Scratch gives each test its own temp folder.
 * Tests that set shared statics (PasteApp.host, AppPreferences.Current, PasteApp.pins) put them
 * back in finally blocks, so later tests start from the same state.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>The capture window's jobs that the self-test does not reach: the real screen, and its outputs.</summary>
public class CaptureTests
{
    /// <summary>
    /// Each call creates a new GUID-named folder under the temp path, so files from earlier runs
    /// are never counted.
    /// </summary>
    static string Scratch() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "capture-" + Guid.NewGuid().ToString("N"))).FullName; }
    static bool Until(Func<bool> done)
    {
        // Pumps Windows Forms messages every 10 ms for up to 20 seconds; the final call to done is
        // the result, so a condition met at the deadline still passes.
        for (var end = DateTime.Now.AddSeconds(20); !done() && DateTime.Now < end;) { Application.DoEvents(); Thread.Sleep(10); }
        return done();
    }
    /// <summary>A capture window over a generated desktop, with a region selected.</summary>
    static CaptureWindow Selected(Rectangle region, Action<Graphics> paint = null)
    {
        var desktop = new Bitmap(640, 400);
        using (var graphics = Graphics.FromImage(desktop)) { graphics.Clear(Color.White); if (paint != null) paint(graphics); }
        var window = new CaptureWindow(desktop, new Rectangle(0, 0, 640, 400));
        // Drags from the region's top-left to its right and bottom edges, so Rectangle(40, 30,
        // 120, 90) drags from (40, 30) to (160, 120), a 120×90 selection.
        window.TestDrag(region.Location, new Point(region.Right, region.Bottom));
        return window;
    }

    [Fact]
    public void CaptureFreezesTheScreenAndCopiesTheSelection()
    {
        using (var marker = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(200, 150, 160, 100), BackColor = Color.FromArgb(10, 200, 30) })
        {
            // Waits until the marker's bounds show up among the on-screen window rectangles, then
            // sleeps 300 ms and pumps once more so it is painted before Capture freezes the
            // screen.
            marker.Show(); Until(() => CaptureSnap.Snapshot(SystemInformation.VirtualScreen).Contains(marker.Bounds)); Thread.Sleep(300); Application.DoEvents();
            // Capture needs a host; this one is disposed and cleared in the finally block.
            PasteApp.host = new Host();
            try
            {
                PasteApp.Capture();
                var capture = Application.OpenForms.OfType<CaptureWindow>().Single();
                // The drag spans (210, 160) to (350, 240), a 140×80 selection inside the marker
                // form at (200, 150, 160, 100).
                capture.TestDrag(new Point(210, 160), new Point(350, 240));
                // The window itself, not a toolbar control, takes the keys again once a typed text is committed.
                capture.TestText(new Point(300, 180), "Abc"); Assert.True(capture.Focused);
                capture.Choose("复制");
                // Choosing an output closes and disposes the capture window.
                Assert.True(capture.IsDisposed);
                using (var copied = PasteApp.ClipboardBitmap(Clipboard.GetDataObject()))
                {
                    Assert.Equal(new Size(140, 80), copied.Size);
                    // Pixel (70, 40) of the copy is screen point (280, 200), inside the marker, so
                    // it must carry the marker's colour.
                    Assert.Equal(marker.BackColor.ToArgb(), copied.GetPixel(70, 40).ToArgb());
                }
            }
            finally { PasteApp.host.Dispose(); PasteApp.host = null; }
        }
    }

    [Fact]
    public void AnEmptyTextMarkResizesToFiniteCoordinates()
    {
        // The target rectangle starts at the mark's own anchor, so the resized anchor must come
        // out as (10, 10) and not as non-finite coordinates.
        Mark resized = MarkGeometry.Resize(new Mark { kind = "文字", text = "", a = new PointF(10, 10) }, new RectangleF(10, 10, 100, 40));
        Assert.Equal(new PointF(10, 10), resized.a);
    }

    [Fact]
    public void SaveWritesTheFileChosenInTheDialog()
    {
        string file = Path.Combine(Scratch(), "saved.jpg");
        using (var window = Selected(new Rectangle(40, 30, 120, 90)))
        {
            // The answer for the file dialog is set up before the choice that opens it.
            AppJobTests.AnswerFileDialog(file); window.Choose("保存");
            Assert.True(window.IsDisposed);
        }
        // The saved image keeps the 120×90 selection size.
        using (var saved = Image.FromFile(file)) Assert.Equal(new Size(120, 90), saved.Size);
    }

    [Fact]
    public void QuickSaveWritesANewFileIntoTheScreenshotFolder()
    {
        var previous = AppPreferences.Current;
        // Only the scratch folder exists; the shots folder is not created here, so the quick save
        // itself has to create it, or GetFiles throws.
        AppPreferences.Current = new AppPreferences { ScreenshotDirectory = Path.Combine(Scratch(), "shots") };
        try
        {
            // Two quick saves in a row must give two files, so file names cannot collide between
            // saves this close together.
            for (int i = 0; i < 2; i++) using (var window = Selected(new Rectangle(10, 20, 64, 48))) window.Choose("快速保存");
            string[] files = Directory.GetFiles(AppPreferences.Current.ScreenshotDirectory, "Vellato-*.png");
            Assert.Equal(2, files.Length);
            using (var saved = Image.FromFile(files[0])) Assert.Equal(new Size(64, 48), saved.Size);
        }
        finally { AppPreferences.Current = previous; }
    }

    [Fact]
    public void PinOpensWhereTheRegionWas()
    {
        // Disposing the capture window leaves the pin open in PasteApp.pins; the finally block
        // closes pins from a copy of the list.
        using (var window = Selected(new Rectangle(50, 40, 200, 120))) window.Choose("贴图");
        try
        {
            Pin pin = PasteApp.pins.Single();
            // The desktop bitmap covers the screen from (0, 0), so region coordinates and screen
            // coordinates are the same.
            Assert.Equal(new Rectangle(50, 40, 200, 120), pin.Bounds);
        }
        finally { foreach (var pin in PasteApp.pins.ToArray()) pin.Close(); }
    }

    [Fact]
    public void RecognizeOpensTheViewerWithTheRegionsText()
    {
        // Draws the text in 36-point black at (40, 50), inside the 560×120 region that starts at
        // (20, 20).
        using (var window = Selected(new Rectangle(20, 20, 560, 120), graphics => { using (var font = new Font("DejaVu Sans", 36F)) graphics.DrawString("HELLO 2026", font, Brushes.Black, 40, 50); }))
            window.Choose("识字");
        var viewer = Application.OpenForms.OfType<ImageResultWindow>().Single();
        try
        {
            // Recognition finishes later than the viewer opens, so this waits until the text panel
            // exists and holds the recognised text.
            Assert.True(Until(() => viewer.TextPanel != null && viewer.TextPanel.HasSourceText));
            Assert.Contains("HELLO 2026", viewer.TextPanel.ExportValue());
        }
        finally { viewer.Dispose(); }
    }
}
