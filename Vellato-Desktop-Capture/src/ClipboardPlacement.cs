/*
 * Remembers where a captured image came from on screen and recognises it again later on the
 * clipboard. Tag stores a random token for this instance under a private format, and Resolve
 * returns the stored origin only when the data carries that same token and the image size matches.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal sealed class ClipboardPlacement
{
    internal const string Format = "Vellato.CaptureOrigin.v1";
    private readonly Point origin;
    private readonly Size size;
    private readonly string token = Guid.NewGuid().ToString("N");

    internal ClipboardPlacement(Point location, Size imageSize)
    {
        origin = location;
        size = imageSize;
    }

    internal void Tag(IDataObject data)
    {
        data.SetData(Format, false, token);
    }

    internal Point? Resolve(IDataObject data, Size imageSize)
    {
        if (data == null || size != imageSize) return null;
        // Clipboard access failures raise ExternalException and are treated as no match.
        try { return string.Equals(data.GetData(Format, false) as string, token, StringComparison.Ordinal) ? (Point?)origin : null; }
        catch (ExternalException) { return null; }
    }
}
