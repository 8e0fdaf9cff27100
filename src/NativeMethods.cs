using System;
using System.Runtime.InteropServices;

namespace RensaTia.Launcher;

internal static class NativeMethods
{
    [DllImport("kernel32.dll")]
    static extern uint SetThreadExecutionState(uint flags);

    /// <summary>
    /// ES_CONTINUOUS makes the flags persist until the next call; calling with it alone clears the
    /// others.
    /// </summary>
    const uint EsContinuous = 0x80000000;
    const uint EsSystemRequired = 0x00000001;
    const uint EsDisplayRequired = 0x00000002;

    // Borderless shells have no system title bar: dragging the caption strip makes Windows
    // run its standard move loop, indistinguishable from dragging a real title bar.
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern IntPtr SendMessage(IntPtr hWnd, int message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")]
    internal static extern bool ReleaseCapture();
    /// <summary>
    /// WM_NCLBUTTONDOWN with HTCAPTION is what DragWindow sends to start the move loop.
    /// </summary>
    internal const int WmNcLButtonDown = 0xA1;
    internal const int HtCaption = 0x02;

    /// <summary>
    /// Keeps the display and machine awake for the session, exactly like a full-screen
    /// game. Released when the window closes.
    /// </summary>
    public static void KeepAwake(bool on)
    {
        // The state belongs to the calling thread, so both calls must come from the UI thread.
        SetThreadExecutionState(on ? EsContinuous | EsSystemRequired | EsDisplayRequired : EsContinuous);
    }
}
