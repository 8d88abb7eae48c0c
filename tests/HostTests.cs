/*
 * Tests the tray host in this process and as separate mono processes, sending keys and mouse drags
 * through xdotool. The process helpers start the exe with TMPDIR set to a folder of this run, send
 * one framed JSON request per bridge launch, and wait until a get answer reports ok with every
 * shortcut active before a test goes on. In-process tests put a Host in PasteApp.host and wait for
 * its keys the same way; Close then disposes every other open form, empties the pin list and
 * disposes the host. Tests that save shortcuts delete ShortcutSettings.ConfigPath afterwards, so
 * the next test starts from the default keys.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>The tray host on X11 through the user32 stand-in: shortcuts, single instance, native messaging, pins.</summary>
public class HostTests
{
    /// <summary>The running instance's pipe lives in TMPDIR; a folder of this run's own keeps other runs' instances apart.</summary>
    static readonly string Pipes = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid().ToString("N"))).FullName;
    static Process App(string arguments, string folder = "")
    {
        // Redirected stdin and stdout carry native-messaging frames; an empty folder keeps the
        // test's own working directory.
        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Vellato-Desktop-Capture.exe") + "\" " + arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = folder };
        // Setting TMPDIR puts the instance's pipe in Pipes, which is how later launches of this
        // run find it.
        info.EnvironmentVariables["TMPDIR"] = Pipes;
        return Process.Start(info);
    }
    static int Launch(string arguments, string folder = "")
    {
        // Waits up to 20 seconds and kills a process that hangs; the assertion then fails with the
        // arguments as its message.
        using (var app = App(arguments, folder)) { bool exited = app.WaitForExit(20000); if (!exited) app.Kill(); Assert.True(exited, arguments); return app.ExitCode; }
    }
    /// <summary>One request through the exe as the browser starts it: a framed JSON in, a framed JSON out.</summary>
    static Dictionary<string, object> Native(string json)
    {
        // Started with an origin argument, the exe reads one framed request and writes one framed
        // answer.
        using (var bridge = App("chrome-extension://EXTENSION_ID_PLACEHOLDER/"))
        {
            // Closing stdin after the single frame ends the bridge's input.
            NativeMessaging.WriteFrame(bridge.StandardInput.BaseStream, json); bridge.StandardInput.Close();
            return NativeMessaging.Parse(NativeMessaging.ReadFrame(bridge.StandardOutput.BaseStream));
        }
    }
    static Process Running(string arguments)
    {
        var app = App(arguments);
        // Polls every 200 ms for up to 30 seconds, and each poll starts its own bridge process; it
        // returns the process even at the deadline, so the test's own assertions report a failure.
        for (var end = DateTime.Now.AddSeconds(30); DateTime.Now < end && !AllHeld(Native("{\"action\":\"get\"}"));) Thread.Sleep(200);
        return app;
    }
    /// <summary>A host's snapshot (ok, every shortcut active): a key left by a process just ended may take a retry.</summary>
    static bool AllHeld(object snapshot) { string json = NativeMessaging.Json().Serialize(snapshot); return json.Contains("\"ok\":true") && !json.Contains("\"active\":false"); }
    /// <summary>
    /// Kills only a process that is still running, then waits for it and releases it.
    /// </summary>
    static void Stop(Process app) { if (!app.HasExited) app.Kill(); app.WaitForExit(); app.Dispose(); }
    /// <summary>
    /// Runs one xdotool command and waits for it to finish; "key F1", for example, presses F1 on
    /// the display.
    /// </summary>
    static void X(string arguments) { using (var xdotool = Process.Start("xdotool", arguments)) xdotool.WaitForExit(); }
    static bool Until(Func<bool> done)
    {
        for (var end = DateTime.Now.AddSeconds(10); !done() && DateTime.Now < end;) { Application.DoEvents(); Thread.Sleep(10); }
        return done();
    }
    static Host NewHost(bool keysFree = true)
    {
        // Reading Handle makes the form create its native window now, without showing it.
        PasteApp.host = new Host(); IntPtr handle = PasteApp.host.Handle;
        // keysFree is false when another instance already holds the keys, where this wait could
        // only time out.
        if (keysFree) Assert.True(Until(() => AllHeld(PasteApp.host.Snapshot())));
        return PasteApp.host;
    }
    static void Close(Host host)
    {
        // Iterates over a copy, because disposing a form removes it from Application.OpenForms;
        // the host is kept out and disposed last.
        foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) if (!(form is Host)) form.Dispose();
        PasteApp.pins.Clear(); host.Dispose(); PasteApp.host = null;
    }

    [Fact]
    public void AppStartsWithTheTrayHostAndTheHomeWindow()
    {
        var app = Running("");
        try
        {
            // The home window's size is read from a fresh CaptureHome, then searched for among the
            // on-screen window rectangles.
            Size home; using (var window = new CaptureHome()) home = window.ClientSize;
            Assert.True(Until(() => CaptureSnap.Snapshot(SystemInformation.VirtualScreen).Any(r => r.Size == home)));
        }
        finally { Stop(app); }
    }

    [Fact]
    public void LaterLaunchForwardsItsArgumentsToTheRunningInstance()
    {
        var app = Running("--tray");
        // Each check starts a new bridge and reads the running instance's recording flag.
        Func<bool> capturing = () => (bool)Native("{\"action\":\"get\"}")["recording"];
        try
        {
            // A second launch only forwards its arguments and exits with 0; the running instance
            // does the capture.
            Assert.Equal(0, Launch("--capture"));
            Assert.True(Until(capturing));
            X("key Escape"); Assert.True(Until(() => !capturing()));
            // The URL-scheme form of the argument must start a capture in the same way.
            Assert.Equal(0, Launch("vellato-capture:capture"));
            Assert.True(Until(capturing));
            // A relative --pin names a file in the folder of the launch that forwards it.
            X("key Escape"); Assert.True(Until(() => !capturing()));
            using (var shot = new Bitmap(123, 77)) shot.Save(Path.Combine(Pipes, "shot.png"));
            // The launch runs in Pipes, so the relative shot.png resolves to the file written just
            // above, and a 123×77 pin appears.
            Assert.Equal(0, Launch("--pin shot.png", Pipes));
            Assert.True(Until(() => CaptureSnap.Snapshot(SystemInformation.VirtualScreen).Any(r => r.Size == new Size(123, 77))));
        }
        finally { Stop(app); }
    }

    [Fact]
    public void F1CapturesTheScreen()
    {
        var host = NewHost();
        // F1 is the default capture key.
        try { X("key F1"); Assert.True(Until(() => PasteApp.CaptureActive)); }
        finally { Close(host); }
    }

    [Fact]
    public void F3PinsTheClipboardImage()
    {
        var host = NewHost();
        try
        {
            // Copy puts the 90×50 bitmap on the clipboard; the pin F3 opens must have that client
            // size.
            using (var image = new Bitmap(90, 50)) PasteApp.Copy(image);
            X("key F3"); Assert.True(Until(() => PasteApp.pins.Count == 1));
            Assert.Equal(new Size(90, 50), PasteApp.pins[0].ClientSize);
        }
        finally { Close(host); }
    }

    [Fact]
    public void CtrlAltRStartsARecordingSelection()
    {
        var host = NewHost();
        try { X("key ctrl+alt+r"); Assert.True(Until(() => PasteApp.CaptureActive)); }
        finally { Close(host); }
    }

    [Fact]
    public void CtrlAltF8StartsAndCtrlAltF9SavesARecording()
    {
        var host = NewHost();
        string saved = Path.Combine(Pipes, "recording.avi");
        // The testing flag is set only while this test runs and is cleared in the finally block.
        PasteApp.testing = true;
        try
        {
            // The path callback ignores its argument and always returns saved, so the recording
            // lands where the test looks.
            var recording = new RecordingWindow(new Rectangle(0, 0, 64, 48), () => new Bitmap(64, 48), path => saved);
            recording.Show();
            X("key ctrl+alt+F8"); Assert.True(Until(() => recording.IsRecording));
            // Ctrl+Alt+F9 saves the recording and disposes its window.
            X("key ctrl+alt+F9"); Assert.True(Until(() => recording.IsDisposed));
            Assert.True(File.Exists(saved));
        }
        finally { PasteApp.testing = false; Close(host); }
    }

    [Fact]
    public void ShortcutEditorMovesCaptureToAnotherKey()
    {
        var host = NewHost();
        // tries caps the clicks at ten; after that the dialog is saved anyway, so the modal loop
        // always ends and the assertion reports the outcome.
        var timer = new System.Windows.Forms.Timer { Interval = 300 }; int tries = 0;
        // The dialog is modal: each tick clicks the capture field and presses F2 until it shows, then saves.
        timer.Tick += delegate
        {
            var editor = Application.OpenForms.OfType<ShortcutEditor>().FirstOrDefault(e => e.Visible);
            if (editor == null) return;
            var field = editor.Controls.OfType<ShortcutField>().First();
            Point at = field.PointToScreen(new Point(20, 10));
            // Clicks at (20, 10) inside the field, then presses F2, with screen coordinates taken
            // from the field's position.
            if (field.Value != Keys.F2 && tries++ < 10) { X("mousemove " + at.X + " " + at.Y + " click 1 key F2"); return; }
            timer.Stop(); editor.Controls.OfType<Button>().First(b => b.Text == "保存").PerformClick();
        };
        try
        {
            // Configure shows the dialog modally, so the timer's ticks run inside its message
            // loop; the timer is disposed once it returns.
            timer.Start(); host.Configure(); timer.Dispose();
            Assert.Equal("F2", host.CaptureShortcut);
            X("key F2"); Assert.True(Until(() => PasteApp.CaptureActive));
        }
        finally { Close(host); File.Delete(ShortcutSettings.ConfigPath); }
    }

    [Fact]
    public void DraggingAPinMovesIt()
    {
        var host = NewHost();
        try
        {
            // Close emptied the pin list after earlier tests, so this new pin is at index 0.
            PasteApp.Show(new Bitmap(200, 120)); Pin pin = PasteApp.pins[0];
            Assert.True(Until(() => CaptureSnap.Snapshot(SystemInformation.VirtualScreen).Contains(pin.Bounds)));
            Point start = pin.Location, grab = new Point(pin.Left + 100, pin.Top + 60);
            // Presses at the pin's centre (100, 60 into it), waits 0.5 s, moves by (150, 80),
            // waits 0.3 s and releases.
            using (var drag = Process.Start("xdotool", "mousemove " + grab.X + " " + grab.Y + " mousedown 1 sleep 0.5 mousemove " + (grab.X + 150) + " " + (grab.Y + 80) + " sleep 0.3 mouseup 1"))
                Assert.True(Until(() => drag.HasExited && pin.Location != start));
            // A pin that started at (300, 200), for example, must end at (450, 280).
            Assert.Equal(new Point(start.X + 150, start.Y + 80), pin.Location);
        }
        finally { Close(host); }
    }

    [Fact]
    public void SnapshotFindsTheTopWindowUnderThePointer()
    {
        var back = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(100, 100, 400, 300) };
        var front = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(150, 150, 120, 80) };
        try
        {
            back.Show(); front.Show();
            Rectangle desktop = SystemInformation.VirtualScreen; Rectangle[] windows = null;
            // Keeps the last snapshot in windows once the front form is in it.
            Until(() => (windows = CaptureSnap.Snapshot(desktop)).Contains(front.Bounds));
            // (200, 180) lies in both forms, so At must pick the front one; (400, 300) lies only
            // inside the back form.
            Assert.Equal(front.Bounds, CaptureSnap.At(windows, new Point(200, 180), desktop));
            Assert.Equal(back.Bounds, CaptureSnap.At(windows, new Point(400, 300), desktop));
        }
        finally { front.Dispose(); back.Dispose(); }
    }

    [Fact]
    public void NativeMessagingReadsAndEditsTheShortcuts()
    {
        var app = Running("--tray");
        try
        {
            // Picks the entry whose id is capture from an answer's shortcuts array.
            Func<Dictionary<string, object>, Dictionary<string, object>> capture = answer => ((object[])answer["shortcuts"]).Cast<Dictionary<string, object>>().First(s => (string)s["id"] == "capture");
            var snapshot = Native("{\"action\":\"get\"}");
            // The get answer lists eight shortcuts.
            Assert.Equal(8, ((object[])snapshot["shortcuts"]).Length);
            Assert.True((bool)capture(snapshot)["active"]);
            // A session prefix completed by each action; begin_edit and end_edit carry the same
            // session id.
            string session = "{\"session\":\"" + Guid.NewGuid().ToString("N") + "\",\"action\":";
            Assert.True((bool)Native(session + "\"begin_edit\"}")["editing"]);
            // Between begin_edit and end_edit, a get from another bridge reports capture as
            // inactive; the end_edit answer reports it active again.
            Assert.False((bool)capture(Native("{\"action\":\"get\"}"))["active"]);
            Assert.True((bool)capture(Native(session + "\"end_edit\"}"))["active"]);
            // Maps each id to its value from the first snapshot, then moves capture to the integer
            // value of Keys.F2 before saving.
            var values = ((object[])snapshot["shortcuts"]).Cast<Dictionary<string, object>>().ToDictionary(s => (string)s["id"], s => s["value"]);
            values["capture"] = (int)Keys.F2;
            var saved = Native(NativeMessaging.Json().Serialize(new { action = "save", shortcuts = values }));
            Assert.Equal("F2", capture(saved)["label"]); Assert.True((bool)capture(saved)["active"]);
            // reset puts capture back on F1.
            Assert.Equal("F1", capture(Native("{\"action\":\"reset\"}"))["label"]);
        }
        finally { Stop(app); File.Delete(ShortcutSettings.ConfigPath); }
    }

    [Fact]
    public void ExitForUpdateClosesTheRunningInstanceAndItsKeysAreRetaken()
    {
        var app = Running("--tray");
        Host host = null;
        try
        {
            host = NewHost(false);
            // The out-of-process instance already holds F1, so this host's label carries a suffix
            // next to the key.
            Assert.Equal("F1（已被占用）", host.CaptureShortcut);
            Assert.Equal(0, Launch("--exit-for-update"));
            // The update launch exits with 0, and the running instance must then exit with 0
            // within 10 seconds.
            Assert.True(app.WaitForExit(10000)); Assert.Equal(0, app.ExitCode);
            // Once the other instance is gone, this host takes F1 and the label goes back to the
            // plain key.
            Assert.True(Until(() => host.CaptureShortcut == "F1"));
        }
        finally { Stop(app); if (host != null) Close(host); }
    }
}
