using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Relay.Settings;

public partial class MainWindow
{
    // The Relay Q page's views; Live is the page's first view.
    private enum QView { Home, Pair, Talk, Send, Guide, Firmware, Developer, DeveloperFirmware, DeveloperFirmwareHistory, Diagnostics, Live }

    // The developer page's tabs, in the order the page lists them.
    private enum QDevTab { Device, Firmware, Sync, Recording, Stand, Diagnostics, Customize }

    // The screens of the Relay Q firmware update, chosen from the firmware state.
    private enum QUpdateScreen { Idle, Ready, Download, Transfer, Verify, Wait, Install, Dock, ConfirmDock, LowPower, Pause, Cancelling, Done, Failed }

    // What the window shows, each sized by ResizeForSurface.
    private enum WindowSurface { Login, Onboarding, Product }

    // How a Playbook popup ended.
    private enum PlaybookAction { Close, Navigate }

    // A Win32 POINT for ClientToScreen.
    [StructLayout(LayoutKind.Sequential)]
    private struct ScreenPoint { public int X, Y; }

    // The state the preview checks' helpers share, passed by reference.
    private struct CheckState { public int checks; }
    private struct HotkeyScope { public string[] keys; }
    private struct CompletionScope { public List<string> checks; }
    private struct StoryScope { public List<string> checks; public string hold; }
    private struct LanguageScope { public int checks; }
    private struct PortraitScope { public int checks; }
    private struct HotkeyPreviewScope { public int checks; }
    private struct DiagnosticScope { public int checks; }
    private struct ScrollScope { public int checks; }
    private struct ShareScope { public int checks; }
    private struct RequirementScope { public bool allMet; public StackPanel items; }
    private struct StatsScope { public Canvas canvas; public JsonNode stats; public Brush blue, secondary, line; }
    private struct MemoryStatsCanvas { public Canvas canvas; public JsonNode stats; public Brush blue, secondary, line; }
    private struct HotkeyPreviewSmoke { public int checks; }
    private struct DiagnosticSmoke { public int checks; }
    private struct HotkeySmoke { public int checks; }
    private struct ResumeAccountSmoke { public int checks; }
    private struct DevicePairingSmoke { public int checks; }
}
