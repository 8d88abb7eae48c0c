/*
 * Starts a single-instance capture app per user and session. Browser native-messaging launches and
 * self-tests are handled before the instance check. Later launches forward their arguments over a
 * named pipe, and the first instance's background thread passes them to the host form's thread.
 * Command turns switches and vellato-capture: URIs into home, capture, clipboard-pin and file-pin
 * actions. The remaining methods manage pin windows, read and write clipboard images with retries,
 * capture the whole desktop with pins hidden, and save images or a one-page PDF.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal static class PasteApp
{
    /// <summary>
    /// Both the mutex and the pipe use this name, so instances of different users or sessions never
    /// find each other.
    /// </summary>
    internal static readonly string InstanceName = "VellatoDesktopCapture_" + UserKey() + "_" + Process.GetCurrentProcess().SessionId;
    /// <summary>
    /// The user's SID, or the user name where the runtime has no Windows identity (Mono).
    /// </summary>
    private static string UserKey() { try { return WindowsIdentity.GetCurrent().User.Value; } catch (NotImplementedException) { return Environment.UserName; } }
    /// <summary>
    /// The form whose thread runs the message loop; the pipe thread marshals all work onto it.
    /// </summary>
    internal static Host host;
    /// <summary>
    /// testing is set only by --self-test, and then Capture throws instead of grabbing the screen.
    /// </summary>
    internal static bool allHidden, testing;
    internal static int screenCaptureCount;
    /// <summary>
    /// Placement remembered by the last successful Copy, or null when that copy had no origin;
    /// ClipboardPin uses it to place a pasted image.
    /// </summary>
    private static ClipboardPlacement clipboardPlacement;
    /// <summary>
    /// Open pin windows; each one removes itself when closed.
    /// </summary>
    internal static List<Pin> pins = new List<Pin>();
    /// <summary>
    /// Set while RunCapture runs its action, so a nested request returns at once.
    /// </summary>
    private static bool captureStarting;
    /// <summary>
    /// Set by Capture just before CaptureOnce reads it for the new CaptureWindow.
    /// </summary>
    private static string captureAction;
    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
    /// <summary>
    /// Waits for the desktop compositor; used after hiding pins so they are gone from the screen
    /// copy.
    /// </summary>
    [DllImport("dwmapi.dll")] private static extern int DwmFlush();

    [STAThread]
    private static void Main(string[] args)
    {
        // A browser starts the native messaging host with the caller's extension origin as the
        // first argument; that mode skips the window setup and the instance check.
        if (args.Length > 0 && args[0].StartsWith("chrome-extension://", StringComparison.Ordinal)) { NativeMessaging.Run(args[0]); return; }
        // Must run before any window is created, so that screen bounds and CopyFromScreen work in
        // physical pixels.
        SetProcessDPIAware();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Any failure is written to failure.txt in the given folder and gives exit code 1.
        if (args.Length > 1 && args[0] == "--self-test") { testing = true; try { NativeSelfTest.Run(args[1]); } catch (Exception exception) { Directory.CreateDirectory(args[1]); File.WriteAllText(Path.Combine(args[1], "failure.txt"), exception.ToString()); Environment.ExitCode = 1; } return; }
        // A running instance opens the file in its own folder, so the file of a forwarded --pin is named in full.
        if (args.Length > 1 && args[0] == "--pin") args[1] = Path.GetFullPath(args[1]);
        // first is true only when this call created the mutex; the using keeps it for the lifetime
        // of the app.
        bool first; using (new Mutex(true, @"Local\" + InstanceName, out first))
        {
            // A Unix runtime keeps a named mutex inside one process, so there a running instance is found
            // through its pipe, which then receives this launch's arguments.
            if (first && Environment.OSVersion.Platform == PlatformID.Unix) try { using (NamedPipeClientStream p = new NamedPipeClientStream(".", InstanceName, PipeDirection.Out)) { p.Connect(300); using (StreamWriter w = new StreamWriter(p)) w.WriteLine(string.Join("|", args)); } return; } catch (TimeoutException) { }
            // A lone --exit-for-update with no running instance has nothing to stop, so the launch
            // just ends.
            if (first && IsUpdateExit(args)) return;
            // A later launch sends its arguments joined by '|' and exits; an argument that itself
            // contains '|' arrives split. If the first instance does not connect within 3 seconds,
            // a message box is shown instead.
            if (!first) { try { using (NamedPipeClientStream p = new NamedPipeClientStream(".", InstanceName, PipeDirection.Out)) { p.Connect(3000); using (StreamWriter w = new StreamWriter(p)) w.WriteLine(string.Join("|", args)); } } catch { MessageBox.Show("青尖截图正在启动，请稍后再试。"); } return; }
            host = new Host();
            try
            {
                // Reading Handle creates the window handle before the pipe thread starts, so that
                // thread's Invoke and BeginInvoke calls have a handle to post to.
                IntPtr ensureHandle = host.Handle;
                new Thread(() =>
                {
                    // Each pass creates a single-instance pipe, serves one client and disposes it.
                    // An IOException, such as a client leaving early, starts the next pass; any
                    // other exception ends the loop for good.
                    while (true)
                    {
                        try
                        {
                            // Inherited rules are dropped and only the current user gets access,
                            // so other accounts cannot connect to the pipe. A runtime without pipe ACLs
                            // (Mono) gets the pipe without one.
                            NamedPipeServerStream s; try { PipeSecurity security=new PipeSecurity(); security.SetAccessRuleProtection(true,false); security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User,PipeAccessRights.FullControl,AccessControlType.Allow));
                            s=new NamedPipeServerStream(InstanceName,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.None,4096,4096,security); }
                            catch (Exception missing) when (missing is NotImplementedException || missing is PlatformNotSupportedException) { s=new NamedPipeServerStream(InstanceName,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.None,4096,4096); }
                            using (s)
                            {
                                s.WaitForConnection();
                                // leaveOpen is true so that disposing the reader does not close
                                // the pipe, which the native reply still writes to.
                                using (StreamReader r=new StreamReader(s, Encoding.UTF8, false, 1024, true))
                                {
                                    // A client that closes without sending a line yields an empty
                                    // command. A line over 32768 characters is dropped, and
                                    // continue disposes the pipe. Other lines up to 4096
                                    // characters are split at '|' and queued with BeginInvoke, so
                                    // the pipe thread does not wait for them.
                                    string command = r.ReadLine() ?? ""; if (command.Length > 32768) continue;
                                    // A native request runs synchronously on the host thread
                                    // through Invoke, because its result is written back on the
                                    // same pipe. A parse or handler failure becomes ok=false.
                                    if (command.StartsWith("native:", StringComparison.Ordinal))
                                    {
                                        object response; try { Dictionary<string, object> request = NativeMessaging.Parse(command.Substring(7)); response = host.Invoke(new Func<object>(() => host.NativeRequest(request))); }
                                        catch { response = new { ok = false, error = "快捷键请求无效。" }; }
                                        // UTF8Encoding(false) keeps a byte order mark out of the
                                        // JSON reply.
                                        using (StreamWriter writer = new StreamWriter(s, new UTF8Encoding(false), 1024, true)) { writer.WriteLine(NativeMessaging.Json().Serialize(response)); writer.Flush(); }
                                    }
                                    else if (command.Length <= 4096) host.BeginInvoke(new Action(() => Command(command.Split('|'))));
                                }
                            }
                        }
                        catch (IOException) { }
                        catch { break; }
                    }
                }) { IsBackground = true }.Start();
                // The launch's own arguments go through the same Command path as forwarded ones,
                // before the message loop starts.
                Command(args); Application.Run(host);
            }
            finally { host.Dispose(); }
        }
    }

    /// <summary>
    /// No arguments, or a blank first argument, falls back to --home.
    /// </summary>
    internal static string InitialCommand(string[] args) { return args.Length != 0 && !string.IsNullOrWhiteSpace(args[0]) ? args[0] : "--home"; }
    internal static bool IsUpdateExit(string[] args) { return args.Length == 1 && args[0] == "--exit-for-update"; }

    internal static void Command(string[] args)
    {
        try
        {
            if (IsUpdateExit(args)) { host.ExitForUpdate(); return; }
            string c = InitialCommand(args);
            // --home and --tray both announce startup; only --home also opens the home window.
            if (c == "--home") { host.NotifyStartup(); CaptureHome.Open(); return; }
            if (c == "--tray") { host.NotifyStartup(); return; }
            if (c.StartsWith("vellato-capture:", StringComparison.OrdinalIgnoreCase)) { Uri uri=new Uri(c); c="--"+(uri.Host+uri.AbsolutePath).Trim('/').ToLowerInvariant(); }
            // Image.FromFile keeps the file open until disposed, so the pin gets a separate Bitmap
            // and the file is released. Any exception becomes a notification with its message.
            if (c == "--home") CaptureHome.Open();
            else if (c == "--capture") Capture();
            else if (c == "--paste") ClipboardPin();
            else if (c == "--ocr") Capture("识字");
            else if (c == "--long") Capture("长截图");
            else if (c == "--record") Capture("录屏");
            else if (c == "--search") Capture("识图");
            else if (c == "--pin" && args.Length > 1) using (var input = Image.FromFile(args[1])) Show(new Bitmap(input));
        }
        catch (Exception exception) { host.Notify("操作未完成：" + exception.Message); }
    }

    /// <summary>
    /// The new pin is tracked in pins until its form closes; origin is passed straight to Pin.
    /// </summary>
    internal static void Show(Bitmap bitmap, Point? origin = null)
    {
        var pin = new Pin(bitmap, origin);
        pins.Add(pin);
        pin.FormClosed += (s, e) => pins.Remove(pin);
        pin.Show();
    }

    /// <summary>
    /// Tries PNG, image/png and Bitmap in that order, decoding an Image, byte array or stream. A
    /// format that fails to decode moves on to the next one. After that, the first readable file in
    /// a file-drop list is used. The result is always a new Bitmap owned by the caller, or null.
    /// </summary>
    internal static Bitmap ClipboardBitmap(IDataObject data)
    {
        if (data == null) return null;
        string[] formats = { "PNG", "image/png", DataFormats.Bitmap };
        foreach (string format in formats) try
        {
            if (!data.GetDataPresent(format)) continue;
            object stored = data.GetData(format);
            if (stored is Image image) return new Bitmap(image);
            if (stored is byte[] bytes) using (var memory = new MemoryStream(bytes)) using (var source = Image.FromStream(memory)) return new Bitmap(source);
            if (stored is Stream stream)
            {
                // The stream's position is restored afterwards, so the data object is left as it
                // was found.
                long position = stream.CanSeek ? stream.Position : 0; try { if (stream.CanSeek) stream.Position = 0; using (var source = Image.FromStream(stream)) return new Bitmap(source); } finally { if (stream.CanSeek) stream.Position = position; }
            }
        }
        catch (ArgumentException) { }
        catch (OutOfMemoryException) { }
        catch (IOException) { }
        if (data.GetDataPresent(DataFormats.FileDrop) && data.GetData(DataFormats.FileDrop) is string[] paths)
            foreach (string path in paths) try { using (var source = Image.FromFile(path)) return new Bitmap(source); } catch { }
        return null;
    }

    internal static void ClipboardPin()
    {
        // While a capture window is open, the paste key pins its selection instead of reading the
        // clipboard.
        CaptureWindow capture = null; foreach (Form form in Application.OpenForms) if (form is CaptureWindow w) { capture = w; break; }
        if (capture != null) { if (!capture.PinSelection()) host.Notify("请先框选区域，再按贴图快捷键。"); return; }
        // An ExternalException means another process holds the clipboard; there are up to 4 tries,
        // 25 ms apart. A successful read with no image breaks out to the "no image" notice.
        for (int attempt = 0; attempt < 4; attempt++) try
        {
            IDataObject data = Clipboard.GetDataObject();
            Bitmap image = ClipboardBitmap(data);
            if (image != null) { Show(image, clipboardPlacement?.Resolve(data, image.Size)); return; }
            break;
        }
        catch (ExternalException) { if (attempt == 3) { host.Notify("剪贴板正被其他应用使用，请稍后再按贴图快捷键。"); return; } Thread.Sleep(25); }
        host.Notify("剪贴板没有图片。先截图、复制图片，或复制一个图片文件后再次贴图。");
    }

    internal static void Copy(Bitmap image,Point? origin=null)
    {
        using (var png = new MemoryStream())
        {
            // The PNG is rewound after saving so the clipboard reads it from the start.
            image.Save(png, ImageFormat.Png); png.Position = 0;
            var data = new DataObject();
            data.SetData(DataFormats.Bitmap, true, image);
            data.SetData("PNG", false, png);
            // Mono's clipboard keeps this object and reads it after the caller has disposed the image and
            // the stream, so there it holds copies.
            if (Environment.OSVersion.Platform == PlatformID.Unix) { data.SetData(DataFormats.Bitmap, true, new Bitmap(image)); data.SetData("PNG", false, png.ToArray()); }
            // A placement is tagged only when an origin is known; a copy without one stores null,
            // so a later paste does not reuse an older placement.
            ClipboardPlacement placement = origin.HasValue ? new ClipboardPlacement(origin.Value, image.Size) : null;
            if (placement != null) placement.Tag(data);
            // Up to 5 tries, 35 ms apart, and the last failure is rethrown. copy=true keeps the
            // data on the clipboard after the app exits, and the placement is remembered only on
            // success.
            for (int attempt = 0; attempt < 5; attempt++) try { png.Position = 0; Clipboard.SetDataObject(data, true); clipboardPlacement = placement; return; }
            catch (ExternalException) { if (attempt == 4) throw; Thread.Sleep(35); }
        }
    }

    internal static void RunCapture(Action action)
    {
        if (captureStarting) return; captureStarting = true;
        try { action(); } finally { captureStarting = false; }
    }
    /// <summary>
    /// True when any capture window is currently shown.
    /// </summary>
    internal static bool CaptureActive
    {
        get { foreach (Form form in Application.OpenForms) if (form is CaptureWindow && form.Visible) return true; return false; }
    }

    internal static void Capture(string action=null)
    {
        if (testing) throw new InvalidOperationException("Synthetic tests cannot capture the desktop");
        // Any open capture window, even a hidden one, blocks a second capture.
        if (Application.OpenForms.Count > 0) foreach (Form form in Application.OpenForms) if (form is CaptureWindow) return;
        captureAction=action;RunCapture(CaptureOnce);
    }
    private static void CaptureOnce()
    {
        // Visible pins are hidden so they stay out of the screen copy; the same pins are shown
        // again when the capture window closes or the capture fails.
        var visible = new List<Pin>(); foreach (var pin in pins) if (pin.Visible) { visible.Add(pin); pin.Hide(); }
        Bitmap screen = null;
        try
        {
            // Lets the pending hide messages run before the screen is copied.
            Application.DoEvents();
            if (host==null || host.IsDisposed || host.Disposing) return;
            // If DwmFlush fails or is missing, 16 ms (about one frame at 60 Hz) is waited instead.
            if (visible.Count > 0) { try { if (DwmFlush() != 0) Thread.Sleep(16); } catch (DllNotFoundException) { Thread.Sleep(16); } catch (EntryPointNotFoundException) { Thread.Sleep(16); } }
            // VirtualScreen spans all monitors and can start at negative coordinates; the copy
            // maps its top-left to pixel 0,0 of the bitmap.
            Rectangle bounds = SystemInformation.VirtualScreen; screen = new Bitmap(bounds.Width, bounds.Height); screenCaptureCount++;
            using (var g = Graphics.FromImage(screen)) g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            // The window now owns the bitmap; clearing screen keeps the catch block from disposing
            // it.
            var window = new CaptureWindow(screen, bounds, captureAction, CaptureSnap.Snapshot(bounds), null, null); screen=null;
            window.FormClosed += (s, e) => { foreach (var pin in visible) if (!pin.IsDisposed) pin.Show(); };
            window.Show(); window.Activate();
        }
        catch (Exception exception)
        {
            if (screen != null) screen.Dispose();
            foreach (var pin in visible) if (!pin.IsDisposed) pin.Show();
            host.Notify("截图未完成：" + exception.Message);
        }
    }

    /// <summary>
    /// Returns false when the dialog is cancelled; otherwise WriteImage picks the format from the
    /// chosen extension.
    /// </summary>
    internal static bool Save(Bitmap image)
    {
        using (SaveFileDialog dialog = new SaveFileDialog
        {
            Title = "保存截图", InitialDirectory = AppPreferences.Current.ScreenshotDirectory,
            FileName = "Vellato-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png",
            Filter = "PNG 图片|*.png|JPG 图片|*.jpg|BMP 位图|*.bmp|GIF 图片|*.gif|PDF 文档|*.pdf",
            AddExtension = true, OverwritePrompt = true
        }) { if (dialog.ShowDialog() != DialogResult.OK) return false; WriteImage(image, dialog.FileName); return true; }
    }

    internal static void WriteImage(Bitmap image, string file)
    {
        // Any other or missing extension saves as PNG: "shot" and "shot.PNG" both give PNG.
        string extension = Path.GetExtension(file).ToLowerInvariant();
        if (extension != ".pdf" && extension != ".jpg" && extension != ".jpeg" && extension != ".bmp" && extension != ".gif") { image.Save(file, ImageFormat.Png); return; }
        // JPG, BMP, GIF and PDF are drawn onto an opaque white 24-bit bitmap first, so transparent
        // areas come out white.
        using (var background = new Bitmap(image.Width, image.Height, PixelFormat.Format24bppRgb))
        {
            using (var graphics = Graphics.FromImage(background)) { graphics.Clear(Color.White); graphics.DrawImageUnscaled(image, 0, 0); }
            if (extension == ".pdf") { WritePdf(background, file); return; }
            ImageFormat format = extension == ".jpg" || extension == ".jpeg" ? ImageFormat.Jpeg : extension == ".bmp" ? ImageFormat.Bmp : ImageFormat.Gif;
            background.Save(file, format);
        }
    }

    /// <summary>
    /// Writes a minimal PDF 1.4 with five objects: catalog, page list, one page, the image as a
    /// JPEG (DCTDecode) XObject, and a content stream that draws it. A cross-reference table of
    /// byte offsets follows.
    /// </summary>
    private static void WritePdf(Bitmap image, string file)
    {
        using (var jpeg = new MemoryStream())
        {
            image.Save(jpeg, ImageFormat.Jpeg); byte[] data = jpeg.ToArray();
            using (var stream = new FileStream(file, FileMode.Create))
            {
                Action<string> write = text => { byte[] bytes = Encoding.ASCII.GetBytes(text); stream.Write(bytes, 0, bytes.Length); };
                // The 0 placeholder stands for the free object 0, so offsets[i] is the byte
                // position of object i.
                var offsets = new List<long> { 0 }; write("%PDF-1.4\n");
                Action<int, string> obj = (id, body) => { offsets.Add(stream.Position); write(id + " 0 obj\n" + body + "\nendobj\n"); };
                obj(1, "<< /Type /Catalog /Pages 2 0 R >>");
                obj(2, "<< /Type /Pages /Kids [3 0 R] /Count 1 >>");
                // 0.75 = 72/96 converts 96-DPI pixels to points: an 800 by 600 image gives a 600
                // by 450 pt page.
                string width = (image.Width * 0.75).ToString(System.Globalization.CultureInfo.InvariantCulture), height = (image.Height * 0.75).ToString(System.Globalization.CultureInfo.InvariantCulture);
                obj(3, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + width + " " + height + "] /Resources << /XObject << /Im0 4 0 R >> >> /Contents 5 0 R >>");
                // Object 4 is written by hand because raw JPEG bytes follow its header; /Length is
                // their exact byte count.
                offsets.Add(stream.Position); write("4 0 obj\n<< /Type /XObject /Subtype /Image /Width " + image.Width + " /Height " + image.Height + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + data.Length + " >>\nstream\n");
                stream.Write(data, 0, data.Length); write("\nendstream\nendobj\n");
                // The cm matrix scales the unit-square image to fill the whole page.
                string content = "q " + width + " 0 0 " + height + " 0 0 cm /Im0 Do Q"; obj(5, "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
                // The table has 6 entries: the free object 0 and objects 1 to 5, each line padded
                // to the fixed 20 bytes.
                long xref = stream.Position; write("xref\n0 6\n0000000000 65535 f \n");
                for (int i = 1; i < offsets.Count; i++) write(offsets[i].ToString("D10") + " 00000 n \n");
                // startxref gives the byte offset of the table.
                write("trailer << /Size 6 /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF");
            }
        }
    }
}
