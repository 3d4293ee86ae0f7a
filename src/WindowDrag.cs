/*
 * Starts a native window move for a form by sending a message to its handle through user32 after
 * releasing mouse capture, and reports whether the message was sent.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace OtcLauncher {
internal static class WindowDrag {
    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();
    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    /// <summary>
    /// Once any exception occurs this stays set, so every later call returns false without calling
    /// user32 again.
    /// </summary>
    private static bool _nativeBroken;
    public static bool Begin(Form form) {
        if (form == null || _nativeBroken || !form.IsHandleCreated) {
            return false;
        }
        try {
            ReleaseCapture();
            SendMessage(form.Handle, 0x00A1, (IntPtr)2, IntPtr.Zero);
            return true;
        } catch {
            _nativeBroken = true;
            return false;
        }
    }
}
}
