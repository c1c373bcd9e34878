/*
 * Builds the settings window's Lab page and the full-window overlays it opens. Lab returns at once
 * unless InternalFeatures is set. Otherwise it appends captions, toggles, pickers and action rows,
 * and several rows appear or disappear according to values read from Config and state while the
 * page is built. Each preview overlay is a Grid added to Root, spanning two columns at z-index
 * 1100. Its reference is kept in a field so the matching Close method can remove it, and every
 * Show or Open method first closes its own earlier overlay, so repeated opens replace rather than
 * stack. Event handling for the web previews and the auth screen is handed to small helper objects
 * given the browser, overlay or surface and this window as owner.
 */
#pragma warning disable CS8600, CS8601, CS8602, CS8603, CS8604, CS8618, CS8619
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace Relay.Settings
{
    public partial class MainWindow
    {
        /// <summary>
        /// Runs top to bottom in a single pass, and every conditional row reads Config or state as
        /// it stands during this call.
        /// </summary>
        void Lab()
        {
            // Without InternalFeatures nothing is added at all, not even the header.
            if (!InternalFeatures) return;
            Header(L10n.T("Lab"), "");
            Page.Children.Add(LabCaption("settings.lab.intro.caption"));
            LabPanel("LabRelayQPanel", "settings.lab.relayQ.title",
                LabToggle("lab_relay_q", "settings.lab.relayQ.title", "settings.lab.relayQ.caption", true),
                LabToggle("lab_relay_q_dev", "settings.lab.relayQDev.title", "settings.lab.relayQDev.caption", true));
            LabPanel("LabBleAccessoryPanel", "settings.lab.bleAccessory.title",
                LabToggle("lab_ble_accessory", "settings.lab.bleAccessory.title", "settings.lab.bleAccessory.caption", true));
            var transcript = new List<UIElement>
            {
                LabCaption("settings.lab.liveTranscript.caption"),
                LabToggle("asr_reference", "settings.liveCaptions.asrReference.title", "settings.liveCaptions.asrReference.caption", false)
            };
            // The live draft row appears only when live_transcript_preview is already on, and even
            // then only as an unavailable notice rather than a working toggle.
            if (Flag(Config, "live_transcript_preview"))
                transcript.Add(LabUnavailable("LabLiveDraftUnavailable", "settings.liveCaptions.liveDraft.title",
                    "settings.liveCaptions.liveDraft.caption",
                    L10n.T("win.lab.liveDraft.unavailable")));
            // The engine picker is display only: it is disabled and pinned to its first option,
            // soniox, with a Windows note beside it.
            var asrEngine = new RelayPicker(ThemeBrush) { IsEnabled = false };
            asrEngine.SetOptions(new[] {
                new Choice("soniox", LabText("settings.lab.liveTranscript.engine.soniox")),
                new Choice("apple", LabText("settings.lab.liveTranscript.engine.apple"))
            });
            asrEngine.Selected = asrEngine.Options.First();
            transcript.Add(Row(LabText("settings.lab.liveTranscript.engine.title"),
                L10n.T("win.lab.liveTranscript.engine.windowsNote"), asrEngine));
            transcript.Add(LabCaption("settings.lab.liveTranscript.engine.soniox.caption"));
            LabPanel("LabAsrPanel", "settings.lab.liveTranscript.title", transcript.ToArray());
            var pipeline = new List<UIElement>
            {
                LabCaption("settings.lab.pipelineMode.caption"),
                Picker("pipeline_mode", LabText("settings.lab.pipelineMode.picker.title"), "", new[] { new Choice("fast", "Fast"), new Choice("auto", "Auto"), new Choice("thinking", "Thinking") })
            };
            // A missing pipeline_mode counts as auto, so a fresh config shows the scheduling and
            // fast-lane rows below.
            var pipelineMode = Text(Config, "pipeline_mode", "auto");
            if (pipelineMode == "auto")
            {
                pipeline.Add(Picker("scheduling", LabText("settings.lab.pipelineMode.autoScheduling.title"), "",
                    new[] { new Choice("concurrent", LabText("settings.lab.pipelineMode.autoScheduling.concurrent")), new Choice("sequential", LabText("settings.lab.pipelineMode.autoScheduling.sequential")) }));
                // The caption key follows the stored scheduling value: only the exact value
                // sequential picks the sequential caption, and an empty or any other value picks
                // concurrent. For example, with scheduling absent the key is
                // settings.lab.pipelineMode.autoScheduling.concurrent.caption.
                pipeline.Add(LabCaption("settings.lab.pipelineMode.autoScheduling." + (Text(Config, "scheduling", "") == "sequential" ? "sequential" : "concurrent") + ".caption"));
            }
            // Fast and auto both show the fast-lane rows; thinking hides the model box and the
            // effort and backend pickers entirely.
            if (pipelineMode != "thinking")
            {
                pipeline.Add(LabCaption("settings.lab.pipelineMode.active.caption"));
                // The prefix check is ordinal and case-sensitive, so a stored model beginning
                // google/gemini- counts while one beginning Google/ does not.
                var geminiFastLane = Text(Config, "fast_model", "").StartsWith("google/gemini-", StringComparison.Ordinal);
                // A Gemini model in auto mode gets a disabled scope picker fixed on Tidy, another
                // model in auto mode gets the capability caption instead, and fast mode gets
                // neither.
                if (pipelineMode == "auto" && geminiFastLane)
                {
                    var scope = new RelayPicker(ThemeBrush) { IsEnabled = false };
                    scope.SetOptions(new[] { new Choice("tidy", "Tidy"), new Choice("wide", "Wide") });
                    scope.Selected = scope.Options.First();
                    pipeline.Add(Row(LabText("settings.lab.fastLanePlus.scope.title"), L10n.T("win.lab.fastLanePlus.scope.windowsNote"), scope));
                }
                else if (pipelineMode == "auto")
                {
                    pipeline.Add(LabCaption("settings.lab.fastLanePlus.capable.caption"));
                }
                // The box is disabled while the busy flag is set in state, so the model cannot be
                // edited while a command is pending.
                var model = new TextBox { Name = "LabFastModel", Text = Text(Config, "fast_model", ""), PlaceholderText = "qwen/qwen3.8-27b", MinWidth = 0, MaxWidth = 280, FontSize = 13.5, IsEnabled = !Flag(state, "busy") };
                // The account id falls back to an empty string when missing and is handed to the
                // editor with the box and this window.
                var modelAccount = Text(state["account"], "id", "");
                var editor = new FastModelEditor { model = model, modelAccount = modelAccount, owner = this };
                // Leaving the box runs Save_Click, so focus loss alone is enough to trigger a
                // save; key handling is left to Model_KeyDown.
                model.LostFocus += editor.Save_Click;
                model.KeyDown += editor.Model_KeyDown;
                pipeline.Add(Row(LabText("settings.lab.fastLaneModel.title"), "", model));
                pipeline.Add(LabCaption("settings.lab.fastLaneModel.caption"));
                // Effort choices are offered only for non-Gemini fast models; with a Gemini model
                // no effort row is shown.
                if (!geminiFastLane)
                {
                    pipeline.Add(Picker("fast_effort", LabText("settings.lab.fastLaneEffort.title"), "", new[]{
                        new Choice("none", L10n.T("win.lab.effort.none")),
                        new Choice("low", L10n.T("win.lab.effort.low")),
                        new Choice("modelDefault", L10n.T("win.lab.effort.modelDefault"))
                    }));
                    pipeline.Add(LabCaption("settings.lab.fastLaneEffort.caption"));
                }
                // The backend picker is display only, disabled and fixed on the Char-CNN option.
                var backend = new RelayPicker(ThemeBrush) { IsEnabled = false };
                backend.SetOptions(new[] { new Choice("cnn", "Char-CNN (6 MB)"), new Choice("encoder", "e5-small encoder (40 MB)") });
                backend.Selected = backend.Options.First();
                pipeline.Add(Row(LabText("settings.lab.directReplyBackend.title"), L10n.T("win.lab.directReplyBackend.windowsNote"), backend));
            }
            LabPanel("LabPipelinePanel", "settings.lab.pipelineMode.title", pipeline.ToArray());
            LabPanel("LabOnboardingPanel", "settings.lab.onboarding.title",
                Label(L10n.T("win.lab.onboarding.caption"), 11.5, true),
                LabActions(
                    LabAction("LabOnboardingReplay", "settings.lab.onboarding.replay.action", () => BeginLabOnboarding(false)),
                    LabAction("LabOnboardingDemo", "settings.lab.onboarding.demo.action", () => BeginLabOnboarding(true)),
                    LabAction("LabAuthPreview", "settings.lab.authPreview.action", ShowLabAuthPreview)));
            LabPanel("LabSharePanel", "settings.lab.share.title",
                LabCaption("settings.lab.share.caption"),
                LabActions(
                    LabAction("LabSharePreview", "settings.lab.share.preview", () => ShowHomeShare()),
                    LabAction("LabShareLayout", "home.share.layout.open", ShowLabShareLayout)));
            // This title and these button labels are literals chosen by L10n.Language: en gets
            // English, and any other language gets the Chinese text.
            LabPanel("LabTopLayoutPreviewPanel", L10n.Language == "en" ? "Interface preview" : "界面预览",
                LabActions(
                    LabAction("LabTopLayoutPreview", labTopLayoutPreview ? L10n.Language == "en" ? "Exit preview" : "退出预览" : L10n.Language == "en" ? "Preview top layout" : "预览顶部布局", () =>
                    {
                        // Entering the preview switches the selected page to home, and leaving it
                        // returns to lab. Render runs only after both fields change, and the
                        // scroll viewer is then reset to the top.
                        labTopLayoutPreview = !labTopLayoutPreview;
                        selected = labTopLayoutPreview ? "home" : "lab";
                        Render();
                        PageScroll.ChangeView(null, 0, null);
                    }),
                    LabAction("LabLogoPlacementPreview", L10n.Language == "en" ? "Preview logo placement" : "预览 Logo 摆放", ShowLabLogoPlacementPreview),
                    LabAction("LabDictionaryPreview", L10n.Language == "en" ? "Preview dictionary" : "预览加入词典", ShowLabDictionaryPreview),
                    LabAction("LabInsightsPreview", L10n.Language == "en" ? "Preview Insights" : "预览 Insights 卡片", ShowLabInsightsPreview)));
            LabPanel("LabExperimentsPanel", "settings.lab.experiments.title",
                LabToggle("lab_data_sync", "settings.lab.dataSync.title", "settings.lab.dataSync.caption", true),
                Toggle("lab_latency_display", LabText("settings.lab.latencyDisplay.title"), L10n.T("win.lab.latencyDisplay.caption"), true),
                LabUnavailable("LabAvatarUnavailable", "settings.lab.accountAvatar.title",
                    "settings.lab.accountAvatar.caption",
                    L10n.T("win.lab.accountAvatar.unavailable")),
                LabUnavailable("LabConcurrentUnavailable", "settings.lab.concurrentInput.title",
                    "settings.lab.concurrentInput.caption",
                    L10n.T("win.lab.concurrentInput.unavailable")));

            // reset_lab is sent only through the callback handed to ConfirmAsync, never directly
            // by the button.
            var reset = Button(LabText("settings.lab.exit.action"), () => ConfirmAsync(LabText("settings.lab.exit.confirmTitle"), LabText("settings.lab.exit.confirmMessage"), LabText("settings.lab.exit.confirm"), () => CommandAsync("reset_lab")));
            // Disabled while busy, like the fast model box.
            reset.Name = "LabReset"; reset.IsEnabled = !Flag(state, "busy");
            Page.Children.Add(Row(LabText("settings.lab.localOnly.note"), "", reset));
        }

        /// <summary>
        /// Does nothing when no dictionary overlay is open; otherwise it detaches the overlay from
        /// Root and clears the field so the next Show starts fresh.
        /// </summary>
        void CloseLabDictionaryPreview()
        {
            if (labDictionaryPreviewOverlay is null) return;
            Root.Children.Remove(labDictionaryPreviewOverlay);
            labDictionaryPreviewOverlay = null;
        }

        void ShowLabDictionaryPreview()
        {
            if (!InternalFeatures) return;
            // Any earlier dictionary overlay is removed first, so a repeated click replaces it
            // instead of stacking a second WebView2.
            CloseLabDictionaryPreview();
            var overlay = new Grid { Name = "LabDictionaryPreviewOverlay", Background = ThemeBrush("RelayCanvasBrush") };
            // Spanning two columns with ZIndex 1100 lets the overlay cover the Root grid above
            // children with a lower ZIndex.
            Grid.SetColumnSpan(overlay, 2);
            Canvas.SetZIndex(overlay, 1100);
            var browser = new WebView2 { Name = "LabDictionaryPreviewWebView" };
            overlay.Children.Add(browser);
            // The hint badge ignores hit testing, so clicks on it fall through to the WebView2
            // underneath.
            overlay.Children.Add(new Border
            {
                Child = Label(L10n.Language == "en" ? "Preview mode · Press Esc to return to Lab" : "预览模式 · 按 Esc 返回实验室", 12, true),
                Background = ThemeBrush("RelayCardBrush"),
                BorderBrush = ThemeBrush("RelayDividerBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 8, 14, 8),
                Margin = new Thickness(0, 0, 0, 16),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                IsHitTestVisible = false
            });
            // The field is set before the overlay joins Root, and the Loaded handler is attached
            // last. The helper receives the browser, overlay and window so that its Browser_Loaded
            // can act on all three.
            labDictionaryPreviewOverlay = overlay;
            Root.Children.Add(overlay);
            browser.Loaded += new LabDictionaryPreview { browser = browser, owner = this, overlay = overlay }.Browser_Loaded;
        }

        void CloseLabInsightsPreview()
        {
            if (labInsightsPreviewOverlay is null) return;
            Root.Children.Remove(labInsightsPreviewOverlay);
            labInsightsPreviewOverlay = null;
        }

        /// <summary>
        /// Mirrors the dictionary preview but uses its own field and names, so closing one kind
        /// leaves the other in place.
        /// </summary>
        void ShowLabInsightsPreview()
        {
            if (!InternalFeatures) return;
            CloseLabInsightsPreview();
            var overlay = new Grid { Name = "LabInsightsPreviewOverlay", Background = ThemeBrush("RelayCanvasBrush") };
            Grid.SetColumnSpan(overlay, 2);
            Canvas.SetZIndex(overlay, 1100);
            var browser = new WebView2 { Name = "LabInsightsPreviewWebView" };
            overlay.Children.Add(browser);
            overlay.Children.Add(new Border
            {
                Child = Label(L10n.Language == "en" ? "Preview mode · Press Esc to return to Lab" : "预览模式 · 按 Esc 返回实验室", 12, true),
                Background = ThemeBrush("RelayCardBrush"),
                BorderBrush = ThemeBrush("RelayDividerBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 8, 14, 8),
                Margin = new Thickness(0, 0, 0, 16),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                IsHitTestVisible = false
            });
            labInsightsPreviewOverlay = overlay;
            Root.Children.Add(overlay);
            browser.Loaded += new LabInsightsPreview { browser = browser, owner = this, overlay = overlay }.Browser_Loaded;
        }

        void CloseLabPreview()
        {
            if (labPreviewOverlay is null) return;
            Root.Children.Remove(labPreviewOverlay);
            labPreviewOverlay = null;
        }

        /// <summary>
        /// Returns the inner page grid: row 0 holds the title and Done button, and the star-sized
        /// row 1 is left empty for the caller to fill.
        /// </summary>
        Grid OpenLabPreview(string title)
        {
            CloseLabPreview();
            var overlay = new Grid { Name = "LabPreviewOverlay", Background = ThemeBrush("RelayCanvasBrush") };
            Grid.SetColumnSpan(overlay, 2);
            Canvas.SetZIndex(overlay, 1100);
            var page = new Grid { Margin = new Thickness(24) };
            page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var header = new Grid { Margin = new Thickness(0, 0, 0, 20) };
            header.Children.Add(Label(title, 20));
            // Done closes synchronously and returns a completed task, because the button callback
            // is expected to return a Task.
            var close = Button(L10n.T("common.done"), () => { CloseLabPreview(); return Task.CompletedTask; });
            close.Name = "LabPreviewClose"; close.HorizontalAlignment = HorizontalAlignment.Right;
            header.Children.Add(close);
            page.Children.Add(header);
            overlay.Children.Add(page);
            // Escape is marked handled before closing so it does not route any further.
            overlay.KeyDown += (_, args) => { if (args.Key == VirtualKey.Escape) { args.Handled = true; CloseLabPreview(); } };
            // Focusing the Done button once the overlay loads puts keyboard focus inside it, so
            // key presses bubble to the overlay's KeyDown and Escape works without a click first.
            overlay.Loaded += (_, _) => close.Focus(FocusState.Programmatic);
            labPreviewOverlay = overlay;
            Root.Children.Add(overlay);
            return page;
        }

        void ShowLabAuthPreview()
        {
            if (!InternalFeatures) return;
            var page = OpenLabPreview(LabText("settings.lab.authPreview.action"));
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            // The content grid sits in the page's star row. Inside it, the picker takes the
            // auto-height row 0 and the surface takes row 1.
            Grid.SetRow(grid, 1);
            page.Children.Add(grid);
            RelayPicker choices = null;
            choices = new RelayPicker(ThemeBrush) { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 12) };
            choices.SetOptions(new[] {
                new Choice("login", L10n.T("settings.lab.authPreview.station.login")),
                new Choice("connecting", L10n.T("settings.lab.authPreview.station.gateUnknown")),
                new Choice("unreachable", L10n.T("settings.lab.authPreview.station.gateUnreachable"))
            });
            // A fixed opaque color that does not depend on the theme brushes used elsewhere on the
            // page.
            var surface = new Border { Name = "LabAuthSurface", Background = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 4, 0, 16)), CornerRadius = new CornerRadius(12) };
            Grid.SetRow(surface, 1);
            grid.Children.Add(surface);
            grid.Children.Add(choices);
            var preview = new AuthPreview { choices = choices, owner = this, surface = surface };
            // The handler is attached before the first option is selected, and Render is then
            // called directly, so the surface is filled with the login choice whether or not
            // setting Selected raises SelectionChanged.
            choices.SelectionChanged += preview.Choices_SelectionChanged;
            choices.Selected = choices.Options.First();
            preview.Render();
        }
    }
}
