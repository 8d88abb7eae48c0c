/*
 * Exercises preference persistence, login-startup registration and the settings window against one
 * scratch file under root, and reports each outcome through the check callback.
 * AppPreferences.Current is saved first and restored in the finally block, because the quick-save
 * step replaces it. The steps run in order: later ones overwrite the same file, and the startup
 * counters build up across the Apply calls.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal static class AppPreferencesSelfTest {
  /// <summary>
  /// The check callback receives each condition and its description, so the caller decides how a
  /// failure is recorded.
  /// </summary>
  internal static void Run(string root, Action<bool, string> check) {
    var path = Path.Combine(root, "preferences-test.xml");
    var original = AppPreferences.Current;
    try {
      // No file exists yet at this point, so these values show what Load returns when nothing has
      // been saved.
      var defaults = AppPreferences.Load(path);
      check(defaults.MinimizeToTray && !defaults.StartupNotice, "Basic settings default to quiet tray operation");
      check(defaults.ScreenshotDirectory == AppPreferences.DefaultScreenshotDirectory, "Default screenshots stay in the original Pictures folder");
      var saved = new AppPreferences { MinimizeToTray=false, StartupNotice=true, ScreenshotDirectory=Path.Combine(root,"custom captures") };
      saved.Save(path);
      var loaded = AppPreferences.Load(path);
      check(!loaded.MinimizeToTray && loaded.StartupNotice && loaded.ScreenshotDirectory==saved.ScreenshotDirectory, "Basic preferences round trip atomically");
      saved.MinimizeToTray = true; saved.Save(path);
      check(AppPreferences.Load(path).MinimizeToTray, "Existing preference file can be replaced safely");
      // Save writes through temporary files matching this pattern, so none should remain once both
      // saves have finished.
      check(Directory.GetFiles(root, "preferences-test.xml.*.tmp").Length == 0, "Preference writes leave no temporary files");
      // The document declares an external entity for the folder attribute, and the check expects
      // the default folder rather than any resolved value.
      File.WriteAllText(path, "<!DOCTYPE x [<!ENTITY e SYSTEM 'file:///not-read'>]><preferences screenshotDirectory='&e;' />");
      check(AppPreferences.Load(path).ScreenshotDirectory == AppPreferences.DefaultScreenshotDirectory, "Preferences reject XML external entities");
      File.WriteAllText(path, "<preferences screenshotDirectory='relative/path' />");
      check(AppPreferences.Load(path).ScreenshotDirectory == AppPreferences.DefaultScreenshotDirectory, "Invalid save folder falls back without unsafe relative writes");
      // A relative path passed to Folder is expected to throw ArgumentException.
      var relative = false; try { AppPreferences.Folder("relative"); } catch (ArgumentException) { relative = true; }
      check(relative, "Settings reject relative save paths before creating directories");
      var exe = Path.Combine(root, "path with spaces", "Vellato-Desktop-Capture.exe");
      check(CaptureStartup.Command(exe) == "\"" + exe + "\" --tray", "Startup quotes the exact executable and launches only the tray");
      check(CaptureStartup.Matches(CaptureStartup.Command(exe), exe) && !CaptureStartup.Matches("other.exe", exe), "Startup display does not adopt an unrelated command");
      // Trace: enabling from false writes once and saves once, repeating the enable only saves
      // (writes 1, saves 2), and disabling writes again (writes 2).
      var enabled = false; var writes = 0; var saves = 0;
      Action<bool> writer = value => { enabled = value; writes++; };
      CaptureStartup.Apply(true, () => enabled, writer, () => { saves++; });
      check(enabled && writes==1 && saves==1, "User can enable login startup with an injected registry adapter");
      CaptureStartup.Apply(true, () => enabled, writer, () => { saves++; });
      check(writes==1 && saves==2, "Saving unchanged settings does not rewrite startup");
      CaptureStartup.Apply(false, () => enabled, writer, () => { saves++; });
      check(!enabled && writes==2, "User can disable startup without affecting other entries");
      // The save throws here, and the check expects two more writes, which turn startup on and
      // then back off so the earlier selection returns.
      try { CaptureStartup.Apply(true, () => enabled, writer, () => { throw new IOException("synthetic"); }); } catch (IOException) { }
      check(!enabled && writes==4, "Failed preference save restores the previous startup selection");
      // A direct Write is expected to throw InvalidOperationException, so the real startup entry
      // is never touched.
      var directWrite = false; try { CaptureStartup.Write(true); } catch (InvalidOperationException) { directWrite = true; }
      check(directWrite, "Synthetic tests cannot modify real Windows startup");
      AppPreferences.Current = saved;
      check(Path.GetDirectoryName(CaptureWindow.QuickSaveFile(DateTime.UtcNow)) == saved.ScreenshotDirectory, "Quick save uses the user's selected folder");
      // The startup reader passed in returns false, so the checkbox is expected to show as
      // unchecked.
      using (var box = new AppSettingsWindow(saved, () => false, value => { }, path)) {
        // The window is placed far off screen so it can be shown and drawn without becoming
        // visible, and DoEvents lets it finish loading before its state is read.
        box.Location = new Point(-32000, -32000);
        box.Show(); Application.DoEvents();
        check(!box.StartupChecked && box.SelectedFolder==saved.ScreenshotDirectory, "Settings show actual startup state and saved folder");
        using (var bitmap = new Bitmap(box.Width, box.Height)) { box.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size)); bitmap.Save(Path.Combine(root,"app-settings-ui.png")); }
        box.Close();
      }
      check(AppSettingsWindow.OfficialUrl("downloads")=="https://www.capture-vendor.example/downloads", "Update entry opens the official downloads page, not an unverified updater");
    } finally { AppPreferences.Current = original; }
  }
}
