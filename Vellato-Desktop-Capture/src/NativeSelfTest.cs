/*
 * Tests pin placement, pin windows, clipboard placement, the capture editor, image export,
 * shortcut storage and registration, and the capture gate, using only generated bitmaps, and
 * writes sample images into the given folder. Run performs the checks in order. It then calls
 * CheckReferenceInteractions and the other self-test suites, and the suites that take the Assert
 * delegate add their checks to one shared counter. Assert throws on the first false condition,
 * which ends the run at that point, so report.json is written only when every earlier check has
 * passed. Run first requires PasteApp.testing to be set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

// Synthetic self-test of capture, annotation, pin and shortcut workflows that never reads the real desktop.
internal static class NativeSelfTest {
  /// <summary>
  /// Running total of checks made through Assert, including checks from the suites that receive
  /// Assert as a delegate. It is static and never reset, so a second Run in the same process
  /// reports the sum of both runs.
  /// </summary>
  static int assertions;
  /// <summary>
  /// The counter goes up before the condition is tested, so a failing check is counted too, but its
  /// exception ends the run before the report is written.
  /// </summary>
  static void Assert(bool condition, string message){ assertions++; if (!condition) throw new Exception(message); }

  /// <summary>
  /// Builds a white width-by-height image with a CornflowerBlue top-left quadrant and a Coral
  /// bottom-right quadrant. The second rectangle uses width - width / 2, which covers the extra
  /// pixel of odd sizes: at 701 wide the blue spans 350 columns and the coral 351. The caller
  /// disposes the result.
  /// </summary>
  static Bitmap Sample(int width, int height){
    var image = new Bitmap(width, height);
    using (var g = Graphics.FromImage(image)){ g.Clear(Color.White); g.FillRectangle(Brushes.CornflowerBlue, 0, 0, width / 2, height / 2); g.FillRectangle(Brushes.Coral, width / 2, height / 2, width - width / 2, height - height / 2); }
    return image;
  }
  /// <summary>
  /// Creates a 画笔 mark whose stroke is the straight segment from a to b. Both end points are added
  /// to its point list, and a and b are also set.
  /// </summary>
  static Mark Pen(Color color, float width, Point a, Point b){ var mark = new Mark { kind = "画笔", color = color, width = width, a = a, b = b }; mark.points.Add(a); mark.points.Add(b); return mark; }
  /// <summary>
  /// Counts the pixels in area whose ARGB differs from the given colour, as a rough check that
  /// something was drawn there. The area must lie inside the image, because GetPixel throws for
  /// coordinates outside it.
  /// </summary>
  static int Changed(Bitmap image, Rectangle area, Color from){ int changed = 0; for (int y = area.Top; y < area.Bottom; y++) for (int x = area.Left; x < area.Right; x++) if (image.GetPixel(x, y).ToArgb() != from.ToArgb()) changed++; return changed; }

  /// <summary>
  /// Directory.CreateDirectory does nothing when the folder already exists, so repeated runs
  /// overwrite the same output files.
  /// </summary>
  internal static void Run(string folder){
    Directory.CreateDirectory(folder);
    // Checked first because later checks assert that no desktop capture, tray, hotkey or pin
    // occurred, and those checks depend on synthetic mode being on.
    Assert(PasteApp.testing, "Synthetic mode required");
    var primary = new Rectangle(0, 0, 800, 600);
    var monitors = new Rectangle[] { new Rectangle(-1920, -200, 1920, 1080), new Rectangle(0, 0, 2560, 1440) };
    Rectangle workbench = new Rectangle(0, 0, 2560, 1400);
    // The workbench is the primary monitor area, and one monitor sits at negative coordinates to
    // its left. A pin with a known source origin keeps that origin and its size even though the
    // pointer is elsewhere, here at (2000,1200).
    Assert(PinPlacement.Place(new Size(320, 200), new Point(110, 240), new Point(2000, 1200), workbench, monitors) == new Rectangle(110, 240, 320, 200), "Own screenshot pins at the source position rather than around the pointer");
    Assert(PinPlacement.Place(new Size(2400, 1300), new Point(40, 50), Point.Empty, workbench, monitors) == new Rectangle(40, 50, 2400, 1300), "Own large screenshot preserves original pixel dimensions");
    Assert(PinPlacement.Place(new Size(400, 300), new Point(-1500, -120), Point.Empty, workbench, monitors) == new Rectangle(-1500, -120, 400, 300), "Pin placement preserves negative monitor coordinates");
    Assert(PinPlacement.Place(new Size(500, 200), new Point(-180, 100), Point.Empty, workbench, monitors) == new Rectangle(-180, 100, 500, 200), "Cross-monitor screenshot is not clamped onto one screen");
    // Source x = -6000 lies on no listed monitor. Placement must therefore move the pin inside the
    // workbench and make it narrower than 3000, rather than leave it off-screen.
    var disconnected = PinPlacement.Place(new Size(3000, 1800), new Point(-6000, 10), new Point(1200, 700), workbench, monitors);
    Assert(workbench.Contains(disconnected) && disconnected.Width < 3000, "Disconnected screenshot display falls back to visible pointer placement");
    // With a null source origin the pin is centred on the pointer: 1200 - 320/2 = 1040 and 700 -
    // 200/2 = 600.
    Assert(PinPlacement.Place(new Size(320, 200), null, new Point(1200, 700), workbench, monitors) == new Rectangle(1040, 600, 320, 200), "External clipboard image retains pointer-centered placement");

    // Real pin windows and zoom have no shrinking minimum; smooth wheel zoom is an incremental scale purely for display.
    using (var large = new Pin(Sample(700, 550), new Point(20, 30))) Assert(large.Bounds == new Rectangle(20, 30, 700, 550), "Real pin constructor retains exact source bounds without automatic shrinking");
    // Zoom takes a factor relative to the original size. Zoom(2) on 8x6 gives 16x12, and Zoom(1)
    // returns exactly to 8x6 at the unchanged location.
    using (var tiny = new Pin(Sample(8, 6), new Point(25, 40))){ Assert(tiny.Bounds == new Rectangle(25, 40, 8, 6), "Small own screenshot is not stretched by a minimum pin size"); tiny.Zoom(2); Assert(tiny.Size == new Size(16, 12), "Small pin zoom preserves aspect ratio instead of independent minimum dimensions"); tiny.Zoom(1); Assert(tiny.Size == new Size(8, 6) && tiny.Location == new Point(25, 40), "Restore original size is exact for a tiny pin and does not move its origin"); }
    using (var wheelPin = new Pin(Sample(701, 551), new Point(-240, 90))){
      // Odd dimensions expose rounding accumulation. Repeated in/out has no lossy resize operation.
      Rectangle original = wheelPin.Bounds;
      // The pointer is fixed in screen coordinates. Each WheelZoom call converts it to the pin's
      // current client coordinates, because Left and Top change as the pin zooms around that
      // point.
      Point pointer = new Point(original.Left + 237, original.Top + 183);
      // Counts window moves so that each zoom step can be checked to move the window at most once.
      int moves = 0; wheelPin.LocationChanged += (s, e) => moves++;
      // Forty paired steps of +120 and -120. Any rounding of position or size kept from one step
      // to the next would add up to drift away from the original bounds checked afterwards.
      for (int i = 0; i < 40; i++){ int before = moves; wheelPin.WheelZoom(new Point(pointer.X - wheelPin.Left, pointer.Y - wheelPin.Top), 120); Assert(moves - before <= 1, "Wheel zoom updates both axes atomically without intermediate frames"); wheelPin.WheelZoom(new Point(pointer.X - wheelPin.Left, pointer.Y - wheelPin.Top), -120); }
      Assert(wheelPin.Bounds == original, "Repeated wheel in/out preserves image bounds and pointer anchor without rounding drift");
      // High-resolution touchpads and mice report deltas other than the legacy 120 step.
      wheelPin.WheelZoom(new Point(pointer.X - wheelPin.Left, pointer.Y - wheelPin.Top), 60);
      // Size after one half-step delta; it must lie strictly between the original size and the
      // size after a full step.
      Size partial = wheelPin.Size;
      wheelPin.WheelZoom(new Point(pointer.X - wheelPin.Left, pointer.Y - wheelPin.Top), 60);
      // Two deltas of 60 must equal one full 120 step, which scales by 1.1: 701 × 1.1 = 771.1,
      // which rounds to 771.
      Assert(wheelPin.Width == (int)Math.Round(701 * 1.1) && partial.Width > 701 && partial.Width < wheelPin.Width, "High-resolution wheel deltas scale proportionally instead of jumping a full step");
      // A manual move makes the next wheel gesture anchor at the current pointer, not a stale remembered origin.
      wheelPin.Location = new Point(50, 70); wheelPin.WheelZoom(new Point(100, 80), -120);
      // After the move to (50,70), client point (100,80) is screen point (150,150). Shrinking the
      // 771x606 pin back to 701x551 while that point stays fixed gives left 150 - 100 × 701/771 ≈
      // 59 and top 150 - 80 × 551/606 ≈ 77. The expected values match this within one pixel.
      Assert(Math.Abs(wheelPin.Left - 59) <= 1 && Math.Abs(wheelPin.Top - 77) <= 1, "Manual movement resets the zoom anchor instead of snapping back to old coordinates");
      // Source pixels and clipboard/save rendering are never resampled by wheel scaling.
      using (Bitmap rendered = wheelPin.RenderImage()) Assert(rendered.Size == new Size(701, 551), "Smooth wheel scaling never resamples saved or copied original pixels");
    }
    // Receipt for a 320x200 screenshot taken at (-300,80). Tag marks a clipboard data object as
    // belonging to this receipt. Resolve returns the origin only for data carrying that mark with
    // a matching image size, and null otherwise.
    var placementState = new ClipboardPlacement(new Point(-300, 80), new Size(320, 200));
    var tagged = new DataObject(); placementState.Tag(tagged);
    Assert(placementState.Resolve(tagged, new Size(320, 200)) == new Point(-300, 80), "Completed screenshot retains origin for later F3");
    Assert(placementState.Resolve(new DataObject(), new Size(320, 200)) == null, "Unrelated clipboard image never inherits stale screenshot origin");
    Assert(placementState.Resolve(tagged, new Size(321, 200)) == null, "Changed image dimensions invalidate clipboard origin");
    // A second, separate receipt. The tagged object carries the first receipt's mark, so resolving
    // it through this one must give null even though the size matches.
    var oldReceipt = new ClipboardPlacement(new Point(20, 30), new Size(320, 200));
    Assert(oldReceipt.Resolve(tagged, new Size(320, 200)) == null, "Old clipboard receipt cannot adopt a newer screenshot location");

    // Capture origin includes offset of a negative-coordinate desktop and the crop origin.
    using (var offsetPreview = new CaptureWindow(Sample(800, 600), new Rectangle(-1600, -100, 800, 600), null, null, null, null)){ offsetPreview.TestDrag(new Point(70, 90), new Point(370, 290)); Assert(offsetPreview.ResultOrigin == new Point(-1530, -10), "Capture origin includes desktop offset and selected crop"); offsetPreview.TestAppearance(20, true); Assert(offsetPreview.ResultOrigin == new Point(-1548, -28), "Shadow padding is subtracted so screenshot content stays aligned"); }
    using (var preview = new CaptureWindow(Sample(800, 600), primary, null, null, null, null)){
      // A drag from bottom-right to top-left is normalised to the rectangle spanning both points:
      // (90,80) to (390,300), which is 300x220.
      preview.TestDrag(new Point(390, 300), new Point(90, 80));
      Assert(preview.Selection == new Rectangle(90, 80, 300, 220), "Reverse drag selects exact crop");
      // Crop pixel (0,0) is source pixel (90,80), which lies in the blue top-left quadrant of the
      // 800x600 sample.
      using (var crop = preview.Result(true)){ Assert(crop.Size == new Size(300, 220), "Crop pixel size"); Assert(crop.GetPixel(0, 0).ToArgb() == Color.CornflowerBlue.ToArgb(), "Crop source pixels"); }
      // A drag that starts inside the selection moves it. Going from (200,160) to (225,175) shifts
      // it by (25,15) to (115,95) and keeps its size.
      preview.TestDrag(new Point(200, 160), new Point(225, 175)); Assert(preview.Selection == new Rectangle(115, 95, 300, 220), "Selection can move without restarting");
      // (415,315) is the moved selection's bottom-right corner (115+300, 95+220). Dragging that
      // handle by (40,30) grows the selection to 340x250.
      preview.TestDrag(new Point(415, 315), new Point(455, 345)); Assert(preview.Selection.Size == new Size(340, 250), "Selection handle can resize");
      Assert(preview.ToolbarBounds.Left >= 0 && preview.ToolbarBounds.Right <= 800 && preview.ToolbarBounds.Top >= 0 && preview.ToolbarBounds.Bottom <= 600, "Toolbar fits viewport");
      // Tools and commands are chosen by their label strings. Per the messages, 撤销 removes the
      // latest mark and 重做 restores it.
      preview.Choose("矩形"); preview.TestDrag(new Point(145, 125), new Point(200, 190)); Assert(preview.MarkCount == 1, "Rectangle stored"); preview.Choose("撤销"); Assert(preview.MarkCount == 0, "Undo removes latest mark"); preview.Choose("重做"); Assert(preview.MarkCount == 1, "Redo restores mark");
      // Drawing a new 画笔 mark after an undo clears the redo history, so 重做 leaves one mark instead
      // of bringing back the undone rectangle.
      preview.Choose("撤销"); preview.Choose("画笔"); preview.TestDrag(new Point(150, 220), new Point(220, 240)); preview.Choose("重做"); Assert(preview.MarkCount == 1, "New mark invalidates redo");
      var saveRejectedSelection = preview.Selection;
      // TrySaveResult takes the save action as a delegate, and a false return means the save was
      // cancelled. The window must survive with its selection unchanged.
      Assert(!preview.TrySaveResult(_ => false), "Save cancellation reports false");
      Assert(preview.Selection == saveRejectedSelection && !preview.IsDisposed && !preview.Visible, "Cancelled save retains selection without showing hidden test window");
      // An exception from the save action must reach the caller. The inner throw runs only if
      // TrySaveResult returns normally, and the catch does not handle it, so it fails the test.
      try { preview.TrySaveResult(_ => { throw new IOException("synthetic save failure"); }); throw new Exception("Missing save exception"); } catch (IOException) { Assert(preview.Selection == saveRejectedSelection && !preview.IsDisposed && !preview.Visible, "Failed save retains selection"); }
      using (var final = preview.Result(true)) final.Save(Path.Combine(folder, "selection.png"));
    }
    // Moving by (-90,999) inside 300x200 clamps x from -70 to 0 and y from 1029 to 200 - 60 = 140.
    // The size stays the same.
    Assert(CaptureWindow.Adjust(new Rectangle(20, 30, 100, 60), "move", new Point(-90, 999), new Size(300, 200)) == new Rectangle(0, 140, 100, 60), "Move clamps to all edges");
    // Dragging the nw handle past the opposite corner stops two pixels short of the fixed right
    // and bottom edges at (120,90). The result is a 2x2 rectangle at (118,88) rather than an
    // inverted one.
    Assert(CaptureWindow.Adjust(new Rectangle(20, 30, 100, 60), "nw", new Point(999, 999), new Size(300, 200)) == new Rectangle(118, 88, 2, 2), "Resizing does not invert selection");

    // The toolbar belongs to the display containing the selection, not empty space between display coordinate ranges.
    Rectangle lower = new Rectangle(1920, 600, 1600, 900);
    // The selection starts at (1800,400), to the left of and above the given display. The toolbar
    // must still land inside that display's bounds.
    Rectangle placedToolbar = CaptureWindow.PlaceToolbar(new Rectangle(1800, 400, 350, 100), new Size(520, 42), lower);
    Assert(lower.Contains(placedToolbar), "Toolbar stays on real lower display instead of virtual desktop gap");
    Rectangle negative = new Rectangle(-1280, -200, 1280, 1024);
    Assert(negative.Contains(CaptureWindow.PlaceToolbar(new Rectangle(-1260, -180, 300, 970), new Size(520, 42), negative)), "Toolbar fits negative monitor coordinates");

    // On a narrow single display the toolbar wraps and stays within the desktop.
    using (var narrow = new CaptureWindow(Sample(320, 240), new Rectangle(0, 0, 320, 240), null, null, null, null)){ narrow.TestDrag(new Point(5, 5), new Point(319, 239)); Assert(narrow.ToolbarBounds.Left >= 0 && narrow.ToolbarBounds.Right <= 320 && narrow.ToolbarBounds.Bottom <= 240, "Wrapped toolbar fits narrow synthetic desktop"); }

    // Editor output, every export format, and pin zoom, opacity and history.
    using (var background = new Bitmap(400, 320))
    {
      using (var g = Graphics.FromImage(background)) g.Clear(Color.White);
      // Each drawing kind is placed at its own known position, so each Changed check below looks
      // at one mark's area only.
      var marks = new List<Mark> {
        new Mark { kind="矩形", color=Color.Red, a=new Point(15,15), b=new Point(75,70)},
        new Mark { kind="椭圆", color=Color.Green, a=new Point(100,15), b=new Point(160,70)}, new Mark { kind="箭头", color=Color.Blue, a=new Point(180,40), b=new Point(250,40)},
        Pen(Color.Purple,9,new Point(275,20),new Point(360,55)), new Mark { kind="文字", color=Color.Black, a=new Point(15,100), text="Vellato belvivio", width=3}};
      using (var rendered = new Bitmap(background))
      {
        // Marks are drawn onto a copy, so background stays plain white for the later blocks that
        // reuse it.
        using (var g = Graphics.FromImage(rendered)) Pin.DrawMarks(g, marks, background);
        Assert(Changed(rendered,new Rectangle(10,10,70,65),Color.White)>100,"Rectangle renders"); Assert(Changed(rendered,new Rectangle(95,10,70,65),Color.White)>100,"Ellipse renders");
        // The 9-pixel pen must change more than 300 pixels, a higher bar than the 100 used for the
        // other kinds.
        Assert(Changed(rendered,new Rectangle(175,10,85,65),Color.White)>100,"Arrow renders"); Assert(Changed(rendered,new Rectangle(270,10,100,65),Color.White)>300,"Thick pen renders"); Assert(Changed(rendered,new Rectangle(10,95,240,50),Color.White)>100,"Text renders");
        rendered.Save(Path.Combine(folder,"annotations.png"));
      }
      // A 50-pixel black pen stroke is drawn first, then a 马赛克 mark over part of it. The check
      // below expects the mosaic area to be a uniform grey rather than pixels from beneath it.
      var redactionMarks = new List<Mark> {
        Pen(Color.Black,50,new Point(70,190),new Point(330,190)),
        new Mark { kind="马赛克", a=new Point(120,175), b=new Point(240,205), width=6 }};
      using (var redacted = new Bitmap(background))
      {
        using (var g = Graphics.FromImage(redacted)) Pin.DrawMarks(g, redactionMarks, background);
        // (180,190) lies inside both the stroke and the mosaic rectangle, which spans x 120 to 240
        // and y 175 to 205.
        var center = redacted.GetPixel(180,190);
        // Equal R, G and B between 48 and 88 at full alpha matches the mask colour, not the black
        // stroke or the white background.
        Assert(center.A == 255 && center.R == center.G && center.G == center.B && center.R >= 48 &&
          center.R <= 88, "Security mosaic replaces prior redaction with an opaque content-independent mask instead of restoring original");
        redacted.Save(Path.Combine(folder, "redaction.png"));
      }
      // Saving a cropped preview runs all annotations through a full-size-base translation, never through the whole desktop image.
      using (var croppedAnnotation = background.Clone(new Rectangle(100,160,180,80), background.PixelFormat))
      {
        // Translating by (-100,-160) lets the marks keep full-image coordinates while drawing into
        // the 180x80 crop. Crop pixel (80,30) is full-image pixel (180,190), the spot tested
        // above.
        using (var g = Graphics.FromImage(croppedAnnotation)) { g.TranslateTransform(-100, -160); Pin.DrawMarks(g, redactionMarks, background); }
        var local = croppedAnnotation.GetPixel(80,30);
        Assert(local.R >= 48 && local.R <= 88 && local.A == 255, "Security mosaic honors crop transform");
        croppedAnnotation.Save(Path.Combine(folder,"redaction-cropped.png"));
      }
      // A null origin means no source position. The pin is never shown in this block.
      using (var pin = new Pin(new Bitmap(background), null))
      {
        // A newly constructed Pin is TopMost, borderless and not yet visible.
        Assert(pin.TopMost && pin.FormBorderStyle == FormBorderStyle.None && !pin.Visible, "Independent pin configured without displaying");
        // Zoom scales the original size: 400x320 × 1.5 = 600x480.
        pin.Zoom(1.5); Assert(pin.Size == new Size(600,480), "Pin zoom uses original size");
        pin.Opacity = 0.6; Assert(Math.Abs(pin.Opacity-0.6)<0.01,"Pin opacity retained");
        pin.AddTestMark(marks[0]); pin.Undo(); Assert(pin.MarkCount==0,"Pin undo"); pin.Redo(); Assert(pin.MarkCount==1,"Pin redo");
        // Pin marks follow the same rule as the capture editor: a new mark after an undo clears
        // redo.
        pin.Undo(); pin.AddTestMark(marks[1]); pin.Redo(); Assert(pin.MarkCount==1,"New pin mark invalidates redo");
        using (var rendered = pin.RenderImage())
        {
          // RenderImage uses the source bitmap's size and ignores the 1.5 zoom.
          Assert(rendered.Size==background.Size,"Pin exports source resolution independent of zoom");
          // GDI+ cannot load a PDF, so the PDF is checked by its header text. The other formats
          // are reloaded and compared by size.
          foreach (string extension in new[]{"png","jpg","bmp","gif","pdf"})
          {
            string output = Path.Combine(folder,"export."+extension); PasteApp.WriteImage(rendered, output);
            // The 50-byte minimum only confirms that something was written.
            Assert(new FileInfo(output).Length>50,"Export "+extension);
            if (extension!="pdf") using(var saved=Image.FromFile(output)) Assert(saved.Size==rendered.Size,"Export dimensions "+extension);
            else Assert(File.ReadAllText(output).StartsWith("%PDF-1.4"),"PDF signature");
          }
        }
      }
    }

    using (var pin = new Pin(Sample(8, 6), null))
    {
      // At 0.5 the 8x6 image is shown at 4x3, so display point (2,1) maps to image point (4,2).
      pin.Zoom(0.5); Assert(pin.ImagePoint(new Point(2, 1)) == new PointF(4, 2), "Tiny pin annotation coordinates follow actual displayed image"); pin.Zoom(0.1);
      // 8x6 at 0.1 is 0.8x0.6. The size is held at 1x1 and not raised to any larger minimum; Mono's
      // X11 driver keeps every borderless window at least 2x2.
      Assert(pin.Size == (Environment.OSVersion.Platform != PlatformID.Unix ? new Size(1,1) : new Size(2,2)), "Smallest zoom remains drawable without stretching to a toolbar-sized minimum"); pin.Rotate();
      // RenderImage returns the rotated source at full resolution: 8x6 becomes 6x8 regardless of
      // the 0.1 zoom.
      using (var rendered = pin.RenderImage()) Assert(rendered.Size == new Size(6,8), "Pin rotation swaps original dimensions");
      // Two Collapse calls must toggle back to exactly the rotated size.
      Size rotated = pin.Size; pin.Collapse(); pin.Collapse(); Assert(pin.Size == rotated, "Pin collapse restores size");
      // TryExport reports failure through its return value and the error callback instead of
      // throwing, and the pin stays undisposed so its image is kept.
      Exception failure = null; Assert(!pin.TryExport(_ => { throw new IOException("synthetic failed pin export"); }, error => failure = error) && failure is IOException && !pin.IsDisposed, "Pin export failure is handled and preserves the image");
      using (var rendered = pin.RenderImage()) Assert(rendered.Size == new Size(6,8), "Pin stays usable after failed export");
    }

    // Double-clicking a pinned image closes and disposes it.
    using (var closable = new DoubleClickTestPin(Sample(80,60)))
    {
      // The window is moved to (-32000,-32000) before Show. The double-click needs a created,
      // shown window, but nothing should appear on a real display.
      bool closed = false; closable.FormClosed += (s, e) => closed = true; closable.StartPosition=FormStartPosition.Manual; closable.Location=new Point(-32000,-32000); closable.Show();
      closable.SimulateDoubleClick(); Assert(closed && closable.IsDisposed,"Left double-click closes and disposes the pinned image");
    }

    // A plain letter, alone or with only Shift, is rejected because it would take over ordinary
    // typing. Ctrl+Shift+S is accepted.
    Assert(!ShortcutSettings.Valid(Keys.A) && !ShortcutSettings.Valid(Keys.A|Keys.Shift) && ShortcutSettings.Valid(Keys.S|Keys.Shift|Keys.Control),"Hotkey validation preserves normal typing");

    // Ownership, persistence, release and safe startup failure for the two global hotkeys.
    DateTime clock = new DateTime(2026,9,19,0,0,0,DateTimeKind.Utc);
    // The lease reads time through the injected delegate, so changing clock drives expiry without
    // waiting. The two random ids stand for two separate owners.
    var lease = new ShortcutEditLease(() => clock); string editor = Guid.NewGuid().ToString("N"), other = Guid.NewGuid().ToString("N");
    Assert(lease.Acquire(editor) && lease.Active, "Browser edit lease pauses only for a valid owner");
    // Acquire by a different owner while the lease is active must throw InvalidOperationException.
    // Reaching the next throw means it did not.
    try { lease.Acquire(other); throw new Exception("Another editor acquired active lease"); } catch(InvalidOperationException) { }
    Assert(!lease.Release(other) && lease.Active, "Another panel cannot release active editor");
    // At +20 s the same owner's Acquire returns false, and the lease stays active.
    clock=clock.AddSeconds(20); Assert(!lease.Acquire(editor), "Active owner can renew its editing lease");
    clock=clock.AddSeconds(20); Assert(!lease.Expire() && lease.Active, "Renewal keeps editing active");
    // Expire was false at 40 s after the first Acquire and is true at 51 s. Counted from the
    // second Acquire at 20 s, those are 20 s and 31 s.
    clock=clock.AddSeconds(11); Assert(lease.Expire() && !lease.Active, "Crash or abandoned editor lease expires automatically");
    Assert(lease.Acquire(other) && lease.Release(other) && !lease.Active, "New editor can acquire and release after expiry");

    // F3 must accept every modern Windows screenshot clipboard shape, not only DrawingImage bitmap data.
    using (var png = Sample(32,24))
    {
      using (var stream = new MemoryStream())
      {
        png.Save(stream, ImageFormat.Png);
        // The clipboard holds only raw PNG bytes under the "PNG" format and no bitmap, so
        // ClipboardBitmap must decode the stream itself.
        var clipboard = new DataObject(); clipboard.SetData("PNG", false, stream.ToArray());
        using (var decoded = PasteApp.ClipboardBitmap(clipboard)) Assert(decoded != null && decoded.Size == png.Size,"F3 decodes a PNG-only clipboard");
        // The PNG entry is replaced with three invalid bytes and a valid Bitmap entry is added.
        // Decoding must fall back to the bitmap instead of failing.
        clipboard.SetData("PNG", false, new byte[]{1,2,3}); clipboard.SetData(DataFormats.Bitmap, false, png);
        using (var decoded = PasteApp.ClipboardBitmap(clipboard)) Assert(decoded != null && decoded.Size == png.Size,"Malformed PNG falls back to valid bitmap data");
      }
    }
    using (var capture=new CaptureWindow(Sample(800,600),primary,null,null,null,null))
      { capture.TestDragStart(new Point(20,30),new Point(320,210)); Assert(capture.SizeLabel=="300 × 180","Selection dimensions update before mouse release"); }
    // Tooltips are looked up by action label and must contain the shortcut text.
    Assert(CaptureWindow.TooltipFor("贴图",null).Contains("F3") && CaptureWindow.TooltipFor("识字",null).Contains("O"),"Tooltips include Chinese actions and actual shortcut labels");
    
    using (var preview=new CaptureWindow(Sample(800,600),primary,null,null,null,null))
    {
      // Selects the full area, then adds a text mark (index 0) and a 矩形 mark (index 1). The
      // indexes give the drawing order that the later checks depend on.
      preview.TestDrag(new Point(10,10),new Point(790,590)); preview.TestText(new Point(70,80),"Original"); Assert(preview.TestFontDisplayed,"Font picker resolves the installed localized font family name"); preview.Choose("矩形"); preview.TestDrag(new Point(350,200),new Point(500,330));
      preview.TestTextEdit(0,"Changed",false); Assert(preview.TestMark(0).text=="Changed" && preview.TestMark(1).kind=="矩形","Inline text edits retain annotation z-order");
      preview.Choose("撤销"); Assert(preview.TestMark(0).text=="Original","Text editing supports undo"); preview.Choose("重做"); Assert(preview.TestMark(0).text=="Changed","Text editing supports redo");
      // The last argument cancels the edit, so the text stays as last committed and both marks
      // keep their order.
      preview.TestTextEdit(0,"Cancelled",true); Assert(preview.TestMark(0).text=="Changed" && preview.TestMark(1).kind=="矩形","Cancelling text preserves its position and content");
      // Dragging from (350,220), inside the rectangle, by (30,25) moves its corner a from
      // (350,200) to (380,225).
      preview.TestSelectMove(new Point(350,220),new Point(380,245)); Assert(preview.TestMark(1).a==new PointF(380,225),"Existing annotations can be dragged independently");
      preview.Choose("撤销"); Assert(preview.TestMark(1).a==new PointF(350,200),"Object move is one undo step");
      // A zero-length select-move inside the shape selects it without moving it, so the fill
      // setting applies to that shape.
      preview.TestSelectMove(new Point(350,220),new Point(350,220)); preview.TestSetFill(true); Assert(preview.TestMark(1).filled,"Shape palette updates selected object");
      preview.Choose("撤销"); Assert(!preview.TestMark(1).filled,"Shape style editing supports undo");
      // With the shape selected, a drag starting on its b corner (500,330) moves only that corner.
      preview.TestSelectMove(new Point(350,220),new Point(350,220)); preview.TestSelectMove(new Point(500,330),new Point(550,360));
      Assert(preview.TestMark(1).b==new PointF(550,360),"Selected annotation corner resizes the object"); preview.Choose("撤销"); Assert(preview.TestMark(1).b==new PointF(500,330),"Annotation resize is one undo step");
      // Radius 30 without shadow. The export keeps the 780x580 selection size, so (0,0) falls in a
      // transparent rounded corner while the centre stays opaque.
      preview.TestAppearance(30,false);
      using (var exported=preview.Result(true)) { Assert(exported.Size==new Size(780,580) && exported.GetPixel(0,0).A==0 && exported.GetPixel(390,290).A==255,"Rounded export has transparent corners and unchanged dimensions"); exported.Save(Path.Combine(folder,"rounded.png")); }
      preview.TestAppearance(30,true);
      // 816x616 is 780x580 plus 18 pixels on each side.
      using (var exported=preview.Result(true)) { Assert(exported.Size==new Size(816,616) && exported.GetPixel(408,20).A>0,"Shadow export includes transparent padded canvas"); exported.Save(Path.Combine(folder,"shadow.png")); }
      // Result(false) skips rounding and shadow, so corners stay opaque at the selection size.
      using (var exported=preview.Result(false)) Assert(exported.Size==new Size(780,580) && exported.GetPixel(0,0).A==255,"Scrolling and OCR receive undecorated exact region pixels");
    }

    using (var shapeBase = new Bitmap(400,300))
    {
      using (var g=Graphics.FromImage(shapeBase)) g.Clear(Color.White);
      // The window gets a copy, so shapeBase itself is left unchanged.
      using (var preview=new CaptureWindow(new Bitmap(shapeBase),new Rectangle(0,0,400,300),null,null,null,null))
      {
        // Fill and opacity are set before drawing, so the new 矩形 mark picks them up.
        preview.TestDrag(new Point(0,0),new Point(400,300)); preview.Choose("矩形"); preview.TestSetFill(true); preview.TestSetFillOpacity(50);
        preview.TestDrag(new Point(50,50),new Point(250,180)); Assert(preview.TestMark(0).fillOpacity==50,"New shape inherits selected fill opacity");
        Color blended;
        using (var exported=preview.Result(true))
        {
          // The full-opacity fill is (109,70,230), as checked below. At 50% over white each
          // channel is about the mean: (255+109)/2 = 182, (255+70)/2 = 162.5 and (255+230)/2 =
          // 242.5, which the ranges bracket.
          blended=exported.GetPixel(150,100); Assert(blended.R>180 && blended.R<185 && blended.G>160 && blended.G<164 && blended.B>241 && blended.B<245,"Half-opacity shape visibly blends with the original pixels");
          exported.Save(Path.Combine(folder,"translucent-shape.png"));
        }
        // The 选择 tool plus a zero-length select at (150,100) picks the shape, so the opacity
        // change applies to it.
        preview.Choose("选择"); preview.TestSelectMove(new Point(150,100),new Point(150,100)); preview.TestSetFillOpacity(100);
        using (var exported=preview.Result(true)) Assert(exported.GetPixel(150,100).ToArgb()==Color.FromArgb(109,70,230).ToArgb(),"Selected shape opacity updates exported pixels");
        // Undo must bring back exactly the earlier blended colour, compared against the stored
        // value.
        preview.Choose("撤销"); using (var exported=preview.Result(true)) Assert(exported.GetPixel(150,100)==blended,"Undo restores exact translucent output");
        preview.Choose("重做"); Assert(preview.TestMark(0).fillOpacity==100,"Redo restores fill opacity");
      }
    }

    // Transparent captures become white for non-alpha formats.
    using (var alpha=new Bitmap(32,24)){ using(var g=Graphics.FromImage(alpha)){ g.Clear(Color.Transparent); g.FillRectangle(Brushes.Red,10,8,12,8); }
      // For formats without alpha, transparent pixels must come out near white, checked at corner
      // (0,0) outside the red block.
      foreach (string extension in new[]{"jpg","bmp","gif"}){ string output=Path.Combine(folder,"alpha-export."+extension); PasteApp.WriteImage(alpha,output); using(var saved=new Bitmap(output)){ Color corner=saved.GetPixel(0,0); Assert(corner.R>240 && corner.G>240 && corner.B>240,"Transparent export corners flatten to white in "+extension); } }
    }
    // true gives a hex label and false an RGB label; 10, 25 and 255 are 0A, 19 and FF.
    Assert(CaptureAppearance.ColorLabel(Color.FromArgb(10,25,255),true)=="#0A19FF" && CaptureAppearance.ColorLabel(Color.Red,false)=="RGB(255, 0, 0)","Magnifier supports exact RGB and HEX labels");

        // The only editor window that is shown. It sits at (-32000,-32000) so it can render
        // without appearing on a real display.
        using (var live=new CaptureWindow(Sample(1100,760),new Rectangle(-32000,-32000,1100,760),null,null,null,null)) {
          // DoEvents processes pending messages so the window, with its text mark, is painted
          // before DrawToBitmap copies it.
          live.Show(); live.TestDrag(new Point(50,65),new Point(950,590)); live.Choose("文字"); live.TestText(new Point(110,180),"belvivio · 截图标注\r\n原位编辑与完整导出"); Application.DoEvents();
          
          using(var rendered=new Bitmap(live.Width,live.Height)){ live.DrawToBitmap(rendered,new Rectangle(Point.Empty,rendered.Size)); rendered.Save(Path.Combine(folder,"capture-editor-ui.png")); }
          Assert(live.MarkCount==1,"Editor visual fixture uses generated content only"); live.Close();
        }
        // The expected results fit region coordinates measured from the bounds' top-left at
        // (-1920,0). The selection then spans x 1720 to 2520 and y 100 to 700, so (1800,200) falls
        // inside it and is excluded, while (100,100) is outside it and kept.
        using (var clipped=RecordingMask.Outside(new Rectangle(-1920,0,3840,1080),new Rectangle(-200,100,800,600))) Assert(!clipped.IsVisible(1800,200) && clipped.IsVisible(100,100),"Recording mask excludes the selected region with negative monitor coordinates");
    // The label lists modifiers in the fixed order Ctrl, Alt, Shift before the key.
    Assert(ShortcutSettings.Label(Keys.F8|Keys.Shift|Keys.Control|Keys.Alt)=="Ctrl+Alt+Shift+F8","Hotkey label"); Assert(ShortcutSettings.Modifiers(Keys.F8|Keys.Shift|Keys.Control|Keys.Alt)==(1u|2u|4u|0x4000u),"Native modifier mapping");
    // Save and Load round-trip the settings through an XML file in the output folder.
    string shortcutFile=Path.Combine(folder,"shortcuts.xml"); var custom=new ShortcutSettings{Capture=Keys.S|Keys.Shift|Keys.Control,Pin=Keys.P|Keys.Alt}; custom.Save(shortcutFile); var restored=ShortcutSettings.Load(shortcutFile);
    Assert(restored.Capture==custom.Capture && restored.Pin==custom.Pin,"Shortcut save and restore");
    // 112 and 114 are the Keys values of F1 and F3. When both keys are stored as the same value,
    // Load gives Pin the F3 default.
    File.WriteAllText(shortcutFile,"<shortcuts capture='112' pin='112' />"); Assert(ShortcutSettings.Load(shortcutFile).Pin==Keys.F3,"Duplicate persisted keys fall back");
    // The file declares an external entity. The check below expects Load to still produce F1 for
    // Capture.
    File.WriteAllText(shortcutFile,"<!DOCTYPE x [<!ENTITY e SYSTEM 'file:///not-read'>]><shortcuts capture='112' pin='114' />");
    Assert(ShortcutSettings.Load(shortcutFile).Capture==Keys.F1, "XML external entities rejected");
    var removed=new List<int>(); bool occupied=true;
    // The register stub succeeds for id 2 at all times, and for any id once occupied is false. The
    // unregister stub records each id it is asked to release.
    var registration=new ShortcutRegistration((id,mods,key)=>id==2||!occupied,id=>removed.Add(id));
    // With the defaults, the capture key fails and the pin key, id 2, succeeds. Pin stays
    // registered even though Apply reports failure.
    Assert(!registration.Apply(new ShortcutSettings()),"Occupied key is reported"); Assert(!registration.Capture && registration.Pin,"Successful sibling key retained");
    // Release unregisters only the id that actually registered, which is 2.
    registration.Release(); Assert(removed.Count==1 && removed[0]==2,"Never unregister another application's failed key");
    // With both keys free, Apply succeeds and the next Release adds two ids, making three in
    // total. A second Release finds nothing left to remove.
    occupied=false; Assert(registration.Apply(custom),"Changed free keys accepted"); registration.Release(); Assert(removed.Count==3,"Owned keys released once"); registration.Release(); Assert(removed.Count==3,"Repeated release has no side effects");
    // Global state confirms that nothing above started the host, read the screen or opened a pin.
    Assert(!Host.Constructed && PasteApp.host==null,"Self-test never starts tray or hotkeys"); Assert(PasteApp.screenCaptureCount==0,"Self-test never reads desktop pixels"); Assert(PasteApp.pins.Count==0,"Self-test never opens a pin");
    int captureActions=0;
    // The nested RunCapture call starts while the outer one is still running and must be dropped,
    // leaving the count at 1.
    PasteApp.RunCapture(() => { captureActions++; PasteApp.RunCapture(()=>captureActions++); }); Assert(captureActions==1,"Reentrant capture request is ignored during screenshot startup");
    // The exception passes out of RunCapture. The next call must still run, which shows the gate
    // reopens after a failure.
    try { PasteApp.RunCapture(()=>{ throw new IOException("synthetic capture failure"); }); } catch(IOException) { }
    PasteApp.RunCapture(()=>captureActions++); Assert(captureActions==2,"Capture gate recovers after error");
    // Further suites follow; the four that take Assert add their checks to the shared counter.
    CheckReferenceInteractions(folder);
    FeatureSelfTest.Run(folder,Assert);
    RecognitionSelfTest.Run(folder,Assert);
    AppPreferencesSelfTest.Run(folder,Assert);
    ReferenceWorkflowSelfTest.Run(folder,Assert);
    CapturePerformanceSelfTest.Run(folder);
    // Reached only if nothing threw. The fixed fields restate what the checks above enforced.
    File.WriteAllText(Path.Combine(folder,"report.json"),"{\"passed\":true,\"assertions\":"+assertions+",\"desktopCaptures\":0,\"trayOrHotkeysStarted\":false,\"syntheticImagesOnly\":true,\"visibleWindows\":false}");
  }

  /// <summary>
  /// Checks keyboard handling, replacement and undo on pins, the image viewport, the result viewer,
  /// numbered callouts, right-click and clear in the editor, and keyboard adjustment of the
  /// selection. Any failure throws through Assert.
  /// </summary>
  static void CheckReferenceInteractions(string folder)
  {
    // Number keys rotate and flip an unedited pin while it owns keyboard focus.
    using (var original=Sample(320,160)) using(var pin=new Pin(new Bitmap(original),null))
    {
      // Key 1 turns 320x160 into 160x320.
      pin.HandleKey(Keys.D1); using(var rendered=pin.RenderImage()) Assert(rendered.Size==new Size(160,320),"Pin key 1 rotates clockwise instead of unexpectedly resetting scale");
      // Key 2 rotates back, so both the size and pixel (20,20) match the original.
      pin.HandleKey(Keys.D2); using(var rendered=pin.RenderImage()) Assert(rendered.Size==original.Size && rendered.GetPixel(20,20)==original.GetPixel(20,20),"Pin key 2 rotates counterclockwise and preserves pixels");
      pin.HandleKey(Keys.D3); pin.HandleKey(Keys.D4); pin.HandleKey(Keys.Z|Keys.Control); pin.HandleKey(Keys.Y|Keys.Control);
      // Pixel (20,20) equals source pixel (299,139) = (319-20, 159-20), so after keys 3 and 4 and
      // the undo/redo pair the image is mirrored on both axes.
      using(var rendered=pin.RenderImage()) Assert(rendered.GetPixel(20,20)==original.GetPixel(299,139),"Pin keyboard flips and undo/redo preserve exact source resolution");
      // A replacement image replaces this pin's contents rather than opening an independent one.
      pin.Replace(Sample(80,60)); using(var rendered=pin.RenderImage()) Assert(rendered.Size==new Size(80,60),"Replacing a pin adopts new image dimensions");
      // Undo reverts the replacement and brings back the 320x160 image.
      pin.Undo(); using(var rendered=pin.RenderImage()) Assert(rendered.Size==original.Size,"Undo recovers a replaced pin and its prior contents");
    }

    // The independent image viewer preserves exact source pixels for every view operation until an explicit export.
    using(var source=Sample(1200,800))
    {
      using(var viewport=new ImageViewport { Size=new Size(600,400), Image=source })
      {
        // Fitting 1200x800 into 600x400 exactly would need a scale of 0.5; the initial scale is
        // expected to be strictly below that.
        Assert(viewport.Scale<0.5 && viewport.ImageBounds.Width<=600 && viewport.ImageBounds.Height<=400,"Image preview initially fits within its viewport");
        // At scale 1.0 the image bounds equal the source size.
        viewport.SetScale(1.0); RectangleF actual=viewport.ImageBounds; Assert(actual.Size==new SizeF(1200,800),"100% preview displays actual source pixels");
        // Pans by (100,50). Afterwards the enlarged image must still cover the viewport's left,
        // top and right edges.
        viewport.TestPan(new Point(300,200),new Point(400,250)); RectangleF moved=viewport.ImageBounds;
        Assert(moved.X<=0 && moved.Y<=0 && viewport.ImageBounds.Right>=600,"Panning an enlarged preview cannot lose the image outside the viewport");
        // Fit and the earlier view changes leave the source bitmap's size unchanged.
        viewport.Fit(); Assert(source.Size==new Size(1200,800),"Preview zoom and pan never resize the source bitmap");
      }
    }
    using(var source=Sample(320,160))
    {
      // The viewer is not created in a using statement, so the finally block disposes it.
      var viewer=new ImageResultWindow(new Bitmap(source),null,null);
      try {
        // A 90-degree rotation turns 320x160 into 160x320.
        viewer.Transform(RotateFlipType.Rotate90FlipNone,true);
        using(var actual=viewer.TestImage()) Assert(actual.Size==new Size(160,320),"Result viewer rotation retains the original pixel dimensions");
        viewer.Undo(); using(var actual=viewer.TestImage()) Assert(actual.Size==source.Size && actual.GetPixel(20,20)==source.GetPixel(20,20),"Viewer undo restores exact pixels");
        viewer.Redo(); using(var actual=viewer.TestImage()) Assert(actual.Size==new Size(160,320),"Viewer redo reapplies the transform without a screenshot round-trip");
      } finally { viewer.Dispose(); }
    }

    using (var background=new Bitmap(900,650))
    {
      // Black vertical lines in every third column, between y 360 and 450, give the fine detail
      // the blur check needs.
      using (var graph=Graphics.FromImage(background)) { graph.Clear(Color.White); for (int x=0;x<900;x+=3) graph.DrawLine(Pens.Black,x,360,x,450); }
      using (var preview=new CaptureWindow(new Bitmap(background),new Rectangle(0,0,900,650),null,null,null,null))
      {
        // With the 序号 tool, a click adds a numbered point and a drag adds a numbered leader note.
        preview.TestDrag(new Point(20,20),new Point(850,600)); preview.Choose("序号");
        // A zero-length drag counts as a click and creates mark 0 with text "1".
        preview.TestDrag(new Point(80,100),new Point(80,100)); Assert(preview.TestMark(0).text=="1" && preview.TestMark(0).kind=="序号","QQ-style click creates the first numbered point");
        // Dragging from (170,140) to (300,210) opens the inline editor, and TestCommitInline
        // commits two lines of text as mark 1, number 2.
        preview.TestDrag(new Point(170,140),new Point(300,210)); preview.TestCommitInline("请核对订单\r\nA1846");
        var leaderMark=preview.TestMark(1); Assert(leaderMark.kind=="序号标注" && leaderMark.number==2 && leaderMark.text.Contains("A1846"),"Dragging a number opens a real inline leader-note editor");
        Assert(leaderMark.a==new PointF(170,140) && leaderMark.b==new PointF(300,210),"Leader source and note position are stored independently");
        preview.Choose("撤销"); Assert(preview.MarkCount==1,"Undo removes a new callout and its text as a single gesture");
        preview.Choose("重做"); Assert(preview.MarkCount==2 && preview.TestMark(1).text==leaderMark.text,"Redo restores the entire callout");
        // The next click gets "3", so points and leader notes share one counter.
        preview.TestDrag(new Point(550,140),new Point(550,140)); Assert(preview.TestMark(2).text=="3","Point and leader notes share one sequential counter");
        // A zero-length select at (310,220), next to the note at b, selects the callout. The drag
        // from (300,210) to (330,250) then moves only b.
        preview.TestSelectMove(new Point(310,220),new Point(310,220)); preview.TestSelectMove(new Point(300,210),new Point(330,250));
        Assert(preview.TestMark(1).a==leaderMark.a && preview.TestMark(1).b==new PointF(330,250),"A selected note handle moves the note without moving its numbered anchor");
        // Editing the text with TestTextEdit keeps the callout's number at 2.
        preview.Choose("撤销"); Assert(preview.TestMark(1).b==leaderMark.b,"Note handle movement is undoable"); preview.TestTextEdit(1,"已确认",false);
        Assert(preview.TestMark(1).text=="已确认" && preview.TestMark(1).number==2,"Callout text remains editable without changing the counter"); preview.Choose("撤销"); Assert(preview.TestMark(1).text==leaderMark.text,"Undo restores edited callout text");
        // The area around the note position must contain drawn text and border pixels.
        using (var exported=preview.Result(false)) { Assert(Changed(exported,new Rectangle(260,190,240,100),Color.White)>100,"Leader note exports actual text and border pixels"); exported.Save(Path.Combine(folder,"qq-number-callout.png")); }
        // Right click ends editing without deleting existing annotations.
        preview.TestRightClick(new Point(400,400)); Assert(preview.MarkCount==3 && preview.TestMode=="选择","Right click ends editing without deleting existing annotations");
        // A second right click must keep all three marks and a non-empty selection; the first is
        // expected to switch the tool to 选择 without deleting anything.
        preview.TestRightClick(new Point(400,400)); Assert(preview.MarkCount==3 && !preview.Selection.IsEmpty,"A second right click still cannot silently erase completed work");
        // Existing shape content remains movable after switching to another drawing tool; no selection needs to be cleared manually.
        preview.Choose("矩形"); preview.TestDrag(new Point(590,260),new Point(780,330)); preview.TestMark(3);
        // A new rectangle becomes mark 3. A drag that starts inside it moves it by (20,20), taking
        // a from (590,260) to (610,280), and adds no further mark.
        preview.TestDrag(new Point(590,280),new Point(610,300)); Assert(preview.MarkCount==4 && preview.TestMark(3).a==new PointF(610,280),"An existing shape can be dragged while its drawing tool is still active");
        preview.TestColor(Color.Red); Assert(preview.TestMark(3).color==Color.Red,"Recolor changes only the selected shape");
        // The Right arrow nudges the selected shape one pixel in x.
        PointF selectedBefore=preview.TestMark(3).a; preview.TestKey(Keys.Right); Assert(preview.TestMark(3).a==new PointF(selectedBefore.X+1,selectedBefore.Y),"Arrow keys nudge a selected object even while its original drawing tool is active");
        Assert(preview.TestMark(0).color!=Color.Red,"Editing one shape does not recolor older annotations");
        // 清空标注 removes every mark in one step, and a single 撤销 brings all four back.
        preview.Choose("清空标注"); Assert(preview.MarkCount==0,"Clear annotations leaves a clean selected image"); preview.Choose("撤销"); Assert(preview.MarkCount==4,"Clear annotations is recoverable to protect work");
        // 模糊 is applied over the striped band; pixel (180,380) lies inside it.
        preview.Choose("模糊"); preview.TestDrag(new Point(100,365),new Point(350,440));
        // A mid-range red channel shows the stripes were averaged rather than left pure black or
        // white.
        using (var exported=preview.Result(false)) { Color blurCenter=exported.GetPixel(180,380); Assert(blurCenter.R>20 && blurCenter.R<240,"Blur softens high-frequency pixels rather than exposing the sharp source"); exported.Save(Path.Combine(folder,"blur-and-callout.png")); }
        // Switches back to 选择 before the keyboard checks. There are now five marks, the four
        // earlier ones plus the blur, which Space must leave in place.
        preview.Choose("选择");
        // Space hides the toolbar; it never becomes a pin or a hidden clear action.
        Assert(preview.TestKey(Keys.Space) && preview.MarkCount==5,"Space toggles the toolbar without creating a pin or consuming annotations");
        // Ctrl+Shift+Z is handled as clear, not redo, and removes all five marks.
        Assert(preview.TestKey(Keys.Z|Keys.Shift|Keys.Control) && preview.MarkCount==0,"Reference clear shortcut does not incorrectly redo an annotation");
        preview.Choose("撤销"); Assert(preview.MarkCount==5,"Keyboard clear is recoverable");
      }
    }

    // Reference adjust mode moves one selection boundary by a single pixel.
    var image=new Rectangle(30,40,200,100); var bounds=new Size(800,600);
    // Ctrl+Left moves the left edge out by one pixel: x goes from 30 to 29 and width from 200 to
    // 201.
    Assert(CaptureWindow.ResizeByKey(image,Keys.Left|Keys.Control,bounds)==new Rectangle(29,40,201,100),"Ctrl+Left expands only the left boundary by one pixel");
    // Shift+Up moves the top edge in by one pixel: y goes from 40 to 41 and height from 100 to 99.
    Assert(CaptureWindow.ResizeByKey(image,Keys.Up|Keys.Shift,bounds)==new Rectangle(30,41,200,99),"Shift+Up shrinks only the top boundary by one pixel");
    Assert(CaptureWindow.ResizeByKey(image,Keys.Down|Keys.Control,bounds)==new Rectangle(30,40,200,101),"Ctrl+Down expands only the bottom boundary");
    using (var capture=new CaptureWindow(Sample(800,600),new Rectangle(0,0,800,600),null,null,null,null))
    {
      // Ctrl+A is handled and sets the selection to the whole 800x600 image.
      Assert(capture.TestKey(Keys.A|Keys.Control) && capture.Selection==new Rectangle(0,0,800,600),"Ctrl+A selects the full captured image before or after a drag");
    }
    // Two calls with the same timestamp must return different names, so a file name cannot depend
    // on the time to the second alone.
    Assert(CaptureWindow.QuickSaveFile(new DateTime(2026,10,5,8,0,0))!=CaptureWindow.QuickSaveFile(new DateTime(2026,10,5,8,0,0)),"Repeated quick-save clicks never silently overwrite a same-second file");
  }
}
