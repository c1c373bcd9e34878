/*
 * Drives a preview-only window through the login gate and every onboarding stage, checking the
 * visible UI after each step and saving named screenshots into the given directory. The working
 * state is snapshotted first. Each scenario then applies an edited deep copy of that snapshot or
 * sets onboarding fields directly, presses named buttons found through PreviewElement, and feeds
 * in made-up capture samples, probe records and model envelopes. Short delays after most steps let
 * the tree re-render before it is inspected. Every check bumps a counter and throws an
 * InvalidOperationException naming the expected behaviour, and a full pass writes the count to a
 * log. Once past the isolation check, cleanup restores the snapshot and product surface before any
 * failure is rethrown.
 */
#pragma warning disable 1591

using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Relay.Settings
{
    public partial class MainWindow : global::Microsoft.UI.Xaml.Window
    {
        private async global::System.Threading.Tasks.Task VerifyLaunchPreviewAsync(string directory)
        {
            // Runs only in preview mode with no engine attached. This throw happens before the try
            // block, so nothing is snapshotted or restored for it.
            if (!preview || engine != null) throw new global::System.InvalidOperationException("Launch preview must be isolated.");
            // original is a detached copy of the starting state. Scenarios below apply fresh
            // clones of it so it is never edited, and cleanup puts this same object back as state.
            var original = (global::System.Text.Json.Nodes.JsonObject)state.DeepClone();
            // Incremented just before each check, so on a full pass it equals the number of checks
            // run. Loops over key lists add one or two per entry, so the total depends on those
            // lists' lengths.
            int checks = 0;
            // Any exception from the run is held here so cleanup can finish before it is rethrown.
            System.Exception? failure = null;
            try
            {
                windowSurface = null;
                // Starts on the home page at the product surface size, where the default client
                // size must show the two-column dashboard before its screenshot is saved.
                ResizeForSurface(WindowSurface.Product);
                NavigateTo("home");
                // The delays throughout give the re-rendered tree time to settle, since several
                // checks read layout values such as ActualWidth and ActualHeight that update only
                // after a layout pass.
                await global::System.Threading.Tasks.Task.Delay(150);
                {
                    var rail = PreviewElement(Page, "HomeRail");
                    // HomeRail must be a visible StackPanel and HomeDashboard a Grid whose second
                    // column has a positive width. A dashboard with fewer than two columns makes
                    // the indexer throw, which also ends the run as a failure.
                    checks++; if (!(rail is global::Microsoft.UI.Xaml.Controls.StackPanel && rail.Visibility == global::Microsoft.UI.Xaml.Visibility.Visible &&
                        PreviewElement(Page, "HomeDashboard") is global::Microsoft.UI.Xaml.Controls.Grid dashboard &&
                        dashboard.ColumnDefinitions[1].Width.Value > 0)) throw new global::System.InvalidOperationException("default client size displays history and the promotion/data rail in two columns");
                }
                await SaveLaunchPreviewAsync(directory, "home-default");
                // Moving to the general page first means the logout check below shows the gate
                // replacing a settings page, not only home.
                NavigateTo("general");

                // signedOut replaces the whole account object with one that only has logged_in set
                // to false, and sets a status message. This same object is edited and reapplied
                // through the next several steps, so each edit builds on the earlier ones.
                var signedOut = (global::System.Text.Json.Nodes.JsonObject)original.DeepClone();
                signedOut["account"] = new global::System.Text.Json.Nodes.JsonObject { ["logged_in"] = false };
                signedOut["status"] = "已退出登录";
                Apply(signedOut);
                await global::System.Threading.Tasks.Task.Delay(80);
                // The gate must take over at once: Gated set, GateHost visible and the page
                // emptied of children.
                checks++; if (!Gated || GateHost.Visibility != global::Microsoft.UI.Xaml.Visibility.Visible || Page.Children.Count != 0) throw new global::System.InvalidOperationException("explicit logout immediately displays the login gate from Settings");
                // The status message must not appear anywhere in the gate, no error element may
                // exist, and the login button must carry the plain sign-in label. The as-casts
                // turn a missing or non-button element into a mismatch rather than an exception.
                checks++; if (SharePreviewTexts(GateHost).Contains("已退出登录") || PreviewElement(GateHost, "GateLoginError") != null || (PreviewElement(GateHost, "GateLogin") as global::Microsoft.UI.Xaml.Controls.Button)?.Content as string != "使用 Relay 账号登录") throw new global::System.InvalidOperationException("signed-out status is omitted and the initial action is sign-in");
                ((global::Microsoft.UI.Xaml.Controls.Button)PreviewElement(GateHost, "GateLogin")!).IsEnabled = true;
                // The login screenshot is taken after the button has been forced enabled just
                // before, so the capture shows it active.
                await SaveLaunchPreviewAsync(directory, "login");

                // The next four applications walk the gate button through its states. Busy alone
                // keeps the sign-in label but disables the button. Busy plus account.authorizing
                // shows the completion label, still disabled. Authorizing without busy offers
                // reopening the login page. Adding login_error then shows that exact text in
                // GateLoginError.
                signedOut["busy"] = true;
                Apply(signedOut);
                await global::System.Threading.Tasks.Task.Delay(80);
                // The property pattern matches only a Button whose Content is exactly that string
                // and whose IsEnabled is false.
                checks++; if (PreviewElement(GateHost, "GateLogin") is not global::Microsoft.UI.Xaml.Controls.Button { Content: "使用 Relay 账号登录", IsEnabled: false }) throw new global::System.InvalidOperationException("logout cleanup keeps the sign-in label rather than claiming login completion");
                // The indexer writes into the account object created for signedOut, so authorizing
                // stays true for the remaining gate checks.
                signedOut["account"]!["authorizing"] = true;
                Apply(signedOut);
                await global::System.Threading.Tasks.Task.Delay(80);
                checks++; if (PreviewElement(GateHost, "GateLogin") is not global::Microsoft.UI.Xaml.Controls.Button { Content: "正在完成登录…", IsEnabled: false }) throw new global::System.InvalidOperationException("only an actual busy browser callback shows login completion");
                signedOut["busy"] = false;
                Apply(signedOut);
                await global::System.Threading.Tasks.Task.Delay(80);
                checks++; if ((PreviewElement(GateHost, "GateLogin") as global::Microsoft.UI.Xaml.Controls.Button)?.Content as string != "重新打开登录页面") throw new global::System.InvalidOperationException("only a pending browser authorization offers reopening its page");
                signedOut["account"]!["login_error"] = "预览：无法打开默认浏览器";
                Apply(signedOut);
                await global::System.Threading.Tasks.Task.Delay(80);
                checks++; if ((PreviewElement(GateHost, "GateLoginError") as global::Microsoft.UI.Xaml.Controls.TextBlock)?.Text != "预览：无法打开默认浏览器") throw new global::System.InvalidOperationException("the gate shows explicit login errors rather than generic engine status");
                // Applying an untouched copy of the starting state must open the product straight
                // away. This check therefore passes only if the starting state is a signed-in,
                // onboarded session.
                Apply((global::System.Text.Json.Nodes.JsonObject)original.DeepClone());
                await global::System.Threading.Tasks.Task.Delay(80);
                checks++; if (Gated || NeedsOnboarding || GateHost.Visibility != global::Microsoft.UI.Xaml.Visibility.Collapsed || Page.Children.Count == 0) throw new global::System.InvalidOperationException("a saved completed session opens the product directly");

                // A logged-in account that is still restoring its session, with busy set, must
                // show the gate host without marking the window Gated, so no login is requested
                // while the profile loads.
                var restoring = (global::System.Text.Json.Nodes.JsonObject)original.DeepClone();
                restoring["account"] = new global::System.Text.Json.Nodes.JsonObject { ["logged_in"] = true, ["restoring_session"] = true };
                restoring["busy"] = true;
                Apply(restoring);
                await global::System.Threading.Tasks.Task.Delay(80);
                checks++; if (!RestoringSession || Gated || GateHost.Visibility != global::Microsoft.UI.Xaml.Visibility.Visible) throw new global::System.InvalidOperationException("an older saved token awaits its account profile without requesting login");
                await SaveLaunchPreviewAsync(directory, "session-restoring");

                // Only config.onboarded changes here. The null-forgiving access expects the
                // starting state to contain a config object.
                var onboarding = (global::System.Text.Json.Nodes.JsonObject)original.DeepClone();
                onboarding["config"]!["onboarded"] = false;
                Apply(onboarding);
                await global::System.Threading.Tasks.Task.Delay(100);
                // Onboarding must be active, with its canvas laid out at exactly 1100 by 760.
                checks++; if (!NeedsOnboarding || !onboardingActive || !(PreviewElement(GateHost, "OnboardingCanvas") is global::Microsoft.UI.Xaml.Controls.Grid stage && stage.ActualWidth == 1100 && stage.ActualHeight == 760)) throw new global::System.InvalidOperationException("onboarding preserves the Mac Pro design canvas");
                checks++; if ((PreviewElement(GateHost, "OnboardingContinue") as global::Microsoft.UI.Xaml.Controls.Button)?.IsEnabled != false) throw new global::System.InvalidOperationException("continue remains visible and disabled until the key test passes");
                // Exactly one recommended key is expected, equal to DefaultTriggerKey, and a
                // button named for right_alt must exist.
                checks++; if (RecommendedKeys.Length != 1 || RecommendedKeys[0].Id != DefaultTriggerKey || PreviewElement(GateHost, "OnboardingKey_right_alt") is not global::Microsoft.UI.Xaml.Controls.Button) throw new global::System.InvalidOperationException("first screen recommends the single right Alt key");
                // KeyFace returns a tuple whose second item is the display label. Besides the Ctrl
                // + Win label check, every gate text joined by newlines must be free of the symbol
                // character.
                checks++; if (KeyFace("ctrl_win").Item2 != "Ctrl + Win" || string.Join("\n", SharePreviewTexts(GateHost)).Contains("⊞")) throw new global::System.InvalidOperationException("Windows key labels use readable text without a font-dependent symbol");
                // SequenceEqual is order-sensitive, so the alternatives must be exactly ctrl_win
                // followed by right_ctrl.
                checks++; if (AlternativeKeys.Length != 2 || !AlternativeKeys.Select(k => k.Id).SequenceEqual(new[] { "ctrl_win", "right_ctrl" })) throw new global::System.InvalidOperationException("other keys offers Ctrl Win and right Ctrl as alternatives");
                checks++; if (!string.Join("\n", SharePreviewTexts(GateHost)).Contains("其他按键")) throw new global::System.InvalidOperationException("first screen keeps access to alternative key recommendations");
                checks++; if (KeyFace("ctrl_a").Item2 != "Ctrl + A" || KeyFace("ctrl_f24").Item2 != "Ctrl + F24") throw new global::System.InvalidOperationException("custom chords retain their labels after loading configuration");
                await SaveLaunchPreviewAsync(directory, "onboarding-choice");
                // Adds one check per recommended key, each requiring a button named OnboardingKey_
                // followed by that key's id.
                foreach (var (key, _, _) in RecommendedKeys)
                {
                    checks++; if (PreviewElement(GateHost, $"OnboardingKey_{key}") is not global::Microsoft.UI.Xaml.Controls.Button) throw new global::System.InvalidOperationException("every recommended key has a directly clickable button: " + key);
                }
                var otherKeyButton = (global::Microsoft.UI.Xaml.Controls.Button)PreviewElement(GateHost, "OnboardingOtherKey")!;
                // The button must measure at least 80 by 32 even though its text is small.
                checks++; if (otherKeyButton.ActualWidth < 80 || otherKeyButton.ActualHeight < 32) throw new global::System.InvalidOperationException("other-key entry has a forgiving click target beyond its small text");
                {
                    // A point 4 pixels in from the left edge, at half height, is mapped into Root
                    // coordinates. Hit-testing there must return the button itself, so the area
                    // around its text accepts pointer input.
                    var origin = otherKeyButton.TransformToVisual(Root).TransformPoint(new global::Windows.Foundation.Point(4, otherKeyButton.ActualHeight / 2));
                    checks++; if (!global::Microsoft.UI.Xaml.Media.VisualTreeHelper.FindElementsInHostCoordinates(origin, Root).Any(e => ReferenceEquals(e, otherKeyButton))) throw new global::System.InvalidOperationException("the other-key button receives pointer hits in its transparent padding");
                }
                Invoke((global::Microsoft.UI.Xaml.Controls.Button)PreviewElement(GateHost, "OnboardingOtherKey")!);
                await global::System.Threading.Tasks.Task.Delay(60);
                // Opening other keys must show the alternatives and the custom entry without
                // starting capture, so the custom prompt must still be absent.
                checks++; if (!awaitingOtherKey || capturingCustomKey || PreviewElement(GateHost, "OnboardingCustomKey") is not global::Microsoft.UI.Xaml.Controls.Button || PreviewElement(GateHost, "OnboardingCustomPrompt") != null) throw new global::System.InvalidOperationException("other-key selection shows two examples and an explicit custom entry");
                foreach (var (key, _, _) in AlternativeKeys)
                {
                    checks++; if (PreviewElement(GateHost, $"OnboardingAlternative_{key}") is not global::Microsoft.UI.Xaml.Controls.Button) throw new global::System.InvalidOperationException("alternative is directly clickable: " + key);
                }
                {
                    var visible = string.Join("\n", SharePreviewTexts(GateHost));
                    // None of the listed explanatory phrases, and no Scroll Lock, may appear in
                    // the joined gate texts.
                    checks++; if (visible.Contains("Scroll Lock") || visible.Contains("优先选择以下") || visible.Contains("日常较少") || visible.Contains("自定义组合键请先按")) throw new global::System.InvalidOperationException("other-key choices have keycap UI without explanatory paragraphs or Scroll Lock");
                }
                // Simulates releasing a physical right Ctrl while pendingSingleKey holds that id.
                // The call must report success, set keyChosen and write the id to Config's
                // trigger_key.
                pendingSingleKey = "right_ctrl";
                checks++; if (!await CompletePendingSingleKeyAsync(global::Windows.System.VirtualKey.RightControl) || !keyChosen || Text(Config, "trigger_key") != "right_ctrl") throw new global::System.InvalidOperationException("releasing the physical right Ctrl selects it without clicking custom");
                // Returns to the other-key screen by setting the fields directly and re-rendering,
                // so each following alternative starts from that screen.
                keyChosen = false;
                awaitingOtherKey = true;
                Render();
                await global::System.Threading.Tasks.Task.Delay(60);
                // Each alternative button must select its key at once, store it as trigger_key and
                // show the custom advice text. The screen is then reset the same way for the next
                // alternative.
                foreach (var alternative in AlternativeKeys)
                {
                    Invoke((global::Microsoft.UI.Xaml.Controls.Button)PreviewElement(GateHost, "OnboardingAlternative_" + alternative.Id)!);
                    await global::System.Threading.Tasks.Task.Delay(60);
                    checks++; if (!keyChosen || Text(Config, "trigger_key") != alternative.Id || PreviewElement(GateHost, "OnboardingCustomAdvice") is not global::Microsoft.UI.Xaml.Controls.TextBlock) throw new global::System.InvalidOperationException("alternative selects immediately and explains its shortcut conflict: " + alternative.Id);
                    keyChosen = false;
                    awaitingOtherKey = true;
                    Render();
                }
                await global::System.Threading.Tasks.Task.Delay(60);
                var capture = (global::Microsoft.UI.Xaml.Controls.Grid)PreviewElement(GateHost, "OnboardingCanvas")!;
                // Focus starts on the onboarding canvas and moves four times backward within Root.
                // After refocusing the canvas, it moves four times forward. Every focused element
                // must still be inside the canvas, which gives eight checks in all.
                foreach (var direction in new[] { global::Microsoft.UI.Xaml.Input.FocusNavigationDirection.Previous, global::Microsoft.UI.Xaml.Input.FocusNavigationDirection.Next })
                {
                    capture.Focus(global::Microsoft.UI.Xaml.FocusState.Programmatic);
                    for (int i = 0; i < 4; i++)
                    {
                        global::Microsoft.UI.Xaml.Input.FocusManager.TryMoveFocus(direction, new global::Microsoft.UI.Xaml.Input.FindNextElementOptions { SearchRoot = Root });
                        checks++; if (!IsWithin(global::Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(Root.XamlRoot) as global::Microsoft.UI.Xaml.DependencyObject, capture)) throw new global::System.InvalidOperationException("Tab navigation stays inside onboarding: " + direction);
                    }
                }
                // The cancel button on the other-key screen must meet the same 80 by 32 minimum.
                var captureCancel = (global::Microsoft.UI.Xaml.Controls.Button)PreviewElement(GateHost, "OnboardingCancelOtherKey")!;
                checks++; if (captureCancel.ActualWidth < 80 || captureCancel.ActualHeight < 32) throw new global::System.InvalidOperationException("cancel has the same forgiving pointer target");
                await SaveLaunchPreviewAsync(directory, "onboarding-other-key");
                // After the earlier selections and resets, every alternative and the custom entry
                // must still be offered as buttons.
                foreach (var alternative in AlternativeKeys)
                {
                    checks++; if (PreviewElement(GateHost, $"OnboardingAlternative_{alternative.Id}") is not global::Microsoft.UI.Xaml.Controls.Button) throw new global::System.InvalidOperationException("alternative remains directly clickable after choosing some other key: " + alternative.Id);
                }
                checks++; if (PreviewElement(GateHost, "OnboardingCustomKey") is not global::Microsoft.UI.Xaml.Controls.Button) throw new global::System.InvalidOperationException("custom key remains directly clickable after choosing some other key");
                Invoke((global::Microsoft.UI.Xaml.Controls.Button)PreviewElement(GateHost, "OnboardingCustomKey")!);
                await global::System.Threading.Tasks.Task.Delay(60);
                // Capture may start, and its prompt appear, only after the custom entry is
                // invoked.
                checks++; if (!capturingCustomKey || PreviewElement(GateHost, "OnboardingCustomPrompt") is not global::Microsoft.UI.Xaml.Controls.TextBlock) throw new global::System.InvalidOperationException("custom key starts physical-key capture only after the entry is chosen");
                // Choosing caps_lock as the custom key must show advice that mentions its
                // case-switching role.
                await ChooseKeyAsync("caps_lock");
                checks++; if (PreviewElement(GateHost, "OnboardingCustomAdvice") is not global::Microsoft.UI.Xaml.Controls.TextBlock advice || !advice.Text.Contains("切换大小写")) throw new global::System.InvalidOperationException("a custom key shows contextual advice after selection");
                await SaveLaunchPreviewAsync(directory, "onboarding-custom-key-advice");
                // Puts the screen back on the other-key choice so cancel can be tested from there.
                // Cancel must clear both awaitingOtherKey and keyChosen.
                keyChosen = false;
                awaitingOtherKey = true;
                Render();
                var customCancel = (global::Microsoft.UI.Xaml.Controls.Button)PreviewElement(GateHost, "OnboardingCancelOtherKey")!;
                Invoke(customCancel);
                await global::System.Threading.Tasks.Task.Delay(60);
                checks++; if (awaitingOtherKey || keyChosen) throw new global::System.InvalidOperationException("cancel returns to choice without changing the trigger");

                // Each row pairs a virtual key, a scan code and an extended-key flag with the
                // trigger id TriggerKeyFor must return. For the generic Control and Menu keys, the
                // same scan code gives the right-hand id only when the extended flag is set. For
                // example, Control with 29 and true maps to right_ctrl, while Control with 29 and
                // false maps to left_ctrl. The side-specific virtual keys map directly even with
                // scan code 0.
                foreach (var physical in new[]
                {
                    (global::Windows.System.VirtualKey.Control, 29U, true, "right_ctrl"),
                    (global::Windows.System.VirtualKey.Control, 29U, false, "left_ctrl"),
                    (global::Windows.System.VirtualKey.Menu, 56U, true, DefaultTriggerKey),
                    (global::Windows.System.VirtualKey.Menu, 56U, false, "left_alt"),
                    (global::Windows.System.VirtualKey.Shift, 54U, false, "right_shift"),
                    (global::Windows.System.VirtualKey.RightControl, 0U, false, "right_ctrl"),
                    (global::Windows.System.VirtualKey.LeftControl, 0U, false, "left_ctrl"),
                    (global::Windows.System.VirtualKey.RightMenu, 0U, false, DefaultTriggerKey),
                    (global::Windows.System.VirtualKey.LeftMenu, 0U, false, "left_alt"),
                    (global::Windows.System.VirtualKey.RightShift, 0U, false, "right_shift"),
                    (global::Windows.System.VirtualKey.CapitalLock, 58U, false, "caps_lock"),
                    (global::Windows.System.VirtualKey.F12, 88U, false, "f12"),
                    (global::Windows.System.VirtualKey.Scroll, 70U, false, "scroll_lock")
                })
                {
                    checks++; if (TriggerKeyFor(physical.Item1, new global::Windows.UI.Core.CorePhysicalKeyStatus { ScanCode = physical.Item2, IsExtendedKey = physical.Item3 }, false) != physical.Item4) throw new global::System.InvalidOperationException("physical key maps to " + physical.Item4 + ": " + physical.Item1);
                }
                // A letter key must map to null, and so must Shift with scan code 42.
                checks++; if (TriggerKeyFor(global::Windows.System.VirtualKey.A, new global::Windows.UI.Core.CorePhysicalKeyStatus(), false) != null || TriggerKeyFor(global::Windows.System.VirtualKey.Shift, new global::Windows.UI.Core.CorePhysicalKeyStatus { ScanCode = 42 }, false) != null) throw new global::System.InvalidOperationException("unsupported letters and left Shift cannot become a trigger");
                // With an empty physical status, passing true as the last argument must yield the
                // right-hand id for Shift, Control and Menu.
                checks++; if (TriggerKeyFor(global::Windows.System.VirtualKey.Shift, new global::Windows.UI.Core.CorePhysicalKeyStatus(), true) != "right_shift") throw new global::System.InvalidOperationException("right Shift without a scan code uses message-time keyboard state");
                checks++; if (TriggerKeyFor(global::Windows.System.VirtualKey.Control, new global::Windows.UI.Core.CorePhysicalKeyStatus(), true) != "right_ctrl") throw new global::System.InvalidOperationException("right Ctrl without physical flags is not mistaken for left Ctrl");
                checks++; if (TriggerKeyFor(global::Windows.System.VirtualKey.Menu, new global::Windows.UI.Core.CorePhysicalKeyStatus(), true) != DefaultTriggerKey) throw new global::System.InvalidOperationException("right Alt without physical flags is not mistaken for left Alt");
                // With scan code 42 present, passing true still yields null, so the scan code
                // takes precedence over the last argument.
                checks++; if (TriggerKeyFor(global::Windows.System.VirtualKey.Shift, new global::Windows.UI.Core.CorePhysicalKeyStatus { ScanCode = 42 }, true) != null) throw new global::System.InvalidOperationException("a real left Shift scan code takes precedence over another held modifier");
                // Adds two checks per entry of AllKeys. Choosing the key must enter the hold stage
                // with that trigger saved and the key test not yet passed, and no conflict hint
                // may appear.
                foreach (var key in AllKeys)
                {
                    await ChooseKeyAsync(key.Item1);
                    checks++; if (!keyChosen || keyTestPassed || Text(Config, "trigger_key") != key.Item1 || PreviewElement(GateHost, "OnboardingHoldKey") == null) throw new global::System.InvalidOperationException("choosing " + key.Item1 + " updates the hold stage immediately and still requires a microphone test");
                    checks++; if (PreviewElement(GateHost, "OnboardingKeyConflictHint") != null) throw new global::System.InvalidOperationException("selected key screen has no yellow conflict message: " + key.Item1);
                }
                await ChooseKeyAsync("caps_lock");
                // After a probe connection failure, the capture hint label must show the
                // connection message and the test must stay unpassed. A null label counts as a
                // failure through the ?? false.
                ReportProbeConnectionFailure();
                checks++; if (!((captureHintLabel?.Text.Contains("无法连接 Relay")) ?? false) || keyTestPassed) throw new global::System.InvalidOperationException("probe connection failure is visible and cannot pass the microphone test");
                // In keyboard-only mode the gate must show the preview notice and its
                // no-microphone text instead of the capture hint. The flag is cleared again right
                // after the screenshot.
                keyboardOnlyPreview = true;
                Render();
                checks++; if (!string.Join("\n", SharePreviewTexts(GateHost)).Contains("不启用麦克风") || PreviewElement(GateHost, "OnboardingPreviewNotice") == null || PreviewElement(GateHost, "OnboardingCaptureHint") != null) throw new global::System.InvalidOperationException("keyboard-only preview clearly explains that it does not capture audio");
                await global::System.Threading.Tasks.Task.Delay(60);
                await SaveLaunchPreviewAsync(directory, "onboarding-keyboard-only");
                keyboardOnlyPreview = false;
                keyChosen = false;
                Render();
                await global::System.Threading.Tasks.Task.Delay(60);
                // Invoking the recommended right_alt button must select DefaultTriggerKey and
                // enter the hold stage. waveDots must exist but sit at zero opacity while idle.
                Invoke((global::Microsoft.UI.Xaml.Controls.Button)PreviewElement(GateHost, "OnboardingKey_right_alt")!);
                await global::System.Threading.Tasks.Task.Delay(80);
                checks++; if (!keyChosen || Text(Config, "trigger_key") != DefaultTriggerKey || PreviewElement(GateHost, "OnboardingHoldKey") == null) throw new global::System.InvalidOperationException("native recommended-key invocation enters the hold-to-talk stage");
                checks++; if (waveDots == null || waveDots.Opacity != 0) throw new global::System.InvalidOperationException("idle key-test stage has no static waveform");
                await SaveLaunchPreviewAsync(directory, "onboarding-idle");
                // A press reported with 100 as the fifth argument, then released with 150, must
                // not pass the test: a hint appears and the wave stays hidden. Later, a release
                // reported with 800 after a longer hold is the one that passes.
                UpdateOnboardingCapture(true, .08f, true, null, 100);
                UpdateOnboardingCapture(false, 0, false, null, 150);
                checks++; if (keyTestPassed || captureHint.Length == 0 || waveDots == null || waveDots.Opacity != 0) throw new global::System.InvalidOperationException("a short press stops listening and asks for a longer hold");
                // A release carrying an error string must leave the test unpassed and show that
                // string verbatim as the hint. Neither the microphone-settings button nor its text
                // may appear.
                UpdateOnboardingCapture(true, 0, false, null, 0, "");
                UpdateOnboardingCapture(false, 0, false, null, 700, "预览：麦克风权限不足");
                checks++; if (keyTestPassed || captureHint != "预览：麦克风权限不足") throw new global::System.InvalidOperationException("microphone startup failure cannot pass the key test");
                checks++; if (PreviewElement(GateHost, "OnboardingMicSettings") != null || string.Join("\n", SharePreviewTexts(GateHost)).Contains("检查 Windows 麦克风访问设置")) throw new global::System.InvalidOperationException("key test does not show the Windows microphone settings link");
                // Devices are swapped for two made-up entries to check the picker. The previous
                // node, which may be null, is put back afterwards.
                var previousDevices = state["devices"]?.DeepClone();
                state["devices"] = new global::System.Text.Json.Nodes.JsonArray(
                    new global::System.Text.Json.Nodes.JsonObject { ["id"] = "built-in", ["name"] = "Intel 麦克风阵列" },
                    new global::System.Text.Json.Nodes.JsonObject { ["id"] = "dji", ["name"] = "DJI Mic 2" });
                Render();
                var micPicker = (RelayPicker)PreviewElement(GateHost, "OnboardingMicPicker")!;
                // The picker must list three options: the system default first, plus both injected
                // devices.
                checks++; if (micPicker.Options.Count != 3 || micPicker.Options[0].Name != "系统默认" || !micPicker.Options.Any(device => device.Name == "DJI Mic 2") || !micPicker.Options.Any(device => device.Name == "Intel 麦克风阵列")) throw new global::System.InvalidOperationException("microphone picker shows system default and every active input device, including newly connected receivers");
                Invoke(micPicker);
                await global::System.Threading.Tasks.Task.Delay(100);
                // Invoking the picker must leave it open after the delay. It is closed before the
                // devices are restored.
                checks++; if (!micPicker.IsOpen) throw new global::System.InvalidOperationException("microphone menu opens after the device list has been prepared");
                await SaveLaunchPreviewAsync(directory, "onboarding-microphones");
                micPicker.ClosePicker();
                state["devices"] = previousDevices;
                Render();
                // A press with six frequency values must show the wave at full opacity, 46 wide
                // and with six children, while the key is held and the test is not yet passed.
                var frequencies = new global::System.Text.Json.Nodes.JsonArray(.22, .86, .4, .72, .18, .58);
                UpdateOnboardingCapture(true, .04f, true, frequencies, 100, "");
                await global::System.Threading.Tasks.Task.Delay(80);
                checks++; if (!keyHeld || keyTestPassed || waveDots == null || waveDots.Opacity != 1 || waveDots.ActualWidth != 46 || waveDots.Children.Count != 6) throw new global::System.InvalidOperationException("pressing shows six live white spindles without prematurely completing the test");
                // levels is cloned, then five further held updates arrive with different
                // frequencies, reported with 200 to 600 and 35 ms apart. At least one level must
                // move by more than 0.02 from its copy, while the key stays held and the test
                // stays unpassed.
                float[] before = (float[])levels.Clone();
                for (int i = 0; i < 5; i++)
                {
                    UpdateOnboardingCapture(true, .15f, true, new global::System.Text.Json.Nodes.JsonArray(.85, .14, .72, .2, .62, .3), 200 + i * 100, "");
                    await global::System.Threading.Tasks.Task.Delay(35);
                }
                checks++; if (keyTestPassed || !keyHeld || !levels.Where((_, i) => Math.Abs(levels[i] - before[i]) > .02f).Any()) throw new global::System.InvalidOperationException("changing microphone frequency energy keeps animating for the whole hold");
                {
                    var holdKey = PreviewElement(GateHost, "OnboardingHoldKey")!;
                    var wave = PreviewElement(GateHost, "OnboardingWave")!;
                    // The wave's top-left corner is mapped into the hold key's coordinates. Its
                    // bottom edge, origin Y plus height, must be negative, so the wave sits
                    // entirely above the key's top.
                    var waveOrigin = wave.TransformToVisual(holdKey).TransformPoint(new(0, 0));
                    checks++; if (waveOrigin.Y + wave.ActualHeight >= 0) throw new global::System.InvalidOperationException("the listening waveform floats above the key without taking layout space");
                }
                await SaveLaunchPreviewAsync(directory, "onboarding-hold");
                // Minimum and client sizes are device-independent values multiplied by the
                // rasterization scale, because AppWindow sizes are in physical pixels. At scale
                // 1.5 the client becomes 1020 by 705. OnboardingFit must then be a Viewbox no
                // larger than Root.
                var scale = Root.XamlRoot.RasterizationScale;
                if (AppWindow.Presenter is global::Microsoft.UI.Windowing.OverlappedPresenter presenter)
                {
                    presenter.PreferredMinimumWidth = (int)(600 * scale);
                    presenter.PreferredMinimumHeight = (int)(400 * scale);
                }
                AppWindow.ResizeClient(new global::Windows.Graphics.SizeInt32((int)(680 * scale), (int)(470 * scale)));
                await global::System.Threading.Tasks.Task.Delay(120);
                checks++; if (PreviewElement(GateHost, "OnboardingFit") is not global::Microsoft.UI.Xaml.Controls.Viewbox fit || fit.ActualWidth > Root.ActualWidth || fit.ActualHeight > Root.ActualHeight) throw new global::System.InvalidOperationException("small screens fit the entire canvas within the client area");
                await SaveLaunchPreviewAsync(directory, "onboarding-small");
                // Back at the onboarding surface size, a release reported with 800 must pass the
                // test, stop the wave and enable Continue.
                windowSurface = null;
                ResizeForSurface(WindowSurface.Onboarding);
                UpdateOnboardingCapture(false, 0, false, null, 800);
                await global::System.Threading.Tasks.Task.Delay(80);
                checks++; if (!(keyTestPassed && !keyHeld && waveDots != null && waveDots.Opacity == 0 && PreviewElement(GateHost, "OnboardingContinue") is global::Microsoft.UI.Xaml.Controls.Button { IsEnabled: true })) throw new global::System.InvalidOperationException("release stops the animation and completes a successful microphone test");
                // A passed test still accepts a new hold, which shows the wave again. The release
                // that follows must leave no conflict hint.
                UpdateOnboardingCapture(true, .08f, true, frequencies, 100);
                checks++; if (!(keyTestPassed && keyHeld && waveDots != null && waveDots.Opacity == 1)) throw new global::System.InvalidOperationException("the completed key-test stage still supports holding to try again");
                UpdateOnboardingCapture(false, 0, false, null, 700);
                checks++; if (PreviewElement(GateHost, "OnboardingKeyConflictHint") != null) throw new global::System.InvalidOperationException("completed key test has no yellow conflict message");
                await SaveLaunchPreviewAsync(directory, "onboarding-passed");
                // Continue must lead to the FirstWords step and its profile stack, not jump ahead.
                Invoke((global::Microsoft.UI.Xaml.Controls.Button)PreviewElement(GateHost, "OnboardingContinue")!);
                await global::System.Threading.Tasks.Task.Delay(80);
                checks++; if (onboardingStep != OnboardingStep.FirstWords || PreviewElement(GateHost, "OnboardingProfileStack") is not global::Microsoft.UI.Xaml.Controls.StackPanel) throw new global::System.InvalidOperationException("key test advances to Mac Pro first words rather than skipping to ending");
                // OnboardingStep must have seven values. Saved progress naming the stages
                // Permissions or ScreenUnderstanding must resume at Access.
                checks++; if (Enum.GetValues<OnboardingStep>().Length != 7 || !TryResumeStoryStep("Permissions", out var migratedPermission) || migratedPermission != OnboardingStep.Access || !TryResumeStoryStep("ScreenUnderstanding", out var migratedVision) || migratedVision != OnboardingStep.Access) throw new global::System.InvalidOperationException("Windows flow combines microphone and screen understanding and migrates saved stage progress");
                // FirstWords starts with a skip button and a disabled Continue, with no back,
                // retry or profile editor. StoryStatus must also be empty.
                checks++; if (PreviewElement(GateHost, "OnboardingSkip") is not global::Microsoft.UI.Xaml.Controls.Button || PreviewElement(GateHost, "OnboardingBack") != null || PreviewElement(GateHost, "OnboardingRetry") != null || PreviewElement(GateHost, "OnboardingContinue") is not global::Microsoft.UI.Xaml.Controls.Button { IsEnabled: false } || PreviewElement(GateHost, "OnboardingProfileName") != null) throw new global::System.InvalidOperationException("first words starts with later and dim continue, an empty profile stack, and no retry or editor");
                await SaveLaunchPreviewAsync(directory, "onboarding-first-words-empty");
                checks++; if (StoryStatus().Text.Length != 0) throw new global::System.InvalidOperationException("first words opens with the instruction line only, no standing hint");
                // FirstWordsProbe builds made-up probe records. Holding must show only the live
                // wave, with liveLevel above 0.5 and no status text. The following thinking record
                // must keep the wave up, start storyThinkingTimer and set storyBusy.
                ApplyStoryProbe(FirstWordsProbe(true, false, 0, ""));
                checks++; if (!captureListening || waveDots == null || waveDots.Opacity != 1 || storyThinkingTimer.IsEnabled || StoryStatus().Text.Length != 0 || liveLevel <= .5f) throw new global::System.InvalidOperationException("holding the key in first words shows only the live wave, with a mapped level for the halo and no listening text");
                ApplyStoryProbe(FirstWordsProbe(false, true, 0, ""));
                await global::System.Threading.Tasks.Task.Delay(60);
                checks++; if (!storyBusy || waveDots == null || waveDots.Opacity != 1 || !storyThinkingTimer.IsEnabled || StoryStatus().Text.Length != 0) throw new global::System.InvalidOperationException("thinking in first words freezes the wave at the top with no processing text");
                await SaveLaunchPreviewAsync(directory, "onboarding-first-words-thinking");
                // A result record carrying a JSON envelope with say, heard, move and artifacts
                // fills the profile context. Afterwards the wave and timer must stop, the name in
                // context must match the artifact, and retry plus an enabled Continue must appear.
                ApplyStoryProbe(FirstWordsProbe(false, false, 1, @"{""say"":""记下了你正在做的事。"",""heard"":""我是林，正在做网站。"",""move"":""advance"",""artifacts"":{""name"":""林"",""occupation"":""正在做网站"",""contact_name"":""李然"",""reply_incoming"":""明早十点一起看网站吗？""}}"));
                Render();
                checks++; if (!(!storyBusy && waveDots != null && waveDots.Opacity == 0 && !storyThinkingTimer.IsEnabled)) throw new global::System.InvalidOperationException("the result stops the wave in first words");
                checks++; if (Ctx("name") != "林" || !CanAdvanceOnboarding || PreviewElement(GateHost, "OnboardingRetry") is not global::Microsoft.UI.Xaml.Controls.Button || PreviewElement(GateHost, "OnboardingContinue") is not global::Microsoft.UI.Xaml.Controls.Button { IsEnabled: true }) throw new global::System.InvalidOperationException("first words extracts the profile, reveals retry, and brightens continuation");
                await SaveLaunchPreviewAsync(directory, "onboarding-first-words");
                // Editing swaps the profile card for an editor. Text typed into its boxes must not
                // reach the context, and cancel must drop both edits and clear profileEditing.
                Invoke((global::Microsoft.UI.Xaml.Controls.Button)PreviewElement(GateHost, "OnboardingEditProfile")!);
                await global::System.Threading.Tasks.Task.Delay(60);
                checks++; if (PreviewElement(GateHost, "OnboardingProfileEditor") is not global::Microsoft.UI.Xaml.Controls.Border || PreviewElement(GateHost, "OnboardingProfileStack") != null) throw new global::System.InvalidOperationException("editing replaces the profile card in place");
                ((global::Microsoft.UI.Xaml.Controls.TextBox)PreviewElement(GateHost, "OnboardingProfileName")!).Text = "Discard me";
                ((global::Microsoft.UI.Xaml.Controls.TextBox)PreviewElement(GateHost, "OnboardingProfileOccupation")!).Text = "Unsaved occupation";
                checks++; if (Ctx("name") != "林" || Ctx("occupation") != "正在做网站") throw new global::System.InvalidOperationException("profile drafts do not mutate accepted context");
                Invoke((global::Microsoft.UI.Xaml.Controls.Button)PreviewElement(GateHost, "OnboardingCancelProfile")!);
                await global::System.Threading.Tasks.Task.Delay(60);
                checks++; if (Ctx("name") != "林" || Ctx("occupation") != "正在做网站" || profileEditing) throw new global::System.InvalidOperationException("cancel discards both profile edits");
                // Reopening the editor must show the accepted name. Saving entries padded with
                // spaces must store them trimmed and return to the clickable profile card.
                Invoke((global::Microsoft.UI.Xaml.Controls.Button)PreviewElement(GateHost, "OnboardingEditProfile")!);
                await global::System.Threading.Tasks.Task.Delay(60);
                checks++; if (((global::Microsoft.UI.Xaml.Controls.TextBox)PreviewElement(GateHost, "OnboardingProfileName")!).Text != "林") throw new global::System.InvalidOperationException("reopening the editor starts from the accepted profile");
                ((global::Microsoft.UI.Xaml.Controls.TextBox)PreviewElement(GateHost, "OnboardingProfileName")!).Text = "  Ada  ";
                ((global::Microsoft.UI.Xaml.Controls.TextBox)PreviewElement(GateHost, "OnboardingProfileOccupation")!).Text = "  硬件工程师  ";
                await SaveLaunchPreviewAsync(directory, "onboarding-first-words-editing");
                Invoke((global::Microsoft.UI.Xaml.Controls.Button)PreviewElement(GateHost, "OnboardingSaveProfile")!);
                await global::System.Threading.Tasks.Task.Delay(60);
                checks++; if (Ctx("name") != "Ada" || Ctx("occupation") != "硬件工程师" || profileEditing || PreviewElement(GateHost, "OnboardingEditProfile") is not global::Microsoft.UI.Xaml.Controls.Button) throw new global::System.InvalidOperationException("save trims both fields and returns to the clickable profile card");
                await SaveLaunchPreviewAsync(directory, "onboarding-first-words-saved");
                // Moving forward from FirstWords must land on Reply, not yet ready, with a back
                // button and the window title bar.
                await MoveStoryAsync(1);
                await global::System.Threading.Tasks.Task.Delay(60);
                checks++; if (onboardingStep != OnboardingStep.Reply || StoryReady || PreviewElement(GateHost, "OnboardingBack") is not global::Microsoft.UI.Xaml.Controls.Button || PreviewElement(GateHost, "OnboardingWindowTitlebar") is not global::Microsoft.UI.Xaml.Controls.Grid) throw new global::System.InvalidOperationException("reply offers back navigation and Windows window chrome before input focus");
                await SaveLaunchPreviewAsync(directory, "onboarding-reply-idle");
                // The reply envelope offers three tones plus an email draft. Before a pick,
                // advancing is blocked, reply_source equals the heard text, its bubble is
                // right-aligned and all three tone buttons are enabled.
                ApplyStoryEnvelope(@"{""say"":""选一条最像你会发的。"",""heard"":""我十点可以的。"",""move"":""advance"",""artifacts"":{""casual"":""好呀，十点见！"",""neutral"":""十点可以。"",""formal"":""明天十点方便，谢谢。"",""email"":""你好，明天上午十点方便。"",""email_subject"":""网站评审""}}");
                Render();
                await global::System.Threading.Tasks.Task.Delay(60);
                checks++; if (CanAdvanceOnboarding || PreviewElement(GateHost, "OnboardingToneGroup") is not global::Microsoft.UI.Xaml.Controls.Border || Ctx("reply_source") != "我十点可以的。" || PreviewElement(GateHost, "OnboardingReplySource") is not global::Microsoft.UI.Xaml.Controls.Border source || source.HorizontalAlignment != global::Microsoft.UI.Xaml.HorizontalAlignment.Right || PreviewElement(GateHost, "OnboardingTone_casual") is not global::Microsoft.UI.Xaml.Controls.Button { IsEnabled: true } || PreviewElement(GateHost, "OnboardingTone_neutral") is not global::Microsoft.UI.Xaml.Controls.Button { IsEnabled: true } || PreviewElement(GateHost, "OnboardingTone_formal") is not global::Microsoft.UI.Xaml.Controls.Button { IsEnabled: true }) throw new global::System.InvalidOperationException("reply shows the spoken original opposite the contact and presents all three tones as separate cards that require a choice");
                await SaveLaunchPreviewAsync(directory, "onboarding-reply-tones");
                // Picking neutral must copy its text into chat, set tone_kind and disable all
                // three buttons. The chosen card gets the StoryAccent border and the others a
                // border with alpha 0x28, and the chosen text must appear on screen exactly once.
                await PickStoryToneAsync("neutral");
                await global::System.Threading.Tasks.Task.Delay(60);
                checks++; if (Ctx("chat") != "十点可以。" || Ctx("tone").Length == 0 || Ctx("tone_kind") != "neutral" || !CanAdvanceOnboarding || Ctx("reply_source") != "我十点可以的。" || PreviewElement(GateHost, "OnboardingReplySource") is not global::Microsoft.UI.Xaml.Controls.Border || PreviewElement(GateHost, "OnboardingToneGroup") is not global::Microsoft.UI.Xaml.Controls.Border || PreviewElement(GateHost, "OnboardingTone_neutral") is not global::Microsoft.UI.Xaml.Controls.Button { IsEnabled: false } neutralButton || neutralButton.BorderBrush is not global::Microsoft.UI.Xaml.Media.SolidColorBrush neutralBrush || neutralBrush.Color != StoryAccent.Color || PreviewElement(GateHost, "OnboardingTone_casual") is not global::Microsoft.UI.Xaml.Controls.Button { IsEnabled: false } casualButton || casualButton.BorderBrush is not global::Microsoft.UI.Xaml.Media.SolidColorBrush casualBrush || casualBrush.Color.A != 0x28 || SharePreviewTexts(GateHost).Count(text => text == "十点可以。") != 1) throw new global::System.InvalidOperationException("choosing a tone keeps the original opposite the contact, highlights the chosen card, locks the others and carries the tone into later scenes");
                // A second pick must change nothing once a tone is set.
                await PickStoryToneAsync("formal");
                checks++; if (Ctx("chat") != "十点可以。" || Ctx("tone_kind") != "neutral") throw new global::System.InvalidOperationException("a second pick is ignored once a tone is chosen, like Mac");
                await SaveLaunchPreviewAsync(directory, "onboarding-reply-picked");
                // Stores StoryProgress in Config, ends onboarding and renders. This must resume at
                // Reply with the chosen tone, the original message and the passed key test intact.
                Config["onboarding_progress"] = StoryProgress().ToJsonString();
                EndOnboarding();
                Render();
                await global::System.Threading.Tasks.Task.Delay(60);
                checks++; if (onboardingStep != OnboardingStep.Reply || Ctx("chat") != "十点可以。" || Ctx("reply_source") != "我十点可以的。" || !keyTestPassed || PreviewElement(GateHost, "OnboardingReplySource") is not global::Microsoft.UI.Xaml.Controls.Border || PreviewElement(GateHost, "OnboardingTone_neutral") is not global::Microsoft.UI.Xaml.Controls.Button { IsEnabled: false } resumedTone || resumedTone.BorderBrush is not global::Microsoft.UI.Xaml.Media.SolidColorBrush resumedBrush || resumedBrush.Color != StoryAccent.Color) throw new global::System.InvalidOperationException("saved onboarding progress resumes the current stage and carries its artifacts, original and chosen tone");
                {
                    // Progress is emptied before moving on, and email is replaced with a long
                    // single-paragraph draft for the Edit stage.
                    Config["onboarding_progress"] = "";
                    storyContext["email"] = "关于网站评审的细节，我会和团队再确认一下，今天下午五点前发给你，方便吗？";
                    await MoveStoryAsync(1);
                    await global::System.Threading.Tasks.Task.Delay(80);
                    // On entering Edit, the whole draft must be selected in storyEditor and
                    // mirrored in storySelection.
                    checks++; if (onboardingStep != OnboardingStep.Edit || storyEditor == null || storyEditor.SelectionLength != storyEditor.Text.Length || storySelection != storyEditor.Text) throw new global::System.InvalidOperationException("email stage visibly preselects the complete draft for a spoken rewrite");
                    checks++; if (PreviewElement(GateHost, "OnboardingEmailSurface") is not global::Microsoft.UI.Xaml.Controls.Border || PreviewElement(GateHost, "OnboardingBack") is not global::Microsoft.UI.Xaml.Controls.Button) throw new global::System.InvalidOperationException("email stage presents the Windows compose window with back navigation");
                    await SaveLaunchPreviewAsync(directory, "onboarding-edit-idle");
                    // With a multiline draft, the editor text must equal StorySeed once both have
                    // \r\n and lone \r normalized to \n, so a\r\nb and a\nb compare equal.
                    storyContext["email"] = "李然：\n\n明天上午十点方便，我们一起确认网站评审的内容。\n\n林";
                    Render();
                    await global::System.Threading.Tasks.Task.Delay(80);
                    checks++; if (Regex.Replace(storyEditor.Text, @"\r\n?", "\n") != Regex.Replace(StorySeed, @"\r\n?", "\n") || !storyEditor.Text.Contains("网站评审")) throw new global::System.InvalidOperationException("multiline email renders its complete body and signature");
                    {
                        // StorySeed falls back when the draft is only a salutation or is empty. It
                        // must then contain the chosen chat reply, and in the salutation case be
                        // longer than 10 characters. The saved draft is put back before
                        // continuing.
                        var savedEmail = Ctx("email");
                        storyContext["email"] = "李然：";
                        checks++; if (!StorySeed.Contains(Ctx("chat")) || StorySeed.Length <= 10) throw new global::System.InvalidOperationException("salutation-only email falls back to the user's chosen reply");
                        storyContext["email"] = "";
                        checks++; if (!StorySeed.Contains(Ctx("chat"))) throw new global::System.InvalidOperationException("empty email falls back to a meaningful previous reply");
                        storyContext["email"] = savedEmail;
                    }

                    // Selecting the first two characters and freezing the selection makes a
                    // rewrite replace only that span. With editor text ABCDEF and rewritten XY,
                    // the result must be XYCDEF.
                    var rewriteOriginal = storyEditor.Text;
                    storyEditor.Select(0, 2);
                    FreezeStorySelection();
                    ApplyStoryEnvelope(@"{""say"":""改短了。"",""heard"":""改短一点。"",""move"":""advance"",""artifacts"":{""rewritten"":""您好""}}");
                    checks++; if (Text(StoryResult, "rewritten") != "您好" + rewriteOriginal[2..]) throw new global::System.InvalidOperationException("rewriting a selection preserves the rest of the email");
                    Render();
                    await global::System.Threading.Tasks.Task.Delay(60);
                    await SaveLaunchPreviewAsync(directory, "onboarding-edit");
                    // acceptedEpoch records storyEpoch before the move to Partner. A later probe
                    // carrying that epoch and turn 999 must be ignored, leaving storyError empty
                    // and storySeenTurn at 0.
                    var acceptedEpoch = storyEpoch;
                    await MoveStoryAsync(1);
                    await global::System.Threading.Tasks.Task.Delay(60);
                    // Partner starts with two persona labels, a contact icon in each chat window's
                    // title and one shared composer. The composer must be gone once the envelope
                    // with to_a and to_b arrives.
                    checks++; if (onboardingStep != OnboardingStep.Partner || PreviewElement(GateHost, "OnboardingPersona_a") is not global::Microsoft.UI.Xaml.Controls.StackPanel || PreviewElement(GateHost, "OnboardingPersona_b") is not global::Microsoft.UI.Xaml.Controls.StackPanel || PreviewElement(PreviewElement(GateHost, "OnboardingPartnerWindow_a"), "OnboardingPartnerTitleIcon") is not global::Microsoft.UI.Xaml.Controls.FontIcon || PreviewElement(PreviewElement(GateHost, "OnboardingPartnerWindow_b"), "OnboardingPartnerTitleIcon") is not global::Microsoft.UI.Xaml.Controls.FontIcon || PreviewElement(GateHost, "OnboardingStoryComposer") is not global::Microsoft.UI.Xaml.Controls.TextBox) throw new global::System.InvalidOperationException("partner stage starts with two persona labels, contact icons in both chat windows, and one shared composer");
                    await SaveLaunchPreviewAsync(directory, "onboarding-partner-idle");
                    ApplyStoryProbe(new global::System.Text.Json.Nodes.JsonObject { ["onboarding"] = new global::System.Text.Json.Nodes.JsonObject { ["epoch"] = acceptedEpoch, ["turn"] = 999, ["output"] = "invalid" } });
                    checks++; if (storyError.Length != 0 || storySeenTurn != 0) throw new global::System.InvalidOperationException("late model replies from another stage are ignored");
                    ApplyStoryEnvelope(@"{""say"":""两种写法适合不同的人。"",""heard"":""周五评审。"",""move"":""advance"",""artifacts"":{""to_a"":""Please review it on Friday."",""to_b"":""周五帮忙看看。""}}");
                    Render();
                    await global::System.Threading.Tasks.Task.Delay(60);
                    checks++; if (!CanAdvanceOnboarding || Text(StoryResult, "to_a").Length == 0 || Text(StoryResult, "to_b").Length == 0 || PreviewElement(GateHost, "OnboardingStoryComposer") != null) throw new global::System.InvalidOperationException("partner stage displays both recipient-specific outputs and retires the shared composer");
                    await SaveLaunchPreviewAsync(directory, "onboarding-partner");
                    await MoveStoryAsync(1);
                    await global::System.Threading.Tasks.Task.Delay(60);
                    // Access must show the microphone card, its settings button and the vision
                    // toggle, with Continue enabled and no input-permission wording. The newest
                    // probe record must be active but not metering, with an empty scene, and
                    // probeTimer must be stopped.
                    checks++; if (onboardingStep != OnboardingStep.Access || PreviewElement(GateHost, "OnboardingMicAccessCard") is not global::Microsoft.UI.Xaml.Controls.Border || PreviewElement(GateHost, "OnboardingAccessMicSettings") is not global::Microsoft.UI.Xaml.Controls.Button || PreviewElement(GateHost, "OnboardingVisionToggle") is not global::Microsoft.UI.Xaml.Controls.ToggleSwitch || PreviewElement(GateHost, "OnboardingContinue") is not global::Microsoft.UI.Xaml.Controls.Button { IsEnabled: true } || string.Join("\n", SharePreviewTexts(GateHost)).Contains("跨应用输入")) throw new global::System.InvalidOperationException("partner advances to combined microphone and optional screen-understanding cards without Skills or input-permission copy");
                    checks++; if (!Flag(previewOnboardingProbes[^1], "active") || Flag(previewOnboardingProbes[^1], "metering") || Text(previewOnboardingProbes[^1], "scene") != "" || probeTimer.IsEnabled) throw new global::System.InvalidOperationException("access stage keeps the onboarding session active with microphone and polling stopped");
                    await SaveLaunchPreviewAsync(directory, "onboarding-access");
                    // The vision toggle writes straight to Config's vision_enabled, which is
                    // checked after turning it off and again after turning it on.
                    var access = (global::Microsoft.UI.Xaml.Controls.ToggleSwitch)PreviewElement(GateHost, "OnboardingVisionToggle")!;
                    access.IsOn = false;
                    await global::System.Threading.Tasks.Task.Delay(60);
                    checks++; if (Flag(Config, "vision_enabled")) throw new global::System.InvalidOperationException("screen-understanding choice updates the actual vision setting");
                    access.IsOn = true;
                    await global::System.Threading.Tasks.Task.Delay(60);
                    checks++; if (!Flag(Config, "vision_enabled")) throw new global::System.InvalidOperationException("screen-understanding choice can be restored before completion");
                    // Going back to Partner keeps its result. Retry there clears it, and two
                    // invalid envelopes in a row must still allow advancing, with an error that
                    // mentions continuing.
                    await MoveStoryAsync(-1);
                    await global::System.Threading.Tasks.Task.Delay(60);
                    checks++; if (!CanAdvanceOnboarding || Text(StoryResult, "to_b") != "周五帮忙看看。") throw new global::System.InvalidOperationException("back preserves completed stage artifacts");
                    await RetryStoryAsync();
                    checks++; if (CanAdvanceOnboarding || Text(StoryResult, "to_a").Length != 0) throw new global::System.InvalidOperationException("retry clears only the current scene result");
                    ApplyStoryEnvelope("invalid");
                    ApplyStoryEnvelope("invalid");
                    checks++; if (!CanAdvanceOnboarding || !storyError.Contains("继续")) throw new global::System.InvalidOperationException("repeated model failures provide a way forward");
                    // endingProbeStart marks where new probe records begin. The forced move and
                    // the next move must reach Ending. At least one record must be added, and
                    // every record added since must be active and not metering.
                    var endingProbeStart = previewOnboardingProbes.Count;
                    await MoveStoryAsync(1, true);
                    await MoveStoryAsync(1);
                    await global::System.Threading.Tasks.Task.Delay(80);
                    checks++; if (onboardingStep != OnboardingStep.Ending || PreviewElement(GateHost, "OnboardingEnter") is not global::Microsoft.UI.Xaml.Controls.Button) throw new global::System.InvalidOperationException("non Skills flow reaches the centered membership card after all active scenes");
                    checks++; if (previewOnboardingProbes.Count <= endingProbeStart || previewOnboardingProbes.Skip(endingProbeStart).Any(p => !Flag(p, "active") || Flag(p, "metering"))) throw new global::System.InvalidOperationException("transition and render keep the profile-save session active through Access and Ending");
                    await SaveLaunchPreviewAsync(directory, "onboarding-ending");
                    // Entering the product must end onboarding, hide the gate and leave the newest
                    // probe record neither active nor metering. The records since endingProbeStart
                    // are then written to a log.
                    Invoke((global::Microsoft.UI.Xaml.Controls.Button)PreviewElement(GateHost, "OnboardingEnter")!);
                    await global::System.Threading.Tasks.Task.Delay(80);
                    checks++; if (NeedsOnboarding || onboardingActive || GateHost.Visibility != global::Microsoft.UI.Xaml.Visibility.Collapsed) throw new global::System.InvalidOperationException("finishing onboarding enters the product and releases the probe");
                    checks++; if (Flag(previewOnboardingProbes[^1], "active") || Flag(previewOnboardingProbes[^1], "metering")) throw new global::System.InvalidOperationException("Start using Relay releases the onboarding session after entering the product");
                    File.WriteAllLines(Path.Combine(directory, "onboarding-completion-probes.log"), previewOnboardingProbes.Skip(endingProbeStart).Select(p => $"active={Flag(p, "active")} metering={Flag(p, "metering")} scene={Text(p, "scene")}"));
                }

                // Reached only when every check passed, because a failed check jumps straight to
                // the catch.
                File.WriteAllText(Path.Combine(directory, "launch-interaction-checks.log"), $"PASS {checks} launch/onboarding checks\n");
            }
            catch (System.Exception ex) { failure = ex; }
            // Cleanup runs after success or failure. It leaves keyboard-only mode, ends
            // onboarding, restores the starting state, selects home and returns to the product
            // surface, then re-renders and waits before any rethrow.
            keyboardOnlyPreview = false;
            EndOnboarding();
            state = original;
            selected = "home";
            windowSurface = null;
            ResizeForSurface(WindowSurface.Product);
            Render();
            await global::System.Threading.Tasks.Task.Delay(100);
            // ExceptionDispatchInfo rethrows the captured exception with its original stack trace
            // instead of starting a new trace here.
            if (failure != null) global::System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }
}

#pragma warning restore 1591
