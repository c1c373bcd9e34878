// Code moved out of the build from src/MainWindow.7.xaml.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{
    /// <summary>
    /// Read-only views over the shared `state` JSON that answer onboarding and device-link
    /// questions. Each one pulls a single field through `Text` or `Flag`, and most read from the
    /// `q_settings.ble` node.
    /// </summary>
    private bool NeedsOnboarding => Text(state, "app_state", "") == "needs_onboarding";

    private JsonNode? QBle => ((state?["q_settings"] as JsonObject)?["ble"] as JsonNode);
    /// <summary>
    /// `true` is passed as the fallback here, unlike the other flags, so the recorder reads as
    /// available when the ble node or its field is absent.
    /// </summary>
    private bool QRecorderAvailable => Flag(QBle, "available", true);
    private string QBleLink => Text(QBle, "connection_state", "unknown");
    private bool QBlePaired => Flag(QBle, "paired");
    private bool QBleReady => Flag(QBle, "ready");
    private string QInstalledVersion => Text(QBle, "installed_device_version", "unknown");
    private bool QRepairBoot => Flag(QBle, "repair_boot");
    /// <summary>
    /// Read from the top-level `developer` node rather than from the ble node.
    /// </summary>
    private bool QDeveloper => Flag(state?["developer"], "enabled");
    private bool QFirmwareOngoing => Flag(QBle, "firmware_updating");
}
