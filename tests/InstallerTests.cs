using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class InstallerTests
{
    static string Here { get { return AppDomain.CurrentDomain.BaseDirectory; } }
    /// <summary>Runs one of the built programs as a user would, under the same display and HOME.</summary>
    internal static int Run(string exe, string arguments)
    {
        using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Here, exe) + "\" " + arguments) { UseShellExecute = false }))
        {
            if (!process.WaitForExit(120000)) { process.Kill(); throw new TimeoutException(exe + " " + arguments); }
            return process.ExitCode;
        }
    }

    static string Home { get { return Environment.GetEnvironmentVariable("HOME"); } }
    /// <summary>The values file of a key in Mono's file registry, read from disk (this process caches keys it opened).</summary>
    internal static string Key(string key) { return Path.Combine(Home, ".mono", "registry", "CurrentUser", key.ToLowerInvariant().Replace('\\', '/'), "values.xml"); }
    internal static string RunValues { get { string file = Key(@"Software\Microsoft\Windows\CurrentVersion\Run"); return File.Exists(file) ? File.ReadAllText(file) : ""; } }
    static readonly string[] WrittenKeys = { @"Software\Google\Chrome\NativeMessagingHosts\com.valdeza.capture", @"Software\Microsoft\Edge\NativeMessagingHosts\com.valdeza.capture", @"Software\Classes\vellato-capture", @"Software\Classes\vellato-capture\shell\open\command", @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VellatoCapture" };
    static string[] HomeFiles() { return Directory.GetFiles(Home, "*", SearchOption.AllDirectories); }
    /// <summary>Presses Return, as the user would, on the message box that ends an uninstall.</summary>
    static int Uninstall()
    {
        using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Here, "Vellato-Setup.exe") + "\" --uninstall") { UseShellExecute = false }))
        {
            for (int i = 0; !process.WaitForExit(1500); i++) { if (i == 40) { process.Kill(); throw new TimeoutException("--uninstall"); } Process.Start("xdotool", "key Return").WaitForExit(); }
            return process.ExitCode;
        }
    }

    [Fact]
    public void InstallWritesTheAppKeysAndRunEntryOnlyWithStartup()
    {
        Assert.Equal(0, Run("Vellato-Setup.exe", "--install"));
        Assert.DoesNotContain("VellatoCapture", RunValues);
        Assert.Equal(0, Run("Vellato-Setup.exe", "--install --startup"));
        foreach (string file in new[] { "Vellato-Desktop-Capture.exe", "Vellato-Uninstall.exe", "com.valdeza.capture.json" }) Assert.True(File.Exists(Path.Combine(Setup.InstallRoot, file)), file);
        Assert.Contains("\"" + NativeMessaging.AllowedOrigin + "\"", File.ReadAllText(Path.Combine(Setup.InstallRoot, "com.valdeza.capture.json")));
        foreach (string key in WrittenKeys) Assert.True(File.Exists(Key(key)), key);
        Assert.Contains(Setup.AppPath + "&quot; --tray", RunValues);
    }

    [Fact]
    public void UninstallRemovesTheFolderAndKeysAndKeepsUserData()
    {
        Assert.Equal(0, Run("Vellato-Setup.exe", "--install --startup"));
        string shot = Path.Combine(AppPreferences.DefaultScreenshotDirectory, "kept.png");
        Directory.CreateDirectory(Path.GetDirectoryName(shot)); File.WriteAllText(shot, "");
        Directory.CreateDirectory(Path.GetDirectoryName(AppPreferences.ConfigPath)); File.WriteAllText(AppPreferences.ConfigPath, "<preferences />");
        Assert.Equal(0, Uninstall());
        Assert.False(Directory.Exists(Setup.InstallRoot));
        foreach (string key in WrittenKeys) Assert.False(File.Exists(Key(key)), key);
        Assert.DoesNotContain("VellatoCapture", RunValues);
        Assert.True(File.Exists(shot) && File.Exists(AppPreferences.ConfigPath));
    }

    [Fact]
    public void VerifyPayloadUnpacksTheAppAndWritesOnlyTheMarker()
    {
        string folder = Path.Combine(Path.GetTempPath(), "verify-" + Guid.NewGuid().ToString("N"));
        string[] before = HomeFiles();
        Assert.Equal(0, Run("Vellato-Setup.exe", "--verify-payload \"" + folder + "\""));
        Assert.Equal(before, HomeFiles());
        Assert.True(File.Exists(Path.Combine(folder, "payload-verified.txt")));
        Assert.True(File.Exists(Path.Combine(folder, "Vellato-Desktop-Capture.exe")));
        Assert.True(File.Exists(Path.Combine(folder, "Vellato-Uninstall.exe")));
        Assert.True(File.Exists(Path.Combine(folder, "tessdata", "eng.traineddata")));
        Assert.False(Directory.Exists(Setup.InstallRoot));
    }
}
