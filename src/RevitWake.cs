using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace JALLAVAN.Revit;

/// <summary>
///   Wakes Revit's message loop by posting an empty message to its main
///   window, so queued work is picked up without waiting on the user.
/// </summary>
public static class RevitWake
{
    /// <summary>
    /// WM_NULL has no effect when handled; posting it only makes the message loop wake and run.
    /// </summary>
    const uint WmNull = 0x0000;

    [DllImport("user32.dll")]
    static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

    /// <summary>
    ///   Gives Revit something to do so pending work starts without waiting
    ///   on the user. Non-destructive: it cannot corrupt the model.
    /// </summary>
    public static void Poke()
    {
        // MainWindowHandle is zero while the process has no main window, and then nothing is
        // posted. PostMessage's result is ignored.
        var main = Process.GetCurrentProcess().MainWindowHandle;
        if (main != IntPtr.Zero)
            PostMessage(main, WmNull, IntPtr.Zero, IntPtr.Zero);
    }
}
