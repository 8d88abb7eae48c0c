/*
 * Records a chosen screen rectangle as a silent Motion-JPEG AVI file. AviWriter writes the RIFF
 * headers first with zero placeholders for sizes and frame counts, appends one JPEG chunk per
 * frame while keeping an in-memory index, and on Finish writes the idx1 index and patches the
 * placeholders. RecordingWindow drives it from a 100 ms timer and a stopwatch, repeating the
 * previous frame for missed ticks so the frame count follows elapsed time at 10 frames per second.
 * Pausing stops the clock, and saving finalizes the temporary file and moves it to the chosen
 * destination. RecordingMask dims the rest of the desktop, leaving the selection as a hole.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

// Silent screen recording to an AVI container using Motion-JPEG frames.
// It intentionally records only the selected area and has no audio source.
internal sealed class AviWriter : IDisposable
{
    /// <summary>
    /// Opened ReadWrite because Patch seeks back over bytes already written; FileMode.CreateNew
    /// throws if the path already exists.
    /// </summary>
    private readonly FileStream stream;
    private readonly BinaryWriter writer;
    private readonly int width;
    private readonly int height;
    private readonly int fps;
    /// <summary>
    /// One entry per written frame: the chunk offset measured from moviStart, and the unpadded JPEG
    /// length. Frames counts these, and Finish turns them into idx1 records.
    /// </summary>
    private readonly List<uint[]> index = new List<uint[]>();
    /// <summary>
    /// riffSize, framesAt, lengthAt and moviSize hold the file offsets of four-byte placeholders
    /// written by Size; Finish fills them in through End or Patch.
    /// </summary>
    private long riffSize;
    private long framesAt;
    private long lengthAt;
    private long moviSize;
    private long moviStart;
    private bool finished;

    internal int Frames
    {
        get { return index.Count; }
    }

    internal long Bytes
    {
        // The current file length, which before Finish excludes the index still to be written.
        get { return stream.Length; }
    }

    private void Four(string value)
    {
        writer.Write(System.Text.Encoding.ASCII.GetBytes(value));
    }

    private void UInt(uint value)
    {
        writer.Write(value);
    }

    /// <summary>
    /// Writes a zero placeholder and returns its offset, so the real value can be patched in once
    /// it is known.
    /// </summary>
    private long Size()
    {
        long at = stream.Position;
        UInt(0);
        return at;
    }

    /// <summary>
    /// Restores the write position afterwards, so later appends continue at the end of the file.
    /// </summary>
    private void Patch(long at, uint value)
    {
        long end = stream.Position;
        stream.Position = at;
        UInt(value);
        stream.Position = end;
    }

    /// <summary>
    /// The chunk size counts the bytes after the four-byte size field. For example, with the field
    /// at 100 and the position at 612, the size is 508.
    /// </summary>
    private void End(long at)
    {
        Patch(at, (uint)(stream.Position - at - 4));
    }

    internal AviWriter(string path, int w, int h, int rate)
    {
        width = w;
        height = h;
        fps = rate;
        stream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
        writer = new BinaryWriter(stream);
        Four("RIFF");
        riffSize = Size();
        Four("AVI ");

        Four("LIST");
        long hdrl = Size();
        Four("hdrl");
        Four("avih");
        UInt(56);
        // Microseconds per frame: 100000 at 10 fps. A rate of zero would throw here on division.
        UInt((uint)(1000000 / fps));
        UInt(0);
        UInt(0);
        // Flag value for an AVI file that carries an idx1 index, which Finish appends.
        UInt(0x10);
        // Total frame count, patched in Finish.
        framesAt = Size();
        UInt(0);
        UInt(1);
        // Suggested buffer size, taken as the uncompressed 24-bit size. For 1920 × 1080 this is
        // 6220800. The 16384 limit in RecordingWindow keeps the product within int range.
        UInt((uint)(w * h * 3));
        UInt((uint)w);
        UInt((uint)h);
        for (int i = 0; i < 4; i++) UInt(0);

        Four("LIST");
        long strl = Size();
        Four("strl");
        Four("strh");
        UInt(56);
        Four("vids");
        Four("MJPG");
        UInt(0);
        writer.Write((ushort)0);
        writer.Write((ushort)0);
        UInt(0);
        // A scale of 1 with a rate of fps gives a stream rate of fps frames per second.
        UInt(1);
        UInt((uint)fps);
        UInt(0);
        // Stream length in frames, also patched in Finish.
        lengthAt = Size();
        UInt((uint)(w * h * 3));
        UInt(uint.MaxValue);
        UInt(0);
        writer.Write((short)0);
        writer.Write((short)0);
        writer.Write((short)w);
        writer.Write((short)h);
        Four("strf");
        // Size of the stream format chunk, followed by a bitmap info header whose own size field
        // is also 40.
        UInt(40);
        UInt(40);
        writer.Write(w);
        writer.Write(h);
        writer.Write((ushort)1);
        writer.Write((ushort)24);
        Four("MJPG");
        UInt((uint)(w * h * 3));
        UInt(0);
        UInt(0);
        UInt(0);
        UInt(0);
        End(strl);
        End(hdrl);

        Four("LIST");
        moviSize = Size();
        // Index offsets are measured from the movi tag, so the first frame chunk sits at offset 4.
        moviStart = stream.Position;
        Four("movi");
    }

    internal byte[] EncodeFrame(Bitmap image)
    {
        // Every frame must match the dimensions declared in the header.
        if (image.Width != width || image.Height != height)
        {
            throw new ArgumentException("Frame size changed");
        }
        using (MemoryStream memory = new MemoryStream())
        {
            ImageCodecInfo encoder = null;
            // Uses the JPEG codec. When several match, the last one found wins.
            foreach (ImageCodecInfo item in ImageCodecInfo.GetImageEncoders())
            {
                if (item.FormatID == ImageFormat.Jpeg.Guid)
                {
                    encoder = item;
                }
            }
            using (EncoderParameters parameters = new EncoderParameters(1))
            {
                parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 78L);
                image.Save(memory, encoder, parameters);
            }
            return memory.ToArray();
        }
    }

    internal void Add(Bitmap image)
    {
        AddJpeg(EncodeFrame(image));
    }

    internal void PadToDuration(byte[] lastFrame, long milliseconds)
    {
        if (lastFrame == null || milliseconds <= 0)
        {
            return;
        }
        // Rounds the target frame count up. At 10 fps, 2050 ms gives (20500 + 999) / 1000 = 21
        // frames; the last frame repeats until Frames reaches 21.
        long target = (milliseconds * fps + 999) / 1000;
        while (Frames < target)
        {
            AddJpeg(lastFrame);
        }
    }

    internal void AddJpeg(byte[] bytes)
    {
        if (finished)
        {
            throw new InvalidOperationException("Recording already completed");
        }
        // Checked before anything is written, so a refused frame leaves the file intact and still
        // finishable. The message asks the user to save before recording further.
        if (stream.Position + bytes.Length > 1800000000L)
        {
            throw new IOException("视频已达到 1.8 GB，请先保存后继续录制。");
        }
        // Taken before the chunk tag is written, so it points at the tag itself.
        uint position = (uint)(stream.Position - moviStart);
        Four("00dc");
        UInt((uint)bytes.Length);
        writer.Write(bytes);
        // RIFF chunks are padded to an even length. The size field and the index entry keep the
        // unpadded length.
        if (bytes.Length % 2 != 0)
        {
            writer.Write((byte)0);
        }
        index.Add(new uint[] { position, (uint)bytes.Length });
    }

    /// <summary>
    /// Order matters here. The movi list is closed before idx1 is written, so the index sits
    /// outside it. The frame counts are then patched, and the RIFF size comes last so it covers the
    /// index. The finished flag makes repeat calls do nothing.
    /// </summary>
    internal void Finish()
    {
        if (finished)
        {
            return;
        }
        End(moviSize);
        Four("idx1");
        // Each index record is 16 bytes: the chunk tag, the keyframe flag 16, the offset and the
        // length.
        UInt((uint)(index.Count * 16));
        foreach (uint[] item in index)
        {
            Four("00dc");
            UInt(16);
            UInt(item[0]);
            UInt(item[1]);
        }
        Patch(framesAt, (uint)index.Count);
        Patch(lengthAt, (uint)index.Count);
        End(riffSize);
        writer.Flush();
        finished = true;
    }

    /// <summary>
    /// Finishes the file before closing it. The finally block still closes the writer and stream if
    /// finishing throws.
    /// </summary>
    public void Dispose()
    {
        try
        {
            Finish();
        }
        finally
        {
            writer.Dispose();
            stream.Dispose();
        }
    }
}

internal sealed class RecordingWindow : Form
{
    private readonly Rectangle region;
    /// <summary>
    /// The 100 ms interval matches the 10 fps given to AviWriter and the divisor used in Frame.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
    /// <summary>
    /// Measures recorded time only. It stops during pauses, so paused time produces no padding
    /// frames.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch clock = new System.Diagnostics.Stopwatch();
    private readonly Label status = new Label();
    private readonly Button start = new Button();
    private readonly Button save = new Button();
    private AviWriter writer;
    private string temporary;
    private bool paused;
    private bool closing;
    private bool capturing;
    private bool pauseKey;
    private bool stopKey;
    private bool ended;
    private bool saving;
    private readonly Func<Bitmap> captureFrame;
    private readonly Func<string, string> chooseDestination;
    /// <summary>
    /// The JPEG bytes of the newest frame, reused to fill gaps. lastFrameIndex is the zero-based
    /// index of the last frame written, or -1 before any.
    /// </summary>
    private byte[] lastFrame;
    private int lastFrameIndex = -1;
    private NotifyIcon tray;
    private RecordingMask mask;
    /// <summary>
    /// Set when the handle is created. When it is false and the window overlaps the region, the
    /// window is hidden while recording so it stays out of the frames.
    /// </summary>
    private bool controlsExcluded;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr window, int id);

    internal bool IsRecording
    {
        get { return writer != null && !paused && !ended; }
    }

    internal string PendingFile
    {
        get { return temporary; }
    }

    internal RecordingWindow(Rectangle bounds)
        : this(bounds, null, null)
    {
    }

    /// <summary>
    /// A null frameSource defaults to grabbing the region from the screen, and a null outputPicker
    /// defaults to a save dialog.
    /// </summary>
    internal RecordingWindow(Rectangle bounds, Func<Bitmap> frameSource, Func<string, string> outputPicker)
    {
        captureFrame = frameSource ?? (() => CaptureServices.Grab(bounds));
        chooseDestination = outputPicker ?? PickDestination;
        region = bounds;
        if (region.Width < 2 || region.Height < 2 || region.Width > 16384 || region.Height > 16384)
        {
            throw new InvalidOperationException("请选择有效的录屏区域。");
        }
        Text = "青尖 · 录屏";
        ClientSize = new Size(430, 142);
        Font = new Font("Microsoft YaHei", 9F);
        TopMost = true;
        StartPosition = FormStartPosition.Manual;
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        Rectangle work = Screen.FromRectangle(region).WorkingArea;
        Location = CaptureControlWindow.Place(region, Size, work).Location;
        FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12) };
        status.Width = 400;
        status.Height = 58;
        status.Text = "录制选区画面（不含声音）· AVI 视频 · 10 帧/秒\n点击开始后录制，暂停期间不采集。";
        buttons.Controls.Add(status);
        start.Text = "开始录制";
        start.Width = 108;
        start.Click += delegate { Toggle(); };
        save.Text = "结束并保存";
        save.Width = 110;
        save.Enabled = false;
        save.Click += delegate { Save(); };
        buttons.Controls.Add(start);
        buttons.Controls.Add(save);
        Controls.Add(buttons);
        timer.Tick += delegate { Frame(); };
        // Closing during a recording is cancelled and routed through Save. Save sets closing
        // before calling Close, so that second close goes through.
        FormClosing += delegate(object s, FormClosingEventArgs e) { if (!closing && writer != null) { e.Cancel = true; Save(); } };
        Shown += delegate
        {
            // Mono's X11 driver cuts no hole for a form's Region and ignores Opacity, so on Unix the mask
            // would cover the region being recorded: there the recording runs without it, as in the self-test.
            if (!PasteApp.testing && mask == null && Environment.OSVersion.Platform != PlatformID.Unix)
            {
                mask = new RecordingMask(SystemInformation.VirtualScreen, region);
                mask.Show();
                BringToFront();
            }
        };
    }

    internal void Shortcut(string action)
    {
        if (action == "recordPause")
        {
            Toggle();
        }
        else if (action == "recordStop" && (writer != null || temporary != null))
        {
            Save();
        }
    }

    /// <summary>
    /// The first call creates the temporary file and the writer and starts capturing. Later calls
    /// switch between pause and resume. The call does nothing after the recording ends, while
    /// saving, or after an error has disabled the start button.
    /// </summary>
    private void Toggle()
    {
        if (ended || saving || !start.Enabled)
        {
            return;
        }
        try
        {
            if (writer == null)
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VellatoDesktopCapture", "Recordings");
                Directory.CreateDirectory(folder);
                // A timestamp plus the first six hex characters of a new GUID keeps names distinct
                // within the same second.
                temporary = Path.Combine(folder, "Vellato-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".avi");
                writer = new AviWriter(temporary, region.Width, region.Height, 10);
                paused = false;
                save.Enabled = true;
                if (!PasteApp.testing)
                {
                    tray = new NotifyIcon { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath), Visible = true, Text = "青尖正在录屏" };
                    ContextMenuStrip menu = new ContextMenuStrip();
                    menu.Items.Add("暂停 / 继续录制", null, delegate { Toggle(); });
                    menu.Items.Add("结束并保存", null, delegate { Save(); });
                    tray.ContextMenuStrip = menu;
                    tray.DoubleClick += delegate { if (!paused) { Toggle(); } else { Show(); Activate(); } };
                    tray.BalloonTipTitle = "青尖录屏已开始";
                    tray.BalloonTipText = "右键此托盘图标可暂停或结束。" + (stopKey ? "Ctrl+Alt+F9 结束保存。" : "");
                    tray.ShowBalloonTip(5000);
                }
                if (!controlsExcluded && Bounds.IntersectsWith(region))
                {
                    Hide();
                }
                // Lets the hide take effect before the first capture.
                Application.DoEvents();
                clock.Restart();
                // With the clock just restarted, the target is 0, so frame 0 is written at once.
                Frame();
                timer.Start();
            }
            else
            {
                paused = !paused;
                if (paused)
                {
                    clock.Stop();
                    timer.Stop();
                    // Fills frames up to the elapsed time, so the video length matches the time
                    // recorded before the pause.
                    PadTimeline();
                    Reveal();
                    status.Text = "录屏已暂停 · " + clock.Elapsed.ToString("mm\\:ss");
                }
                else
                {
                    if (!controlsExcluded && Bounds.IntersectsWith(region))
                    {
                        Hide();
                    }
                    Application.DoEvents();
                    clock.Start();
                    timer.Start();
                }
            }
            start.Text = paused ? "继续录制" : "暂停录制";
        }
        catch (Exception error)
        {
            StopOnError(error);
        }
    }

    /// <summary>
    /// Works out the frame index due from elapsed time. At 350 ms the target is 3; with
    /// lastFrameIndex at 0, lastFrame is written again for indices 1 and 2, and the new capture
    /// becomes 3. The capturing flag stops a nested call from writing while one is in progress.
    /// </summary>
    private void Frame()
    {
        if (writer == null || paused || capturing || ended)
        {
            return;
        }
        capturing = true;
        try
        {
            int target = (int)(clock.ElapsedMilliseconds / 100);
            if (target <= lastFrameIndex)
            {
                return;
            }
            using (Bitmap image = captureFrame())
            {
                // Encoding before the gap filling means a size mismatch throws before any repeat
                // frames are written.
                byte[] frame = writer.EncodeFrame(image);
                while (lastFrame != null && lastFrameIndex + 1 < target)
                {
                    writer.AddJpeg(lastFrame);
                    lastFrameIndex++;
                }
                writer.AddJpeg(frame);
                lastFrameIndex++;
                lastFrame = frame;
            }
            string text = clock.Elapsed.ToString("mm\\:ss");
            status.Text = "正在录制 " + text + " · " + (writer.Bytes / 1048576.0).ToString("0.0") + " MB\n画面区域 " + region.Width + " × " + region.Height + " · 不含声音";
            if (tray != null)
            {
                tray.Text = "青尖录屏 " + text + " · 右键结束";
            }
        }
        catch (Exception error)
        {
            StopOnError(error);
        }
        finally
        {
            capturing = false;
        }
    }

    private void Reveal()
    {
        if (!PasteApp.testing)
        {
            Show();
            Activate();
        }
    }

    /// <summary>
    /// Resynchronizes lastFrameIndex with the writer's count after padding.
    /// </summary>
    private void PadTimeline()
    {
        if (writer != null)
        {
            writer.PadToDuration(lastFrame, clock.ElapsedMilliseconds);
            lastFrameIndex = writer.Frames - 1;
        }
    }

    /// <summary>
    /// Keeps the writer open so the frames already written can still be saved. Disabling start
    /// blocks any further recording.
    /// </summary>
    private void StopOnError(Exception error)
    {
        timer.Stop();
        clock.Stop();
        paused = true;
        start.Enabled = false;
        save.Enabled = writer != null;
        status.Text = "录制已暂停，已有画面可以保存。\n" + error.Message;
        Reveal();
    }

    private string PickDestination(string path)
    {
        using (SaveFileDialog dialog = new SaveFileDialog())
        {
            dialog.Title = "保存青尖录屏";
            dialog.FileName = Path.GetFileName(path);
            dialog.Filter = "AVI 视频（MJPEG）|*.avi";
            dialog.OverwritePrompt = true;
            return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
        }
    }

    /// <summary>
    /// Marks the recording as ended, pads and finalizes the file, then asks for a destination. If
    /// the picker returns blank, the temporary file is kept and Save can run again. On that rerun
    /// writer is null, so the call goes straight to the picker.
    /// </summary>
    private void Save()
    {
        if (saving || temporary == null)
        {
            return;
        }
        saving = true;
        timer.Stop();
        clock.Stop();
        paused = true;
        ended = true;
        start.Enabled = false;
        if (mask != null)
        {
            mask.Hide();
        }
        start.Text = "录制已结束";
        Reveal();
        ReleaseKeys();
        if (tray != null)
        {
            tray.Visible = false;
            tray.Dispose();
            tray = null;
        }
        try
        {
            if (writer != null)
            {
                try
                {
                    PadTimeline();
                }
                finally
                {
                    // writer is cleared before disposal, so Dispose(bool) cannot finish the file a
                    // second time, even if padding threw.
                    AviWriter active = writer;
                    writer = null;
                    active.Dispose();
                }
            }
            string destination = chooseDestination(temporary);
            if (string.IsNullOrWhiteSpace(destination))
            {
                status.Text = "录制已结束，视频保留在本机，可再次点击保存。\n" + temporary;
                save.Enabled = true;
                return;
            }
            // A destination equal to the temporary path, ignoring case, is kept as it is. Any
            // other destination gets a copy, overwriting an existing file, and then the temporary
            // file is deleted.
            if (!string.Equals(Path.GetFullPath(destination), Path.GetFullPath(temporary), StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(temporary, destination, true);
                File.Delete(temporary);
            }
            status.Text = "已保存：" + destination;
            temporary = null;
            save.Enabled = false;
            closing = true;
            Close();
        }
        catch (Exception error)
        {
            status.Text = "保存未完成，原视频保留在：" + temporary + "\n" + error.Message;
            save.Enabled = true;
        }
        finally
        {
            saving = false;
        }
    }

    private void ReleaseKeys()
    {
        // Unregisters hot keys 31 and 32 only if their flags are set, then clears both flags.
        if (pauseKey) UnregisterHotKey(Handle, 31);
        if (stopKey) UnregisterHotKey(Handle, 32);
        pauseKey = stopKey = false;
    }

    protected override void WndProc(ref Message message)
    {
        // The WM_HOTKEY message: id 31 toggles pause and id 32 saves, matching the ids released in
        // ReleaseKeys.
        if (message.Msg == 786)
        {
            if (message.WParam.ToInt32() == 31)
            {
                Toggle();
            }
            else if (message.WParam.ToInt32() == 32)
            {
                Save();
            }
        }
        base.WndProc(ref message);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        controlsExcluded = CaptureControlWindow.Exclude(Handle);
    }

    /// <summary>
    /// Disposing the writer here finishes any unsaved recording, so the temporary file is still a
    /// valid AVI.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (mask != null)
            {
                mask.Dispose();
            }
            ReleaseKeys();
            timer.Dispose();
            if (writer != null)
            {
                writer.Dispose();
            }
            lastFrame = null;
            if (tray != null)
            {
                tray.Visible = false;
                tray.Dispose();
            }
        }
        base.Dispose(disposing);
    }
}

// Click-through dimmed overlay over the rest of the desktop during recording; the selected area is a hole.
internal sealed class RecordingMask : Form
{
    /// <summary>
    /// A form region uses client coordinates, so the selection is shifted by the desktop origin.
    /// With the desktop at (-1920, 0) and the selection at (100, 50), the hole lands at (2020, 50).
    /// </summary>
    internal static Region Outside(Rectangle desktop, Rectangle selected)
    {
        Region region = new Region(new Rectangle(Point.Empty, desktop.Size));
        region.Exclude(new Rectangle(selected.X - desktop.X, selected.Y - desktop.Y, selected.Width, selected.Height));
        return region;
    }

    internal RecordingMask(Rectangle desktop, Rectangle selected)
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.None;
        Bounds = desktop;
        BackColor = Color.FromArgb(35, 38, 45);
        Opacity = 0.36;
        TopMost = true;
        ShowInTaskbar = false;
        Region = Outside(desktop, selected);
    }

    protected override bool ShowWithoutActivation
    {
        get { return true; }
    }

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams parameters = base.CreateParams;
            // Adds the transparent, tool-window and no-activate extended styles: mouse input
            // passes through, the window stays off task switching, and it does not take focus.
            parameters.ExStyle |= 0x00000020 | 0x00000080 | 0x08000000;
            return parameters;
        }
    }

    protected override void WndProc(ref Message message)
    {
        // Answers hit-testing with the transparent result, so clicks fall through to the windows
        // underneath.
        if (message.Msg == 0x84)
        {
            message.Result = new IntPtr(-1);
            return;
        }
        base.WndProc(ref message);
    }
}
