namespace Relay.Settings;

public sealed partial class MainWindow
{
    // ── Q-device firmware copy ──

    // Localized firmware text under the "settings.relayQ.firmware." key prefix.
    static string QFirmwareCopy(string key) => L10n.T("settings.relayQ.firmware." + key);

    static string QFirmwareDeviceName(int target) => target switch
    {
        3 => QFirmwareCopy("device.stand"),
        2 => QFirmwareCopy("device.grip"),
        _ => QFirmwareCopy("device.core"),
    };
}
