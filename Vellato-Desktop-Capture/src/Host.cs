/*
 * Keeps a hidden tray form alive to own the global shortcuts and route their presses and tray menu
 * choices to capture, pin and recording actions. Capture and pin (native ids 1 and 2) are
 * registered through ShortcutRegistration, and every other definition is registered directly and
 * tracked in extraKeys; a 3-second timer retries whichever failed. New shortcuts come from the
 * local ShortcutEditor dialog or from NativeRequest, and both paths release the keys while editing
 * and then go through ApplySettings, which rolls back to the previous settings on any failure. An
 * outside editing session holds a ShortcutEditLease that mutes hotkeys until it is released or
 * lapses.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>Long-lived tray host holding the global shortcuts.</summary>
internal class Host : Form {
    private readonly NotifyIcon tray;
    private readonly ToolStripMenuItem captureItem, pinItem, statusItem;
    /// <summary>
    /// retryKeys re-attempts failed registrations while any key is inactive; editExpiry polls once
    /// a second for a lapsed edit lease.
    /// </summary>
    private readonly Timer retryKeys = new Timer { Interval = 3000 }, editExpiry = new Timer { Interval = 1000 };
    /// <summary>
    /// The lease reads UTC, so local clock or time zone changes do not stretch or cut its 30-second
    /// window.
    /// </summary>
    private readonly ShortcutEditLease editLease = new ShortcutEditLease(() => DateTime.UtcNow);
    private ShortcutRegistration registered;
    private ShortcutSettings settings = ShortcutSettings.Load(ShortcutSettings.ConfigPath);
    private bool captureActive, pinActive, configuring, resourcesReleased;
    /// <summary>
    /// Native ids of non-capture, non-pin definitions currently registered on this window's handle.
    /// </summary>
    private readonly HashSet<int> extraKeys = new HashSet<int>();
    /// <summary>
    /// Set by every Host construction and never cleared here.
    /// </summary>
    internal static bool Constructed;
    [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr window, int id);

    internal Host() {
        Constructed = true;
        ShowInTaskbar = false; WindowState = FormWindowState.Minimized; Text = "青尖桌面截图";
        // When the lease lapses, polling stops and keys come back, unless the local dialog is
        // open; Configure's finally block registers them in that case.
        editExpiry.Tick += delegate { if (editLease.Expire()) { editExpiry.Stop(); if (!configuring) RegisterKeys(); } };
        retryKeys.Tick += delegate {
            // No retry during either kind of editing, or before the first RegisterKeys has created
            // registered.
            if (configuring || editLease.Active || registered == null) return;
            // The state before the retry is kept so the balloon fires only on the change to fully
            // ready, not on every tick.
            bool wasReady = captureActive && pinActive && ExtrasReady;
            registered.Retry(settings); RetryExtras();
            captureActive = registered.Capture; pinActive = registered.Pin; UpdateLabels();
            if (!wasReady && captureActive && pinActive && ExtrasReady) Notify("全部截图快捷键已启用。");
        };
        tray = new NotifyIcon {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? (Icon)SystemIcons.Application.Clone(),
            Text = "青尖截图", Visible = true
        };
        var menu = new ContextMenuStrip();
        statusItem = new ToolStripMenuItem { Enabled = false };
        menu.Items.Add(statusItem);
        // Its text is replaced by UpdateLabels with the shortcut and its status.
        captureItem = new ToolStripMenuItem("截图", null, (s, e) => PasteApp.Capture());
        pinItem = new ToolStripMenuItem("贴图", null, (s, e) => PasteApp.ClipboardPin());
        menu.Items.Add(captureItem); menu.Items.Add(pinItem);
        menu.Items.Add("打开截图工具", null, (s, e) => CaptureHome.Open());
        menu.Items.Add("应用设置…", null, (s, e) => AppSettingsWindow.Open());
        menu.Items.Add("快捷键设置…", null, delegate { Configure(); });
        menu.Items.Add("打开截图文件夹", null, (s, e) => AppPreferences.OpenScreenshots());
        // Each item's handler captures its own action, since a foreach variable is fresh per
        // iteration in C# 5 and later.
        foreach (var action in new[]{ "长截图", "识字", "识图", "录屏" })
            menu.Items.Add("截图" + action, null, (s, e) => PasteApp.Capture(action));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("隐藏 / 显示全部贴图", null, (s, e) => {
            PasteApp.allHidden = !PasteApp.allHidden;
            foreach (var pin in PasteApp.pins) if (PasteApp.allHidden) pin.Hide(); else pin.Show();
        });
        // A copy is iterated so that closing a pin may change PasteApp.pins without breaking the
        // loop.
        menu.Items.Add("关闭全部贴图", null, (s, e) => { foreach (var pin in PasteApp.pins.ToArray()) pin.Close(); });
        menu.Items.Add("退出青尖截图", null, (s, e) => RequestExit());
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += (s, e) => PasteApp.Capture();
    }
    /// <summary>
    /// Always passes false, so the host never appears even when shown; its handle still exists to
    /// receive hotkey messages.
    /// </summary>
    protected override void SetVisibleCore(bool value) { base.SetVisibleCore(false); }

    /// <summary>
    /// Drops capture, pin and all extra registrations and marks capture and pin inactive.
    /// </summary>
    private void ReleaseKeys() { if (registered != null) registered.Release(); ReleaseExtras(); captureActive = pinActive = false; }
    /// <summary>
    /// Creates the registration on first use, bound to this form's Handle, then applies the current
    /// settings; returns true only when Apply succeeded and every extra registered.
    /// </summary>
    private bool RegisterKeys() {
        if (registered == null) registered = new ShortcutRegistration(
            (id, mods, key) => RegisterHotKey(Handle, id, mods, key),
            id => UnregisterHotKey(Handle, id));
        bool ok = registered.Apply(settings);
        // Extras are released first because RetryExtras skips ids already in the set, which would
        // leave old key bindings in place after a settings change.
        ReleaseExtras(); RetryExtras();
        captureActive = registered.Capture; pinActive = registered.Pin; UpdateLabels(); return ok && ExtrasReady;
    }
    private void UpdateLabels() {
        captureItem.Text = "框选截图 · " + ShortcutSettings.Label(settings.Capture) + (captureActive ? "" : "（快捷键未启用）");
        pinItem.Text = "剪贴板贴图 · " + ShortcutSettings.Label(settings.Pin) + (pinActive ? "" : "（快捷键未启用）");
        statusItem.Text = captureActive && pinActive && ExtrasReady ? "全局快捷键已启用" : "快捷键被占用：释放后自动启用，或更换快捷键";
        tray.Text = "青尖截图 · " + ShortcutSettings.Label(settings.Capture) + " / " + ShortcutSettings.Label(settings.Pin);
        // The retry timer runs only outside the local dialog and only while something is still
        // inactive.
        retryKeys.Enabled = !configuring && (!captureActive || !pinActive || !ExtrasReady);
    }
    /// <summary>
    /// Mono ticks Forms timers (recording frames, key retries) only once the main form has loaded,
    /// which it does in OnCreateControl when first shown; the host never is, so there it loads here.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); if (Environment.OSVersion.Platform == PlatformID.Unix) OnCreateControl(); RegisterKeys(); }
    protected override void WndProc(ref Message message) {
        // Presses are ignored while the local dialog or an edit lease is active, so typing a new
        // shortcut does not fire actions.
        if (message.Msg == 0x0312 && !configuring && !editLease.Active) {
            try {
                // WParam carries the id given to RegisterHotKey: 1 capture, 2 pin, anything else
                // looked up among the definitions.
                if (message.WParam.ToInt32() == 1) PasteApp.Capture();
                else if (message.WParam.ToInt32() == 2) PasteApp.ClipboardPin();
                else RunExtra(message.WParam.ToInt32());
            } catch (Exception ex) { Notify("操作未完成：" + ex.Message); }
        }
        base.WndProc(ref message);
    }
    internal void NotifyStartup() {
        // With both main keys active the notice is shown only when the StartupNotice preference is
        // set; a missing key is always reported. Extras are not considered here.
        if (captureActive && pinActive && !AppPreferences.Current.StartupNotice) return;
        Notify(captureActive && pinActive
            ? ShortcutSettings.Label(settings.Capture) + " 截图 · " + ShortcutSettings.Label(settings.Pin) + " 贴图 · 右键托盘查看操作"
            : "未启用的快捷键：" + (!captureActive ? ShortcutSettings.Label(settings.Capture) + " " : "") + (!pinActive ? ShortcutSettings.Label(settings.Pin) : "") + "。请在托盘中更换快捷键；也可直接使用托盘菜单。");
    }
    private void RequestExit() {
        int work = 0;
        // Any open form other than the host, the capture home and the settings window counts as
        // unsaved capture, pin or recording work and blocks exit. Mono's own forms (a tray balloon,
        // a message box) are no work, as on Windows where they are no forms.
        foreach (Form form in Application.OpenForms)
            if (!(form is Host) && !(form is CaptureHome) && !(form is AppSettingsWindow) && !form.IsDisposed && form.GetType().Assembly != typeof(Form).Assembly) work++;
        // Exit is refused and nothing is closed.
        if (work > 0) { Notify("请先保存并关闭截图、贴图或录屏，再退出。当前内容已保留。"); return; }
        Application.Exit();
    }
    internal string CaptureShortcut { get { return ShortcutSettings.Label(settings.Capture) + (captureActive ? "" : "（已被占用）"); } }
    internal string PinShortcut { get { return ShortcutSettings.Label(settings.Pin) + (pinActive ? "" : "（已被占用）"); } }
    /// <summary>
    /// Kept so Snapshot can pass the latest balloon text to the requesting side.
    /// </summary>
    internal string LastNotice { get; private set; }
    internal void Notify(string text) {
        LastNotice = text;
        tray.BalloonTipTitle = "青尖截图"; tray.BalloonTipText = text; tray.ShowBalloonTip(5000);
    }
    internal void Configure() {
        if (configuring) return;
        // The local dialog cannot open while an outside session holds the lease.
        if (editLease.Active) { Notify("插件中正在录入快捷键，请先离开输入框。"); return; }
        // Keys are released so the dialog can read combinations that are currently registered as
        // global hotkeys.
        configuring = true; retryKeys.Stop(); ReleaseKeys();
        try {
            using (var editor = new ShortcutEditor(settings, delegate(ShortcutSettings next) {
                // On failure ApplySettings has already restored and re-registered the old keys;
                // they are released again to stay off while the dialog is open, and the rethrow
                // lets the editor show the message.
                try { ApplySettings(next); }
                catch { ReleaseKeys(); throw; }
            })) editor.ShowDialog();
        } finally {
            // Keys return whether the dialog saved, was cancelled or threw.
            configuring = false; RegisterKeys();
        }
    }

    /// <summary>
    /// Exit for an update needs no editing session, no open local dialog and no counted work
    /// window.
    /// </summary>
    internal static bool UpdateExitAllowed(bool editing, bool configuringNow, int workWindows) {
        return !editing && !configuringNow && workWindows == 0;
    }
    /// <summary>
    /// Counts work windows as RequestExit does, and also refuses during a lease or the local
    /// dialog; on success it closes the host and returns true.
    /// </summary>
    internal bool ExitForUpdate() {
        int work = 0;
        foreach (Form form in Application.OpenForms)
            if (!(form is Host) && !(form is CaptureHome) && !(form is AppSettingsWindow) && !form.IsDisposed && form.GetType().Assembly != typeof(Form).Assembly) work++;
        if (!UpdateExitAllowed(editLease.Active, configuring, work)) {
            Notify("请先保存并关闭截图、贴图或录屏，再更新青尖。当前内容已保留。");
            return false;
        }
        Close();
        return true;
    }
    /// <summary>
    /// Guarded by a flag because both OnFormClosed and Dispose call it. The nested finally blocks
    /// hide and dispose the tray even if releasing keys throws, and dispose the icon after the
    /// tray.
    /// </summary>
    private void ReleaseResources() {
        if (resourcesReleased) return;
        resourcesReleased = true;
        try {
            editExpiry.Stop(); editExpiry.Dispose();
            retryKeys.Stop(); retryKeys.Dispose();
            ReleaseKeys();
        } finally {
            try { tray.Visible = false; }
            finally { Icon icon = tray.Icon; tray.Dispose(); if (icon != null) icon.Dispose(); }
        }
    }
    protected override void OnFormClosed(FormClosedEventArgs e) {
        try { ReleaseResources(); }
        finally { base.OnFormClosed(e); }
    }
    protected override void Dispose(bool disposing) {
        try { if (disposing) ReleaseResources(); }
        finally { base.Dispose(disposing); }
    }

    /// <summary>
    /// True when every definition except capture and pin is registered; with six definitions, four
    /// ids must be in the set.
    /// </summary>
    private bool ExtrasReady { get { return extraKeys.Count == ShortcutSettings.Definitions.Length - 2; } }
    private void ReleaseExtras() {
        foreach (var key in extraKeys) UnregisterHotKey(Handle, key);
        extraKeys.Clear();
    }
    /// <summary>
    /// Skips ids 1 and 2 and ids already registered; a failed key stays out of the set so the next
    /// retry tries it again.
    /// </summary>
    private void RetryExtras() {
        foreach (var def in ShortcutSettings.Definitions) {
            if (def.NativeId <= 2 || extraKeys.Contains(def.NativeId)) continue;
            Keys value = settings.Get(def.Id);
            // The low 16 bits of a Keys value are the key code; ShortcutSettings.Modifiers
            // supplies the modifier flags.
            if (RegisterHotKey(Handle, def.NativeId, ShortcutSettings.Modifiers(value), (uint)value & 0xffff))
                extraKeys.Add(def.NativeId);
        }
    }
    /// <summary>
    /// Maps a native id to its current registered state.
    /// </summary>
    private bool Active(int id) { return id == 2 ? pinActive : id == 1 ? captureActive : extraKeys.Contains(id); }
    /// <summary>
    /// Recording pause and stop go to an open RecordingWindow; other definitions start a capture
    /// with their Action. An id with no definition does nothing.
    /// </summary>
    private void RunExtra(int id) {
        foreach (var def in ShortcutSettings.Definitions) {
            if (def.NativeId != id) continue;
            if (def.Id == "recordPause" || def.Id == "recordStop") {
                RecordingWindow recording = null;
                // If several recording windows are open, the last one in OpenForms receives the
                // shortcut.
                foreach (Form form in Application.OpenForms) if (form is RecordingWindow) recording = (RecordingWindow)form;
                if (recording == null) Notify("当前没有录屏任务。"); else recording.Shortcut(def.Id);
            } else PasteApp.Capture(def.Action);
            break;
        }
    }

    /// <summary>
    /// Reports each definition's current value and default as ints and labels, whether it is
    /// active, the three-part assembly version, the last notice and whether a capture is running.
    /// </summary>
    internal object Snapshot() {
        var list = new List<object>();
        foreach (var def in ShortcutSettings.Definitions)
            list.Add(new { id = def.Id, name = def.Name, value = (int)settings.Get(def.Id), label = ShortcutSettings.Label(settings.Get(def.Id)), fallback = (int)def.Default, fallbackLabel = ShortcutSettings.Label(def.Default), active = Active(def.NativeId) });
        return new {
            ok = true,
            version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3),
            shortcuts = list,
            notice = LastNotice,
            recording = PasteApp.CaptureActive
        };
    }
    internal void ApplySettings(ShortcutSettings next) {
        // Validation runs before anything is released, so invalid settings leave the live keys
        // untouched.
        next.Validate();
        var previous = settings; ReleaseKeys(); settings = next;
        try {
            // On failure every inactive definition is listed with its key, so the error names
            // every conflict at once.
            if (!RegisterKeys()) {
                var failed = new List<string>();
                foreach (var def in ShortcutSettings.Definitions)
                    if (!Active(def.NativeId)) failed.Add(def.Name + " · " + ShortcutSettings.Label(settings.Get(def.Id)));
                throw new InvalidOperationException("按键已被占用：" + string.Join("、", failed.ToArray()) + "。更改未生效。");
            }
            // Settings are saved only after all keys registered.
            next.Save(ShortcutSettings.ConfigPath);
        } catch { ReleaseKeys(); settings = previous; RegisterKeys(); throw; }
    }
    /// <summary>
    /// Dispatches one request from the native-messaging relay; every exception becomes an object
    /// with ok false and the message.
    /// </summary>
    internal object NativeRequest(Dictionary<string, object> request) {
        try {
            object value; string action = request.TryGetValue("action", out value) ? value as string : null;
            // A lapsed lease is cleared first so a stale session cannot block this request.
            if (editLease.Expire()) {
                editExpiry.Stop(); if (!configuring) RegisterKeys();
            }
            // Reading the state is allowed even while the local dialog is open.
            if (action == "get") return Snapshot();
            if (configuring) throw new InvalidOperationException("请先关闭本地快捷键设置窗口。");
            string session = request.TryGetValue("session", out value) ? value as string : null;
            if (action == "begin_edit") {
                // Throws if another session owns the lease; the same session calling again renews
                // it to 30 seconds from now.
                editLease.Acquire(session);
                retryKeys.Stop(); ReleaseKeys(); editExpiry.Start();
                // The reported timeout matches the lease's 30-second span.
                return new { ok = true, editing = true, timeoutSeconds = 30 };
            }
            if (action == "end_edit") {
                // Only the owning session ends the lease and restores keys; any other caller just
                // gets the snapshot.
                if (editLease.Release(session)) { editExpiry.Stop(); RegisterKeys(); }
                return Snapshot();
            }
            if (action != "save" && action != "reset") throw new ArgumentException("未知操作。");
            if (editLease.Active) throw new InvalidOperationException("请先离开快捷键输入框，再保存。");
            // For reset no values are set, so a new ShortcutSettings is applied as it is.
            var next = new ShortcutSettings();
            if (action == "save") {
                if (!request.TryGetValue("shortcuts", out value) || !(value is Dictionary<string, object>)) throw new ArgumentException("快捷键数据缺失。");
                var values = (Dictionary<string, object>)value;
                // With the count equal to the definitions and every id required below, no unknown
                // ids can be included.
                if (values.Count != ShortcutSettings.Definitions.Length) throw new ArgumentException("请提交完整配置。");
                foreach (var def in ShortcutSettings.Definitions) {
                    // Each value must have been deserialized as an int.
                    if (!values.TryGetValue(def.Id, out value) || !(value is int)) throw new ArgumentException("快捷键无效。");
                    next.Set(def.Id, (Keys)(int)value);
                }
            }
            ApplySettings(next); return Snapshot();
        } catch (Exception ex) { return new { ok = false, error = ex.Message }; }
    }
}
/// <summary>
/// Immutable description of one shortcut; Host treats native ids 1 and 2 as capture and pin and
/// registers the rest as extras.
/// </summary>
internal sealed class ShortcutDefinition {
    internal readonly int NativeId;
    internal readonly string Id, Name, Action;
    internal readonly Keys Default;
    internal ShortcutDefinition(int nativeId, string id, string name, string action, Keys value) {
        NativeId = nativeId; Id = id; Name = name; Action = action; Default = value;
    }
}
/// <summary>Small local fallback editor. The Chrome panel shares the same owner-checked native lease.</summary>
internal sealed class ShortcutEditor : Form {
    /// <summary>
    /// Lays out one field per definition 42 pixels apart from y 62; with nine definitions the last
    /// sits at y 398, above the status label at 448. Save builds settings from the fields and calls
    /// apply; Reset only refills the fields.
    /// </summary>
    internal ShortcutEditor(ShortcutSettings settings, Action<ShortcutSettings> apply) {
        Text = "青尖截图 · 快捷键"; ClientSize = new Size(520, 560); FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Microsoft YaHei", 9f); BackColor = Color.FromArgb(248, 247, 253);
        Controls.Add(new Label { Text = "点击输入框，再按新快捷键。保存后全局生效。", Location = new Point(24, 20), AutoSize = true });
        var fields = new Dictionary<string, ShortcutField>();
        int y = 62;
        foreach (var def in ShortcutSettings.Definitions) {
            var field = new ShortcutField(settings.Get(def.Id)) { Location = new Point(220, y), Size = new Size(270, 28) };
            fields[def.Id] = field;
            Controls.Add(new Label { Text = def.Name, Location = new Point(24, y + 3), AutoSize = true });
            Controls.Add(field); y += 42;
        }
        var status = new Label { Location = new Point(24, 448), Size = new Size(470, 54), ForeColor = Color.FromArgb(148, 64, 64) };
        Controls.Add(status);
        Button reset = new Button { Text = "恢复默认", Location = new Point(24, 510), Size = new Size(110, 30) };
        Button save = new Button { Text = "保存", Location = new Point(320, 510), Size = new Size(78, 30) };
        Button cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(412, 510), Size = new Size(78, 30) };
        Controls.AddRange(new Control[] { reset, save, cancel }); CancelButton = cancel;
        reset.Click += (s, e) => {
            foreach (var def in ShortcutSettings.Definitions) { fields[def.Id].Value = def.Default; fields[def.Id].Text = ShortcutSettings.Label(def.Default); }
            status.Text = "已恢复默认，点击保存后生效。";
        };
        save.Click += (s, e) => {
            try {
                var next = new ShortcutSettings();
                foreach (var def in ShortcutSettings.Definitions) next.Set(def.Id, fields[def.Id].Value);
                // DialogResult is set only after apply returns, so a failure keeps the dialog open
                // and shows its message in the status label.
                apply(next); DialogResult = DialogResult.OK;
            } catch (Exception ex) { status.Text = ex.Message; }
        };
    }
}

/// <summary>Extends a Chrome settings lease only for the bound session and expires if normal renewal stops.</summary>
internal sealed class ShortcutEditLease {
    private readonly Func<DateTime> now;
    private string owner;
    private DateTime until;

    internal ShortcutEditLease(Func<DateTime> clock) { now = clock; }
    internal bool Active { get { return owner != null && now() < until; } }
    internal bool Acquire(string token) {
        Guid guid;
        // Tokens must be 32 hex digits with no separators, the Guid "N" format.
        if (!Guid.TryParseExact(token, "N", out guid)) throw new ArgumentException("设置会话无效。");
        if (Active && owner != token) throw new InvalidOperationException("另一个窗口正在设置快捷键，请先完成该窗口的设置。");
        // True only when no lease was active before, including when an expired owner is being
        // replaced.
        bool started = !Active;
        owner = token; until = now().AddSeconds(30);
        return started;
    }
    internal bool Release(string token) {
        // Release matches the token only and does not check expiry.
        if (owner != token) return false;
        owner = null; return true;
    }
    internal bool Expire() {
        if (owner == null || Active) return false;
        owner = null; return true;
    }
    internal void Clear() { owner = null; }
}
