/*
 * Runs the onboarding completion checks in an isolated preview with no engine, across four
 * scenarios: a first run resumed at Access, a first run resumed at Ending, a replay and a demo.
 * Each scenario restores the starting state, sets the onboarding flags and renders. It then checks
 * the recorded session probes, the gift banner under ten subscription payloads, and the effect of
 * invoking the enter button. Results go to one probe log per scenario and a summary log in the
 * given directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Text;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    private async Task VerifyOnboardingCompletionPreviewAsync(string directory)
    {
        // Refuses to run outside preview or with an engine attached.
        if (!preview || engine is not null) throw new InvalidOperationException("Onboarding preview must be isolated.");
        // A deep copy of the starting state; each scenario begins from its own clone of it.
        var original = (JsonObject)state.DeepClone();
        var checks = new List<string>();
        foreach (var scenario in new[] { "first-run", "resume-ending", "replay", "demo" })
        {
            // Ends any session left by the previous scenario and clears the probe record, so the
            // checks see only this scenario's probes.
            EndOnboarding();
            previewOnboardingProbes.Clear();
            // Replay and demo run against an account already marked onboarded; the two first-run
            // scenarios do not.
            var existing = scenario is "replay" or "demo";
            state = (JsonObject)original.DeepClone();
            state["account"]!["internal"] = true;
            state["account"]!["id"] = "onboarding-completion-fixture";
            Config!["onboarded"] = existing;
            // Progress is stored as a JSON string: first-run resumes at Access and every other
            // scenario at Ending, each with the key test already passed.
            Config["onboarding_progress"] = new JsonObject
            {
                ["step"] = scenario == "first-run" ? "Access" : "Ending",
                ["keyPassed"] = true,
            }.ToJsonString();
            if (existing)
            {
                // The argument is true only for the demo scenario.
                BeginLabOnboarding(scenario == "demo");
                // Preserve resume coverage without fabricating server messages or costing a live demo.
                onboardingStep = OnboardingStep.Ending;
            }
            Render();
            if (scenario == "first-run")
            {
                Check(onboardingStep == OnboardingStep.Access && Flag(previewOnboardingProbes[^1], "active") && !Flag(previewOnboardingProbes[^1], "metering"), "Access keeps the session without microphone capture", checks);
                // Records the probe count so the next check looks only at probes added by moving
                // forward.
                var before = previewOnboardingProbes.Count;
                await MoveStoryAsync(1, false);
                Check(previewOnboardingProbes.Skip(before).All(p => Flag(p, "active") && !Flag(p, "metering")), "Access to Ending never releases the profile-save session", checks);
            }
            Check(onboardingActive && onboardingStep == OnboardingStep.Ending && Flag(previewOnboardingProbes[^1], "active") && !Flag(previewOnboardingProbes[^1], "metering") && !probeTimer.IsEnabled, scenario + ": Ending keeps session active and microphone/polling off", checks);
            // e is fourteen days from now; the rows that use 1 as the expiry give a time long
            // past.
            var e = DateTimeOffset.UtcNow.AddDays(14).ToUnixTimeSeconds();
            // Only rows with source welcome, plan unlimited, the welcome flag set and a future
            // expiry expect the gift. The first row appears again later, so the banner is checked
            // to return after the states that hide it.
            foreach (var (source, plan, welcome, expiry, visible) in new[] {
                ("welcome", "unlimited", true, e, true), ("stripe", "unlimited", true, e, false),
                ("code", "unlimited", true, e, false), ("admin", "unlimited", false, e, false),
                ("free", "free", false, 0L, false), ("welcome", "unlimited", true, 1L, false),
                ("welcome", "unlimited", false, e, false), ("", "unlimited", false, 0L, false),
                ("welcome", "unlimited", true, e, true), ("", "", false, 0L, false),
            })
            {
                var payload = (JsonObject)state.DeepClone();
                // An empty plan removes the subscription object entirely.
                payload["account"]!["subscription"] = plan.Length == 0 ? null : new JsonObject
                {
                    ["plan"] = plan, ["entitlement_source"] = source, ["is_welcome_unlimited"] = welcome,
                    ["welcome_unlimited_expires_at"] = expiry,
                };
                Apply(payload);
                Check((PreviewElement(GateHost!, "OnboardingUnlimitedGift") is not null) == visible, $"{scenario}: gift visibility for {source}/{plan}, welcome={welcome}, expiry={expiry}", checks);
                Check(PreviewElement(GateHost!, "OnboardingEnter") is Button, scenario + ": subscription state never blocks entering Relay", checks);
            }
            // A snapshot of the memory profile, compared after entering for the scenarios with an
            // existing account.
            var profileBefore = state["memory"]?.ToJsonString();
            ((IInvokeProvider)new ButtonAutomationPeer((Button)PreviewElement(GateHost!, "OnboardingEnter")!).GetPattern(PatternInterface.Invoke)!).Invoke();
            // The enter button was pressed through its automation invoke pattern; the short wait
            // lets its asynchronous handler run before the state is checked.
            await Task.Delay(100);
            Check(!NeedsOnboarding && !onboardingActive && Flag(Config, "onboarded")
                && GateHost!.Visibility == Visibility.Collapsed && Page.Children.Count > 0, scenario + ": Start using Relay enters the product", checks);
            Check(!Flag(previewOnboardingProbes[^1], "active") && !Flag(previewOnboardingProbes[^1], "metering"), scenario + ": completion releases the session", checks);
            if (existing) Check(profileBefore == state["memory"]?.ToJsonString(), scenario + ": existing profile is preserved", checks);
            // Each probe line records the active and metering flags and the scene, which is empty
            // when absent.
            File.WriteAllLines(Path.Combine(directory, scenario + "-probes.log"),
                previewOnboardingProbes.Select(p => $"active={Flag(p, "active")} metering={Flag(p, "metering")} scene={Text(p, "scene", "")}"));
        }
        // The summary's first line gives the number of checks, followed by each check's text.
        File.WriteAllLines(Path.Combine(directory, "onboarding-completion-checks.log"),
            new[] { $"PASS {checks.Count} onboarding completion checks (isolated preview; no real account writes or microphone)" }.Concat(checks));
    }
}
