/*
 * Self-test for the Relay Q firmware screens that runs only in an isolated preview, drives the
 * page through many firmware states and records each outcome with the harness's Check delegate. It
 * snapshots the window state, selection and command-capture hook, seeds the state with version and
 * flags, then repeats a set of page checks in three languages. It goes on to theme and
 * narrow-window layouts, the commands sent when entering the firmware page, and the focused
 * full-window update flow, saving launch previews along the way. Most steps mutate a payload, put
 * it into state or pass it to Refresh, re-render and then inspect named elements. A log line with
 * the check count is written at the end, and the finally block swaps the saved state back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace Relay.Settings
{
    public sealed partial class MainWindow : Window
    {
        private async Task VerifyQFirmwarePreviewAsync(string directory)
        {
            // The test rewrites the window state and swaps the command hook, so it refuses to run
            // outside preview mode or while an engine is attached.
            if (!preview || engine != null) throw new InvalidOperationException("Firmware preview must be isolated.");
            // A deep clone keeps the saved copy independent of every edit below; the finally block
            // puts it back.
            var saved = state.DeepClone().AsObject();
            var savedSelected = selected;
            var savedCapture = previewCommandCapture;
            // ToString(3) keeps three components, e.g. "1.2.3".
            state["version"] = typeof(MainWindow).Assembly.GetName().Version?.ToString(3);
            // These flags are set only in the working state and vanish when the saved clone is
            // restored.
            state["account"]!["internal"] = true;
            state["config"]!["lab_relay_q"] = true;
            state["config"]!["lab_relay_q_dev"] = true;
            state["config"]!["q_entry_seen"] = true;
            // The third harness item is unused; checks is read only at the end to report how many
            // checks ran.
            var (Check, Refresh, _, checks) = QFirmwareUiHarness(directory);
            // Digests are 64 hex characters, the length of a SHA-256 hex string; both releases
            // share version 1.0.4, so the check proves notes are chosen by digest alone and that
            // an unmatched digest gives "".
            var exactDigest = new string('a', 64);
            var releases = new JsonArray(new JsonObject
            {
                ["version"] = "1.0.4",
                ["package_sha256"] = new string('b', 64),
                ["notes"] = "Other build"
            }, new JsonObject
            {
                ["version"] = "1.0.4",
                ["package_sha256"] = exactDigest,
                ["notes"] = "Exact build"
            });
            Check(QExactPackageNotes(releases, exactDigest) == "Exact build" &&
                QExactPackageNotes(releases, new string('c', 64)) == "",
                "local release notes require an exact package digest");
            try
            {
                // Expected strings come from QFirmwareCopy or L10n after the language switch, so
                // each comparison is made in the language under test.
                foreach (var language in new[] { "zh-Hans", "en", "ja" })
                {
                    L10n.SetLanguage(language);
                    // The sidebar is cleared and rebuilt so its labels follow the newly set
                    // language.
                    SidebarItems.Children.Clear();
                    sidebarButtons.Clear();
                    BuildSidebar();
                    // Options are collapsed so every pass starts from the same layout; the
                    // persistence of an open expander is checked separately after the loop.
                    qFirmwareOptionsExpanded = false;

                    // The scenario name carries the language suffix, so each pass uses distinct
                    // names.
                    await Refresh(UpdatePayload(0, 0, false, false, 0, false, 0, 7, 7, 3, 3), "firmware-disconnected-" + language);
                    Check(DisplayedFirmwareStatus() == QFirmwareCopy("connectionRequired"),
                        "disconnected does not claim ready " + language);
                    var disconnectedCheck = PreviewElement(Page, "QFirmwareCheck") as Button;
                    Check(disconnectedCheck != null && !disconnectedCheck.IsEnabled,
                        "disconnected cannot start " + language);
                    Check(((TextBlock)PreviewElement(Page, "QFirmwareComponentVersion1")).Text == QFirmwareCopy("componentVersionOffline"),
                        "disconnected Core does not display a stale version " + language);

                    await Refresh(UpdatePayload(0, 0, true, false, 0, false, 0, 7, 7, 3, 3), "firmware-ready-" + language);
                    var history = PreviewElement(Page, "QFirmwareHistory") as Button;
                    Check(history != null && history.IsEnabled && (string)history.Content == L10n.T("settings.relayQ.firmware.history"),
                        "release history is available with no offered firmware " + language);
                    Check(PreviewElement(Page, "QFirmwareDevices") == null &&
                        PreviewElement(Page, "QFirmwareTarget1") == null,
                        "one system update entry, no per-device selector " + language);
                    var check = PreviewElement(Page, "QFirmwareCheck") as Button;
                    Check(check != null && check.IsEnabled,
                        "ready can check " + language);
                    Check(((TextBlock)PreviewElement(Page, "QFirmwareComponentVersion1")).Text == "1.0.4" &&
                        ((TextBlock)PreviewElement(Page, "QFirmwareComponentVersion2")).Text == "1.0.2",
                        "debug versions use independent device readings, not the system version " + language);
                    Check(((TextBlock)PreviewElement(Page, "QFirmwareComponentVersion3")).Text == QFirmwareCopy("componentVersionOffline"),
                        "offline Stand does not present a stale value as current " + language);

                    // One payload is reused: the second accessory is marked connected, and later
                    // the Stand version is blanked to expect the "unknown" text rather than
                    // another version.
                    var stalePackage = UpdatePayload(0, 0, true, false, 0, false, 0, 4, 4, 3, 3);
                    stalePackage["accessories"]![1]!["connected"] = true;
                    await Refresh(stalePackage, "firmware-component-versions-" + language);
                    Check(((TextBlock)PreviewElement(Page, "QFirmwareComponentVersion2")).Text == "1.0.2" &&
                        ((TextBlock)PreviewElement(Page, "QFirmwareComponentVersion3")).Text == "0.9.7",
                        "Stand-only task still shows all independently read component versions " + language);
                    stalePackage["firmware_stand_version"] = "";
                    await Refresh(stalePackage, "firmware-component-pending-" + language);
                    Check(((TextBlock)PreviewElement(Page, "QFirmwareComponentVersion3")).Text == QFirmwareCopy("componentVersionUnknown"),
                        "missing component reading is not replaced by the offered or task version " + language);

                    var offered = UpdatePayload(0, 0, true, false, 0, false, 0, 7, 7, 3, 3);
                    offered["firmware_version"] = "1.0.6";
                    await Refresh(offered, "firmware-offer-" + language);
                    var install = PreviewElement(Page, "QFirmwareInstall") as Button;
                    Check(install != null && install.IsEnabled,
                        "system offer installs " + language);

                    // This transfer payload must produce a progress bar at exactly 40, plus pause
                    // and cancel buttons.
                    var transfer = UpdatePayload(2, 2, true, true, 0, false, 9, 7, 7, 3, 3);
                    await Refresh(transfer, "firmware-transfer-" + language);
                    var progress = PreviewElement(Page, "QFirmwareTransferProgress") as ProgressBar;
                    Check(progress != null && progress.Value == 40, "upload progress " + language);
                    Check(PreviewElement(Page, "QFirmwarePause") is Button && PreviewElement(Page, "QFirmwareCancel") is Button,
                        "preauthorization upload controls " + language);
                    await Refresh(UpdatePayload(3, 3, true, true), "firmware-verifying-" + language);
                    Check(DisplayedFirmwareStatus() == QFirmwareCopy("status.verifying") &&
                        PreviewElement(Page, "QFirmwarePause") == null,
                        "Core checking is not completion " + language);

                    await Refresh(UpdatePayload(5, 5, true, false, 0, true, 8), "firmware-wait-stand-" + language);
                    Check(DisplayedFirmwareStatus() == QFirmwareCopy("status.waitStand") &&
                        PreviewElement(Page, "QFirmwareResume") == null,
                        "offline Stand continues autonomously " + language);
                    Check(PreviewElement(Page, "QFirmwarePause") == null &&
                        PreviewElement(Page, "QFirmwareCancel") is Button,
                        "actions follow Core authorization " + language);
                    // Two mask variants must still read as waiting for the Stand, while the one at
                    // 267 must not.
                    var standOnly = UpdatePayload(5, 5, true, false, 0, true, 8, 4, 4, 0, 0);
                    await Refresh(standOnly, "firmware-wait-stand-only-" + language);
                    Check(DisplayedFirmwareStatus() == QFirmwareCopy("status.waitStand"),
                        "Stand-only package waits for its unconfirmed member " + language);
                    await Refresh(UpdatePayload(5, 5, true, false, 0, true, 8, 5, 5, 1, 0), "firmware-wait-core-stand-" + language);
                    Check(DisplayedFirmwareStatus() == QFirmwareCopy("status.waitStand"),
                        "Core and Stand package does not wait for omitted Grip " + language);
                    var unknownMask = UpdatePayload(5, 5, true, false, 0, true, 8, 0, 7, 3, 3);
                    await Refresh(unknownMask, "firmware-wait-unknown-mask-" + language);
                    Check(DisplayedFirmwareStatus() != QFirmwareCopy("status.waitStand"),
                        "missing included mask cannot imply Stand-only waiting " + language);
                    await Refresh(UpdatePayload(5, 5, true, false, 40, false), "firmware-wait-dock-" + language);
                    Check(DisplayedFirmwareStatus() == QFirmwareCopy("status.waitDock"),
                        "dock requirement stays visible " + language);
                    await Refresh(UpdatePayload(5, 5, true, false, 41), "firmware-confirm-dock-" + language);
                    Check(DisplayedFirmwareStatus() == QFirmwareCopy("status.confirmDock"),
                        "fresh wired confirmation is distinguished from physical separation " + language);
                    // The same idle object is mutated and refreshed four times: capturing true
                    // expects waitIdle, false expects anything else, pending 1 expects waitIdle
                    // again, and pending 0 with has_status false still expects waitIdle.
                    var idle = UpdatePayload(5, 5, true, false, 45);
                    idle["capturing"] = true;
                    await Refresh(idle, "firmware-wait-idle-" + language);
                    Check(DisplayedFirmwareStatus() == QFirmwareCopy("status.waitIdle"),
                        "recording gate stays visible " + language);
                    idle["capturing"] = false;
                    await Refresh(idle, "firmware-idle-check-" + language);
                    Check(DisplayedFirmwareStatus() != QFirmwareCopy("status.waitIdle"),
                        "an idle probe is not presented as recording " + language);
                    idle["pending"] = 1;
                    await Refresh(idle, "firmware-wait-pending-" + language);
                    Check(DisplayedFirmwareStatus() == QFirmwareCopy("status.waitIdle"),
                        "pending audio still blocks the update " + language);
                    idle["pending"] = 0;
                    idle["has_status"] = false;
                    await Refresh(idle, "firmware-wait-unknown-" + language);
                    Check(DisplayedFirmwareStatus() == QFirmwareCopy("status.waitIdle"),
                        "unavailable Core state keeps the conservative message " + language);
                    await Refresh(UpdatePayload(8, 0, true, false, 46), "firmware-partial-unsupported-" + language);
                    Check(DisplayedFirmwareStatus() == QFirmwareCopy("status.partialUnsupported"),
                        "older Core requires an upgrade before a partial package " + language);
                    // The cancelling message must win over the partial-package message in this
                    // payload.
                    await Refresh(UpdatePayload(5, 5, true, false, 46, false, 8),
                        "firmware-cancelling-over-partial-error-" + language);
                    Check(DisplayedFirmwareStatus() == QFirmwareCopy("status.cancelling"),
                        "pending cancellation retains priority over capability error " + language);
                    await Refresh(UpdatePayload(7, 7, true, false, 0, true),
                        "firmware-complete-" + language);
                    Check(DisplayedFirmwareStatus() == QFirmwareCopy("status.confirmed"),
                        "Core confirmed applicable members " + language);
                }

                // After the loop the language returns to zh-Hans and the sidebar is rebuilt before
                // the remaining checks.
                L10n.SetLanguage("zh-Hans");
                SidebarItems.Children.Clear();
                sidebarButtons.Clear();
                BuildSidebar();
                // With the flag open before the refresh, the rebuilt expander must come back
                // expanded; the flag is closed again right after.
                qFirmwareOptionsExpanded = true;
                await Refresh(UpdatePayload(0, 0, true, false, 0, false), "firmware-options-zh-Hans");
                var options = PreviewElement(Page, "QFirmwareOptions") as Expander;
                Check(options != null && options.IsExpanded,
                    "advanced options remain open across refresh");
                qFirmwareOptionsExpanded = false;

                // Each theme or size change is followed by a short delay before the next refresh
                // or check.
                Root.RequestedTheme = ElementTheme.Dark;
                await Task.Delay(200);
                await Refresh(UpdatePayload(2, 2, true, true), "firmware-transfer-dark");
                Check(PreviewElement(Page, "QFirmwareTransferProgress") is ProgressBar,
                    "dark theme retains OTA page");
                Root.RequestedTheme = ElementTheme.Light;
                await Task.Delay(200);

                var originalSize = AppWindow.Size;
                AppWindow.Resize(new SizeInt32(650, 900));
                await Task.Delay(100);
                await Refresh(UpdatePayload(0, 0, true, false, 0, false), "firmware-ready-narrow");
                Check(PreviewElement(Page, "QFirmwareCheck") is Button,
                    "narrow system layout keeps one entry");

                // The capture hook collects outgoing commands. The count must be 1 after the first
                // entry and stay 1 across render, apply, battery refresh and reselecting the page.
                // It rises to 2 after leaving and returning, then 3 when entering during transfer.
                // It stays 3 when entering offline and after an Apply that brings the connection
                // back.
                var commands = new List<JsonObject>();
                previewCommandCapture = command => commands.Add(command);
                state["relayQ"] = UpdatePayload(0, 0, true, false, 0, false);
                // Starting from "home" makes the following NavigateTo a real page entry.
                selected = "home";
                NavigateTo("relayQ");
                Check(commands.Count == 1 &&
                    Text(commands[0], "action") == "q_firmware_refresh" &&
                    Text(commands[0], "id") == "112233445566",
                    "entering firmware page refreshes the displayed Core once");
                Render();
                Apply(state.DeepClone().AsObject());
                RefreshQBatteryDisplay();
                NavigateTo("relayQ");
                Check(commands.Count == 1,
                    "render, state/battery refresh and selecting the same page do not poll firmware");
                NavigateTo("general");
                NavigateTo("relayQ");
                Check(commands.Count == 2,
                    "leaving and reopening firmware page refreshes once again");
                NavigateTo("general");
                state["relayQ"] = UpdatePayload(2, 2, true, true, 0, false, 9);
                NavigateTo("relayQ");
                // Every captured command so far must be the refresh action, including the one sent
                // mid-transfer.
                Check(commands.Count == 3 && commands.All(command => Text(command, "action") == "q_firmware_refresh"),
                    "opening during transfer uses only the non-destructive refresh command, never inspect/start/resume");
                NavigateTo("general");
                state["relayQ"] = UpdatePayload(0, 0, false, false, 0, false);
                NavigateTo("relayQ");
                Check(commands.Count == 3,
                    "offline page entry does not send a refresh");
                state["relayQ"] = UpdatePayload(0, 0, true, false, 0, false);
                Apply(state.DeepClone().AsObject());
                Check(commands.Count == 3,
                    "connection status refresh leaves reconnect inspection to the engine");
                AppWindow.Resize(originalSize);
                await Task.Delay(140);

                // The focused-flow payload is itself the node placed in state, so later edits to
                // it take effect on the next Render without reassigning.
                var relayQFirmware = UpdatePayload(7, 7, true, false, 0, false);
                relayQFirmware["firmware_version"] = "0.2.6";
                relayQFirmware["firmware_build_version"] = "20261123.102453";
                relayQFirmware["firmware_notes"] = "";
                relayQFirmware["accessories"]![0]!["battery"] = 92;
                state["relayQ"] = relayQFirmware;
                ShowQView(QView.Firmware);
                await Task.Delay(140);
                var triggerButton = PreviewElement(Page, "QFirmwareStart") as Button;
                Check(triggerButton != null && triggerButton.IsEnabled &&
                    PreviewElement(Page, "QFirmwareChecklist") is Border &&
                    SidebarGrid.Visibility == Visibility.Visible,
                    "a new offer owns the page over an older completed task");
                await SaveLaunchPreviewAsync(directory, "focus-ready");
                // Battery 19 must disable the start button; battery 81 with the Grip not attached
                // must disable it too.
                relayQFirmware["battery"] = 19;
                Render();
                triggerButton = PreviewElement(Page, "QFirmwareStart") as Button;
                Check(triggerButton != null && !triggerButton.IsEnabled,
                    "low battery blocks starting a download");
                relayQFirmware["battery"] = 81;
                relayQFirmware["physical_grip_attached"] = false;
                Render();
                triggerButton = PreviewElement(Page, "QFirmwareStart") as Button;
                Check(triggerButton != null && !triggerButton.IsEnabled,
                    "undocked Grip blocks starting");
                // Submitted and expected are set directly; the expected text uses the "version ·
                // Build build" form that the done title is compared against later.
                qFirmwareSubmitted = true;
                qFirmwareExpected = "0.2.6 · Build 20261123.102453";
                relayQFirmware["firmware_fetching"] = true;
                Render();
                Check(DisplayedFirmwareStatus() == Fw("status.downloading") &&
                    SidebarGrid.Visibility == Visibility.Collapsed,
                    "a submitted offer focuses the window during download");
                relayQFirmware["firmware_fetching"] = false;
                ChangeQView(QView.Home);
                // 161792 of 1419213 bytes is 11.4%, so the stage bar must read 11.
                var focusedTransfer = UpdatePayload(2, 2, true, true, 0, false, 9);
                focusedTransfer["firmware_selected_system_version"] = "0.2.6 · Build 20261123.102453";
                focusedTransfer["firmware_received"] = 161792;
                focusedTransfer["firmware_size"] = 1419213;
                state["relayQ"] = focusedTransfer;
                Render();
                await Task.Delay(180);
                // The host and bar are kept so the final-packet check can prove both are updated
                // in place rather than rebuilt.
                var stageHost = qStageHost;
                var stageBar = qFirmwareBar;
                Check(stageBar != null && stageBar.Value == 11 &&
                    SidebarGrid.Visibility == Visibility.Collapsed &&
                    PreviewElement(Page, "QFirmwareSteps") != null &&
                    PreviewElement(Page, "QFirmwareComponentVersions") == null &&
                    PreviewElement(Page, "QFirmwareOptions") == null &&
                    PreviewElement(Page, "QFirmwarePause") is Button &&
                    PreviewElement(Page, "QFirmwareCancel") is Button,
                    "public transfer shows steps, actual percent and allowed controls in LAB");
                await SaveLaunchPreviewAsync(directory, "focus-transfer");

                // Apply receives a cloned state with the received count equal to the size; the bar
                // must reach 100 while the status still reads transferring.
                var lastPacket = state.DeepClone().AsObject();
                lastPacket["relayQ"]!["firmware_received"] = 1419213;
                Apply(lastPacket);
                Check(ReferenceEquals(qFirmwareBar, stageBar) && ReferenceEquals(qStageHost, stageHost) &&
                    stageBar?.Value == 100 && DisplayedFirmwareStatus() == Fw("status.transferring"),
                    "last packet updates in place, without declaring completion");
                state["relayQ"] = UpdatePayload(3, 3, true, true);
                Render();
                Check(DisplayedFirmwareStatus() == Fw("status.verifying"),
                    "verification follows transfer");
                // This state must name the Grip as the member being installed and must hide pause.
                state["relayQ"] = UpdatePayload(4, 6, true, false, 0, true, 0, 7, 7, 3, 2);
                Render();
                Check(DisplayedFirmwareStatus() == Fw("status.installing.grip") &&
                    PreviewElement(Page, "QFirmwarePause") == null,
                    "installation names the member and honors action gates");
                // The restarting status must remain even though this payload lacks the system
                // snapshot.
                state["relayQ"] = UpdatePayload(5, 0, false, false, 0, false);
                Render();
                Check(DisplayedFirmwareStatus() == Fw("status.restarting"),
                    "reboot survives loss of the system snapshot");
                await Task.Delay(200);
                await SaveLaunchPreviewAsync(directory, "focus-restart");
                state["relayQ"] = UpdatePayload(5, 5, true, false, 0, true);
                Render();
                Check(DisplayedFirmwareStatus() == QFirmwareCopy("status.waitStand"),
                    "pending Stand is not completion");
                // The confirmed system version and build match the expected text, so the title
                // must be the done title formatted with "0.2.6 · Build 20261123.102453".
                var confirmedFocus = UpdatePayload(7, 7, true, false, 0, true);
                confirmedFocus["firmware_system_version"] = "0.2.6";
                confirmedFocus["firmware_system_build_version"] = "20261123.102453";
                state["relayQ"] = confirmedFocus;
                Render();
                Check(((TextBlock)PreviewElement(Page, "QFirmwareTitle")).Text ==
                    L10n.F("settings.relayQ.fw.done.title", "0.2.6 · Build 20261123.102453"),
                    "confirmed completion displays installed version");
                await Task.Delay(140);
                await SaveLaunchPreviewAsync(directory, "focus-done");
                // The same confirmed state with 0.2.7 expected must show the failed title instead.
                qFirmwareSubmitted = true;
                qFirmwareExpected = "0.2.7";
                Render();
                Check(((TextBlock)PreviewElement(Page, "QFirmwareTitle")).Text == Fw("failed.title"),
                    "another version cannot complete the requested update");
                ChangeQView(QView.Home);
                foreach (var localizedPreviewLanguage in new[] { "en", "ja" })
                {
                    L10n.SetLanguage(localizedPreviewLanguage);
                    // A fresh clone is attached each time, because a JsonNode can have only one
                    // parent and focusedTransfer must stay unchanged.
                    state["relayQ"] = focusedTransfer.DeepClone();
                    Render();
                    // The localized lead text must not contain "Mac" in either language.
                    Check(DisplayedFirmwareStatus() == Fw("status.transferring") &&
                        !Fw("working.lead").Contains("Mac"),
                        "localized focused screen uses Windows copy in " + localizedPreviewLanguage);
                }
                L10n.SetLanguage("zh-Hans");
                var paused = UpdatePayload(6, 2, true, false, 0, false);
                state["relayQ"] = paused;
                Render();
                Check(PreviewElement(Page, "QFirmwareResume") is Button && PreviewElement(Page, "QFirmwareBack") is Button,
                    "paused task exposes resume and a return to settings");
                // Dismissing the ongoing task and showing Home must bring back the sidebar and the
                // resident card without a resume.
                qFirmwareDismissed = QFirmwareOngoing;
                ShowQView(QView.Home);
                Check(SidebarGrid.Visibility == Visibility.Visible &&
                    PreviewElement(Page, "QResidentCard") is Border,
                    "returning to device settings restores navigation without resuming");
                qFirmwareDismissed = false;
                state["relayQ"] = focusedTransfer.DeepClone();

                AppWindow.Resize(new SizeInt32(650, 900));
                await Task.Delay(150);
                ShowQView(QView.Firmware);
                await Task.Delay(150);
                // In the 650×900 window the stage host must be 180 high and pause must remain
                // available.
                Check(qStageHost != null && qStageHost.Height == 180 &&
                    PreviewElement(Page, "QFirmwarePause") is Button,
                    "narrow window stacks the device below the controls");
                await SaveLaunchPreviewAsync(directory, "focus-narrow");
                AppWindow.Resize(originalSize);

                // Written only when the run reaches this point without an exception; it reports
                // the count from the harness.
                File.WriteAllText(Path.Combine(directory, "firmware-checks.log"), "PASS " + checks() + " firmware UI checks\n");
            }
            finally
            {
                // Only state, selection and the command hook are restored here; language, theme
                // and window size are reset inside the try body.
                state = saved;
                selected = savedSelected;
                previewCommandCapture = savedCapture;
            }
        }
    }
}
