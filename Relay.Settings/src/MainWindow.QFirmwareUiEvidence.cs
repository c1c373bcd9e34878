/*
 * Drives the firmware section through a fixed series of device states in three languages, then in
 * dark theme and in a narrow window, and checks which status text and controls appear each time.
 * It runs only in isolated preview with no engine. It works on a deep copy of the window state
 * that is restored afterwards, and turns on the account and lab flags the section needs.
 * GenerateAsync is given a prepared state and an artifact name, Assert receives each condition
 * with a description, and the count from checks is written to firmware-checks.log at the end.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Windows.Foundation;
using Windows.Graphics;
using Windows.UI;
using Windows.UI.ViewManagement;
using WinRT.Interop;
using Webview2 = Microsoft.Web.WebView2.Core;
using XamlBrush = Microsoft.UI.Xaml.Media.Brush;
using XamlDispatcherQueueHandler = Microsoft.UI.Dispatching.DispatcherQueueHandler;

namespace Relay.Settings;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Changes language, sidebar, theme and window size along the way; the finally block puts back
    /// only the state.
    /// </summary>
    async Task GenerateQFirmwareUiEvidenceAsync(string directory)
    {
        // Refuses to run outside preview or with an engine present, because the method overwrites
        // state.
        if (!preview || engine != null) throw new InvalidOperationException("Firmware preview must be isolated.");
        // Deep clone, so later writes to state, including relayQ replacements, leave the saved
        // copy untouched.
        var original = state.DeepClone().AsObject();
        state["account"]!["internal"] = true;
        state["config"]!["lab_relay_q"] = true;
        // The third harness member is not used here.
        var (Assert, GenerateAsync, _, checks) = QFirmwareUiHarness(directory);
        try
        {
            var languages = new[] { "zh-Hans", "en", "ja" };
            foreach (var language in languages)
            {
                L10n.SetLanguage(language);
                // The sidebar is cleared and rebuilt after each language switch so its labels
                // follow the new language.
                SidebarItems.Children.Clear();
                sidebarButtons.Clear();
                BuildSidebar();
                // Options start collapsed for each language; they are opened for the failure cases
                // and closed again before the low-power case.
                qFirmwareOptionsExpanded = false;
                await GenerateAsync(QFirmwareState(0, 0, false, false, 0), $"firmware-disconnected-{language}");
                Assert(QFirmwareStatus() == QFirmwareCopy("connectionRequired"), $"disconnected does not claim ready {language}");
                Assert(PreviewElement(Page, "QFirmwareCheck") is Button { IsEnabled: false }, $"disconnected cannot start {language}");
                Assert(QFirmwareBatteryText(1) == "—" && QFirmwareBatteryText(2) == "—", $"disconnected readings hidden {language}");
                await GenerateAsync(QFirmwareState(0, 0, true, false, 0), $"firmware-ready-{language}");
                Assert((PreviewElement(Page, "QFirmwareDevices") as Grid)?.Children.Count == 3, $"three device cards {language}");
                Assert(QFirmwareBatteryText(1) == "81%" && QFirmwareBatteryText(2) == "63%" && QFirmwareBatteryText(3) == "45%", $"distinct device batteries {language}");
                // These accessory cases assign relayQ directly and check battery text without
                // generating an artifact; an unbound grip-type accessory and a bound one of remote
                // type 0 must both hide the second battery.
                var bound = QFirmwareState(0, 0, true, false, 0);
                bound["accessories"] = new JsonArray(new JsonObject { ["stand"] = false, ["remote_type"] = 1, ["connected"] = true, ["bound"] = false, ["battery"] = 63 });
                state["relayQ"] = bound;
                Assert(QFirmwareBatteryText(2) == "—", $"unbound accessory battery hidden like Mac {language}");
                var unknown = QFirmwareState(0, 0, true, false, 0);
                unknown["accessories"] = new JsonArray(new JsonObject { ["stand"] = false, ["remote_type"] = 0, ["connected"] = true, ["bound"] = true, ["battery"] = 63 });
                state["relayQ"] = unknown;
                Assert(QFirmwareBatteryText(2) == "—", $"unknown accessory type is not the grip like Mac {language}");
                // A plain ready state is restored before checking the check button and the absence
                // of a transfer bar.
                state["relayQ"] = QFirmwareState(0, 0, true, false, 0);
                Assert(PreviewElement(Page, "QFirmwareCheck") is Button { IsEnabled: true }, $"ready can check {language}");
                Assert(PreviewElement(Page, "QFirmwareTransferProgress") == null, $"no empty progress {language}");
                var offer = QFirmwareState(0, 0, true, false, 0);
                offer["firmware_version"] = "1.0.5";
                await GenerateAsync(offer, $"firmware-offer-{language}");
                Assert(PreviewElement(Page, "QFirmwareInstall") is Button { IsEnabled: true }, $"update offer has primary install {language}");
                // The transfer state must yield a determinate bar at exactly 40, the floored
                // percent the section computes.
                await GenerateAsync(QFirmwareState(2, 3, true, true, 0), $"firmware-transfer-{language}");
                Assert(PreviewElement(Page, "QFirmwareTransferProgress") is ProgressBar { Value: 40 }, $"actual transfer progress {language}");
                Assert(PreviewElement(Page, "QFirmwareTarget1") is Button { IsEnabled: false }, $"active transfer locks target {language}");
                Assert(PreviewElement(Page, "QFirmwarePause") is Button && PreviewElement(Page, "QFirmwareCancel") is Button, $"active transfer can pause or cancel {language}");
                await GenerateAsync(QFirmwareState(3, 4, true, true, 0), $"firmware-verifying-{language}");
                // Verifying must drop the determinate bar, so a full transfer is not shown as
                // completion.
                Assert(QFirmwareStatus() == QFirmwareCopy("status.verifying") && PreviewElement(Page, "QFirmwareTransferProgress") == null, $"100 percent transfer is not completion {language}");
                Assert(PreviewElement(Page, "QFirmwarePause") is Button && PreviewElement(Page, "QFirmwareCancel") is Button, $"uncommitted verification can pause or cancel {language}");
                // Expects the pending copy that the section gives phase 5 with error 39, with
                // resume disabled and neither pause nor cancel present.
                await GenerateAsync(QFirmwareState(5, 7, false, true, 39), $"firmware-pending-{language}");
                Assert(QFirmwareStatus() == QFirmwareCopy("status.pending"), $"pending result remains pending {language}");
                Assert(PreviewElement(Page, "QFirmwareResume") is Button { IsEnabled: false }, $"offline confirmation waits for reconnect {language}");
                Assert(PreviewElement(Page, "QFirmwarePause") == null && PreviewElement(Page, "QFirmwareCancel") == null, $"pending commit never offers ineffective pause or cancel {language}");
                qFirmwareOptionsExpanded = true;
                // The failure cases tell apart which of resume, cancel and the open-package button
                // each state allows; open is the button enabled by canInstall.
                await GenerateAsync(QFirmwareState(8, 5, true, true, 23), $"firmware-failed-protected-{language}");
                Assert(QFirmwareStatus() == QFirmwareCopy("status.failed"), $"failure stays visible while commit is uncertain {language}");
                Assert(PreviewElement(Page, "QFirmwarePause") == null && PreviewElement(Page, "QFirmwareCancel") == null, $"protected failure only offers recovery {language}");
                Assert(PreviewElement(Page, "QFirmwareResume") is Button { IsEnabled: true } && PreviewElement(Page, "QFirmwareOpen") is Button { IsEnabled: false }, $"protected failure can recover but cannot replace package {language}");
                await GenerateAsync(QFirmwareState(8, 11, true, false, 23), $"firmware-failed-terminal-{language}");
                Assert(PreviewElement(Page, "QFirmwareCancel") is Button && PreviewElement(Page, "QFirmwarePause") == null, $"uncommitted terminal failure can cancel its local session {language}");
                Assert(PreviewElement(Page, "QFirmwareResume") == null, $"uncommitted failed task does not offer ineffective resume {language}");
                Assert(PreviewElement(Page, "QFirmwareOpen") is Button { IsEnabled: true } && PreviewElement(Page, "QFirmwareTarget1") is Button { IsEnabled: true }, $"terminal failure unlocks package and target selection {language}");
                await GenerateAsync(QFirmwareState(8, 8, true, true, 17), $"firmware-failed-confirmation-{language}");
                Assert(PreviewElement(Page, "QFirmwareResume") is Button { IsEnabled: true } && PreviewElement(Page, "QFirmwareOpen") is Button { IsEnabled: false }, $"unverified confirmation can recover without replacing package {language}");
                Assert(PreviewElement(Page, "QFirmwarePause") == null && PreviewElement(Page, "QFirmwareCancel") == null, $"unverified confirmation cannot pause or cancel installation {language}");
                await GenerateAsync(QFirmwareState(8, 5, true, false, 23), $"firmware-failed-uncommitted-{language}");
                Assert(PreviewElement(Page, "QFirmwareCancel") is Button && PreviewElement(Page, "QFirmwarePause") == null, $"definite precommit failure can cancel but cannot pause {language}");
                Assert(PreviewElement(Page, "QFirmwareOpen") is Button { IsEnabled: true } && PreviewElement(Page, "QFirmwareResume") is Button { IsEnabled: true }, $"definite precommit failure allows recovery or package selection {language}");
                await GenerateAsync(QFirmwareState(5, 5, true, true, 39), $"firmware-pending-connected-{language}");
                Assert(QFirmwareStatus() == QFirmwareCopy("status.pending") && PreviewElement(Page, "QFirmwareResume") is Button { IsEnabled: true }, $"connected unknown result can resume confirmation {language}");
                Assert(PreviewElement(Page, "QFirmwarePause") == null && PreviewElement(Page, "QFirmwareCancel") == null && PreviewElement(Page, "QFirmwareOpen") is Button { IsEnabled: false }, $"unknown result keeps installation controls locked {language}");
                await GenerateAsync(QFirmwareState(4, 5, true, true, 0), $"firmware-recovering-confirmation-{language}");
                Assert(QFirmwareStatus() == QFirmwareCopy("status.restarting") && PreviewElement(Page, "QFirmwareWorking") is ProgressBar, $"recovery is confirming the reboot rather than transferring {language}");
                Assert(PreviewElement(Page, "QFirmwarePause") == null && PreviewElement(Page, "QFirmwareCancel") == null, $"confirmation recovery never exposes transfer controls {language}");
                await GenerateAsync(QFirmwareState(9, 10, true, false, 0), $"firmware-cancelled-{language}");
                Assert(QFirmwareStatus() == QFirmwareCopy("status.cancelled") && PreviewElement(Page, "QFirmwareOpen") is Button { IsEnabled: true }, $"cancelled update permits a new package without restarting app {language}");
                Assert(PreviewElement(Page, "QFirmwareTarget1") is Button { IsEnabled: true } && PreviewElement(Page, "QFirmwarePause") == null && PreviewElement(Page, "QFirmwareCancel") == null, $"cancelled update releases target and hides stale controls {language}");
                qFirmwareOptionsExpanded = false;
                // Low power must show its own copy, which the section ranks above the plain phase
                // text.
                await GenerateAsync(QFirmwareState(6, 9, true, false, 13), $"firmware-low-power-{language}");
                Assert(QFirmwareStatus() == L10n.T("settings.firmware.lowPower"), $"low battery requirement remains visible {language}");
                Assert(PreviewElement(Page, "QFirmwareTarget3") is Button { IsEnabled: false }, $"paused transfer locks target {language}");
                await GenerateAsync(QFirmwareState(7, 8, true, false, 0), $"firmware-complete-{language}");
                Assert(QFirmwareStatus() == QFirmwareCopy("status.confirmed"), $"only confirmed phase completes {language}");
            }
            L10n.SetLanguage("zh-Hans");
            SidebarItems.Children.Clear();
            sidebarButtons.Clear();
            BuildSidebar();
            qFirmwareOptionsExpanded = true;
            await GenerateAsync(QFirmwareState(0, 0, true, false, 0), "firmware-options-zh-Hans");
            // Checks that qFirmwareOptionsExpanded reopens the expander on a fresh render.
            Assert(PreviewElement(Page, "QFirmwareOptions") is Expander { IsExpanded: true }, "advanced options remain open across refresh");
            qFirmwareOptionsExpanded = false;
            Root.RequestedTheme = ElementTheme.Dark;
            // Short delays let the theme change and the resize take effect before the next
            // capture.
            await Task.Delay(200);
            await GenerateAsync(QFirmwareState(2, 3, true, true, 0), "firmware-transfer-dark");
            Assert(PreviewElement(Page, "QFirmwareTransferProgress") is ProgressBar, "dark theme retains OTA page");
            Root.RequestedTheme = ElementTheme.Light;
            await Task.Delay(200);
            AppWindow.Resize(new SizeInt32(650, 900));
            await Task.Delay(100);
            await GenerateAsync(QFirmwareState(0, 0, true, false, 0), "firmware-ready-narrow");
            // In the 650-pixel-wide window, the third device card must sit in grid row 2 rather
            // than beside the others.
            Assert(Grid.GetRow((FrameworkElement)((Grid)PreviewElement(Page, "QFirmwareDevices")!).Children[2]) == 2, "narrow layout stacks device cards");
            // Written only after the whole sequence finishes without throwing.
            File.WriteAllText(Path.Combine(directory, "firmware-checks.log"), $"PASS {checks()} firmware UI checks\n");
        }
        finally
        {
            // Restores the saved state even when a step throws.
            state = original;
        }
    }
}
