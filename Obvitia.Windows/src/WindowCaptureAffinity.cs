using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Obvitia.Windows;

/// <summary>
/// Applies the screen-capture exclusion that WindowPolicy and ScreenCaptureExclusion decide to a
/// window, through user32's display affinity.
/// </summary>
public static class WindowCaptureAffinity
{
    private const uint WdaNone = 0x00;
    private const uint WdaExcludeFromCapture = 0x11;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(nint window, uint affinity);

    /// <summary>False while the window has no handle yet; otherwise true, with <paramref name="applied"/> telling whether Windows took it.</summary>
    public static bool TryApply(Window window, bool exclude, out bool applied)
    {
        applied = false;
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == 0) return false;
        applied = SetWindowDisplayAffinity(handle, exclude ? WdaExcludeFromCapture : WdaNone);
        return true;
    }
}
