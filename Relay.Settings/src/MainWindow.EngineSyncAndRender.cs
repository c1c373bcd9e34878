/*
 * Keeps the settings window in step with an engine that runs outside this window. RefreshAsync
 * polls the engine for state, and Apply folds each reply into the shared `state` object. Apply
 * also clears any workflow tied to a previous account, raises notices for new errors, and rebuilds
 * the page only when the fingerprint from CurrentPageData changes. Render clears the page, sizes
 * the window for the active surface and builds the selected page, registering pickers and toggles
 * that Hydrate then fills from config. User edits go through CommandAsync or SendAsync, which send
 * a request and pass the reply back to Apply; in preview, the request goes to a local capture
 * callback instead.
 */
namespace Relay.Settings;

using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Text.Json.Nodes;
using Windows.Graphics;

public sealed partial class MainWindow {
    /// <summary>
    /// Without an accessory the title is added directly. With one, the title and accessory share a
    /// two-column grid where the title takes the remaining width and the accessory sizes to its
    /// content on the right.
    /// </summary>
    private void Header(string title, string caption = "", FrameworkElement? accessory = null) {
        var titleText = PageTitle(title);
        if (labTopLayoutPreview && selected == "scenes") titleText.VerticalAlignment = VerticalAlignment.Top;
        if (accessory is null) Page.Children.Add(titleText);
        else {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(titleText);
            Grid.SetColumn(accessory, 1);
            row.Children.Add(accessory);
            Page.Children.Add(row);
        }
    }

    /// <summary>
    /// Polls the engine once. Nothing happens if the window is closed, a refresh is already running
    /// or the window is in preview mode. If a recorded engine process id has exited or no longer
    /// exists (GetProcessById throws ArgumentException for an unknown id), the window closes
    /// itself. The `refreshing` flag is reset in finally, so a failed request does not block later
    /// polls.
    /// </summary>
    private async Task RefreshAsync() {
        if (closed) return;
        if (refreshing || preview) return;
        if (enginePid > 0) {
            try { using var engineProcess = System.Diagnostics.Process.GetProcessById(enginePid); if (engineProcess.HasExited) { Close(); return; } }
            catch (ArgumentException) { Close(); return; }
        }
        if (engine is null) {
            Notice.Title = L10n.T("win.settings.notice.openFromRelay");
            Notice.IsOpen = true;
            return;
        }
        refreshing = true;
        try {
            // The request tells the engine whether home is the selected page.
            var next = await engine.RequestAsync(new JsonObject { ["action"] = "state", ["home_visible"] = selected == "home" });
            Apply(next);
            await RefreshAccountStatusAsync(false);
        }
        catch (Exception) {
            // Any failure, including a transport error, shows the unreachable notice unless the
            // window was closed while the request was pending.
            if (!closed) {
                Notice.Title = L10n.T("win.settings.notice.engineUnreachable.title");
                Notice.Message = L10n.T("win.settings.notice.engineUnreachable.message");
                Notice.IsOpen = true;
            }
        }
        finally { refreshing = false; }
    }

    /// <summary>
    /// A reply without ok=true leaves `state` untouched and shows its error text, or a generic
    /// failure text. It then re-hydrates so the controls snap back to the stored config. On
    /// success, every account comparison below reads the old `state`, so they must stay ahead of
    /// the assignment that replaces it.
    /// </summary>
    private void Apply(JsonObject next) {
        if (closed) return;
        if (!Flag(next, "ok")) {
            Notice.Title = Text(next, "error", L10n.T("win.settings.notice.actionFailed"));
            Notice.IsOpen = true;
            Hydrate();
            return;
        }
        // The share overlay is torn down when the account id changes or the new reply is signed
        // out, and its saved focus target and post text are dropped with it.
        if (homeShareOverlay != null && (Text(state["account"], "id") != Text(next["account"], "id") || !Flag(next["account"], "logged_in"))) {
            Root.Children.Remove(homeShareOverlay);
            homeShareOverlay = null;
            homeSharePreviousFocus = null;
            homeShareXPost = "";
        }
        bool accountChanged = Text(state["account"], "id") != Text(next["account"], "id");
        // Read before `state` is replaced, so it can be compared with the paired address in the
        // new reply.
        string oldPairedAddress = Text(QBle, "paired_address", "");
        if (accountChanged) {
            qEligibilityAccount = null;
            if (qPairRun != null) EndQPair(false);
            if (onboardingActive) EndOnboarding();
        }
        state = next;
        if (onboardingActive && qAsked && !Flag(QBle, "whitelisted")) {
            qAsked = false;
            if (qWelcome == QWelcome.Ask || (qWelcome == QWelcome.Pair && !QRecorderAvailable))
                SetQWelcome(QWelcome.Keyboard);
        }
        // An empty old address does not count as a change. Pairing for the first time therefore
        // keeps the current Q view, while re-pairing to another address, unpairing, switching
        // accounts or losing the recorder returns it to Home.
        if (accountChanged || (oldPairedAddress.Length > 0 && oldPairedAddress != Text(QBle, "paired_address", "")) || !QRecorderAvailable) {
            ChangeQView(QView.Home);
            qFirmwareDismissed = qFirmwareCommitted = qReferenceExpanded = qFirmwareOptionsExpanded = false;
        }
        if (!InternalFeatures) { CloseLabPreview(); CloseLabDictionaryPreview(); CloseLabInsightsPreview(); }
        string navigate = Text(next, "navigate");
        if (navigate.Length > 0) {
            // The page only switches to the firmware view if navigation actually landed on relayQ
            // (NavigateTo ignores unavailable pages). The device must also be ready, with an
            // update running or a firmware version already known.
            if (navigate == "relayQ.firmware") {
                NavigateTo("relayQ");
                if (selected == "relayQ" && QBleReady && (QFirmwareOngoing || Text(QBle, "firmware_version", "").Length > 0)) ShowQView(QView.Firmware);
            } else NavigateTo(navigate);
        }
        MarkQFirmwareSeenIfShowing();
        // The error id and message are joined with a newline to form a key, so the notice reopens
        // only when the key changes rather than on every poll. When both parts are empty the key
        // trims to "" and is reset, so the same error occurring later is shown again.
        var historyAsrError = Text(state["history_asr"], "error_id") + "\n" + Text(state["history_asr"], "error");
        if (historyAsrError.Trim().Length > 0 && historyAsrError != lastHistoryAsrError) {
            lastHistoryAsrError = historyAsrError;
            Notice.Title = L10n.T("win.settings.notice.transcribeFailed");
            Notice.Message = Text(state["history_asr"], "error");
            Notice.IsOpen = true;
            historyAsrPopupId = "";
        } else if (historyAsrError.Trim().Length == 0) lastHistoryAsrError = "";
        var historyRetryError = Text(state["history_retry"], "error_id") + "\n" + Text(state["history_retry"], "error");
        if (historyRetryError.Trim().Length > 0 && historyRetryError != lastHistoryRetryError) {
            lastHistoryRetryError = historyRetryError;
            Notice.Title = L10n.T("win.settings.notice.retryFailed");
            Notice.Message = Text(state["history_retry"], "error");
            Notice.IsOpen = true;
        } else if (historyRetryError.Trim().Length == 0) lastHistoryRetryError = "";
        // "light" and "dark" force a theme; any other value, including a missing one, follows the
        // system theme.
        Root.RequestedTheme = Text(Config, "appearance") switch { "light" => ElementTheme.Light, "dark" => ElementTheme.Dark, _ => ElementTheme.Default };
        if (selected == "relayQ" && qView == QView.Firmware) RefreshQFirmwarePercentage();
        var pageData = CurrentPageData();
        // Only a changed fingerprint rebuilds the page, which keeps focus and scroll during
        // ordinary polls. Hydrate still runs on every reply so control values track config.
        if (pageData != lastPageData) { lastPageData = pageData ?? ""; Render(); }
        Hydrate();
        RefreshQCorePairingRecoveryPrompt();
    }

    // Rebuild only when data or an independent workflow gate changes; ordinary polling must not disrupt active focus.
    private string? CurrentPageData() {
        // The header joins the gates that affect every page with "|". After a newline comes the
        // JSON of only the state sections the selected page shows; missing sections concatenate as
        // empty text. For example, a poll that only changes state["people"] while "general" is
        // selected yields the same string, so no rebuild happens.
        string account = Text(state["account"], "id");
        string features = InternalFeatures.ToString();
        string qAvailable = QRecorderAvailable.ToString();
        string qDot = QEntryDot.ToString();
        string accountEmail = Text(state["account"], "email");
        string replayUser = onboardingReplayAccount;
        string staleLegacyOnboarding = (NeedsOnboarding && !onboardingActive && QAccountStatusKnown).ToString();
        string qForkVisible = (onboardingActive && qAsked).ToString();
        string loggedIn = Flag(state["account"], "logged_in").ToString();
        string restoring = RestoringSession.ToString();
        string onboarded = Flag(Config, "onboarded").ToString();
        string sel = selected;
        string cat = state["category_sync"]?.ToJsonString();
        // During Q onboarding, the pair screen contributes its own page data; the other Q screens
        // contribute only device readiness and the standby flag.
        string qData = onboardingActive && qOnboarding
            ? QForkScreen && qWelcome == QWelcome.Pair ? QPairPageData() : QBleReady + "|" + Flag(QBle, "standby")
            : "";
        string finalSubData = onboardingActive && onboardingStep == OnboardingStep.Ending ? state["account"]?["subscription"]?.ToJsonString()! : "";
        // Status, busy, authorizing and login-error values only count while gated or restoring a
        // session, so they cannot trigger rebuilds of ordinary pages.
        string chrome = (Gated || RestoringSession) ? Text(state, "status") + Flag(state, "busy") + Flag(state["account"], "authorizing") + Text(state["account"], "login_error") : "";
        string payload = selected switch {
            "home" => state["away"]?.ToJsonString() + state["history"]?.ToJsonString() + state["history_asr"]?.ToJsonString() + state["history_retry"]?.ToJsonString() + state["config"]?.ToJsonString() + state["insights"]?.ToJsonString() + state["portrait"]?.ToJsonString() + state["home"]?["featured"]?.ToJsonString() + state["home"]?["banner"]?.ToJsonString() + state["account"]?["id"]?.ToJsonString(),
            "sync" or "memory" => state["memory"]?.ToJsonString() + state["config"]?.ToJsonString() + state["fact_sync"]?.ToJsonString(),
            "scenes" => state["scenes"]?.ToJsonString() + sceneSelected,
            "people" => state["people"]?.ToJsonString() + peopleSelected,
            "account" => state["account"]?.ToJsonString() + state["status"]?.ToJsonString() + state["busy"]?.ToJsonString(),
            "lab" => state["config"]?.ToJsonString() + state["busy"]?.ToJsonString(),
            "relayQ" => QSettingsPageData() + state["config"]?.ToJsonString() + state["busy"]?.ToJsonString(),
            "recorder" => state["ble"]?.ToJsonString() + state["config"]?.ToJsonString() + state["busy"]?.ToJsonString(),
            "general" => state["config"]?.ToJsonString() + state["busy"]?.ToJsonString(),
            "about" => AboutPageData() + state["busy"]?.ToJsonString(),
            _ => ""
        };
        return account + "|" + features + "|" + qAvailable + "|" + qDot + "|" + accountEmail + "|" + replayUser + "|" + staleLegacyOnboarding + "|" + qForkVisible + "|" + loggedIn + "|" + restoring + "|" + onboarded + "|" + sel + "|" + cat + "|" + qData + "|" + finalSubData + "|" + chrome + "\n" + payload;
    }

    /// <summary>
    /// `hydrating` is set while values are written so the SelectionChanged and Toggled handlers
    /// wired in Picker and Toggle do not echo them back as saves. Controls are disabled while the
    /// engine reports busy, or when there is neither an engine nor preview mode.
    /// </summary>
    private void Hydrate() {
        RefreshAboutProgress();
        hydrating = true;
        foreach (var (key, picker) in pickers) {
            // Missing config values default to DefaultTriggerKey for trigger_key, "enter" for
            // q_send_key, and "" for anything else.
            string value = Text(Config, key, key == "trigger_key" ? DefaultTriggerKey : key == "q_send_key" ? "enter" : "");
            // A trigger key that matches no option gets a synthetic Choice labelled through
            // KeyFace, so a custom hotkey still shows. Any other unmatched key shows no selection.
            picker.Selected = picker.Options.FirstOrDefault(x => x.Id == value) ?? (key == "trigger_key" ? new Choice(value, KeyFace(value).Item2) : null);
            picker.IsEnabled = !Flag(state, "busy") && (engine != null || preview);
        }
        foreach (var (key, toggle) in toggles) {
            toggle.IsOn = Flag(Config, key);
            toggle.IsEnabled = !Flag(state, "busy") && (engine != null || preview);
        }
        hydrating = false;
    }

    /// <summary>
    /// Returns early unless there is an engine, or preview mode with a capture callback. The
    /// request carries action plus any id and key. Value is written whenever a key is given, so a
    /// null value with a key is sent as an explicit null. On failure a save-failed notice opens and
    /// Hydrate reverts the control to the stored config.
    /// </summary>
    private async Task CommandAsync(string action, string? key = null, JsonNode? value = null, string? id = null) {
        if (closed || (engine is null && (!preview || previewCommandCapture is null))) return;
        try {
            Notice.IsOpen = false;
            // Home preview actions are captured locally; they must never
            // serialize private content or reach the signed-in user's state.
            var request = new JsonObject { ["action"] = action };
            if (id is not null) request["id"] = id;
            if (key is not null) request["key"] = key;
            if (value is not null || key is not null) request["value"] = value;
            if (preview && previewCommandCapture != null) {
                previewCommandCapture(request);
                return;
            }
            Apply(await engine!.RequestAsync(request));
            // After refresh_devices the page is rebuilt even when Apply found the fingerprint
            // unchanged.
            if (action == "refresh_devices") Render();
        }
        catch (Exception) {
            Notice.Title = L10n.T("win.settings.notice.saveFailed");
            Notice.IsOpen = true;
            Hydrate();
        }
    }

    private void NavigateTo(string page) {
        // Unknown pages and pages whose feature is unavailable are ignored, leaving the current
        // selection in place.
        if (!sidebarButtons.ContainsKey(page) || (page == "lab" && !InternalFeatures) || (page == "recorder" && !RecorderAvailable) || (page == "relayQ" && !QRecorderAvailable)) return;
        // Computed before `selected` changes, so it is true only when arriving from another page.
        bool enteredRelayQ = page == "relayQ" && selected != page;
        if (selected == "relayQ" && page != selected) {
            ChangeQView(QView.Home);
            qFirmwareDismissed = qReferenceExpanded = false;
        }
        selected = page;
        // Clearing the fingerprint makes the next Apply rebuild the page even when Page is not
        // built yet.
        lastPageData = "";
        if (Page != null) { Render(); PageScroll.ChangeView(null, 0, null); }
        if (enteredRelayQ && !Flag(Config, "q_entry_seen") && !NeedsOnboarding && !Gated)
            CommandAsync("save", "q_entry_seen", JsonValue.Create(true));
        MarkQFirmwareSeenIfShowing();
        if (page == "account") _ = RefreshAccountStatusAsync(false);
        // The firmware refresh runs once per entry to relayQ and names the paired device address
        // as its id.
        if (enteredRelayQ && selected == "relayQ" && !RestoringSession && !Gated && !NeedsOnboarding && QBleReady)
            _ = CommandAsync("q_firmware_refresh", id: Text(QBle, "paired_address"));
    }

    /// <summary>
    /// First clamps the selection to an available page, falling back to "general". Pickers and
    /// toggles are cleared so each build registers only its own controls. Surfaces are chosen in
    /// priority order: session restore, then the login gate, then onboarding, then the selected
    /// product page. It ends by hydrating and storing the fingerprint, so the next identical Apply
    /// does not rebuild again.
    /// </summary>
    private void Render() {
        if (Page is null) return;
        if (!InternalFeatures) labTopLayoutPreview = false;
        if (selected == "lab" && !InternalFeatures) selected = "general";
        if (selected == "recorder" && !RecorderAvailable) selected = "general";
        if (selected == "relayQ" && !QRecorderAvailable) selected = "general";
        UpdateComfortTheme();
        Page.Margin = selected == "home" ? new(22, labTopLayoutPreview ? 8 : 12, 22, 24) : new(36, labTopLayoutPreview ? 8 : 24, 36, 16);
        Page.Spacing = selected == "home" ? 22 : 20;
        Page.IsHitTestVisible = !labTopLayoutPreview || !InternalFeatures || selected == "lab";
        LabLayoutPreviewHint.Visibility = labTopLayoutPreview && InternalFeatures && selected != "lab" && !Gated ? Visibility.Visible : Visibility.Collapsed;
        LabLayoutPreviewHintText.Text = L10n.Language == "en" ? "Preview mode · Press Esc to return to Lab" : "预览模式 · 按 Esc 返回实验室";
        UpdateSidebar();
        aboutUpdateProgress = null;
        Page.Children.Clear();
        pickers.Clear(); toggles.Clear();
        PageFooter.Content = null; PageFooterHost.Visibility = Visibility.Collapsed;
        // The firmware shell is switched off for every surface except the relayQ product page,
        // where it follows QFirmwareFocused.
        if (RestoringSession || Gated || NeedsOnboarding || selected != "relayQ") SetQFirmwareShell(false);
        if (RestoringSession) { ResizeForSurface(WindowSurface.Product); RenderSessionRestore(); return; }
        if (onboardingActive && !NeedsOnboarding) EndOnboarding();
        if (Gated) { ResizeForSurface(WindowSurface.Login); RenderGate(false); return; }
        if (NeedsOnboarding) { ResizeForSurface(WindowSurface.Onboarding); RenderOnboarding(); return; }
        ResizeForSurface(WindowSurface.Product);
        haloTimer.Stop(); GateHost.Visibility = Visibility.Collapsed; GateHost.Child = null;
        switch (selected) {
            case "general": General(); break;
            case "lab": Lab(); break;
            case "recorder": Recorder(); break;
            case "relayQ": QRecorder(); SetQFirmwareShell(QFirmwareFocused); break;
            case "memory": Memory(); break;
            case "sync": General(); break;
            case "scenes": Scenes(); break;
            case "people": People(); break;
            case "account": Account(); break;
            case "about": About(); break;
            default: Home(); break;
        }
        Hydrate();
        lastPageData = CurrentPageData()!;
    }

    /// <summary>
    /// Acts only when the surface changes, so a size the user sets inside the product surface
    /// survives later renders. The base is 1100 by 760 logical units times the DPI scale (window
    /// DPI / 96). For example, at 144 DPI (scale 1.5) on a 1920 by 1040 work area with 16 by 39
    /// pixels of chrome, fit is min(1904/1650, 1001/1140) ≈ 0.878. The product surface gets 1650 by
    /// 1001 and stays resizable with a 600 by 480 logical minimum. Other surfaces are scaled to
    /// about 1448 wide and fixed.
    /// </summary>
    private void ResizeForSurface(WindowSurface surface) {
        if (windowSurface == surface) return;
        windowSurface = surface;
        double dpiScale = GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(this)) / 96.0;
        var work = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        bool product = surface == WindowSurface.Product;
        int chromeWidth = Math.Max(0, AppWindow.Size.Width - AppWindow.ClientSize.Width);
        int chromeHeight = Math.Max(0, AppWindow.Size.Height - AppWindow.ClientSize.Height);
        // Product windows permit reflow down to a readable floor; they are never proportionally shrunk.
        double logicalWidth = 1100;
        double logicalHeight = 760;
        double fit = Math.Min(1, Math.Min((work.Width - chromeWidth) / (logicalWidth * dpiScale), (work.Height - chromeHeight) / (logicalHeight * dpiScale)));
        int width = product ? (int)Math.Min(logicalWidth * dpiScale, work.Width - chromeWidth) : (int)Math.Floor(logicalWidth * dpiScale * fit);
        int height = product ? (int)Math.Min(logicalHeight * dpiScale, work.Height - chromeHeight) : (int)Math.Floor(logicalHeight * dpiScale * fit);
        if (AppWindow.Presenter is OverlappedPresenter overlapped) {
            overlapped.PreferredMinimumWidth = Math.Min((int)((product ? 600.0 : logicalWidth * fit) * dpiScale) + chromeWidth, work.Width);
            overlapped.PreferredMinimumHeight = Math.Min((int)((product ? 480.0 : logicalHeight * fit) * dpiScale) + chromeHeight, work.Height);
            overlapped.IsResizable = product;
            overlapped.IsMaximizable = product;
        }
        AppWindow.ResizeClient(new SizeInt32(width, height));
        var actual = AppWindow.Size;
        // The window is centred using its outer size after the resize, so the chrome is included
        // in the centring.
        AppWindow.Move(new PointInt32(work.X + (work.Width - actual.Width) / 2, work.Y + (work.Height - actual.Height) / 2));
    }

    /// <summary>
    /// Registers the picker under its key so Hydrate can fill it. A selection is saved only when it
    /// comes from the user rather than from hydration. trigger_key also gets a custom-hotkey
    /// action.
    /// </summary>
    private UIElement Picker(string key, string title, string caption, params Choice[] choices) {
        var picker = new RelayPicker(ThemeBrush) { MaxWidth = 200 };
        picker.SetOptions(choices);
        if (key == "trigger_key") picker.SetCustomAction(L10n.T("win.settings.hotkey.custom"), ShowCustomHotkeyAsync);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(picker, title);
        picker.SelectionChanged += async (_, _) => {
            if (!hydrating && picker.Selected is { } selected) await CommandAsync("save", key, JsonValue.Create(selected.Id));
        };
        pickers[key] = picker;
        return Row(title, caption, picker);
    }

    private UIElement Toggle(string key, string title, string caption, bool rerender = false) {
        var toggle = new ToggleSwitch { OnContent = "", OffContent = "", HorizontalAlignment = HorizontalAlignment.Right };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(toggle, title);
        toggle.Toggled += async (_, _) => {
            // Skips values that already match config, so Hydrate reverting a failed save does not
            // start another save.
            if (hydrating || toggle.IsOn == Flag(Config, key)) return;
            await CommandAsync("save", key, JsonValue.Create(toggle.IsOn));
            // The cue preview plays only when the save reply confirms the setting is on.
            if (key == "trigger_cue" && toggle.IsOn && Flag(Config, key)) PreviewTriggerCue();
            if (rerender) Render();
        };
        toggles[key] = toggle;
        return Row(title, caption, toggle);
    }

    private void PreviewTriggerCue() {
        // Settings runs outside the Engine process, so borrow the same
        // authenticated IPC path that the global hotkey uses in `Cue.Cooldown`.
        if (engine is null || closed) return;
        // The client is copied into a local, so the background task keeps using the client that
        // existed when it started.
        var client = engine;
        _ = Task.Run(async () => {
            try { await client.RequestAsync(new JsonObject { ["action"] = "trigger_cue_preview" }); }
            catch (Exception) { /* A cue preview must not disturb the setting result. */ }
        });
    }

    /// <summary>
    /// Works like CommandAsync but returns the reply, or null when there is no engine, the window
    /// is closed or the request fails. It also rebuilds the page after applying the reply, except
    /// in the case below.
    /// </summary>
    private async Task<JsonObject?> SendAsync(JsonObject request) {
        if (engine is null || closed) return null;
        try {
            Notice.IsOpen = false;
            var response = await engine.RequestAsync(request);
            // A completed merge can arrive while the user is still looking at the source spotlight; fold it into the overlay instead of replacing the page and resetting scroll position.
            bool preservedSpotlight = false;
            // Clones the old people section and changes only the target person's split flag. If
            // that prediction deep-equals the new section, the split flag is the only change. The
            // flag is then patched into the live state and the fingerprint refreshed, so Apply
            // sees no difference and keeps the current page and scroll position.
            if (Flag(response, "ok") && Text(request, "action") == "people_split" && selected == "people") {
                var oldPerson = state["people"]?["list"] is JsonArray oldPeople ? oldPeople.FirstOrDefault(p => Text(p, "id") == Text(request, "id")) : null;
                var newPerson = response["people"]?["list"] is JsonArray newPeople ? newPeople.FirstOrDefault(p => Text(p, "id") == Text(request, "id")) : null;
                if (oldPerson != null && newPerson != null) {
                    var predicted = state["people"]!.DeepClone();
                    predicted["list"]!.AsArray().First(p => Text(p, "id") == Text(request, "id"))!["split"] = Flag(newPerson, "split");
                    preservedSpotlight = JsonNode.DeepEquals(predicted, response["people"]);
                    if (preservedSpotlight) {
                        oldPerson["split"] = Flag(newPerson, "split");
                        lastPageData = CurrentPageData()!;
                    }
                }
            }
            Apply(response);
            if (!preservedSpotlight) Render();
            return response;
        }
        catch (Exception) {
            Notice.Title = L10n.T("win.settings.notice.saveFailed");
            Notice.IsOpen = true;
            Hydrate();
            return null;
        }
    }

    private void People() {
        RenderPeopleDirectory();
    }

    private void Scenes() {
        RenderSceneDirectory();
    }
}
