/*
 * Lets tests drive a Pin by passing a window message built in code straight to its handler.
 */
using System;
using System.Windows.Forms;

internal sealed class DoubleClickTestPin : Pin
{
    internal DoubleClickTestPin(System.Drawing.Bitmap image) : base(image)
    {
    }

    internal void SimulateDoubleClick()
    {
        Message message = Message.Create(Handle, 0x0203, new IntPtr(1), IntPtr.Zero);
        // Calling WndProc directly handles the message at once, without going through the message
        // queue.
        WndProc(ref message);
    }
}
