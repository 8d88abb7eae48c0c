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

    [Fact]
    public void VerifyPayloadUnpacksTheAppAndWritesOnlyTheMarker()
    {
        string folder = Path.Combine(Path.GetTempPath(), "verify-" + Guid.NewGuid().ToString("N"));
        Assert.Equal(0, Run("Vellato-Setup.exe", "--verify-payload \"" + folder + "\""));
        Assert.True(File.Exists(Path.Combine(folder, "payload-verified.txt")));
        Assert.True(File.Exists(Path.Combine(folder, "Vellato-Desktop-Capture.exe")));
        Assert.True(File.Exists(Path.Combine(folder, "Vellato-Uninstall.exe")));
        Assert.True(File.Exists(Path.Combine(folder, "tessdata", "eng.traineddata")));
        Assert.False(Directory.Exists(Setup.InstallRoot));
    }
}
