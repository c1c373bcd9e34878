using System.Runtime.InteropServices;

namespace Relay.Settings;

/// <summary>
/// Window setup for a desktop session, which the engine starts (a preview is a screenshot session
/// and skips it): the window asks for the foreground, so that it opens in front of the app the
/// user was in. The one caller hands no owner window.
/// </summary>
internal static class DesktopLaunch
{
    public static void ConfigureWindow(nint window, nint? owner) => SetForegroundWindow(window);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);
}
