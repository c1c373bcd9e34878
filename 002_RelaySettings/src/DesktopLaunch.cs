using System.Runtime.InteropServices;

namespace Relay.Settings;

/// <summary>
/// Window setup for a desktop session, which the engine starts (a preview is a screenshot session
/// and skips it): the window is owned by the given window, if any, and asks for the foreground so
/// that it opens in front of the app the user was in.
/// </summary>
internal static class DesktopLaunch
{
    private const int OwnerIndex = -8; // GWLP_HWNDPARENT

    public static void ConfigureWindow(nint window, nint? owner = null)
    {
        if (owner is { } parent && parent != 0)
        {
            SetWindowLongPtr(window, OwnerIndex, parent);
        }
        SetForegroundWindow(window);
    }

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint window, int index, nint value);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);
}
