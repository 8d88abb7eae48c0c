/*
 * Checks scroll stitching when viewports carry fixed header and footer bars that must appear only
 * once in the result. A fixed-seed body of one-pixel coloured rows is sliced into 240-row
 * viewports by the compose delegate, for every mix of a 24-row header and a 28-row footer. Each
 * viewport goes to a ScrollStitcher at a known scroll offset. The checks then cover the recovered
 * shift and bar heights, pixel-exact renders, storage size, the thumbnail, undo and resume, and
 * rejection of a changed footer. When a footer is present, the same flow also runs through the
 * asynchronous ScrollCaptureWindow up to its finished image.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static partial class FeatureSelfTest
{
    private static void CheckFixedBars(string folder, Action<bool, string> check)
    {
        // 900 rows covers the largest body slice used, 240 + 244 = 484 rows with no bars.
        using (var body = new Bitmap(160, 900))
        {
            using (var graphics = Graphics.FromImage(body))
            {
                // A fixed seed repeats the same row colours on every run, so expected images can
                // be recomposed later.
                var random = new Random(92023);
                for (int y = 0; y < body.Height; y++)
                {
                    using (var brush = new SolidBrush(Color.FromArgb(
                        random.Next(256), random.Next(256), random.Next(256))))
                        graphics.FillRectangle(brush, 0, y, body.Width, 1);
                }
            }
            // The nested loops cover four layouts: no bars, header only, footer only, and both.
            foreach (int top in new int[] { 0, 24 })
            foreach (int bottom in new int[] { 0, 28 })
            {
                // The body band sits between the bars and shows body rows offset to offset +
                // height - top - bottom. With top 24, bottom 28 and height 240, compose(64, 240)
                // shows rows 64..251 at y 24..211. The header is background plus a white mark, and
                // the footer is a green strip with a white mark.
                Func<int, int, Bitmap> compose = delegate(int offset, int height) {
                    var image = new Bitmap(160, height);
                    using (var g = Graphics.FromImage(image))
                    {
                        g.Clear(Color.DarkSlateBlue);
                        if (top > 0) g.FillRectangle(Brushes.White, 9, 8, 51, 8);
                        g.DrawImage(body, new Rectangle(0, top, 160, height - top - bottom),
                            new Rectangle(0, offset, 160, height - top - bottom), GraphicsUnit.Pixel);
                        if (bottom > 0)
                        {
                            g.FillRectangle(Brushes.DarkOliveGreen, 0, height - bottom, 160, bottom);
                            g.FillRectangle(Brushes.White, 22, height - bottom + 8, 76, 9);
                        }
                    }
                    return image;
                };
                using (var first = compose(0, 240))
                using (var stitcher = new ScrollStitcher(first))
                {
                    int previous = 0;
                    // Offsets 1, 4, 64, 154 and 244 give per-frame deltas of 1, 3, 60, 90 and 90,
                    // so both tiny and large scrolls are tested.
                    foreach (int shift in new int[] { 1, 4, 64, 154, 244 })
                    {
                        using (var next = compose(shift, 240))
                        {
                            ScrollMatch match;
                            using (var alignment = stitcher.AlignmentSnapshot())
                                match = ScrollStitcher.FindMatch(alignment, next, CancellationToken.None);
                            // The expected shift is relative to the previous frame, and the
                            // expected Top and Bottom equal the bar heights used by compose.
                            check(match.Shift == shift - previous && match.Top == top && match.Bottom == bottom,
                                "Fixed edge geometry and exact shift recovered: " + top + "/" + bottom + " at " + shift);
                            check(stitcher.Add(next, -1) == shift - previous,
                                "Fixed edge append accepts only the new body strip");
                            // A correct stitch equals one taller viewport, compose(0, 240 +
                            // shift), with both bars drawn once around every body row seen so far.
                            using (var rendered = stitcher.Render())
                            using (var expected = compose(0, 240 + shift))
                                check(rendered.Size == expected.Size && SamePixels(rendered, expected),
                                    "No fixed bar duplication or missing body rows: " + top + "/" + bottom + " at " + shift);
                            previous = shift;
                        }
                    }
                    // After the last add at shift 244, the pixels held equal the output rows plus
                    // one 240-row frame, each 160 pixels wide.
                    check(stitcher.StoredPixelCount == 160L * (stitcher.Height + 240),
                        "Fixed footer storage stays output-sized plus one alignment frame");
                    using (var thumbnail = stitcher.Thumbnail(new Size(160, 1000)))
                    using (var unscaled = stitcher.Render())
                        check(SamePixels(thumbnail, unscaled),
                            "Unscaled preview includes footer once at the final edge");
                    // Undo removes the 244 frame, so the alignment frame must equal the 154
                    // viewport.
                    stitcher.Undo();
                    using (var alignment = stitcher.AlignmentSnapshot())
                    using (var beforeLast = compose(154, 240))
                        check(SamePixels(alignment, beforeLast),
                            "Undo reconstructs the preceding viewport including both fixed bars");
                    // Resuming at offset 200 from the restored 154 frame gives a delta of 46.
                    using (var nextAfterUndo = compose(200, 240))
                        check(stitcher.Add(nextAfterUndo, -1) == 46,
                            "Scroll can resume after undo with both fixed bars");
                    while (stitcher.Count > 1) stitcher.Undo();
                    // With only the first frame left, the render must match the 240-row first
                    // viewport exactly.
                    using (var rendered = stitcher.Render())
                        check(SamePixels(rendered, first), "Undo to first restores original pixels and edge state");
                    // Adding offset 60 to the single frame makes the height 240 + 60 = 300, which
                    // the footer check below relies on.
                    using (var rewind = compose(60, 240))
                        check(stitcher.Add(rewind, -1) == 60,
                            "Fixed bars are detected again after undo to the start");
                    if (bottom > 0)
                    {
                        using (var changed = compose(100, 240))
                        {
                            // Repainting the footer orange makes the frame's bottom edge differ
                            // from the established footer.
                            using (var g = Graphics.FromImage(changed))
                                g.FillRectangle(Brushes.Orange, 0, 240 - bottom, 160, bottom);
                            bool rejected = false;
                            // A rejection may be a negative return or an
                            // InvalidOperationException, and either counts, provided the height
                            // stays 300.
                            try { rejected = stitcher.Add(changed, -1) < 0; }
                            catch (InvalidOperationException) { rejected = true; }
                            check(rejected && stitcher.Height == 300, "Changing footer cannot corrupt an existing long capture");
                        }
                    }
                }
                if (bottom > 0)
                {
                    // The delegates are declared first and assigned after, and they capture offset
                    // and completed as variables.
                    Func<Bitmap> nextViewport = null;
                    Action<Bitmap> complete = null;
                    int offset = 60;
                    Bitmap completed = null;
                    var initial = compose(0, 240);
                    var viewport = new Rectangle(0, 0, 160, 240);
                    // Each call reads offset at that moment, so changing offset changes the next
                    // viewport the window receives.
                    nextViewport = delegate { return compose(offset, 240); };
                    complete = delegate(Bitmap image) { completed = image; };
                    using (var window = new ScrollCaptureWindow(
                        initial, viewport, nextViewport, null, complete))
                    {
                        Await(window.CaptureFrame());
                        // One frame at offset 60 gives 240 + 60 = 300 rows.
                        check(window.CapturedHeight == 300 && window.Preview.Revision == 2,
                            "Async fixed-footer append updates dimensions and preview");
                        offset = 120;
                        window.RequestFinish();
                        var timeout = Stopwatch.StartNew();
                        // Messages are pumped while polling, for at most 5 seconds, until the
                        // window is no longer Busy.
                        while (window.Busy)
                        {
                            if (timeout.ElapsedMilliseconds > 5000)
                                throw new TimeoutException("Fixed-footer finish timed out");
                            Application.DoEvents();
                            Thread.Sleep(1);
                        }
                        // Finishing with offset 120 should add that last viewport, giving 240 +
                        // 120 = 360 rows.
                        check(completed != null && completed.Height == 360,
                            "Finish includes the last fixed-footer viewport");
                        if (completed != null)
                            using (completed)
                            using (var expected = compose(0, 360))
                            {
                                check(SamePixels(completed, expected),
                                    "Async finished image contains every body row and one footer");
                                // Only the layout with both bars saves its result image.
                                if (top > 0)
                                    completed.Save(Path.Combine(folder,"fixed-header-footer-result.png"));
                            }
                    }
                }
            }
        }
    }
}
