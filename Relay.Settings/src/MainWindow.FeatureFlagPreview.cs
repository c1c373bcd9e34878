/*
 * Runs a self-test of Lab and feature gating on an isolated preview window. It drives the window
 * through invented states for an ordinary account, an internal account, an eligibility loss and a
 * logout. Each state is a modified deep clone of the starting state passed to Apply, so it takes
 * the same path as an engine reply. Assertions go through CheckFeature, screenshots go to the
 * given directory via SaveLaunchPreviewAsync, and the finally block restores the original state
 * and the home page.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
namespace Relay.Settings;

public partial class MainWindow
{
    private async Task RunFeatureFlagPreviewAsync(string directory)
    {
        // Refuses to run unless in preview mode with no engine, so the fixtures can never be sent
        // to a real engine.
        if (!preview || engine != null) throw new InvalidOperationException("Feature preview must be isolated.");
        // Kept untouched because every fixture edits its own clone; it is put back in finally.
        var original = (JsonObject)state.DeepClone();
        var checks = 0;
        // `checks` is passed by reference so CheckFeature can update the count written to the log
        // at the end.
        void Pass(bool condition, string description) => CheckFeature(condition, description, ref checks);
        try
        {
            // Ordinary consumer state: Lab is hidden and its controls/latency must remain hidden.
            NavigateTo("home");
            Pass(!InternalFeatures && sidebarButtons["lab"].Visibility == Visibility.Collapsed,
                "ordinary account has no Lab entry");
            // NavigateTo ignores Lab for an ordinary account, so the selection must still be home.
            NavigateTo("lab"); Pass(selected == "home", "hidden Lab navigation is rejected");
            NavigateTo("general");
            Pass(toggles.ContainsKey("live_transcript_preview") && !toggles["live_transcript_preview"].IsOn,
                "ordinary account has formal live captions off by default");
            var consumerOne = (JsonObject)original.DeepClone();
            consumerOne["config"]!["live_transcript_preview"] = true;
            Apply(consumerOne);
            Pass(toggles["live_transcript_preview"].IsOn,
                "ordinary account can retain live captions opt-in");
            await SaveLaunchPreviewAsync(directory, "general-live-captions");

            // The internal fixture sets the config values that later checks read back: concurrent
            // scheduling, the latency experiment off, and fast_effort "none".
            var company = (JsonObject)original.DeepClone();
            company["account"]!["internal"] = true; company["account"]!["email"] = "DEV@COMPANY.EXAMPLE"; company["account"]!["id"] = "company-fixture";
            company["busy"] = false; company["config"]!["scheduling"] = "concurrent";
            company["config"]!["lab_latency_display"] = false; company["config"]!["show_latency"] = false;
            company["config"]!["asr_reference"] = true; company["config"]!["vertex_priority"] = true;
            company["config"]!["live_transcript_preview"] = false;
            company["config"]!["fast_effort"] = "none";
            Apply(company);
            Pass(InternalFeatures && sidebarButtons["lab"].Visibility == Visibility.Visible &&
                SidebarVersion.Text.EndsWith(" · LAB"), "authenticated company account gets Lab and version badge");
            // The short delays let click handlers and layout settle before the checks inspect the
            // page.
            Click(sidebarButtons["lab"]);
            await Task.Delay(50);
            Pass(selected == "lab" && pickers.ContainsKey("pipeline_mode") && pickers.ContainsKey("scheduling"),
                "Lab exposes supported pipeline controls");
            Pass(pickers["scheduling"].Selected?.Id == "concurrent", "Lab hydrates the current request scheduling label");
            Pass(toggles.ContainsKey("lab_latency_display") && !toggles["lab_latency_display"].IsOn, "experiment starts off");
            await SaveLaunchPreviewAsync(directory, "lab");
            // The Border names on the page must match this exact sequence, so adding or reordering
            // a Lab panel breaks the check.
            Pass(Page.Children.OfType<Border>().Select(b => b.Name).SequenceEqual(new[]
            {
                "LabRelayQPanel", "LabBleAccessoryPanel", "LabAsrPanel", "LabPipelinePanel",
                "LabOnboardingPanel", "LabSharePanel", "LabTopLayoutPreviewPanel", "LabExperimentsPanel"
            }), "shared Lab panel order and the Windows-only layout preview are preserved");
            Pass(toggles["asr_reference"].IsOn && !toggles.ContainsKey("live_transcript_preview"),
                "Lab keeps ASR control without duplicating formal live captions");
            Pass(!SharePreviewTexts(Page).Any(t => t.Contains("settings.lab.") || t.Contains("settings.liveCaptions.")),
                "Mac labels resolve without raw localization keys");
            Pass(PreviewElement(Page, "LabFastModel") is TextBox && pickers["fast_effort"].Selected?.Id == "none",
                "candidate model and reasoning controls appear for capable model");
            // The same `company` object is edited and re-applied repeatedly; each change alters
            // the fingerprint, so Apply rebuilds Lab.
            company["config"]!["live_transcript_preview"] = true; Apply(company);
            var live = PreviewElement(Page, "LabLiveDraftUnavailable") as ToggleSwitch;
            Pass(live != null && !live.IsEnabled, "live draft subexperiment appears only with preview and states platform support");
            company["config"]!["fast_model"] = "google/gemini-3.5-flash-lite"; Apply(company);
            Pass(!pickers.ContainsKey("fast_effort"), "Gemini hides the non-Gemini reasoning override");
            // Both values are reset here so later steps start without a candidate model or live
            // preview.
            company["config"]!["fast_model"] = "";
            company["config"]!["live_transcript_preview"] = false;
            company["config"]!["pipeline_mode"] = "thinking"; Apply(company);
            Pass(!pickers.ContainsKey("scheduling") && PreviewElement(Page, "LabFastModel") == null, "Thinking hides fast-only controls");
            company["config"]!["pipeline_mode"] = "auto"; Apply(company);
            await Task.Delay(80); Page.UpdateLayout();
            foreach (var panelName in new[]
                {
                    "LabPipelinePanel", "LabOnboardingPanel", "LabExperimentsPanel"
                })
            {
                // Each panel is scrolled to the top using its offset relative to Page, without
                // animation, before its screenshot.
                var panel = PreviewElement(Page, panelName);
                PageScroll.ChangeView(null, panel.TransformToVisual(Page).TransformPoint(default).Y,
                    null, disableAnimation: true);
                await Task.Delay(80);
                await SaveLaunchPreviewAsync(directory, panelName);
            }
            Click((Button)PreviewElement(Page, "LabAuthPreview"));
            await Task.Delay(80);
            Pass(labPreviewOverlay != null && InternalFeatures && Flag(Config, "onboarded"),
                "auth preview keeps the real account and completion state");
            var login = PreviewElement(labPreviewOverlay, "GateLogin");
            Pass(login is Button loginButton && loginButton.IsEnabled && !login.IsHitTestVisible && login.ActualWidth > 0,
                "initial login preview renders a visible inert login button");
            await SaveLaunchPreviewAsync(directory, "lab-auth-preview");
            CloseLabPreview();
            Click((Button)PreviewElement(Page, "LabShareLayout"));
            await Task.Delay(80);
            ((Slider)PreviewElement(labPreviewOverlay, "LabShareOffsetX")).Value = 25;
            Pass(PreviewElement(labPreviewOverlay, "HomeImpactShareCard") is Border { Child: Canvas canvas } &&
                 canvas.Children[1] is FrameworkElement { RenderTransform: TranslateTransform { X: 25d } },
                "share layout inspector moves the selected card region");
            await SaveLaunchPreviewAsync(directory, "lab-share-layout");
            CloseLabPreview();
            Click((Button)PreviewElement(Page, "LabOnboardingDemo"));
            await Task.Delay(80);
            Pass(onboardingDemo && keyTestPassed && !probeTimer.IsEnabled &&
                 PreviewElement(GateHost, "OnboardingContinue") is Button { IsEnabled: true },
                "visual walkthrough is complete without microphone probing");
            // Leaves the demo and rebuilds Lab, then scrolls back to the top for the following
            // checks.
            EndOnboarding(); Render();
            PageScroll.ChangeView(null, 0, null, disableAnimation: true);
            // Fast is a valid top-level mode and keeps the scheduling row empty.
            company["config"]!["pipeline_mode"] = "fast"; Apply(company);
            Pass(pickers["pipeline_mode"].Selected?.Id == "fast" && !pickers.ContainsKey("scheduling"), "Fast hides the Auto-only scheduling control");
            // With busy set, Hydrate disables the pipeline picker and the page disables replay.
            company["config"]!["pipeline_mode"] = "auto"; company["busy"] = true; Apply(company);
            Pass(!pickers["pipeline_mode"].IsEnabled &&
                 (PreviewElement(Page, "LabOnboardingReplay") as Button)?.IsEnabled == false, "busy engine disables Lab editing and replay");
            company["busy"] = false; Apply(company);
            NavigateTo("general"); Pass(!toggles.ContainsKey("show_latency"), "latency preference stays hidden until experiment opt-in");
            company["config"]!["lab_latency_display"] = true; company["config"]!["show_latency"] = true; Apply(company);
            Pass(toggles.ContainsKey("show_latency") && toggles["show_latency"].IsOn, "opted-in experiment reveals hydrated latency preference");
            // A latency of 1250 ms should appear as "1.25" in the recognized text, alongside the
            // lane name.
            var visibleRow = new JsonObject { ["lane"] = "THINK", ["latency_ms"] = 1_250 };
            Pass(Recognized(visibleRow).Contains("THINK") && Recognized(visibleRow).Contains("1.25"),
                "company history shows pipeline and opted-in latency");
            NavigateTo("lab");
            Click((Button)PreviewElement(Page, "LabOnboardingReplay")); await Task.Delay(60);
            Pass(NeedsOnboarding && onboardingActive && Flag(Config, "onboarded"), "onboarding replay preserves the completed flag");
            onboardingStep = OnboardingStep.Ending; Render();
            Click((Button)PreviewElement(GateHost, "OnboardingEnter")); await Task.Delay(60);
            Pass(!NeedsOnboarding && !onboardingActive && Flag(Config, "onboarded") && selected == "lab",
                "finishing replay returns to Lab without clearing completion");
            // Same account id but no longer internal. Render then falls back from Lab to "general"
            // without any navigation.
            var consumerLabTwo = (JsonObject)company.DeepClone();
            consumerLabTwo["account"]!["email"] = "consumer@gmail.com"; consumerLabTwo["account"]!["internal"] = false; Apply(consumerLabTwo);
            Pass(selected == "general" && sidebarButtons["lab"].Visibility == Visibility.Collapsed &&
                 !SidebarVersion.Text.EndsWith(" · LAB"), "eligibility change on the same account removes Lab immediately");
            Pass(!toggles.ContainsKey("show_latency") && !Recognized(visibleRow).Contains("THINK") && !Recognized(visibleRow).Contains("1.25"),
                "saved toggles cannot reveal internal diagnostics to a consumer");
            Apply(company); NavigateTo("lab");
            var logout = (JsonObject)company.DeepClone();
            // Only logged_in changes; the internal flag and email stay set, so the gate must
            // override them.
            logout["account"]!["logged_in"] = false; Apply(logout);
            Pass(Gated && !InternalFeatures && sidebarButtons["lab"].Visibility == Visibility.Collapsed,
                "logout revokes Lab despite stale identity and eligibility fields");
            File.WriteAllText(Path.Combine(directory, "feature-checks.log"), $"PASS {checks} internal feature checks\nNo real account, microphone, or external app operations.\n");
        }
        finally { if (onboardingActive) EndOnboarding(); state = original; selected = "home"; Render(); }
    }
}
