/*
 * Runs the built setup program as a separate mono process and checks what it leaves behind: files
 * under Setup.InstallRoot, values files in Mono's file-based registry under HOME, and the login
 * Run entry. Message boxes and the setup window are answered by background xdotool scripts started
 * just before setup runs. Tests that start the installed app give it its own TMPDIR pipe folder
 * and ask it for a snapshot through a bridge launch, which Native turns into "" when no answer
 * frame arrives.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class InstallerTests
{
    static string Here { get { return AppDomain.CurrentDomain.BaseDirectory; } }
    /// <summary>Runs one of the built programs as a user would, under the same display and HOME.</summary>
    internal static int Run(string exe, string arguments)
    {
        // Nothing is redirected, so the program gets this process's display and HOME.
        using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Here, exe) + "\" " + arguments) { UseShellExecute = false }))
        {
            // After 120 seconds the process is killed and a TimeoutException names the program and
            // its arguments.
            if (!process.WaitForExit(120000)) { process.Kill(); throw new TimeoutException(exe + " " + arguments); }
            return process.ExitCode;
        }
    }

    static string Home { get { return Environment.GetEnvironmentVariable("HOME"); } }
    /// <summary>The values file of a key in Mono's file registry, read from disk (this process caches keys it opened).</summary>
    internal static string Key(string key) { return Path.Combine(Home, ".mono", "registry", "CurrentUser", key.ToLowerInvariant().Replace('\\', '/'), "values.xml"); }
    /// <summary>
    /// Returns the raw XML, or "" when the key was never written, so DoesNotContain also passes on
    /// a clean HOME.
    /// </summary>
    internal static string RunValues { get { string file = Key(@"Software\Microsoft\Windows\CurrentVersion\Run"); return File.Exists(file) ? File.ReadAllText(file) : ""; } }
    /// <summary>
    /// Keys that install must create and uninstall must remove; the tests check only that each
    /// key's values file exists.
    /// </summary>
    static readonly string[] WrittenKeys = { @"Software\Google\Chrome\NativeMessagingHosts\com.valdeza.capture", @"Software\Microsoft\Edge\NativeMessagingHosts\com.valdeza.capture", @"Software\Classes\vellato-capture", @"Software\Classes\vellato-capture\shell\open\command", @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VellatoCapture" };
    /// <summary>
    /// Lists every file under HOME, recursively, except those whose path starts with the prefix
    /// but.
    /// </summary>
    static string[] HomeFiles(string but) { return Array.FindAll(Directory.GetFiles(Home, "*", SearchOption.AllDirectories), file => !file.StartsWith(but)); }
    /// <summary>Runs setup and clicks OK, as the user would, on the message box that ends it (an uninstall's, or a refusal's).</summary>
    static int Answered(string arguments)
    {
        // The background script makes up to three tries, each waiting up to 60 s for a window
        // named exactly OK, then clicks at (10, 10) in it and stops; setup runs without waiting
        // for the script.
        Process.Start("sh", "-c \"for i in 1 2 3; do timeout 60 xdotool search --sync --name '^OK$' mousemove --window %1 10 10 click 1 && break; done\"");
        return Run("Vellato-Setup.exe", arguments);
    }

    [Fact]
    public void InstallWritesTheAppKeysAndRunEntryOnlyWithStartup()
    {
        // Without --startup, install writes no Run entry; the second install adds one over the
        // existing install.
        Assert.Equal(0, Run("Vellato-Setup.exe", "--install"));
        Assert.DoesNotContain("VellatoCapture", RunValues);
        Assert.Equal(0, Run("Vellato-Setup.exe", "--install --startup"));
        foreach (string file in new[] { "Vellato-Desktop-Capture.exe", "Vellato-Uninstall.exe", "com.valdeza.capture.json" }) Assert.True(File.Exists(Path.Combine(Setup.InstallRoot, file)), file);
        // The manifest must list the allowed origin as a quoted JSON string.
        Assert.Contains("\"" + NativeMessaging.AllowedOrigin + "\"", File.ReadAllText(Path.Combine(Setup.InstallRoot, "com.valdeza.capture.json")));
        foreach (string key in WrittenKeys) Assert.True(File.Exists(Key(key)), key);
        // In values.xml the quote after the app path is written as &quot;, so this matches the
        // quoted path followed by --tray.
        Assert.Contains(Setup.AppPath + "&quot; --tray", RunValues);
    }

    /// <summary>A program started with TMPDIR, where the app's pipe lives, set to pipes, apart from other instances on the machine.</summary>
    static Process Start(string exe, string arguments, string pipes, bool talk = false)
    {
        // stdin and stdout are redirected only when the caller will exchange frames.
        var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardInput = talk, RedirectStandardOutput = talk };
        info.EnvironmentVariables["TMPDIR"] = pipes; return Process.Start(info);
    }
    /// <summary>One request to the installed app as the browser sends it; the answer, or "" if none came.</summary>
    static string Native(string pipes, string request)
    {
        using (var bridge = Start(Setup.AppPath, NativeMessaging.AllowedOrigin, pipes, true))
        {
            NativeMessaging.WriteFrame(bridge.StandardInput.BaseStream, request); bridge.StandardInput.Close();
            // An EndOfStreamException means the app closed its output before a full frame arrived.
            try { return NativeMessaging.ReadFrame(bridge.StandardOutput.BaseStream); } catch (EndOfStreamException) { return ""; }
        }
    }

    [Fact]
    public void SetupWindowInstallsWithStartAtLoginAndStartsTheApp()
    {
        string pipes = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid().ToString("N"))).FullName;
        using (var setup = Start(Path.Combine(Here, "Vellato-Setup.exe"), "", pipes))
        {
            // The user ticks start at login, tabs to the install button and presses Enter.
            Process.Start("sh", "-c \"timeout 30 xdotool search --sync --name Windows mousemove --window %1 6 11 click 1 && xdotool key Tab Return\"").WaitForExit();
            // The shell waits only for the key presses; setup itself gets 60 seconds to finish.
            Assert.True(setup.WaitForExit(60000));
        }
        Assert.Contains(Setup.AppPath + "&quot; --tray", RunValues);
        // The app the window started answers the browser and takes an update exit from a later launch.
        Assert.True(SpinWait.SpinUntil(() => Native(pipes, "{\"action\":\"get\"}").Contains("\"ok\":true"), 30000));
        // The update launch uses the same pipe folder, so it reaches the app the setup window
        // started.
        using (var update = Start(Setup.AppPath, "--exit-for-update", pipes)) Assert.True(update.WaitForExit(20000));
        // After the app exits, a bridge launch still answers, now with CAPTURE_NOT_RUNNING.
        Assert.True(SpinWait.SpinUntil(() => Native(pipes, "{\"action\":\"get\"}").Contains("CAPTURE_NOT_RUNNING"), 20000));
    }

    [Fact]
    public void UninstallRemovesTheFolderAndKeysAndKeepsUserData()
    {
        Assert.Equal(0, Run("Vellato-Setup.exe", "--install --startup"));
        string shot = Path.Combine(AppPreferences.DefaultScreenshotDirectory, "kept.png");
        // A screenshot in the default folder and a preferences file stand for user data that
        // uninstall must leave in place.
        Directory.CreateDirectory(Path.GetDirectoryName(shot)); File.WriteAllText(shot, "");
        Directory.CreateDirectory(Path.GetDirectoryName(AppPreferences.ConfigPath)); File.WriteAllText(AppPreferences.ConfigPath, "<preferences />");
        Assert.Equal(0, Answered("--uninstall"));
        Assert.False(Directory.Exists(Setup.InstallRoot));
        foreach (string key in WrittenKeys) Assert.False(File.Exists(Key(key)), key);
        Assert.DoesNotContain("VellatoCapture", RunValues);
        // Both files must still exist after the folder and keys are gone.
        Assert.True(File.Exists(shot) && File.Exists(AppPreferences.ConfigPath));
    }

    [Fact]
    public void InstallIsRefusedWhileTheInstalledAppRuns()
    {
        Assert.Equal(0, Run("Vellato-Setup.exe", "--install"));
        // The app's write time is kept so the test can show that the refused install left the file
        // untouched.
        DateTime installed = File.GetLastWriteTimeUtc(Setup.AppPath);
        string pipes = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "running-" + Guid.NewGuid().ToString("N"))).FullName;
        using (var app = Start(Setup.AppPath, "--tray", pipes))
            try
            {
                Assert.True(SpinWait.SpinUntil(() => Native(pipes, "{\"action\":\"get\"}").Contains("\"ok\":true"), 30000));
                // The refusal still ends with exit code 0, after its message box is clicked.
                Assert.Equal(0, Answered("--install"));
                Assert.Equal(installed, File.GetLastWriteTimeUtc(Setup.AppPath));
            }
            finally { app.Kill(); app.WaitForExit(); }
    }

    [Fact]
    public void VerifyPayloadUnpacksTheAppAndWritesOnlyTheMarker()
    {
        // The folder is not created here; --verify-payload has to create it.
        string folder = Path.Combine(Path.GetTempPath(), "verify-" + Guid.NewGuid().ToString("N"));
        string[] before = HomeFiles(folder);
        Assert.Equal(0, Run("Vellato-Setup.exe", "--verify-payload \"" + folder + "\""));
        // Every file in HOME outside the folder must be the same before and after, so the run
        // writes nothing else there.
        Assert.Equal(before, HomeFiles(folder));
        Assert.True(File.Exists(Path.Combine(folder, "payload-verified.txt")));
        Assert.True(File.Exists(Path.Combine(folder, "Vellato-Desktop-Capture.exe")));
        Assert.True(File.Exists(Path.Combine(folder, "Vellato-Uninstall.exe")));
        Assert.True(File.Exists(Path.Combine(folder, "tessdata", "eng.traineddata")));
    }
}
