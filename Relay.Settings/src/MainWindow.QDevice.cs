using Microsoft.UI.Xaml.Controls;

namespace Relay.Settings;

public partial class MainWindow
{
    // The relayQ fields the developer page reads (device, firmware, stand, sync, recording and
    // diagnostics tabs); only a change to one of them re-renders that page.
    internal static bool IsDeveloperKey(string key) =>
        key is "paired_address" or "paired_name" or "link" or "readiness" or "has_status" or "capturing"
            or "streaming" or "standby" or "pending" or "acoustic_mode" or "handshake_failure" or "incompatible_reason"
            or "encryption_problem" or "accessories" or "physical_grip_attached" or "device_context" or "safe_mode_status"
            or "storage" or "storage_warning" or "backfill" or "can_prepare_purge" or "stand_pairing" or "offline_log" or "log"
        || key.StartsWith("firmware_", StringComparison.Ordinal) || key.StartsWith("sync_", StringComparison.Ordinal)
        || key.StartsWith("purge_", StringComparison.Ordinal) || key.StartsWith("debug_", StringComparison.Ordinal);

    // Opens the core-pairing recovery prompt for a context and returns the dialog once it shows;
    // its answer is still sent by OfferQCorePairingRecoveryAsync.
    private Task<ContentDialog> StartQCorePairingRecoveryAsync(QCorePairingContext expected) =>
        new CorePairingRecoveryChecks { owner = this }.OpenDialogAsync(expected);

    private static void Click(Button button) => InvokeButton(button);
}
