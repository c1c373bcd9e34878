/*
 * Runs a scripted self-check of the settings window in preview mode. It applies a series of state
 * JSON fixtures through Apply, moves around with NavigateTo or clicks buttons, and passes the
 * resulting sidebar, toggle, picker and overlay conditions to Check, which gets the running
 * counter by reference. SaveLaunchPreviewAsync saves screenshots into the given directory at key
 * points. The starting state is deep-cloned first, and the finally block restores it, ends any
 * active onboarding, selects home and renders again, whether the run completes or throws.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System.Text.Json.Nodes;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    /// <summary>
    /// Precondition: preview mode with no engine, and a directory that can receive the screenshots
    /// and the feature-checks.log file.
    /// </summary>
    async Task VerifyFeaturePreviewAsync(string directory)
    {
        // Refuses to run unless preview is on and engine is null, so the fixtures below are only
        // applied while no engine exists.
        if (!preview || engine != null) { throw new InvalidOperationException("Feature preview must be isolated."); }
        // This deep copy is the snapshot restored at the end, so later edits to the cloned
        // fixtures cannot alter it.
        JsonObject original = (JsonObject)state.DeepClone();
        int checks = 0;
        try
        {
            NavigateTo("home");
            // Lab must start hidden for the original account, and the navigation attempt that
            // follows is expected to leave selected on home.
            Check(!InternalFeatures && sidebarButtons["lab"].Visibility == Visibility.Collapsed, "ordinary account has no Lab entry", ref checks);
            NavigateTo("lab");
            Check(selected == "home", "hidden Lab navigation is rejected", ref checks);

            NavigateTo("general");
            Check(toggles.ContainsKey("live_transcript_preview") && !toggles["live_transcript_preview"].IsOn, "ordinary account has formal live captions off by default", ref checks);
            // Cloned from original, so live_transcript_preview is the only value that differs from
            // the starting state.
            JsonObject consumer = (JsonObject)original.DeepClone();
            consumer["config"]!["live_transcript_preview"] = true;
            Apply(consumer);
            Check(toggles["live_transcript_preview"].IsOn, "ordinary account can retain live captions opt-in", ref checks);
            await SaveLaunchPreviewAsync(directory, "general-live-captions");

            // Pins the account and every Lab setting to known values, so later expectations such
            // as scheduling "concurrent", fast_effort "none" and latency off do not depend on the
            // original state.
            JsonObject company = (JsonObject)original.DeepClone();
            company["account"]!["internal"] = true;
            company["account"]!["email"] = "DEV@COMPANY.EXAMPLE";
            company["account"]!["id"] = "company-fixture";
            company["busy"] = false;
            company["config"]!["scheduling"] = "concurrent";
            company["config"]!["lab_latency_display"] = false;
            company["config"]!["show_latency"] = false;
            company["config"]!["asr_reference"] = true;
            company["config"]!["vertex_priority"] = true;
            company["config"]!["live_transcript_preview"] = false;
            company["config"]!["fast_effort"] = "none";
            Apply(company);
            Check(InternalFeatures && sidebarButtons["lab"].Visibility == Visibility.Visible && SidebarVersion.Text.EndsWith(" · LAB"), "authenticated company account gets Lab and version badge", ref checks);
            // Lab is opened by clicking its sidebar button, and the delay gives the click time to
            // take effect before selected and pickers are read.
            ActivateButton(sidebarButtons["lab"]);
            await Task.Delay(50);
            Check(selected == "lab" && pickers.ContainsKey("pipeline_mode") && pickers.ContainsKey("scheduling"), "Lab exposes supported pipeline controls", ref checks);
            Check(pickers["scheduling"].Selected?.Id == "concurrent", "Lab hydrates the current request scheduling label", ref checks);
            Check(toggles.ContainsKey("lab_latency_display") && !toggles["lab_latency_display"].IsOn, "experiment starts off", ref checks);

            await SaveLaunchPreviewAsync(directory, "lab");
            // Panel names are taken in child order, so SequenceEqual fails on any reordered, added
            // or missing Border.
            var labPanels = Page.Children.OfType<Border>().Select(b => b.Name).ToArray();
            Check(labPanels.SequenceEqual(new[] { "LabRelayQPanel", "LabBleAccessoryPanel", "LabAsrPanel", "LabPipelinePanel", "LabOnboardingPanel", "LabSharePanel", "LabTopLayoutPreviewPanel", "LabExperimentsPanel" }), "shared Lab panel order and the Windows-only layout preview are preserved", ref checks);
            Check(toggles["asr_reference"].IsOn && !toggles.ContainsKey("live_transcript_preview"), "Lab keeps ASR control without duplicating formal live captions", ref checks);
            Check(!SharePreviewTexts(Page).Any(t => t.Contains("settings.lab.") || t.Contains("settings.liveCaptions.")), "Mac labels resolve without raw localization keys", ref checks);
            Check(PreviewElement(Page, "LabFastModel") is TextBox && pickers["fast_effort"].Selected?.Id == "none", "candidate model and reasoning controls appear for capable model", ref checks);
            // From here on, company is edited in place, so each Apply carries every earlier change
            // forward and the order of these steps matters.
            company["config"]!["live_transcript_preview"] = true;
            Apply(company);
            // The pattern only binds unavailable when the element is a ToggleSwitch, so a missing
            // element makes the condition false instead of throwing.
            Check(PreviewElement(Page, "LabLiveDraftUnavailable") is ToggleSwitch unavailable && !unavailable.IsEnabled, "live draft subexperiment appears only with preview and states platform support", ref checks);
            company["config"]!["fast_model"] = "google/gemini-3.5-flash-lite";
            Apply(company);
            Check(!pickers.ContainsKey("fast_effort"), "Gemini hides the non-Gemini reasoning override", ref checks);
            // Clears fast_model and live preview before switching to thinking, so the next check
            // reflects only the pipeline_mode change.
            company["config"]!["fast_model"] = "";
            company["config"]!["live_transcript_preview"] = false;
            company["config"]!["pipeline_mode"] = "thinking";
            Apply(company);
            Check(!pickers.ContainsKey("scheduling") && PreviewElement(Page, "LabFastModel") == null, "Thinking hides fast-only controls", ref checks);
            company["config"]!["pipeline_mode"] = "auto";
            Apply(company);

            // The delay and UpdateLayout give the panels their final positions before their
            // offsets are measured.
            await Task.Delay(80); Page.UpdateLayout();
            foreach (var name in new[] { "LabPipelinePanel", "LabOnboardingPanel", "LabExperimentsPanel" })
            {
                FrameworkElement target = PreviewElement(Page, name);
                // Transforms the panel's origin into Page coordinates and scrolls that Y offset to
                // the top of the view with animation disabled, so the screenshot taken after the
                // 80 ms wait shows the panel itself.
                PageScroll.ChangeView(null, target.TransformToVisual(Page).TransformPoint(new Windows.Foundation.Point()).Y, null, true);
                await Task.Delay(80);
                await SaveLaunchPreviewAsync(directory, name);
            }

            // Opens labPreviewOverlay over Lab. The check then confirms that the account stays
            // internal and onboarded while the preview is shown.
            ActivateButton((Button)PreviewElement(Page, "LabAuthPreview"));
            await Task.Delay(80);
            Check(labPreviewOverlay != null && InternalFeatures && Flag(Config, "onboarded"), "auth preview keeps the real account and completion state", ref checks);
            FrameworkElement previewLogin = PreviewElement(labPreviewOverlay, "GateLogin");
            // The login button must be enabled and laid out with a nonzero width, yet not
            // hit-testable, so it renders like the real one but ignores input.
            Check(previewLogin is Button previewButton && previewButton.IsEnabled && !previewLogin.IsHitTestVisible && previewLogin.ActualWidth > 0, "initial login preview renders a visible inert login button", ref checks);
            await SaveLaunchPreviewAsync(directory, "lab-auth-preview");
            // Closed before the next overlay opens, because the lookups that follow search
            // labPreviewOverlay for their controls.
            CloseLabPreview();

            ActivateButton((Button)PreviewElement(Page, "LabShareLayout"));
            await Task.Delay(80);
            ((Slider)PreviewElement(labPreviewOverlay, "LabShareOffsetX")).Value = 25;
            Check(PreviewElement(labPreviewOverlay, "HomeImpactShareCard") is Border shareCard && shareCard.Child is Canvas shareCanvas && shareCanvas.Children[1] is FrameworkElement currentStat && currentStat.RenderTransform is TranslateTransform shareOffset && shareOffset.X == 25, "share layout inspector moves the selected card region", ref checks);
            await SaveLaunchPreviewAsync(directory, "lab-share-layout");
            CloseLabPreview();

            ActivateButton((Button)PreviewElement(Page, "LabOnboardingDemo"));
            await Task.Delay(80);
            // The demo must finish with the key test passed and probeTimer stopped. The calls
            // after the check end it, re-render and scroll back to the top for the steps that
            // follow.
            Check(onboardingDemo && keyTestPassed && !probeTimer.IsEnabled && PreviewElement(GateHost, "OnboardingContinue") is Button { IsEnabled: true }, "visual walkthrough is complete without microphone probing", ref checks);
            EndOnboarding(); Render(); PageScroll.ChangeView(null, 0, null, true);

            company["config"]!["pipeline_mode"] = "fast";
            Apply(company);
            Check(pickers["pipeline_mode"].Selected?.Id == "fast" && !pickers.ContainsKey("scheduling"), "Fast hides the Auto-only scheduling control", ref checks);
            // busy is set only long enough to check the disabled state, and it is cleared right
            // after so the replay button can be clicked later.
            company["config"]!["pipeline_mode"] = "auto"; company["busy"] = true; Apply(company);
            Check(!pickers["pipeline_mode"].IsEnabled && PreviewElement(Page, "LabOnboardingReplay") is Button { IsEnabled: false }, "busy engine disables Lab editing and replay", ref checks);
            company["busy"] = false; Apply(company);

            NavigateTo("general");
            Check(!toggles.ContainsKey("show_latency"), "latency preference stays hidden until experiment opt-in", ref checks);
            // Both flags are set: lab_latency_display makes show_latency appear, and show_latency
            // decides whether that toggle is on.
            company["config"]!["lab_latency_display"] = true; company["config"]!["show_latency"] = true; Apply(company);
            Check(toggles.ContainsKey("show_latency") && toggles["show_latency"].IsOn, "opted-in experiment reveals hydrated latency preference", ref checks);
            // A minimal history entry: lane THINK at 1250 ms, which Recognized is expected to show
            // as 1.25.
            JsonObject frame = new() { ["lane"] = "THINK", ["latency_ms"] = 1250 };
            Check(Recognized(frame).Contains("THINK") && Recognized(frame).Contains("1.25"), "company history shows pipeline and opted-in latency", ref checks);

            NavigateTo("lab");
            ActivateButton((Button)PreviewElement(Page, "LabOnboardingReplay"));
            await Task.Delay(60);
            Check(NeedsOnboarding && onboardingActive && Flag(Config, "onboarded"), "onboarding replay preserves the completed flag", ref checks);
            // Jumps straight to the Ending step and renders it so that OnboardingEnter exists in
            // GateHost for the click.
            onboardingStep = OnboardingStep.Ending; Render();
            ActivateButton((Button)PreviewElement(GateHost, "OnboardingEnter"));
            await Task.Delay(60);
            Check(!NeedsOnboarding && !onboardingActive && Flag(Config, "onboarded") && selected == "lab", "finishing replay returns to Lab without clearing completion", ref checks);

            // Keeps the same account id and the latency opt-ins, so losing eligibility on the same
            // account is the only change being tested.
            JsonObject consumerSwitch = (JsonObject)company.DeepClone();
            consumerSwitch["account"]!["email"] = "consumer@mail.example";
            consumerSwitch["account"]!["internal"] = false;
            Apply(consumerSwitch);
            // Lab was the current page, so selected is expected to fall back to general when
            // eligibility is gone.
            Check(selected == "general" && sidebarButtons["lab"].Visibility == Visibility.Collapsed && !SidebarVersion.Text.EndsWith(" · LAB"), "eligibility change on the same account removes Lab immediately", ref checks);
            Check(!toggles.ContainsKey("show_latency") && !Recognized(frame).Contains("THINK") && !Recognized(frame).Contains("1.25"), "saved toggles cannot reveal internal diagnostics to a consumer", ref checks);

            // Restores the company fixture and reopens Lab, so the logout case starts with Lab
            // visible.
            Apply(company); NavigateTo("lab");
            // The clone keeps internal true and the company identity, so only logged_in changes.
            JsonObject loggedOut = (JsonObject)company.DeepClone();
            loggedOut["account"]!["logged_in"] = false;
            Apply(loggedOut);
            Check(Gated && !InternalFeatures && sidebarButtons["lab"].Visibility == Visibility.Collapsed, "logout revokes Lab despite stale identity and eligibility fields", ref checks);

            // Reached only after the last check returns, and it records the total that Check
            // accumulated in checks.
            File.WriteAllText(Path.Combine(directory, "feature-checks.log"), $"PASS {checks} internal feature checks\nNo real account, microphone, or external app operations.\n");
        }
        finally { if (onboardingActive) { EndOnboarding(); } state = original; selected = "home"; Render(); }
    }
}
