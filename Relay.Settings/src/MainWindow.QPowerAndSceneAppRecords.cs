/*
 * Holds two small records used by the settings window: `QPower`, the per-device charging result
 * built by `QChargingState`, and `SceneApp`, one app's identifiers and logo with a display name
 * that is localized when a key is present.
 */
using System.Globalization;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Dispatching;
using WinRT.Interop;
using System.Runtime.InteropServices;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    // MARK: Playbook demos
    private sealed partial class PlaybookDemo : IDisposable
    {
    }

    /// <summary>
    /// Each flag says whether that part is charging; `External` and `GripToCore` describe where the
    /// Core's supply comes from.
    /// </summary>
    private readonly record struct QPower(bool Core, bool Grip, bool Stand, bool Dock, bool External, bool GripToCore)
    {
        /// <summary>
        /// Target 1 maps to Core, 2 to Grip and 3 to Stand; any other target reads as not charging.
        /// </summary>
        public bool Charging(int target) => target switch { 1 => Core, 2 => Grip, 3 => Stand, _ => false };
    }

    private sealed record SceneApp(string Name, string? NameKey, string[] Processes,
        string[] Executables, string Package, string Aumid, string[] Mac, string Logo)
    {
        /// <summary>
        /// A `NameKey` takes precedence and is localized; the plain `Name` is used only when the
        /// key is null.
        /// </summary>
        public string DisplayName => NameKey is null ? Name : L10n.T(NameKey);
    }
}
