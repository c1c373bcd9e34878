/*
 * Runs a scripted self-check of the Relay Q screens inside a preview window and writes a pass log
 * to the given directory. It seeds `state` and `Config` with a fixture account and a device
 * `status` object, then routes outgoing commands into a local list through
 * `previewCommandCapture`. Each step changes `status`, `Config` or the onboarding fields, then
 * renders, navigates or applies state. `Check` then asserts the resulting view, controls or
 * captured commands. The steps must run in this order, because each one builds on the state the
 * previous step left behind. The first failed check throws, so the log is written only when every
 * check passes.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.System;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.System;
using Windows.UI;
using Windows.UI.Core;
using WinRT;
using Path = System.IO.Path;
#pragma warning disable CS0612, CS0618

namespace Relay.Settings;

public sealed partial class MainWindow
{
    async Task VerifyQParityAsync(string directory)
    {
        // The checks overwrite `state` and `Config` directly, so this refuses to run unless the
        // window is a preview with no `engine`.
        if (!preview || engine is not null) throw new InvalidOperationException("Relay Q fixture needs an isolated window");
        var commands = new List<JsonObject>(); var checks = new List<string>();
        state["account"] = new JsonObject { ["id"] = "q-fixture", ["logged_in"] = true, ["internal"] = false };
        state["version"] = typeof(MainWindow).Assembly.GetName().Version?.ToString(3);
        // `status` is shared by reference through `state["relayQ"]`, so later steps change it in
        // place and the next `Render` sees the change without reassigning it.
        var status = new JsonObject { ["entry_visible"] = true, ["whitelisted"] = true, ["link"] = "off",
            ["devices"] = new JsonArray() };
        state["relayQ"] = status;
        Config["onboarded"] = true; Config["q_entry_seen"] = false; Config["q_entry_dismissed"] = false;
        Config["q_double_click_send"] = true; Config["q_send_key"] = "enter";
        // Each command is deep-cloned, so the captured record keeps the values it had when it was
        // sent.
        void CaptureCommand(JsonObject command) => commands.Add(command.DeepClone().AsObject());
        int Count(string command) => commands.Count(item => Text(item, "action") == command);
        // The result is recorded before throwing, but the log is written only at the end, so a
        // failure leaves no log and surfaces as the exception carrying the check name.
        void Check(bool ok, string name) { checks.Add((ok ? "PASS" : "FAIL") + " " + name); if (!ok) throw new InvalidOperationException(name); }
        async Task Pause(string name)
        {
            // Pauses only write a named "ready" marker file when `RELAY_Q_WINDOW_PAUSE` is "1";
            // otherwise they return at once without delaying.
            if (Environment.GetEnvironmentVariable("RELAY_Q_WINDOW_PAUSE") == "1")
                await File.WriteAllTextAsync(Path.Combine(directory, name), "ready");
        }
        // Capture must be installed before the first navigation so that the `q_entry_seen` save
        // sent on opening the page is recorded.
        previewCommandCapture = CaptureCommand; selected = "home"; Render();
        Check(QEntryDot, "unpaired eligible account gets discovery");
        // The sidebar entry is expected to hold a `StackPanel` with the artwork `Viewbox` at index
        // 0 and the label at index 1; the casts throw if that layout changes.
        StackPanel sidebarPanel = (StackPanel)((ContentControl)sidebarButtons["relayQ"]).Content;
        Microsoft.UI.Xaml.Shapes.Path sidebarDevice = sidebarPanel.Children[0] is Viewbox art ? art.Child as Microsoft.UI.Xaml.Shapes.Path : null;
        TextBlock sidebarLabel = (TextBlock)sidebarPanel.Children[1];
        Check(sidebarDevice?.Data is not null && sidebarDevice.Stroke == sidebarLabel.Foreground,
            "unselected Relay Q uses the device path in the sidebar text color");
        NavigateTo("relayQ");
        Check(sidebarDevice is not null && sidebarDevice.Stroke is SolidColorBrush whiteStroke && whiteStroke.Color == Microsoft.UI.Colors.White
            && whiteStroke == sidebarLabel.Foreground, "selected Relay Q tints the device path white with its label");
        // `commands[0]` must be the seen-marker save, so no other command may be captured before
        // this navigation.
        Check(Count("save") == 1 && Text(commands[0], "key") == "q_entry_seen" && Count("q_scan") == 0,
            "opening the device page marks it seen and leaves the radio idle");
        // The captured save is not executed, so the seen flag is set by hand to test that the dot
        // disappears.
        Config["q_entry_seen"] = true; Check(!QEntryDot, "discovery is scoped to first visit");
        // Each language is rendered in turn so that, with pauses enabled, every localized opening
        // page can be inspected.
        foreach (string language in new[] { "zh-Hans", "en", "ja" })
        {
            L10n.SetLanguage(language); Render(); await Pause("opening-" + language);
        }
        L10n.SetLanguage("zh-Hans"); Render();
        // The wide size is kept so that it can be restored after the narrow layout is tested.
        SizeInt32 wide = AppWindow.Size;
        // At 650 wide the page must switch to the compact layout, where the illustration moves to
        // grid row 1 and is at most 180 high.
        AppWindow.Resize(new SizeInt32(650, 900));
        await Pause("opening-narrow");
        Grid opening = (Grid)PreviewElement(Page, "QPairingIllustration");
        Check(opening.ActualHeight > 0 && opening.ActualHeight <= 180 && Grid.GetRow(opening) == 1,
            "compact layout puts the pairing illustration below the controls");
        // The delay gives the layout time to settle after the resize before its column and scroll
        // extent are read.
        AppWindow.Resize(wide); await Task.Delay(150);
        Check(!opening.IsHitTestVisible && qStageBrowser is null && Grid.GetColumn(opening) == 1,
            "opening shows native artwork beside the controls without intercepting scroll input");
        Check(PageScroll.ScrollableHeight < 1,
            "a wide opening page has no empty row to scroll");
        // After the theme changes, the page is rebuilt so that the pairing artwork picks up the
        // dark poster image.
        Root.RequestedTheme = ElementTheme.Dark;
        await Task.Delay(100);
        Render();
        await Pause("opening-dark");
        // `Render` rebuilds the page, so the illustration is looked up again instead of reusing
        // the stale reference.
        opening = (Grid)PreviewElement(Page, "QPairingIllustration");
        Image swapped = (Image)((Canvas)opening.Children[0]).Children[0];
        Check(swapped.Source is BitmapImage standingDark && standingDark.UriSource.AbsolutePath.EndsWith("/standing-dark.png"),
            "dark pairing uses the standing poster with the ground shadow");
        Root.RequestedTheme = ElementTheme.Light;
        await Task.Delay(100);
        ShowQView(QView.Pair);
        // With two candidates reported while scanning, the page must send one `q_scan` and must
        // not pair on its own.
        status["link"] = "scanning"; status["scanning"] = true;
        status["devices"] = new JsonArray(QFixtureDevice("000000000001"), QFixtureDevice("000000000002"));
        Render(); await Task.Delay(750);
        Check(Count("q_scan") == 1 && Count("q_pair") == 0, "multiple devices wait for an explicit selection");
        await Pause("pair-multiple");
        var manyDevices = new JsonArray();
        // "D12" zero-pads to twelve digits (7 becomes "000000000007"), matching the fixture device
        // id format.
        for (int device = 1; device <= 20; device++) manyDevices.Add(QFixtureDevice(device.ToString("D12")));
        status["devices"] = manyDevices;
        Render(); await Task.Delay(120);
        opening = (Grid)PreviewElement(Page, "QPairingIllustration");
        Image standing = (Image)((Canvas)opening.Children[0]).Children[0];
        double standingWidth = standing.ActualWidth;
        // The artwork's top is measured relative to the scroll viewer before scrolling, so it can
        // be compared afterwards.
        double artworkTop = opening.TransformToVisual(PageScroll).TransformPoint(new Windows.Foundation.Point(0, 0)).Y;
        Check(Math.Abs(artworkTop - ((FrameworkElement)Page).Margin.Top) < 1, "a long scan list keeps the artwork beside its first rows");
        // Jumps to offset 100 without animation; the last argument disables animation, so the
        // offset is final after the short delay.
        PageScroll.ChangeView(null, 100, null, true); await Task.Delay(120);
        double scrolledTop = opening.TransformToVisual(PageScroll).TransformPoint(new Windows.Foundation.Point(0, 0)).Y;
        // If the artwork scrolls with the list, its top drops by exactly the scroll offset; for
        // example, an offset of 100 moves it from the page margin to margin − 100.
        Check(PageScroll.VerticalOffset > 50 && Math.Abs(artworkTop - scrolledTop - PageScroll.VerticalOffset) < 1
            && standingWidth > 0 && standing.ActualWidth == standingWidth && !opening.IsHitTestVisible && qStageBrowser is null
            && SharePreviewTexts(opening).Contains(QT("settings.relayQGuideV2.hot.fn.hold")),
            "scrolling the scan list moves the standing artwork and its hold cue together without zoom");
        await Pause("pair-scrolled");
        PageScroll.ChangeView(null, 0, null, true);
        // No `Render` is called here; the 1450 ms wait lets the running pairing flow notice the
        // single candidate and send exactly one `q_pair`.
        status["devices"] = new JsonArray(QFixtureDevice("000000000001"));
        await Task.Delay(1450);
        Check(Count("q_pair") == 1 && Text(commands.Last(), "id") == "000000000001" && Flag(commands.Last(), "value"),
            "sole candidate is attempted once with a worker-side count check");
        // After a reported timeout, the pair count must stay at 1, showing that the failure does
        // not trigger a retry.
        status["pairing_failure"] = "timeout"; Render(); await Task.Delay(700);
        Check(Count("q_pair") == 1, "failed pairing does not loop");
        // Leaving the page must send `q_scan_stop` once and clear `qPairRun`.
        NavigateTo("general");
        Check(Count("q_scan_stop") == 1 && qPairRun is null, "leaving pairing releases discovery");
        status["pairing_failure"] = ""; status["bluetooth_unavailable"] = true;
        NavigateTo("relayQ"); ShowQView(QView.Pair); Render();
        await Pause("bluetooth-unavailable");
        Check(SharePreviewTexts(Page).Contains(QT("win.q.bluetooth.unavailable")), "radio failure is visible");
        // The status now describes a ready, paired Core at 84% with two bound accessories: remote
        // type 1 at 18% and charging, and type 2 at 12%.
        status["bluetooth_unavailable"] = false; status["link"] = "connected"; status["readiness"] = "ready";
        status["paired_address"] = "000000000001"; status["paired_name"] = "Relay Q · Desk"; status["has_status"] = true;
        status["physical_grip_attached"] = true; status["battery"] = 84;
        status["accessories"] = new JsonArray(
            new JsonObject { ["remote_type"] = 1, ["bound"] = true, ["connected"] = true, ["battery"] = 18, ["charging"] = true },
            new JsonObject { ["remote_type"] = 2, ["bound"] = true, ["connected"] = true, ["battery"] = 12 });
        // The long delay lets the connection settle so the guide moves on to the Talk view and
        // starts a practice run.
        await Task.Delay(2450);
        Check(qView == QView.Talk && qPracticeRun != null, "verified connection advances to talk");
        JsonObject practice = QFixtureProbe(false, storyEpoch);
        practice["onboarding"]["output"] = "{\"artifacts\":{\"text\":\"明天上午十点见。\"}}";
        // A probe tagged with the previous `storyEpoch` must be dropped, leaving the practice text
        // empty.
        ApplyQPractice(practice, storyEpoch - 1); Check(qPracticeText.Length == 0, "late speech from a previous exercise is ignored");
        ApplyQPractice(practice, storyEpoch);
        Check(qView == QView.Send && qPracticeText == "明天上午十点见。", "exercise displays the actual transcript");
        // `q_sent` acts as a press counter: each higher value is treated as one new double press.
        practice["q_sent"] = 1;
        ApplyQPractice(practice, storyEpoch);
        Check(qPracticeSent && Count("q_remote_start") == 0, "double press sends within the exercise");
        practice["onboarding"]["turn"] = 2;
        practice["onboarding"]["output"] = "{\"artifacts\":{\"text\":\"第二条\"}}";
        ApplyQPractice(practice, storyEpoch);
        // Turn 2 brings a new transcript while the message list still holds only the first sent
        // message.
        Check(qPracticeText == "第二条" && qPracticeMessages.Count == 1, "next exercise supports another message without replaying a gesture");
        practice["q_sent"] = 2;
        ApplyQPractice(practice, storyEpoch);
        Check(qView == QView.Send && qPracticeMessages.Count == 2, "a double press with a draft sends it instead of finishing");
        practice["q_sent"] = 3;
        ApplyQPractice(practice, storyEpoch);
        Check(qView == QView.Send, "a double press right after sending does not finish the guide");
        Check(SharePreviewTexts(Page).Contains(QT("settings.relayQGuideV2.try.reply.finish")), "the note says a double press finishes");
        // `qPracticeSentAt` is moved back 0.1 s beyond `QFinishCooldown`, so the next press no
        // longer counts as "right after sending" and finishes the guide.
        qPracticeSentAt = DateTime.UtcNow - QFinishCooldown - TimeSpan.FromSeconds(0.1);
        practice["q_sent"] = 4;
        ApplyQPractice(practice, storyEpoch);
        Check(qView == QView.Home && qPracticeRun == null, "a double press on the empty field finishes the guide");
        // Only the first and fifth arguments vary: turning the first off, or the fifth on, must
        // prevent finishing.
        Check(QFinishesOnDoublePress(true, true, DateTime.UtcNow.AddSeconds(-2), false, false, DateTime.UtcNow)
            && !QFinishesOnDoublePress(false, true, DateTime.UtcNow.AddSeconds(-2), false, false, DateTime.UtcNow)
            && !QFinishesOnDoublePress(true, true, DateTime.UtcNow.AddSeconds(-2), false, true, DateTime.UtcNow),
            "finishing needs double-press send on and an idle device");
        ShowQView(QView.Home); Check(qPracticeRun == null && !QDeveloper, "practice releases input and developer details are opt-in");
        await Pause("device");
        // "18% ⚡" is the charging type 1 accessory's battery with its charging marker.
        Check(SharePreviewTexts(Page).Contains(QT("settings.relayQ.tile.status.charging.grip")) && SharePreviewTexts(Page).Contains("18% ⚡"),
            "charging grip has its own subtitle and battery indicator");
        // Grip flags 3 set bits 0x01 and 0x02, and cause 4 is the one `QChargingState` excludes
        // from ground charging. With no external power, the Core is therefore not charging, and
        // `External` stays false.
        JsonArray accessories = (JsonArray)status["accessories"];
        accessories[0]["charging"] = false;
        status["grip_power_flags"] = 3;
        status["grip_charge_cause"] = 4;
        Check(!QChargingState().Core && !QChargingState().External, "a wire wake pulse does not charge the Core");
        // Cause 3 lets ground charging count. The Core at 84% is then charging while nothing else
        // charges, and the grip is attached with bit 0x02 set, so `GripToCore` is true and
        // `External` is false.
        status["grip_charge_cause"] = 3;
        Check(QChargingState().GripToCore && !QChargingState().External
            && QPowerSubtitle(QChargingState()).Item1 == QT("settings.relayQ.tile.status.charging.gripToCore"),
            "battery-powered grip lights the seam only");
        // At 100%, supply bits alone no longer imply charging; only an explicit `charging` flag
        // would.
        status["battery"] = 100;
        Check(!QChargingState().Core, "a full Core does not infer charging from supply alone");
        // Flags 9 are 8 | 1, and bit 8 marks the device as docked.
        status["grip_power_flags"] = 9;
        status["battery"] = 84;
        Check(QPowerSubtitle(QChargingState()).Item1 == QT("settings.relayQ.tile.status.charging.dock"), "dock supply");
        status["physical_grip_attached"] = false;
        status["external_power"] = true;
        Check(QPowerSubtitle(QChargingState()).Item1 == QT("settings.relayQ.tile.status.detached.charging"), "detached USB Core");
        status["physical_grip_attached"] = true;
        status["external_power"] = false;
        // With all flags cleared and no charging accessory, the 18% and 12% accessories produce
        // the low-battery subtitle for multiple devices.
        status["grip_power_flags"] = 0;
        Check(QPowerSubtitle(QChargingState()).Item1 == QT("settings.relayQ.tile.status.low.multiple"), "low grip and stand");
        accessories[0]["charging"] = true;
        // A separate deep-cloned status is used for the resident card, so the shared `status`
        // stays as it was; it is swapped back in below.
        JsonObject residentConfigured = status.DeepClone().AsObject();
        residentConfigured["battery"] = 81;
        residentConfigured["accessories"] = new JsonArray(
            new JsonObject { ["remote_type"] = 1, ["bound"] = true, ["connected"] = true, ["battery"] = 92 });
        residentConfigured["firmware_connected"] = true;
        residentConfigured["firmware_system_state"] = 7;
        residentConfigured["firmware_system_version"] = "0.2.6";
        residentConfigured["firmware_system_build_version"] = "20261123.102453";
        residentConfigured["firmware_message"] = L10n.T("settings.relayQ.firmware.catalog.no_compatible_release");
        state["relayQ"] = residentConfigured; UpdateQBatteryDisplay(sample: true); Render();
        await Pause("resident-connected");
        Check(PreviewElement(Page, "QResidentBatteries") is Grid connectedResident && connectedResident.Children.Count == 2
            && PreviewElement(Page, "QResidentFirmwareAction") is Button residentCheck && residentCheck.IsEnabled,
            "connected card shows just the two known devices and can check firmware");
        state["relayQ"] = status;
        UpdateQBatteryDisplay(sample: true); Render();
        // The 3D stage is checked only when the page created a stage host.
        Grid stageHost = qStageHost;
        if (stageHost is not null)
        {
            OpenQStageAsync(stageHost);
            // Polls every 100 ms for up to 120 tries, about 12 s, for the renderer to report
            // ready.
            for (int retry = 0; retry < 120 && !qStageReady; retry++) await Task.Delay(100);
            Check(qStageReady && qStageBrowser?.CoreWebView2 != null, "shared 3D renderer loads in the installed Windows runtime");
            // Immediately leave the device page; the cached 3D view must be hidden at once.
            NavigateTo("general");
            await Task.Delay(150);
            Check(qStageHost is null && qStageBrowser?.Visibility == Visibility.Collapsed,
                "leaving the device page immediately hides the cached 3D view");
            NavigateTo("relayQ");
        }
        // A busy firmware read with no active system transfer must leave the view on Home.
        status["firmware_target"] = 4;
        status["firmware_busy"] = true;
        status["firmware_phase"] = 1;
        Render();
        Check(qView == QView.Home, "an idle INFO read cannot take over the page");
        status["firmware_system_state"] = 2;
        Render();
        Check(qView == QView.Firmware, "active system transfer opens the dedicated page");
        // The firmware fields are cleared and the view is reset before repair mode is tested, so
        // the firmware page cannot take over.
        status["firmware_system_state"] = 0;
        status["firmware_busy"] = false;
        ShowQView(QView.Home);
        status["repair_boot"] = true;
        status["device_context"] = "1/2/address";
        Render();
        Check(!QBleReady && SharePreviewTexts(Page).Contains(QT("settings.relayQ.repair.title")), "repair mode excludes recording controls");
        await Pause("firmware-repair");
        status["repair_boot"] = false;
        // Clearing `onboarded` and the saved progress makes the next `Render` start a first run
        // for an eligible account.
        Config["onboarded"] = false; Config["onboarding_progress"] = "";
        Render();
        Check(qWelcome == QWelcome.Ask && QForkScreen, "eligible first run asks about the device");
        await Pause("onboarding-ask");
        // The stage is expected to be `Grid` → `Canvas` → `Image`; the image must be more than 1.4
        // times the host's height.
        Image onboardingDevice = ((Canvas)((Grid)qStageHost.Children[0]).Children[0]).Children[0] as Image;
        Check(onboardingDevice is not null && onboardingDevice.ActualHeight > qStageHost.ActualHeight * 1.4,
            "the visible device fills the onboarding stage after transparent camera margins");
        ClickPreviewElement((Button)PreviewElement(GateHost, "QOnboardingHasDevice"));
        await Task.Delay(130);
        Check(qWelcome == QWelcome.Test && !keyTestPassed && Text(OnboardingProbeRequest(true, true), "q_role") == "test",
            "previously paired device goes directly to a physical Q test");
        // A passing probe from the previous epoch must not unlock the key test.
        ApplyOnboardingProbe(QFixtureProbe(true, storyEpoch - 1));
        Check(!keyTestPassed, "a passed probe from a previous screen is ignored");
        ApplyOnboardingProbe(QFixtureProbe(true, storyEpoch));
        Check(keyTestPassed && CanAdvanceOnboarding, "a successful Q probe unlocks the story");
        await MoveStoryAsync(1, false);
        Check(qOnboarding && onboardingStep == OnboardingStep.FirstWords && Flag(StoryProgress(), "qInput"), "story saves device input on resume");
        // The progress JSON is saved here and restored after `EndOnboarding` to test resuming.
        string savedProgress = StoryProgress().ToJsonString();
        // The story jumps straight to the Reply step and seeds the context and three tone
        // variants, so picking a tone needs no real capture.
        onboardingStep = OnboardingStep.Reply;
        storyContext["reply_source"] = "周五两点，可以的。";
        storyResults[OnboardingStep.Reply] = new JsonObject
        {
            ["casual"] = "好呀，周五两点见！",
            ["neutral"] = "周五两点见。",
            ["formal"] = "周五下午两点方便。"
        };
        await PickStoryToneAsync("casual");
        // After a tone is picked, Continue stays locked until a send is reported from the device.
        Check(QReplySend && !CanAdvanceOnboarding && Text(OnboardingProbeRequest(true, true), "q_role") == "send",
            "choosing a tone requires a local send on the Q route");
        await Pause("onboarding-reply-before-send");
        Check(PreviewElement(GateHost, "OnboardingQSendHint") is TextBlock sendHint && sendHint.Text == QT("onboarding.relayQ.send.hint")
            && PreviewElement(GateHost, "OnboardingTone_neutral") is null,
            "send instruction is beside the selected tone before the gesture");
        // A probe with `q_sent` 1 in the current epoch stands for the hardware double press.
        JsonObject replySent = QFixtureProbe(false, storyEpoch);
        replySent["q_sent"] = 1;
        ApplyOnboardingProbe(replySent);
        Check(qReplySent && CanAdvanceOnboarding, "hardware double press completes the reply exercise");
        await Pause("onboarding-reply-sent");
        Check(PreviewElement(GateHost, "OnboardingToneGroup") is null && PreviewElement(GateHost, "OnboardingStoryComposer") is null
            && SharePreviewTexts(GateHost).Contains(Ctx("chat", "")) && !SharePreviewTexts(GateHost).Contains(Ctx("reply_source", "")),
            "only the chosen outgoing message remains after sending");
        // On the Partner step, a parse failure must show a retry button and keep Continue locked.
        onboardingStep = OnboardingStep.Partner;
        StoryFailure(Onb("capture.parseFailed", ""));
        Render();
        await Task.Delay(80);
        Check(PreviewElement(GateHost, "OnboardingRetry") is Button && !CanAdvanceOnboarding, "first partner failure offers an explicit retry");
        await RetryStoryAsync();
        // The retried step is completed with an envelope whose `to_a`/`to_b` artifacts fill both
        // recipients.
        ApplyStoryEnvelope("{\"move\":\"advance\",\"artifacts\":{\"to_a\":\"See you Friday.\",\"to_b\":\"周五见！\"}}");
        Render();
        Check(CanAdvanceOnboarding && PreviewElement(GateHost, "OnboardingStoryComposer") is null,
            "partner retry displays both recipients and unlocks Continue");
        // Restoring the saved progress after ending must put the tested device and the FirstWords
        // scene back.
        EndOnboarding();
        Config["onboarding_progress"] = savedProgress;
        Render();
        Check(onboardingStep == OnboardingStep.FirstWords && keyTestPassed && qOnboarding, "reopening restores the tested device and scene");
        status["link"] = "off";
        Render();
        Check(SharePreviewTexts(GateHost).Contains(QT("onboarding.relayQ.disconnected")), "disconnection is explained during the story");
        // The current step is stored as the keyboard detour's return point, so moving on comes
        // back to it.
        qKeyboardReturn = onboardingStep;
        SetQWelcome(QWelcome.Keyboard);
        keyChosen = keyTestPassed = true;
        await MoveStoryAsync(1, false);
        Check(onboardingStep == OnboardingStep.FirstWords && !qOnboarding && qKeyboardReturn is null,
            "keyboard detour returns to the previous scene");
        EndOnboarding();
        Config["onboarding_progress"] = "";
        // A non-whitelisted account must skip the device question and open on the keyboard.
        status["whitelisted"] = false;
        Render();
        Check(qWelcome == QWelcome.Keyboard, "ineligible first run goes directly to the keyboard");
        EndOnboarding();
        status["paired_address"] = "";
        status["entry_visible"] = false;
        // The saved progress says the question was already asked, but the grant is gone and
        // nothing is paired, so the question must not come back.
        Config["onboarding_progress"] = "{\"step\":\"KeyTest\",\"qAsked\":true,\"qWelcome\":\"Ask\"}";
        Render();
        Check(qWelcome == QWelcome.None && !qAsked, "saved device question respects a revoked grant");
        EndOnboarding();
        Config["onboarding_progress"] = "";
        status["entry_visible"] = true;
        status["whitelisted"] = true;
        Render();
        Check(qWelcome == QWelcome.Ask, "a fresh grant offers the device in a new first run");
        // Revocation is tested through `Apply` with a full state clone, the same path as incoming
        // state, rather than by editing `status`.
        JsonObject revoked = state.DeepClone().AsObject();
        revoked["relayQ"]["entry_visible"] = false;
        revoked["relayQ"]["whitelisted"] = false;
        Apply(revoked);
        Check(qWelcome == QWelcome.None && !qAsked && !QRecorderAvailable,
            "revoking an unpaired account while the question is open returns to the keyboard");
        EndOnboarding();
        // The revoked snapshot is marked onboarded, and `granted` is cloned from it, so applying
        // it shows the entry dot rather than starting onboarding.
        revoked["config"]["onboarded"] = true;
        JsonObject granted = revoked.DeepClone().AsObject();
        granted["config"]["q_entry_seen"] = false;
        granted["relayQ"]["entry_visible"] = true;
        granted["relayQ"]["whitelisted"] = true;
        // Home is selected first so the check can confirm that the grant reveals the sidebar entry
        // and dot from there.
        selected = "home";
        Apply(granted);
        Check(QEntryDot && ((UIElement)sidebarButtons["relayQ"]).Visibility == Visibility.Visible, "a refreshed grant reveals Relay Q from Home");
        NavigateTo("relayQ");
        // Applying the revocation while the unpaired device page is open must move the selection
        // to `general` and hide the entry.
        Apply(revoked);
        Check(selected == "general" && ((UIElement)sidebarButtons["relayQ"]).Visibility == Visibility.Collapsed,
            "revocation removes the open unpaired device page and its sidebar entry");
        previewCommandCapture = null;
        // The log's first line gives the total number of passed checks, followed by each recorded
        // result.
        File.WriteAllLines(Path.Combine(directory, "relay-q-checks.log"), new[] { $"PASS {checks.Count} Relay Q checks" }.Concat(checks));
    }
}
