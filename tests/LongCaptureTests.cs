/*
 * Feeds the scroll capture window 400×300 frames cut from one tall generated page at chosen
 * offsets, finishes it, and checks the viewer's stitched image against the page pixel by pixel.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class LongCaptureTests
{
    [Fact]
    public void ScrolledFramesFinishAsOneTallImageInTheViewer()
    {
        using (var page = new Bitmap(400, 1500))
        {
            using (var g = Graphics.FromImage(page))
            using (var font = new Font("DejaVu Sans", 13f))
            {
                g.Clear(Color.White);
                // Each of the 45 lines, 33 px apart, has its own text and indent (12 + line % 5 *
                // 9), so different strips of the page do not look alike.
                for (int line = 0; line < 45; line++) g.DrawString("第 " + line + " 行 · order " + (4711 * line % 9973), font, Brushes.Black, 12 + line % 5 * 9, 8 + line * 33);
            }
            int offset = 0;
            // The closure reads offset at each call, so changing offset decides the next frame.
            Func<Bitmap> frames = () => page.Clone(new Rectangle(0, offset, 400, 300), PixelFormat.Format32bppArgb);
            Action<Func<bool>> pump = done => { var t = DateTime.Now; while (!done() && (DateTime.Now - t).TotalSeconds < 10) { Application.DoEvents(); Thread.Sleep(1); } };
            var window = new ScrollCaptureWindow(frames(), new Rectangle(100, 100, 400, 300), frames, null, null);
            // The first frame covers rows 0 to 300; offsets 90 and 230 extend that to 530 = 230 +
            // 300.
            foreach (int next in new[] { 90, 230 }) { offset = next; var frame = window.CaptureFrame(); pump(() => frame.IsCompleted); }
            Assert.Equal(530, window.CapturedHeight);
            // The final frame at 420 brings the height to 720 = 420 + 300.
            offset = 420; window.RequestFinish(); pump(() => !window.Busy);
            var viewer = Application.OpenForms.OfType<ImageResultWindow>().Single();
            using (var image = viewer.TestImage())
            {
                viewer.Dispose();
                Assert.Equal(new Size(400, 720), image.Size);
                // Every other column of all 720 rows must match the page.
                for (int y = 0; y < 720; y++) for (int x = 0; x < 400; x += 2) Assert.Equal(page.GetPixel(x, y), image.GetPixel(x, y));
            }
            Assert.True(window.IsDisposed);
        }
    }
}
