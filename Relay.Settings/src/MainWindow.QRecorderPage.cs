/*
 * Builds the Relay Q settings page and its usage rows, and works out charging state from the
 * device's BLE status. `QRecorder` chooses what to show in priority order: repair mode, then an
 * ongoing firmware transfer, the developer page, the pairing guide for unpaired or non-home views,
 * and finally the resident page for a paired device. `QChargingState` reads grip power flag bits,
 * the charge cause, accessory records and battery levels from `QBle`. It combines them into a
 * `QPower`, which the power subtitles and the resident card read. `QOnlineAccessory` and
 * `QBatteryPercent` are the lookups it relies on; they return null for missing or invalid data.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Dispatching;
using Windows.ApplicationModel.DataTransfer;
using Windows.Media.Core;
using Windows.Media.Devices;
using Windows.Media.Playback;
using Windows.Storage;
namespace Relay.Settings;

public partial class MainWindow : Window
{
    /// <summary>Q mirrors the phone app's root pages.</summary>
    private void QRecorder()
    {
        // Nothing is built when the recorder is unavailable, so the page stays empty.
        if (!QRecorderAvailable) return;
        // Repair boot takes precedence over every other view; developer and diagnostics views are
        // left so that repair mode hides them.
        if (QRepairBoot)
        {
            if (qView is QView.Developer or QView.Diagnostics) ChangeQView(QView.Home);
            QRepairPage();
            return;
        }
        // An ongoing transfer forces the firmware view unless the user dismissed it or is already
        // in a developer firmware view.
        if (QFirmwareOngoing && !qFirmwareDismissed && qView is not (QView.DeveloperFirmware or QView.DeveloperFirmwareHistory))
            ChangeQView(QView.Firmware);
        // Once the native updater reports a finished stage, a fresh update may
        // raise the prompt again without reopening the settings window.
        if (!QFirmwareOngoing) qFirmwareDismissed = false;
        // The firmware view stays open unless `firmware_phase` reads 9 and the update was followed
        // or submitted here; in that case it returns to Home.
        if (qView == QView.Firmware)
        {
            if (Count(QBle, "firmware_phase") != 9 || (!qFirmwareFollowed && !qFirmwareSubmitted))
                QFirmwareSection(true);
            else
                ChangeQView(QView.Home);
            return;
        }
        if (qView == QView.Developer)
        {
            if (QDeveloper && QBlePaired) QDeveloperPage();
            else ChangeQView(QView.Home);
            return;
        }
        // Any unpaired state, or any view other than Home, is handled by the guide flow instead of
        // the resident page.
        if (!QBlePaired || qView != QView.Home)
        {
            QSettingsGuide();
            return;
        }
        Page.Margin = new Thickness(36, 4, 36, 16);
        Page.Spacing = 22;
        Page.Children.Add(QResidentCard());
        // BLE pairing, configuration recovery, usage, and firmware stay in this
        // page; firmware history remains at its existing nested destination.
        foreach (var row in QCorePairingRecoveryRows()) Page.Children.Add(row);
        Section(L10n.T("settings.relayQ.section.usage"), QUsageRows().ToArray());
        Section(QT("settings.relayQ.section.firmware"), QResidentFirmwareRow(), QFirmwareHistoryButton());
        QHelpSection();
        // The paired address is captured when the page is built. Confirming unpairs only if the
        // address is still the same, so a device change before confirmation sends nothing.
        var address = Text(QBle, "paired_address");
        // The note depends on `sync_local_pending`. Above 0 it warns about unsynced data. When it
        // is missing, read as −1, a positive `pending` count adds the pending note instead. The
        // bond note is always appended.
        Task ConfirmForgetAsync() => ConfirmAsync(L10n.T("settings.relayQ.unpair.confirm.title"),
            ((QBle?["sync_local_pending"]?.GetValue<int>() ?? -1) > 0
                ? L10n.Platformize(L10n.T("win.q.v4.unpair.confirm.message")) + "\n"
                : ((QBle?["sync_local_pending"]?.GetValue<int>() ?? -1) < 0 && Count(QBle, "pending") > 0 ? L10n.T("win.q.repair.confirm.pending") + "\n" : "")) + L10n.T("win.q.platform.v4.bondNote"),
            L10n.T("settings.relayQ.unpair.confirm.action"), () => address == Text(QBle, "paired_address", "") ? CommandAsync("q_unpair", id: address) : Task.CompletedTask);
        Task OpenDeveloperAsync()
        {
            ShowQView(QView.Developer);
            return Task.CompletedTask;
        }
        var clear = Button(L10n.T("settings.relayQ.unpair.row.action"), ConfirmForgetAsync);
        clear.Foreground = ThemeBrush("RelayDangerBrush");
        // Forgetting the device is blocked while the app is busy or a firmware update is running.
        clear.IsEnabled = !Flag(state, "busy") && !QFirmwareOngoing;
        clear.Background = null;
        clear.BorderThickness = new Thickness(0);
        clear.HorizontalAlignment = HorizontalAlignment.Left;
        clear.Padding = new Thickness(2, 8, 8, 8);
        var clearLabels = Stack(
            Label(QT("settings.relayQ.unpair.row.action")),
            Label(QT("settings.relayQ.unpair.row.caption"), 12, true));
        ((TextBlock)clearLabels.Children[0]).Foreground = ThemeBrush("RelayDangerBrush");
        // The two-line label stack replaces the plain text the button was created with, adding the
        // caption under the danger-colored title.
        clear.Content = clearLabels;
        Page.Children.Add(clear);
        if (QDeveloper) Page.Children.Add(QDisclosure(QT("settings.relayQ.section.developer"), OpenDeveloperAsync));
    }

    /// <summary>Two-choice Q button mode row (toggle vs push-to-talk).</summary>
    private UIElement QButtonModeRow()
    {
        // The mode cannot change while the app is busy, the device is streaming or practice is
        // listening.
        var busy = Flag(state, "busy") || Flag(QBle, "streaming") || qPracticeListening;
        var mode = new RelayPicker(ThemeBrush) { MaxWidth = 200, IsEnabled = !busy };
        mode.SetOptions([new Choice("toggle", L10n.T("settings.relayQ.buttonMode.toggle")),
            new Choice("ptt", L10n.T("settings.relayQ.buttonMode.ptt"))]);
        // A missing setting is shown as push-to-talk.
        var current = Text(Config, "q_button_mode", "ptt");
        mode.Selected = mode.Options.FirstOrDefault(option => option.Id == current);
        mode.SelectionChanged += async (_, _) =>
        {
            // Changes made while `hydrating`, or ones that match the stored mode, send no command,
            // so filling in the picker programmatically does not echo back.
            if (!hydrating && mode.Selected is { } choice && choice.Id != Text(Config, "q_button_mode"))
                await CommandAsync("q_button_mode", "mode", JsonValue.Create(choice.Id));
        };
        AutomationProperties.SetName(mode, L10n.T("settings.relayQ.buttonMode.title"));
        return Row(L10n.T("settings.relayQ.buttonMode.title"), "", mode);
    }

    private List<UIElement> QUsageRows()
    {
        var rows = new List<UIElement> { QButtonModeRow() };
        rows.Add(Toggle("q_double_click_send", L10n.T("settings.relayQ.doubleClickSend.title"), L10n.T("settings.relayQ.doubleClickSend.short"), true));
        // The send-key picker appears only while double-click send is on.
        if (Flag(Config, "q_double_click_send"))
        {
            rows.Add(Picker("q_send_key", L10n.T("settings.relayQ.doubleClickSend.key.title"), "",
                new Choice("enter", L10n.T("win.shell.key.enter")),
                new Choice("ctrl_enter", L10n.T("win.shell.key.ctrlEnter"))));
        }
        return rows;
    }

    private QPower QChargingState()
    {
        // When BLE is not ready, every flag is false.
        if (!QBleReady) return default;
        var grip = QOnlineAccessory(1);
        var gripFlags = Count(QBle, "grip_power_flags");
        var attachedPhysicalGrip = Flag(QBle, "physical_grip_attached");
        // Bit 8 of the grip flags also counts as docked, bits 0x04 or 0x08 count as grip charging,
        // and a bit 0x02 or an online grip links the grip to the Core.
        var docked = Flag(QBle, "docked") || (gripFlags & 8) != 0;
        var gripCharging = (gripFlags & 0x0c) != 0;
        // A grip that is not explicitly charging counts only when the grip bits are set and its
        // battery is not 100; a missing battery passes this test.
        var gripAccessoryCharging = grip != null &&
            (Flag(grip, "charging") || (gripCharging && QBatteryPercent(grip) is not 100));
        // Confirmed Q 1.1.1 diagnostics keep the online grip's local
        // charge-driver cause whenever the firmware battery already reads 100%.
        // Those cases are not active charging; genuine active causes retain
        // their non-100% battery guard via the corresponding live flag.
        var gripGroundCharging = attachedPhysicalGrip && (gripFlags & 0x01) != 0 &&
            Count(QBle, "grip_charge_cause") != 0x04;
        // Supply from external power or the grounded grip counts only while the Core battery is
        // not 100; for example, flags 1, cause 3 and 84% count as charging.
        var coreCharging = Flag(QBle, "charging") ||
            ((Flag(QBle, "external_power") || gripGroundCharging) && QBatteryPercent(QBle) is not 100);
        var anyCharging = docked || gripCharging || gripAccessoryCharging;
        // The grip is treated as the supply only when the Core charges and no dock or accessory
        // charging is seen.
        var gripToCore = coreCharging && !anyCharging && attachedPhysicalGrip && ((gripFlags & 0x02) != 0 || grip != null);
        // `External` is true for any dock or accessory charging, or for Core charging that does
        // not come from the grip.
        return new QPower(coreCharging, gripAccessoryCharging, Flag(QOnlineAccessory(2), "charging"),
            docked, anyCharging || (coreCharging && !gripToCore), gripToCore);
    }

    private JsonNode? QOnlineAccessory(int remoteType)
    {
        // Returns the first accessory of that type that is both bound and connected, or null if
        // none is or the list is missing.
        if (QBle?["accessories"] is not JsonArray accessories) return null;
        return accessories.FirstOrDefault(item =>
            Count(item, "remote_type") == remoteType && Flag(item, "bound") && Flag(item, "connected"));
    }

    private static long? QBatteryPercent(JsonNode? record)
    {
        if (record?["battery"] is not JsonValue value) return null;
        // Accepts a long or int value; anything else becomes −1 and is rejected by the range test.
        var percent = value.TryGetValue<long>(out var longValue) ? longValue
            : value.TryGetValue<int>(out var intValue) ? intValue : -1;
        // Only 0–100 is kept, so for example 120 or −1 yields null.
        return percent is >= 0 and <= 100 ? percent : null;
    }

    /// <summary>
    /// Any tab not listed maps to the diagnostics title.
    /// </summary>
    private static string QDevTitle(QDevTab tab) => QT(tab switch
    {
        QDevTab.Device => "settings.relayQ.dev.device",
        QDevTab.Firmware => "settings.relayQ.section.firmware",
        QDevTab.Sync => "settings.relayQ.dev.sync",
        QDevTab.Recording => "settings.relayQ.dev.recording",
        QDevTab.Stand => "settings.relayQ.standPairing.title",
        _ => "settings.relayQ.dev.diagnostics"
    });

    /// <summary>
    /// Joins the JSON of the developer-key values with "|", and gives an empty string when `QBle`
    /// is not an object.
    /// </summary>
    private string QDeveloperData() => QBle is not JsonObject values ? ""
        : string.Join("|", values.Where(item => IsDeveloperKey(item.Key))
            .Select(item => item.Value?.ToJsonString()));
}
