/*
 * Turns on the dark title bar by setting a Desktop Window Manager attribute through a native
 * dwmapi call on the window's handle.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Mrdp.Views;

/// <summary>
/// Applies the Windows dark-mode title bar to a window.
/// </summary>
public static class DarkTitleBar
{
    private const int DwmwaUseImmersiveDarkMode = 20;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute,
        ref int value, int size);

    public static void Apply(Window window)
    {
        // EnsureHandle creates the native window if it does not exist yet, so Apply can run before
        // the window is shown.
        nint handle = new WindowInteropHelper(window).EnsureHandle();
        int enabled = 1;
        DwmSetWindowAttribute(handle, DwmwaUseImmersiveDarkMode, ref enabled, sizeof(int));
    }
}
