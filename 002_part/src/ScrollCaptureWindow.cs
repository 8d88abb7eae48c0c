using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
// SKELETON: replaced by the real long-capture window.
internal sealed class ScrollCaptureWindow : Form {
    internal ScrollCaptureWindow(Bitmap image, Rectangle region) : this(image, region, null, null, null) { }
    internal ScrollCaptureWindow(Bitmap image, Rectangle region, Func<Bitmap> frames, Func<Bitmap, Bitmap, CancellationToken, Task<int>> match, Action<Bitmap> complete) { throw new NotImplementedException(); }
    internal Task CaptureFrame() { throw new NotImplementedException(); }
    internal int CapturedHeight { get { throw new NotImplementedException(); } }
    internal Thumbnail Preview { get { throw new NotImplementedException(); } }
    internal void RequestFinish() { throw new NotImplementedException(); }
    internal bool Busy { get { throw new NotImplementedException(); } }
    internal sealed class Thumbnail : Control { internal int Revision; }
}
