/*
 * Supports the capture overlay's own windows. Exclude asks Windows to leave a window out of screen
 * capture and then reads the setting back to confirm it. FlushHidden waits for the compositor to
 * flush, or for 32 ms if that call is unavailable or fails. Place positions a panel of a given
 * size beside a selection and keeps it inside a bounding area. Exclusion is tried only on Windows
 * 10 build 19041 or later and is skipped when PasteApp.testing is set.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

internal static class CaptureControlWindow
{
    // Available since the 19041 release.
    private const uint ExcludeFromCapture = 0x00000011;
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(IntPtr window, uint affinity);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetWindowDisplayAffinity(IntPtr window, out uint affinity);
    [DllImport("dwmapi.dll")] private static extern int DwmFlush();

    /// <summary>
    /// True for any major version above 10, or for version 10 with build 19041 or higher. For
    /// example, 10.0.19045 passes, while 10.0.18363 and 6.3 fail.
    /// </summary>
    internal static bool SupportsExclusion(Version version)
    {
        return version.Major > 10 || (version.Major == 10 && version.Build >= 19041);
    }

    internal static bool Exclude(IntPtr window)
    {
        if (PasteApp.testing || !SupportsExclusion(Environment.OSVersion.Version)) return false;
        try
        {
            uint affinity;
            // Succeeds only if setting the affinity works, reading it back works, and the value
            // read equals the one set. The && chain stops at the first failure, so a false result
            // does not say which step failed.
            return SetWindowDisplayAffinity(window, ExcludeFromCapture) &&
                GetWindowDisplayAffinity(window, out affinity) &&
                affinity == ExcludeFromCapture;
        }
        catch (EntryPointNotFoundException) { return false; }
        catch (DllNotFoundException) { return false; }
    }

    internal static async Task FlushHidden(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // A zero result from DwmFlush returns at once. A nonzero result, a missing DLL or a
        // missing entry point falls through to the fixed delay.
        try { if (DwmFlush() == 0) return; } catch (EntryPointNotFoundException) { } catch (DllNotFoundException) { }
        // The delay observes the token, so cancelling during the wait ends it with a
        // TaskCanceledException.
        await Task.Delay(32, token);
    }

    internal static Rectangle Place(Rectangle selection, Size size, Rectangle area)
    {
        // The panel is clipped to the area first, so a panel larger than the area shrinks to fit
        // it.
        int width = Math.Min(size.Width, area.Width), height = Math.Min(size.Height, area.Height);
        // x is the selection's left edge clamped so the panel stays within the area. For example,
        // area 0..1920, width 300 and selection left 1800 give x = 1620.
        int x = Math.Max(area.Left, Math.Min(area.Right - width, selection.Left));
        int y = Math.Max(area.Top, Math.Min(area.Bottom - height, selection.Top));
        // Tried in order: below, above, right of, then left of the selection, each with an 8-pixel
        // gap.
        var candidates = new[] {
            new Rectangle(x, selection.Bottom + 8, width, height),
            new Rectangle(x, selection.Top - height - 8, width, height),
            new Rectangle(selection.Right + 8, y, width, height),
            new Rectangle(selection.Left - width - 8, y, width, height)
        };
        foreach (var candidate in candidates) if (area.Contains(candidate) && !candidate.IntersectsWith(selection)) return candidate;
        // If no candidate lies fully inside the area without touching the selection, the panel
        // goes to the area's top-right corner.
        return new Rectangle(Math.Max(area.Left, area.Right - width), area.Top, width, height);
    }
}
