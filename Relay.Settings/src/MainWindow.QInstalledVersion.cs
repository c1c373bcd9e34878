/*
 * Runs a self-check of the trigger-hotkey settings in preview mode and builds the settings pages
 * for two Bluetooth recorder accessories from the shared `state` and `Config` JSON. The hotkey
 * check first feeds key sequences through `HotkeyRecorder`. It then re-renders the general page in
 * each theme for every saved key, opens the picker menu and the custom-chord dialog, and writes
 * screenshots and a pass log into the given directory. The accessory pages read the `ble` and
 * `relayQ` nodes and turn button clicks into `CommandAsync` calls. Each control's enabled state is
 * computed once, from the busy flag at render time.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;

namespace Relay.Settings;

public sealed partial class MainWindow
{

    /// <summary>
    /// The version is empty unless `firmware_system_state` is exactly 7. Otherwise the system
    /// version and build version are combined by `QFirmwareDisplayVersion`.
    /// </summary>
    private string QInstalledVersion =>
        Count(this.QBle, "firmware_system_state") != 7 ? "" :
        QFirmwareDisplayVersion(Text(this.QBle, "firmware_system_version"), Text(this.QBle, "firmware_system_build_version"));
}
