/*
 * Installs, uninstalls or unpacks a per-user copy of the capture app, driven by command-line
 * switches or, with none, by a small setup window. Main picks the mode: --verify-payload only
 * unpacks the embedded zip into a given folder, --install and the window both call Install, and
 * --uninstall removes what Install wrote. Install first refuses to go on while the installed app
 * is running, then unpacks the payload into InstallRoot, registers a native-messaging manifest for
 * Chrome and Edge, a URL protocol and an uninstall entry under HKCU, creates shortcuts and sets or
 * clears the Run value. Install and Uninstall share only fixed paths and HKCU key names.
 */
using Microsoft.Win32;
using System;
using System.Drawing;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

static class Setup {
    /// <summary>
    /// Per-user folder under LocalApplicationData, so no administrator rights are needed; Uninstall
    /// recomputes the same path before deleting it recursively.
    /// </summary>
    internal static readonly string InstallRoot = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "VellatoCapture"));
    internal static readonly string AppPath = Path.Combine(InstallRoot, "Vellato-Desktop-Capture.exe");
    private const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\VellatoCapture";
    internal static bool ExistingInstall { get { return File.Exists(AppPath); } }
    /// <summary>
    /// Reports the Run value only when the app is already installed, so a first install starts with
    /// the box unchecked and a reinstall keeps the earlier choice.
    /// </summary>
    internal static bool StartupSelected { get { if (!ExistingInstall) return false; using (var run = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run")) { return run != null && run.GetValue("VellatoCapture") != null; } } }
    internal static bool DesktopSelected { get { return true; } }

    [STAThread]
    static void Main(string[] args) {
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        try {
            // Verification mode needs exactly two arguments, writes the payload and a marker file
            // into the given folder, and touches nothing else.
            if (args.Length == 2 && args[0] == "--verify-payload") { Extract(args[1]); File.WriteAllText(Path.Combine(args[1], "payload-verified.txt"), "Payload extracted for verification; no registry, shortcuts, or startup entries changed."); return; }
            // Desktop shortcut is on unless --no-desktop appears anywhere; startup is off unless
            // --startup appears, so "--install --startup" gives desktop=true, startup=true.
            if (args.Length > 0 && args[0] == "--install") { Install(Array.IndexOf(args, "--no-desktop") < 0, Array.IndexOf(args, "--startup") >= 0); return; }
            if (args.Length > 0 && args[0] == "--uninstall") { Uninstall(); return; }
            Application.Run(new SetupWindow());
        } catch (Exception exception) {
            // In verification mode no dialog appears: the error goes to a temp file and the exit
            // code becomes 1, so a script can detect failure.
            if (args.Length > 0 && args[0] == "--verify-payload") { File.WriteAllText(Path.Combine(Path.GetTempPath(), "Vellato-setup-error.txt"), exception.ToString()); Environment.ExitCode = 1; return; }
            MessageBox.Show(exception.Message, "青尖截图", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
    /// <summary>
    /// Unpacks every file entry of the embedded zip into folder, overwriting existing files; a bad
    /// entry aborts the loop, leaving files already written in place.
    /// </summary>
    internal static void Extract(string folder) {
        // The trailing separator stops a sibling such as "...\VellatoCaptureX" from passing the
        // prefix check below.
        string destination = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(destination);
        using (var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("Vellato.Payload.zip")) {
            if (payload == null) throw new InvalidOperationException("安装包缺少程序文件，请重新下载安装包。");
            using (var archive = new ZipArchive(payload, ZipArchiveMode.Read)) {
                foreach (var entry in archive.Entries) {
                    // Entries ending in '/' are folders and produce no file; folders are created
                    // below as files need them.
                    if (entry.FullName.EndsWith("/")) continue;
                    // GetFullPath resolves ".." segments, so an entry such as "../x.exe" resolves
                    // outside destination and fails the check below.
                    string target = Path.GetFullPath(Path.Combine(destination, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    // A colon could name a drive or an NTFS stream, which the prefix test alone
                    // would not catch.
                    if (!target.StartsWith(destination, StringComparison.OrdinalIgnoreCase) || entry.FullName.Contains(":")) throw new InvalidDataException("安装包路径无效。");
                    Directory.CreateDirectory(Path.GetDirectoryName(target)); using (var source = entry.Open()) using (var output = File.Create(target)) source.CopyTo(output);
                }
            }
        }
    }
    /// <summary>
    /// Throws RunningMessage only for a same-named process whose main module is AppPath; copies run
    /// from other folders are allowed, and processes whose module can't be read (Win32Exception)
    /// are skipped.
    /// </summary>
    static void EnsureClosed() { foreach (Process process in Process.GetProcessesByName("Vellato-Desktop-Capture")) using (process) { try { if (string.Equals(process.MainModule.FileName, AppPath, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(RunningMessage); } catch (Win32Exception) {} }
        // Under Mono the app's process is the runtime, whose name and main module are mono-sgen; there a copy
        // started from AppPath is one whose command line names it. Processes gone meanwhile are ignored.
        if (Environment.OSVersion.Platform == PlatformID.Unix) foreach (string process in Directory.GetDirectories("/proc")) { try { if (Array.IndexOf(File.ReadAllText(Path.Combine(process, "cmdline")).Split('\0'), AppPath) < 0) continue; } catch (IOException) { continue; } catch (UnauthorizedAccessException) { continue; } throw new InvalidOperationException(RunningMessage); }
    }
    const string RunningMessage = "青尖截图正在运行。请先保存截图和录屏，在系统托盘退出青尖截图，再继续安装或卸载。";
    /// <summary>
    /// Order matters: the running check comes before extraction so files in use aren't replaced,
    /// and registry entries and shortcuts come after so they point at an extracted AppPath.
    /// Rerunning overwrites everything; a failure part way leaves earlier steps in place.
    /// </summary>
    internal static void Install(bool desktop, bool startup) {
        EnsureClosed();
        Extract(InstallRoot);
        string manifestPath = Path.Combine(InstallRoot, "com.valdeza.capture.json");
        // The JSON follows the browsers' native-messaging manifest format: path names the app and
        // stdio means the browser talks to it over standard input and output.
        File.WriteAllText(manifestPath, new JavaScriptSerializer().Serialize(new { name = "com.valdeza.capture", description = "青尖截图快捷键设置", path = AppPath, type = "stdio", allowed_origins = new[] { "chrome-extension://EXTENSION_ID_PLACEHOLDER/" } }));
        // Each browser's host key holds the manifest path as its default value.
        foreach (string registryPath in new[] { "Software\\Google\\Chrome\\NativeMessagingHosts\\com.valdeza.capture", "Software\\Microsoft\\Edge\\NativeMessagingHosts\\com.valdeza.capture" })
            using (var host = Registry.CurrentUser.CreateSubKey(registryPath)) host.SetValue("", manifestPath);
        // Registers the vellato-capture URL scheme; the empty "URL Protocol" value marks the key
        // as a protocol, and the open command passes the whole URL to the app as %1.
        using (var protocol = Registry.CurrentUser.CreateSubKey("Software\\Classes\\vellato-capture")) {
            protocol.SetValue("", "URL:青尖截图"); protocol.SetValue("URL Protocol", "");
            using (var icon = protocol.CreateSubKey("DefaultIcon")) icon.SetValue("", AppPath + ",0");
            using (var command = protocol.CreateSubKey("shell\\open\\command")) command.SetValue("", "\"" + AppPath + "\" \"%1\"");
        }
        using (var uninstall = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
            uninstall.SetValue("DisplayName", "青尖截图"); uninstall.SetValue("DisplayVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString(3));
            uninstall.SetValue("Publisher", "青尖 ValdeZa"); uninstall.SetValue("DisplayIcon", AppPath); uninstall.SetValue("InstallLocation", InstallRoot);
            uninstall.SetValue("UninstallString", "\"" + Path.Combine(InstallRoot, "Vellato-Uninstall.exe") + "\" --uninstall"); uninstall.SetValue("NoModify", 1); uninstall.SetValue("NoRepair", 1);
        }
        // The Start menu shortcut is always made; the desktop one only when chosen.
        string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "青尖截图.lnk");
        Shortcut(startMenu);
        if (desktop) Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "青尖截图.lnk"));
        // The app starts with --tray at logon; unchecking deletes the value, and the false
        // argument makes a missing value a no-op, so a reinstall can turn startup off.
        using (var run = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run")) {
            if (startup) run.SetValue("VellatoCapture", "\"" + AppPath + "\" --tray");
            else run.DeleteValue("VellatoCapture", false);
        }
    }
    /// <summary>
    /// Creates a .lnk at path through late-bound calls on the WScript.Shell COM object, aimed at
    /// AppPath with InstallRoot as working folder and the app's first icon.
    /// </summary>
    static void Shortcut(string path) {
        // A runtime without COM activation (Mono) makes no shortcut and the install goes on.
        Type shellType; try { shellType = Type.GetTypeFromProgID("WScript.Shell"); } catch (NotImplementedException) { return; } var shell = Activator.CreateInstance(shellType); object link = null;
        try { link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path }); var linkType = link.GetType(); linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { AppPath }); linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { InstallRoot }); linkType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { AppPath + ",0" }); linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null); }
        finally { if (link != null) Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(shell); }
    }
    /// <summary>
    /// Runs in two stages: the copy inside InstallRoot asks for confirmation and hands off, and the
    /// handed-off copy deletes files and keys.
    /// </summary>
    static void Uninstall() {
        EnsureClosed();
        // An executable inside InstallRoot can't delete its own folder, so it copies itself to a
        // uniquely named temp file and starts that copy with --uninstall, which skips this branch.
        if (Application.ExecutablePath.StartsWith(InstallRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
            if (MessageBox.Show("卸载青尖截图？已保存的图片、录屏和个人设置会保留。", "青尖截图", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            string copy = Path.Combine(Path.GetTempPath(), "Vellato-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(Application.ExecutablePath, copy);
            Process.Start(new ProcessStartInfo(copy, "--uninstall") { UseShellExecute = true }); return;
        }
        // The recursive delete only proceeds when the target equals the known per-user path.
        string expected = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "VellatoCapture"));
        if (!string.Equals(expected, InstallRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("卸载路径无效。");
        // Up to 20 tries 150 ms apart, about 3 seconds, give the first process time to exit and
        // release its files; the last IOException is rethrown.
        for (int attempt = 0; attempt < 20; attempt++) {
            try { if (Directory.Exists(InstallRoot)) Directory.Delete(InstallRoot, true); }
            catch (IOException) { if (attempt == 19) throw; Thread.Sleep(150); continue; }
            break;
        }
        // The false arguments make missing keys no-ops, so uninstalling twice does not throw.
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); Registry.CurrentUser.DeleteSubKeyTree("Software\\Classes\\vellato-capture", false);
        using (var run = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true)) if (run != null) run.DeleteValue("VellatoCapture", false);
        foreach (string registryPath in new[] { "Software\\Google\\Chrome\\NativeMessagingHosts\\com.valdeza.capture", "Software\\Microsoft\\Edge\\NativeMessagingHosts\\com.valdeza.capture" }) Registry.CurrentUser.DeleteSubKeyTree(registryPath, false);
        // Shortcuts are removed from both places whether or not the desktop one was ever created.
        foreach (var folder in new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.DesktopDirectory }) { string shortcut = Path.Combine(Environment.GetFolderPath(folder), "青尖截图.lnk"); if (File.Exists(shortcut)) File.Delete(shortcut); }
        // This confirmation appears only from the temp copy, after the confirmation prompt in the
        // first stage.
        MessageBox.Show("青尖截图已卸载。已保存的图片、录屏和个人设置已保留。", "青尖截图");
    }
}
/// <summary>
/// Dialog for the no-argument case: two check boxes feed Install, and the status label shows the
/// install hint or an error.
/// </summary>
sealed class SetupWindow : Form {
    internal SetupWindow() {
        Text = "安装青尖截图"; ClientSize = new Size(490, 360); Font = new Font("Microsoft YaHei", 10F); BackColor = Color.White;
        StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        // The picture reuses the icon extracted from this setup executable.
        Controls.Add(new PictureBox { Image = Icon.ToBitmap(), Location = new Point(26, 26), Size = new Size(48, 48), SizeMode = PictureBoxSizeMode.Zoom });
        Controls.Add(new Label { Text = "青尖截图", Location = new Point(88, 26), AutoSize = true, Font = new Font("Microsoft YaHei", 22F, FontStyle.Bold) });
        Controls.Add(new Label { Text = "F1 截图 · F3 贴图\n长截图、标注、离线识字与录屏", Location = new Point(28, 96), Size = new Size(420, 52), ForeColor = Color.FromArgb(80, 74, 101) });
        var desktop = new CheckBox { Text = "创建桌面快捷方式", Checked = Setup.DesktopSelected, Location = new Point(28, 174), AutoSize = true };
        var startup = new CheckBox { Text = "登录 Windows 后启动，随时使用快捷键", Checked = Setup.StartupSelected, Location = new Point(28, 208), AutoSize = true };
        Controls.Add(desktop); Controls.Add(startup);
        var status = new Label { Text = "安装在当前用户目录，无需管理员权限。", Location = new Point(28, 249), Size = new Size(430, 36), Font = new Font("Microsoft YaHei", 9F) }; Controls.Add(status);
        var install = new Button { Text = "安装并开始使用", Location = new Point(270, 294), Size = new Size(190, 40), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(106, 70, 230), ForeColor = Color.White }; Controls.Add(install);
        // The button is disabled while Install runs to block a second click; success launches the
        // app and closes the window, while failure puts the message in the status label and
        // re-enables the button so the user can retry, for example after quitting the running app.
        install.Click += delegate { install.Enabled = false; try { Setup.Install(desktop.Checked, startup.Checked); Process.Start(new ProcessStartInfo(Setup.AppPath) { UseShellExecute = true }); Close(); } catch (Exception exception) { status.Text = exception.Message; install.Enabled = true; } };
    }
}
