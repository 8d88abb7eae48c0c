/*
 * Supplies the settings side of a screen-capture app, two custom-drawn buttons and an opt-in
 * repaint benchmark. AppPreferences loads and saves an XML preferences file, CaptureStartup reads
 * and writes the per-user Windows Run registry value, and AppSettingsWindow edits both. The window
 * commits through CaptureStartup.Apply, so a failed preferences save rolls the startup entry back
 * to its earlier state. AppPreferences.Current is the shared in-memory copy; it is loaded lazily
 * and replaced only after a successful save. CapturePerformanceSelfTest times annotation moves and
 * full-canvas paints on synthetic images and writes the timings as JSON.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;
using System.IO;

internal static class CapturePerformanceSelfTest {
    internal static void Run(string folder) {
        // The benchmark runs only when this environment variable is exactly "1"; any other value
        // or an unset variable returns before any bitmap is allocated or any file is written.
        if (Environment.GetEnvironmentVariable("QJ_CAPTURE_BENCHMARK") != "1") return;
        var results = new System.Collections.Generic.List<string>();
        // Each size gets its own image and paint target, and each produces one JSON object in
        // results.
        foreach (var size in new[] { new Size(1920, 1080), new Size(2560, 1440), new Size(3840, 2160) }) {
            using (Bitmap image = new Bitmap(size.Width, size.Height))
            using (Bitmap buffer = new Bitmap(size.Width, size.Height)) {
                using (Graphics g = Graphics.FromImage(image)) {
                    g.Clear(Color.White);
                    // Vertical lines every 41 pixels give the synthetic image some content, so
                    // painting is not measured against a blank fill.
                    for (int x = 0; x < size.Width; x += 41) g.DrawLine(Pens.CadetBlue, x, 0, x, size.Height);
                }
                // The window gets a copy of the image, because the outer using disposes image on
                // its own.
                using (CaptureWindow w = new CaptureWindow(new Bitmap(image), new Rectangle(Point.Empty, size), null, null, null, null))
                using (Graphics target = Graphics.FromImage(buffer))
                using (Region clip = new Region(new Rectangle(Point.Empty, size))) {
                    // These steps set up a drag across almost the whole canvas, a switch of tool
                    // by name and two zero-length drags, so that the timed loop below has
                    // something to move and repaint.
                    w.TestDrag(new Point(20, 20), new Point(size.Width - 20, size.Height - 20));
                    w.Choose("箭头");
                    w.TestDrag(new Point(100, 100), new Point(100, 100));
                    w.TestDrag(new Point(size.Width / 2, size.Height / 3), new Point(size.Width / 2, size.Height / 3));
                    // Eight untimed move-and-paint rounds come first, so one-time startup costs
                    // stay out of the 60 measured samples.
                    for (int warm = 0; warm < 8; warm++) { w.TestMove(new Point(size.Width - 120 + warm, size.Height - 150 + warm)); w.TestPaint(target, clip); }
                    var samples = new System.Collections.Generic.List<double>();
                    for (int i = 0; i < 60; i++) {
                        var sw = Stopwatch.StartNew();
                        w.TestMove(new Point(size.Width - 150 + i, size.Height - 170 + i));
                        w.TestPaint(target, clip);
                        sw.Stop(); samples.Add(sw.Elapsed.TotalMilliseconds);
                    }
                    // Sorting in ascending order lets the percentiles below be read by index.
                    double total = 0; foreach (double ms in samples) total += ms; samples.Sort();
                    // With 60 sorted samples, index 56 is the 57th smallest value, which is 95% of
                    // 60, so it is reported as p95. Index 59 is the largest value. Formatting with
                    // the invariant culture keeps a dot as the decimal separator, so the JSON
                    // stays valid under any locale.
                    results.Add("{\"width\":" + size.Width + ",\"height\":" + size.Height + ",\"frames\":60,\"meanMs\":" + (total / 60).ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + ",\"p95Ms\":" + samples[56].ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + ",\"maxMs\":" + samples[59].ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + "}");
                }
            }
        }
        // WriteAllText replaces any earlier report with the same name in the folder.
        File.WriteAllText(Path.Combine(folder, "annotation-repaint-benchmark.json"), "{\"syntheticOnly\":true,\"includesMoveAndFullCanvasPaint\":true,\"noDesktopOrInputInjection\":true,\"results\":[" + string.Join(",", results) + "]}");
    }
}

internal class CaptureTextButton : Button {
    /// <summary>
    /// Paints the background, the border and the text itself, so the colours set on the button are
    /// used in every state.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) {
        Color panelColor = BackColor;
        using (var background = new SolidBrush(panelColor)) e.Graphics.FillRectangle(background, ClientRectangle);
        Color borderColor = FlatAppearance.BorderColor;
        // When the button is disabled, a fixed grey replaces ForeColor for both the text and the
        // focus rectangle.
        Color textColor = Enabled ? ForeColor : Color.FromArgb(180, 184, 200);
        using (Pen border = new Pen(borderColor)) e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, textColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        // The focus rectangle is inset 3 pixels on each side, so it stays inside the 1-pixel
        // border.
        if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, new Rectangle(3, 3, Width - 6, Height - 6), textColor, panelColor);
    }
}

/// <summary>
/// Works as a drop-down list: a button that opens a context menu built from Items and shows the
/// chosen item as its text.
/// </summary>
internal sealed class CaptureChoiceButton : CaptureTextButton {
    internal readonly System.Collections.Generic.List<object> Items = new System.Collections.Generic.List<object>();
    private int selected = -1;
    private ContextMenuStrip menu;
    internal event EventHandler SelectedIndexChanged;
    internal event EventHandler SelectionChangeCommitted;
    /// <summary>
    /// Setting an index outside 0..Items.Count-1 throws. Setting the current index does nothing.
    /// Any other value updates Text and raises SelectedIndexChanged, whether the change comes from
    /// code or from the menu.
    /// </summary>
    internal int SelectedIndex { get { return selected; } set {
        if (value < 0 || value >= Items.Count) throw new ArgumentOutOfRangeException();
        if (selected == value) return;
        selected = value; Text = Items[value] + "  ⌄"; if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
    } }
    /// <summary>
    /// Only a value of true opens the menu, and it never opens while PasteApp.testing is set; false
    /// has no effect.
    /// </summary>
    internal bool DroppedDown { set { if (value && !PasteApp.testing) ShowChoices(); } }
    internal CaptureChoiceButton() {
        Height = 32; FlatStyle = FlatStyle.Flat; Cursor = Cursors.Hand;
        FlatAppearance.BorderColor = Color.FromArgb(61, 64, 78);
        Click += delegate { ShowChoices(); };
    }
    /// <summary>
    /// The menu is built from Items the first time it is read, then reused for as long as it is not
    /// disposed.
    /// </summary>
    internal ContextMenuStrip ChoiceMenu {
        get {
            if (menu != null && !menu.IsDisposed) return menu;
            menu = new ContextMenuStrip { Font = Font, BackColor = Color.FromArgb(38, 40, 49), ForeColor = Color.FromArgb(235, 237, 245), ShowImageMargin = false };
            for (int i = 0; i < Items.Count; i++) {
                // The loop variable is copied here, so each click handler keeps its own index
                // rather than the value i has when the loop ends.
                int choice = i;
                ToolStripMenuItem item = new ToolStripMenuItem(Items[i].ToString());
                item.Click += delegate {
                    if (IsDisposed || Disposing || !Enabled) return;
                    SelectedIndex = choice;
                    // SelectionChangeCommitted is raised only here, after a menu click, so
                    // handlers can tell a choice by the user from a change made in code.
                    if (SelectionChangeCommitted != null) SelectionChangeCommitted(this, EventArgs.Empty);
                };
                menu.Items.Add(item);
            }
            return menu;
        }
    }
    private void ShowChoices() {
        if (IsDisposed || Disposing || !Enabled || Items.Count == 0) return;
        // Returns early if the menu is already showing, so a second click does not reopen it.
        var shown = ChoiceMenu; if (shown.Visible) return;
        // Puts a check mark on the current selection only; if selected is -1, nothing is checked.
        for (int i = 0; i < shown.Items.Count; i++) ((ToolStripMenuItem)shown.Items[i]).Checked = i == selected;
        // Opens the menu at the button's bottom-left corner, directly below it.
        shown.Show(this, new Point(0, Height));
    }
    protected override void Dispose(bool disposing) {
        // The cached menu does not belong to the button's Controls, so it is disposed here.
        if (disposing && menu != null) { menu.Dispose(); menu = null; }
        base.Dispose(disposing);
    }
}

internal sealed class AppPreferences {
    internal static readonly string ConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "VellatoDesktopCapture", "preferences.xml");
    internal static string DefaultScreenshotDirectory { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "青尖截图"); } }
    internal bool MinimizeToTray = true;
    internal bool StartupNotice;
    internal string ScreenshotDirectory = DefaultScreenshotDirectory;
    private static AppPreferences current;
    /// <summary>
    /// Loaded once, on first read. Under PasteApp.testing the defaults are used and the disk is
    /// never read.
    /// </summary>
    internal static AppPreferences Current { get { return current ?? (current = PasteApp.testing ? new AppPreferences() : Load(ConfigPath)); }
        set { current = value; } }
    /// <summary>
    /// Throws for a blank or relative path. Otherwise it returns the trimmed path normalised to
    /// absolute form, and both loading and saving go through it.
    /// </summary>
    internal static string Folder(string value) {
        if (string.IsNullOrWhiteSpace(value) || !Path.IsPathRooted(value)) throw new ArgumentException("请选择完整的截图文件夹路径。");
        return Path.GetFullPath(value.Trim());
    }
    internal static AppPreferences Load(string path) {
        try {
            // DTDs are prohibited and both resolvers are null, so the file cannot pull in external
            // entities.
            var document = new System.Xml.XmlDocument { XmlResolver = null };
            using (var reader = System.Xml.XmlReader.Create(path, new System.Xml.XmlReaderSettings {
                DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null })) document.Load(reader);
            var root = document.DocumentElement; if (root == null || root.Name != "preferences") throw new System.IO.InvalidDataException();
            var loaded = new AppPreferences(); bool temp;
            // A missing or unparsable boolean leaves the field at its default (true for
            // MinimizeToTray, false for StartupNotice).
            if (bool.TryParse(root.GetAttribute("minimizeToTray"), out temp)) loaded.MinimizeToTray = temp;
            if (bool.TryParse(root.GetAttribute("startupNotice"), out temp)) loaded.StartupNotice = temp;
            // An empty or relative directory makes Folder throw. The catch below then returns
            // defaults for every field, not only this one.
            if (root.HasAttribute("screenshotDirectory")) loaded.ScreenshotDirectory = Folder(root.GetAttribute("screenshotDirectory"));
            return loaded;
        } catch { return new AppPreferences(); }
    }
    internal void Save(string path) {
        // The folder is checked before anything is written, so a bad directory throws and leaves
        // the existing file untouched.
        string folder = Folder(ScreenshotDirectory);
        var document = new System.Xml.XmlDocument { XmlResolver = null };
        var root = document.CreateElement("preferences");
        // bool.ToString writes "True" or "False", and bool.TryParse in Load reads both back.
        root.SetAttribute("minimizeToTray", MinimizeToTray.ToString());
        root.SetAttribute("startupNotice", StartupNotice.ToString());
        root.SetAttribute("screenshotDirectory", folder);
        document.AppendChild(root);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The XML goes first to a uniquely named file next to the target. Replace or Move then
        // swaps it in, so a crash part-way never leaves a half-written preferences file.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            document.Save(temp);
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    internal static void OpenScreenshots() {
        try {
            if (PasteApp.testing) throw new InvalidOperationException("Synthetic tests cannot open folders");
            string folder = Current.ScreenshotDirectory; Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        } catch (Exception ex) { MessageBox.Show("无法打开截图文件夹：" + ex.Message, "青尖截图"); }
    }
}

internal static class CaptureStartup {
    internal const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    internal const string ValueName = "VellatoCapture";
    /// <summary>
    /// Quotes the full executable path and adds --tray, for example "C:\Apps\cap.exe" --tray.
    /// </summary>
    internal static string Command(string executable) { return "\"" + Path.GetFullPath(executable) + "\" --tray"; }
    internal static bool Matches(string value, string executable) {
        // Trims the value and compares it without regard to case, so a null value, or one that
        // points at another executable, counts as not enabled.
        return string.Equals((value ?? "").Trim(), Command(executable), StringComparison.OrdinalIgnoreCase);
    }
    internal static bool Read() {
        // A missing key or a value that is not a string reads as false.
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath)) return key != null && Matches(key.GetValue(ValueName) as string, Application.ExecutablePath);
    }
    internal static void Write(bool enabled) {
        if (PasteApp.testing) throw new InvalidOperationException("Synthetic tests cannot change Windows startup");
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath)) {
            if (enabled) key.SetValue(ValueName, Command(Application.ExecutablePath), RegistryValueKind.String);
            else key.DeleteValue(ValueName, false);
        }
        // Reads the value back and throws if the registry does not show the requested state.
        if (Read() != enabled) throw new System.IO.IOException("Windows 启动设置未保存，请重试。");
    }
    /// <summary>
    /// Changes startup first and then saves. If save throws, the startup entry is set back to its
    /// earlier value and the exception is rethrown. For example, with previous false and enabled
    /// true, write(true) runs, save fails, and then write(false) runs.
    /// </summary>
    internal static void Apply(bool enabled, Func<bool> read, Action<bool> write, Action save) {
        bool previous = read();
        if (previous != enabled) write(enabled);
        try { save(); }
        catch { if (previous != enabled) write(previous); throw; }
    }
}

internal sealed class AppSettingsWindow : Form {
    /// <summary>
    /// Holds the one settings window; Open reuses it until it is disposed.
    /// </summary>
    private static AppSettingsWindow instance;
    private readonly CheckBox startup, minimize, notice;
    private readonly TextBox folder;
    private readonly Label status;
    private readonly Func<bool> readStartup;
    private readonly Action<bool> writeStartup;
    private readonly string settingsPath;
    internal static void Open() {
        if (instance != null && !instance.IsDisposed) { instance.Show(); instance.Activate(); return; }
        // The constructor calls read() to set the startup checkbox, so a registry error lands in
        // this catch and no window appears.
        try { instance = new AppSettingsWindow(AppPreferences.Current, CaptureStartup.Read, CaptureStartup.Write, AppPreferences.ConfigPath); instance.Show(); }
        catch (Exception ex) { MessageBox.Show("无法读取应用设置：" + ex.Message, "青尖截图"); }
    }
    /// <summary>
    /// The startup delegates and the config path come in as parameters, so CaptureStartup and
    /// ConfigPath can be swapped out.
    /// </summary>
    internal AppSettingsWindow(AppPreferences preferences, Func<bool> read, Action<bool> write, string config) {
        readStartup = read; writeStartup = write; settingsPath = config; Text = "青尖截图 · 设置"; ClientSize = new Size(600, 520);
        // Setting both minimum and maximum to the current size fixes the window's size.
        MinimumSize = Size; MaximumSize = Size; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi; Font = new Font("Microsoft YaHei", 10); BackColor = Color.FromArgb(246, 247, 252);
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(28, 20, 28, 16), ColumnCount = 1, RowCount = 12 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // There are twelve heights for the twelve controls added below, in the same order. The
        // path row gets 48, and the two-line version label gets 62.
        foreach (int row in new[] { 44, 28, 34, 34, 34, 28, 48, 32, 28, 44, 62, 50 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, row));
        Controls.Add(layout);
        layout.Controls.Add(new Label { Text = "应用设置", Font = new Font(Font.FontFamily, 19, FontStyle.Bold), Dock = DockStyle.Fill, ForeColor = Color.FromArgb(37, 32, 66) });
        layout.Controls.Add(Heading("启动与托盘"));
        startup = Toggle("登录 Windows 后自动启动", read());
        layout.Controls.Add(startup);
        minimize = Toggle("最小化主窗口时收起到托盘", preferences.MinimizeToTray);
        layout.Controls.Add(minimize);
        notice = Toggle("启动时显示快捷键提示", preferences.StartupNotice);
        layout.Controls.Add(notice);
        layout.Controls.Add(Heading("截图保存位置"));
        var pathRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
        pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72));
        pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72));
        folder = new TextBox { Text = preferences.ScreenshotDirectory, Dock = DockStyle.Fill, Margin = new Padding(0, 8, 8, 0) };
        pathRow.Controls.Add(folder);
        pathRow.Controls.Add(ActionButton("更改", delegate {
            using (var browser = new FolderBrowserDialog { Description = "选择截图保存文件夹", SelectedPath = folder.Text, ShowNewFolderButton = true })
                if (browser.ShowDialog(this) == DialogResult.OK) folder.Text = browser.SelectedPath;
        }, 68));
        pathRow.Controls.Add(ActionButton("打开", delegate {
            // Opens the folder typed in the box, which may not have been saved yet, and creates it
            // first if needed.
            string path = AppPreferences.Folder(folder.Text); Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }, 68));
        layout.Controls.Add(pathRow);
        layout.Controls.Add(new Label { Text = "快速保存使用此文件夹；另存为仍可自行选择。", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(101, 100, 120) });
        layout.Controls.Add(Heading("快捷键与版本"));
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        actions.Controls.Add(ActionButton("快捷键设置", delegate { if (PasteApp.host != null) PasteApp.host.Configure(); }, 112));
        actions.Controls.Add(ActionButton("使用帮助 ↗", delegate { Official("help"); }, 112));
        actions.Controls.Add(ActionButton("下载新版 ↗", delegate { Official("downloads"); }, 112));
        layout.Controls.Add(actions);
        layout.Controls.Add(new Label { Text = "青尖截图 " + Version + "  ·  Windows 64 位\n关闭主窗口仍在托盘运行；右键托盘可退出。更新由你确认安装。", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(101, 100, 120) });
        var buttons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
        status = new Label { Dock = DockStyle.Fill, ForeColor = Color.FromArgb(101, 100, 120), TextAlign = ContentAlignment.MiddleLeft };
        buttons.Controls.Add(status);
        var cancel = ActionButton("取消", delegate { Close(); }, 68);
        buttons.Controls.Add(cancel);
        var save = ActionButton("保存", delegate { Apply(); }, 68);
        save.BackColor = Color.FromArgb(109, 70, 230); save.ForeColor = Color.White;
        buttons.Controls.Add(save);
        layout.Controls.Add(buttons);
        AcceptButton = save; CancelButton = cancel;
    }
    internal static string Version { get { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3); } }
    private static Label Heading(string text) {
        return new Label { Text = text, Dock = DockStyle.Fill, ForeColor = Color.FromArgb(78, 50, 168), Font = new Font("Microsoft YaHei", 10, FontStyle.Bold) };
    }
    private static CheckBox Toggle(string text, bool value) {
        return new CheckBox { Text = text, Checked = value, Dock = DockStyle.Fill };
    }
    /// <summary>
    /// Any exception from the action is shown in the status label and not rethrown, so the window
    /// stays open.
    /// </summary>
    private Button ActionButton(string text, Action action, int width = 68) {
        var button = new Button { Text = text, Width = width, Height = 34, Dock = DockStyle.None, Margin = new Padding(0, 5, 8, 0), FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Color.FromArgb(78, 50, 168) };
        button.FlatAppearance.BorderColor = Color.FromArgb(218, 218, 235);
        button.Click += delegate {
            try { action(); } catch (Exception ex) { status.Text = "未完成：" + ex.Message; }
        };
        return button;
    }
    /// <summary>
    /// Any kind other than "downloads" gives the help page.
    /// </summary>
    internal static string OfficialUrl(string kind) { return kind == "downloads" ? "https://www.capture-vendor.example/downloads" : "https://www.capture-vendor.example/extension/help"; }
    internal static void Official(string kind) { if (PasteApp.testing) throw new InvalidOperationException("Synthetic tests cannot open websites"); Process.Start(new ProcessStartInfo(OfficialUrl(kind)) { UseShellExecute = true }); }
    private void Apply() {
        // Validates the folder and creates it before anything else changes.
        string path = AppPreferences.Folder(folder.Text); Directory.CreateDirectory(path);
        // Creates a uniquely named file with CreateNew, writes one byte and deletes it again, to
        // check that the folder is writable before the startup entry or the preferences are
        // touched.
        string probe = Path.Combine(path, ".vellato-write-test-" + Guid.NewGuid().ToString("N"));
        try { using (Stream output = new System.IO.FileStream(probe, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None)) output.WriteByte(0); }
        finally { if (File.Exists(probe)) File.Delete(probe); }
        var next = new AppPreferences { MinimizeToTray = minimize.Checked, StartupNotice = notice.Checked, ScreenshotDirectory = path };
        // If writing the startup entry or saving fails, the exception reaches ActionButton's
        // handler, so Current is not replaced and the window does not close.
        CaptureStartup.Apply(startup.Checked, readStartup, writeStartup, delegate { next.Save(settingsPath); });
        AppPreferences.Current = next; status.Text = "已保存"; Close();
    }
    /// <summary>
    /// These expose what the controls show now, which may not yet be saved.
    /// </summary>
    internal bool StartupChecked { get { return startup.Checked; } }
    internal string SelectedFolder { get { return folder.Text; } }
}
