/*
 * Drives whole jobs through the app's real windows: text recognition, the image viewer, the
 * image-search page, settings, pins, recording and exiting. Helpers find controls by accessible
 * name or visible text and click them. Wait pumps the message loop so background work can finish.
 * File dialogs and Ctrl+Alt shortcuts are sent from outside the process with xdotool, so they
 * arrive as user input. Tests that need the tray host build it with NewHost and reset
 * PasteApp.host when done, and opened windows and pins are closed in finally blocks.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class AppJobTests
{
    /// <summary>Runs the UI loop until done holds, for 30 s at most.</summary>
    static bool Wait(Func<bool> done) { var clock = Stopwatch.StartNew(); while (!done()) { if (clock.ElapsedMilliseconds > 30000) return false; Application.DoEvents(); Thread.Sleep(20); } return true; }
    /// <summary>
    /// Returns the most recently opened form of type T, or null when none is open.
    /// </summary>
    static T Open<T>() where T : Form { return Application.OpenForms.OfType<T>().LastOrDefault(); }
    /// <summary>
    /// Searches depth-first and matches either the accessible name or the visible text. The first
    /// match in control order wins, and null means nothing matched.
    /// </summary>
    static Control Find(Control root, string name) { foreach (Control child in root.Controls) { if (child.AccessibleName == name || child.Text == name) return child; Control found = Find(child, name); if (found != null) return found; } return null; }
    /// <summary>
    /// Throws if nothing matches or the match is not a Button, so a missing control fails the test
    /// at this call.
    /// </summary>
    static void Click(Control root, string name) { ((Button)Find(root, name)).PerformClick(); }
    /// <summary>Answers the next file dialog with this path, typed as the user would; a search that a window closing under it ends is tried again.</summary>
    internal static void AnswerFileDialog(string path) { Process.Start("sh", "-c \"for i in 1 2 3; do timeout 30 xdotool search --sync --name '^File name:$' mousemove --window %1 5 5 && break; done && sleep 0.5 && xdotool key ctrl+a type '" + path + "' && xdotool key Return\""); }
    /// <summary>
    /// A white 520 by 90 bitmap with black 30-point text; the caller owns it.
    /// </summary>
    static Bitmap Text(string text) { var image = new Bitmap(520, 90); using (var g = Graphics.FromImage(image)) { g.Clear(Color.White); g.DrawString(text, new Font("DejaVu Sans", 30), Brushes.Black, 12, 18); } return image; }
    /// <summary>A tray host as Main makes it; the test ends it with Dispose.</summary>
    static Host NewHost() { var host = PasteApp.host = new Host(); IntPtr handle = host.Handle; Assert.True(Wait(() => !NativeMessaging.Json().Serialize(host.Snapshot()).Contains("\"active\":false"))); return host; }
    /// <summary>
    /// Reads the private tray field by reflection and clicks the menu item with that text; First
    /// throws if no item has it.
    /// </summary>
    static void Tray(Host host, string item) { var tray = (NotifyIcon)typeof(Host).GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host); tray.ContextMenuStrip.Items.Cast<ToolStripItem>().First(one => one.Text == item).PerformClick(); }
    /// <summary>Runs the host as Main does until the action ends the app (true) or 15 s pass.</summary>
    static bool Ends(Host host, Action action) { bool late = false; using (new System.Threading.Timer(state => host.BeginInvoke(new Action(() => { late = true; host.Close(); })), null, 15000, Timeout.Infinite)) { host.BeginInvoke(action); Application.Run(host); } host.Dispose(); return !late; }
    /// <summary>A Ctrl+Alt shortcut pressed and let go as the user does.</summary>
    static void Press(string key) { Process.Start("xdotool", "key ctrl+alt+" + key).WaitForExit(); }
    /// <summary>
    /// Uses a random folder name, so repeated runs do not share files.
    /// </summary>
    static string Scratch() { string folder = Path.Combine(Path.GetTempPath(), "jobs-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder); return folder; }

    [Fact]
    public void OcrReadsEnglishWithTheDefaultAndASecondLanguage()
    {
        CaptureServices.Open("识字", Text("Hello OCR 12345"), new Rectangle(0, 0, 520, 90));
        var window = Open<ImageResultWindow>();
        try
        {
            // Recognition finishes later, so this waits, for at most 30 s, until the panel exists
            // and holds recognized text.
            Assert.True(Wait(() => window.TextPanel != null && window.TextPanel.HasSourceText));
            Assert.Equal("Hello OCR 12345", window.TextPanel.ExportValue());
            // Both controls are found inside the text panel by their accessible names.
            var language = (CaptureChoiceButton)Find(window.TextPanel, "识别语言"); var source = (TextBox)Find(window.TextPanel, "识别原文");
            // Picks the sixth language entry and empties the source box before asking again, so
            // the next wait looks for the new result.
            language.ChoiceMenu.Items[5].PerformClick(); source.Text = ""; Click(window.TextPanel, "识别文字");
            Assert.True(Wait(() => window.TextPanel.HasSourceText));
            // The button names the chosen pair, and adding the second language leaves the English
            // text unchanged.
            Assert.Equal("德语 + 英语  ⌄", language.Text); Assert.Equal("Hello OCR 12345", window.TextPanel.ExportValue());
        }
        finally { window.Close(); }
    }

    [Fact]
    public void ViewerCopiesSavesAndPins()
    {
        // A solid colour makes any pixel of a copy comparable with the source.
        var image = new Bitmap(120, 80); using (var g = Graphics.FromImage(image)) g.Clear(Color.OrangeRed);
        CaptureServices.Open("查看截图", image, new Rectangle(0, 0, 120, 80));
        // pins is counted first, so the check below asks for exactly one new pin.
        var window = Open<ImageResultWindow>(); string file = Path.Combine(Scratch(), "view.png"); int pins = PasteApp.pins.Count;
        try
        {
            Assert.True(Wait(() => window.Visible));
            Click(window, "复制图片");
            // The centre pixel of the clipboard image must keep the source colour.
            using (var copied = PasteApp.ClipboardBitmap(Clipboard.GetDataObject())) Assert.Equal(Color.OrangeRed.ToArgb(), copied.GetPixel(60, 40).ToArgb());
            // The answer is started before the click, because the click blocks in the modal dialog
            // until xdotool types the path and presses Return.
            AnswerFileDialog(file); Click(window, "保存图片");
            using (var saved = new Bitmap(file)) Assert.Equal(new Size(120, 80), saved.Size);
            Click(window, "贴到桌面");
            Assert.Equal(pins + 1, PasteApp.pins.Count);
        }
        finally { window.Close(); foreach (var pin in PasteApp.pins.ToArray()) pin.Close(); }
    }

    [Fact]
    public void ImageSearchPagePostsTheRegionAsJpeg()
    {
        // Builds the page in a scratch folder and reads back the HTML it wrote.
        string page = File.ReadAllText(CaptureServices.ImageSearchPage(new Bitmap(64, 48), Scratch()));
        Assert.Contains("action=\"https://www.bing.com/images/search?", page);
        // Takes the base64 value of the imageBin field and decodes it. A missing field yields
        // empty bytes, and the image load below then fails.
        byte[] posted = Convert.FromBase64String(Regex.Match(page, "name=\"imageBin\" value=\"([^\"]+)\"").Groups[1].Value);
        // The posted bytes must decode as JPEG at the region's 64 by 48 size, so the pixels are
        // not scaled.
        using (var jpeg = Image.FromStream(new MemoryStream(posted))) { Assert.Equal(ImageFormat.Jpeg, jpeg.RawFormat); Assert.Equal(new Size(64, 48), jpeg.Size); }
    }

    [Fact]
    public void AppSettingsSaveThePreferencesAndStartupAndRefuseARelativeFolder()
    {
        string folder = Path.Combine(Scratch(), "shots");
        AppSettingsWindow.Open(); var window = Open<AppSettingsWindow>();
        ((CheckBox)Find(window, "登录 Windows 后自动启动")).Checked = true; ((CheckBox)Find(window, "启动时显示快捷键提示")).Checked = true;
        // The folder box is found by its current text, which SelectedFolder gives.
        var path = (TextBox)Find(window, window.SelectedFolder); path.Text = folder; Click(window, "保存");
        // Saving disposes the window, and the preferences are read back from disk to show they
        // were written.
        Assert.True(window.IsDisposed && AppPreferences.Load(AppPreferences.ConfigPath).StartupNotice && AppPreferences.Load(AppPreferences.ConfigPath).ScreenshotDirectory == folder);
        // Polls until the startup run values contain --tray.
        Assert.True(CaptureStartup.Read() && Wait(() => InstallerTests.RunValues.Contains("--tray")));
        AppSettingsWindow.Open(); window = Open<AppSettingsWindow>();
        try
        {
            // The box is now found by the saved folder, which shows the value was loaded back.
            path = (TextBox)Find(window, folder); path.Text = "relative/shots"; Click(window, "保存");
            // A relative path is refused: the window stays open and the stored folder is
            // unchanged.
            Assert.False(window.IsDisposed); Assert.Equal(folder, AppPreferences.Load(AppPreferences.ConfigPath).ScreenshotDirectory);
        }
        finally { window.Close(); }
    }

    [Fact]
    public void PinsFromClipboardAndFileAndTheTrayHidesShowsAndClosesThem()
    {
        var host = NewHost(); string file = Path.Combine(Scratch(), "pin.png");
        try
        {
            // The same 90 by 60 bitmap goes to both the clipboard and a file, so both pin sources
            // are checked.
            using (var image = new Bitmap(90, 60)) { PasteApp.Copy(image); image.Save(file); }
            PasteApp.ClipboardPin(); Assert.Equal(new Size(90, 60), Assert.Single(PasteApp.pins).ClientSize);
            // A text-only clipboard adds no pin and posts a notice on the host instead.
            Clipboard.SetText("text only"); PasteApp.ClipboardPin();
            Assert.Single(PasteApp.pins); Assert.StartsWith("剪贴板没有图片", host.LastNotice);
            PasteApp.Command(new[] { "--pin", file }); Assert.Equal(2, PasteApp.pins.Count);
            // The one item toggles: the first click hides every pin, and the second shows them
            // again.
            Tray(host, "隐藏 / 显示全部贴图"); Assert.All(PasteApp.pins, pin => Assert.False(pin.Visible));
            Tray(host, "隐藏 / 显示全部贴图"); Assert.All(PasteApp.pins, pin => Assert.True(pin.Visible));
            Tray(host, "关闭全部贴图"); Assert.Empty(PasteApp.pins);
        }
        finally { host.Dispose(); PasteApp.host = null; }
    }

    [Fact]
    public void RecordingPausesResumesAndSavesOnTheShortcuts()
    {
        var host = NewHost(); string file = Path.Combine(Scratch(), "clip.avi"); RecordingWindow window = null;
        // These are set on the user thread and read only after Join, so the assertions see the
        // final values.
        int grabbed = 0; bool paused = false, resumed = false; Exception failure = null;
        // The user acts from another thread while the host runs its loop as Main does.
        var user = new Thread(() =>
        {
            try
            {
                // Forms are opened and clicked on the host's thread through Invoke, because the
                // host's message loop owns them.
                host.Invoke(new Action(() => { CaptureServices.Open("录屏", new Bitmap(1, 1), new Rectangle(40, 40, 160, 120)); window = Open<RecordingWindow>(); Click(window, "开始录制"); }));
                // Counts screen grabs during one second of recording; the assertion below needs at
                // least five.
                int before = PasteApp.screenCaptureCount; Thread.Sleep(1000); grabbed = PasteApp.screenCaptureCount - before;
                // Each Ctrl+Alt+F8 toggles pause, and each spin waits up to 10 s for the state to
                // change. The half-second sleeps keep the presses apart.
                Press("F8"); paused = SpinWait.SpinUntil(() => !window.IsRecording, 10000); Thread.Sleep(500);
                Press("F8"); resumed = SpinWait.SpinUntil(() => window.IsRecording, 10000); Thread.Sleep(500);
                // The dialog answer is started before F9 stops the recording, and the thread then
                // waits up to 30 s for the window to dispose.
                AnswerFileDialog(file); Press("F9"); SpinWait.SpinUntil(() => window.IsDisposed, 30000);
            }
            catch (Exception error) { failure = error; }
            finally { host.BeginInvoke(new Action(host.Close)); }
        });
        // Application.Run blocks here as the host's loop until the user thread closes the host.
        user.Start(); Application.Run(host); user.Join(); host.Dispose(); PasteApp.host = null;
        // failure carries any exception from the user thread, which would otherwise never reach
        // the test.
        Assert.Null(failure); Assert.True(grabbed >= 5 && paused && resumed, grabbed + " frames in 1 s");
        byte[] avi = File.ReadAllBytes(file); string text = Encoding.ASCII.GetString(avi);
        // Offset 48 is dwTotalFrames in the AVI main header: RIFF header 12, LIST hdrl 12, avih
        // tag and size 8, then four 4-byte fields before it.
        int frames = BitConverter.ToInt32(avi, 48), strh = text.IndexOf("strh"), idx1 = text.LastIndexOf("idx1");
        // strh+12 skips the tag, size and fccType to reach fccHandler, which must name Motion
        // JPEG.
        Assert.InRange(frames, 15, 60); Assert.Equal("MJPG", text.Substring(strh + 12, 4));
        // strh+40 is dwLength, the stream's frame count. The idx1 chunk size is 16 bytes per
        // entry, one entry per frame.
        Assert.Equal(frames, BitConverter.ToInt32(avi, strh + 40)); Assert.Equal(frames * 16, BitConverter.ToInt32(avi, idx1 + 4));
        // The last index entry's offset field sits 8 bytes into that entry and is relative to the
        // movi tag. It must point at a 00dc compressed video chunk.
        Assert.Equal("00dc", text.Substring(text.IndexOf("movi") + BitConverter.ToInt32(avi, idx1 + 8 + (frames - 1) * 16 + 8), 4));
    }

    [Fact]
    public void ExitIsRefusedWhileAPinIsOpenAndEndsTheAppOnceNoneIs()
    {
        var host = NewHost();
        // An open pin blocks exit.
        PasteApp.Show(new Bitmap(40, 40));
        Tray(host, "退出青尖截图"); Assert.StartsWith("请先保存并关闭", host.LastNotice);
        // The update exit is refused as well, and the host stays alive.
        PasteApp.Command(new[] { "--exit-for-update" }); Assert.EndsWith("再更新青尖。当前内容已保留。", host.LastNotice); Assert.False(host.IsDisposed);
        PasteApp.pins[0].Close();
        // With no pin left, Ends runs the loop and reports whether the exit closed the app within
        // 15 s.
        Assert.True(Ends(host, () => Tray(host, "退出青尖截图")));
        // A new host is needed because Ends disposed the first one; this checks the update exit on
        // its own.
        host = NewHost(); Assert.True(Ends(host, () => PasteApp.Command(new[] { "--exit-for-update" })));
        PasteApp.host = null;
    }
}
