// Code moved out of the build from src/MainWindow.PreviewVerification.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{
    private async Task VerifyOnboardingCompletionPreviewAsync(string directory)
    {
        // Runs only when preview is set and engine is null; otherwise it throws before any state
        // is touched.
        if (!preview || engine is not null) throw new InvalidOperationException("Onboarding preview must be isolated.");
        // Snapshot taken once and deep-cloned again for every scenario, so subscription variants
        // and completion from one scenario never leak into the next.
        var original = (JsonObject)state.DeepClone();
        var checks = new List<string>();
        foreach (var scenario in new[] { "first-run", "resume-ending", "replay", "demo" })
        {
            // Clearing the onboarding state and the probe history means every count and [^1] read
            // below reflects only this scenario; the [^1] reads rely on Render having recorded at
            // least one probe, since an empty list would throw.
            EndOnboarding();
            previewOnboardingProbes.Clear();
            // The replay and demo scenarios start as already onboarded, while first-run and
            // resume-ending do not.
            var existing = scenario is "replay" or "demo";
            state = (JsonObject)original.DeepClone();
            state["account"]!["internal"] = true;
            state["account"]!["id"] = "onboarding-completion-fixture";
            Config["onboarded"] = existing;
            // Progress is stored as a serialized JSON string rather than a node; first-run resumes
            // at Access and every other scenario resumes at Ending.
            Config["onboarding_progress"] = new JsonObject
            {
                ["step"] = scenario == "first-run" ? "Access" : "Ending",
                ["keyPassed"] = true
            }.ToJsonString();
            // Already-onboarded scenarios enter onboarding through BeginLabOnboarding, passing the
            // demo flag, and are then placed on Ending directly.
            if (existing)
            {
                BeginLabOnboarding(scenario == "demo");
                onboardingStep = scenario == "demo" ? OnboardingStep.Ending : OnboardingStep.Ending;
            }
            Render();
            if (scenario == "first-run")
            {
                Assert(onboardingStep == OnboardingStep.Access && Flag(previewOnboardingProbes[^1], "active") && !Flag(previewOnboardingProbes[^1], "metering"), "Access keeps the session without microphone capture", ref checks);
                // Recording the count lets Skip inspect only the probes produced by the move from
                // Access to Ending.
                var transitions = previewOnboardingProbes.Count;
                await MoveStoryAsync(1, false);
                Assert(previewOnboardingProbes.Skip(transitions).All(p => Flag(p, "active") && !Flag(p, "metering")), "Access to Ending never releases the profile-save session", ref checks);
            }
            // All four scenarios converge here, whatever their starting step was.
            Assert(onboardingActive && onboardingStep == OnboardingStep.Ending
                && Flag(previewOnboardingProbes[^1], "active") && !Flag(previewOnboardingProbes[^1], "metering") && !probeTimer.IsEnabled,
                $"{scenario}: Ending keeps session active and microphone/polling off", ref checks);

            // Holds a Unix-seconds expiry 14 days ahead; the table pairs it with an expiry of 1
            // (long past) and 0 (absent) to cover expired and missing expiries.
            var tomorrow = DateTimeOffset.UtcNow.AddDays(14).ToUnixTimeSeconds();
            // Each row holds the source, plan, welcome flag, expiry and expected gift visibility.
            // Only a welcome source with the welcome flag and a future expiry expects the gift.
            // For example, ("welcome", "unlimited", true, 1, false) differs from the first row
            // only by its past expiry, and the gift must be hidden.
            foreach (var (source, plan, welcome, expiry, gift) in new (string, string, bool, long, bool)[]
            {
                ("welcome", "unlimited", true, tomorrow, true),
                ("stripe", "unlimited", true, tomorrow, false),
                ("code", "unlimited", true, tomorrow, false),
                ("admin", "unlimited", false, tomorrow, false),
                ("free", "free", false, 0, false),
                ("welcome", "unlimited", true, 1, false),
                ("welcome", "unlimited", false, tomorrow, false),
                ("", "unlimited", false, 0, false),
                ("welcome", "unlimited", true, tomorrow, true),
                ("", "", false, 0, false)
            })
            {
                var variant = (JsonObject)state.DeepClone();
                // An empty plan stores a null subscription, which covers an account with no
                // subscription at all.
                variant["account"]!["subscription"] = plan == "" ? null : new JsonObject
                {
                    ["plan"] = plan,
                    ["entitlement_source"] = source,
                    ["is_welcome_unlimited"] = welcome,
                    ["welcome_unlimited_expires_at"] = expiry
                };
                Apply(variant);
                // Gift presence must match the expected flag in both directions, both shown and
                // hidden.
                Assert((PreviewElement(GateHost, "OnboardingUnlimitedGift") is not null) == gift,
                    $"{scenario}: gift visibility for {source}/{plan}, welcome={welcome}, expiry={expiry}", ref checks);
                Assert(PreviewElement(GateHost, "OnboardingEnter") is Button,
                    $"{scenario}: subscription state never blocks entering Relay", ref checks);
            }

            // Memory is serialized before entering so it can be compared afterwards; a missing
            // memory yields null on both sides, and the two compare equal.
            var profileBefore = state["memory"]?.ToJsonString();
            ((IInvokeProvider)new ButtonAutomationPeer((Button)PreviewElement(GateHost, "OnboardingEnter")!).GetPattern(PatternInterface.Invoke)!).Invoke();
            // The short delay lets the asynchronous completion work run before the product state
            // is checked.
            await Task.Delay(100);
            Assert(!NeedsOnboarding && !onboardingActive && Flag(Config, "onboarded") && GateHost.Visibility == Visibility.Collapsed && Page.Children.Count > 0,
                $"{scenario}: Start using Relay enters the product", ref checks);
            Assert(!Flag(previewOnboardingProbes[^1], "active") && !Flag(previewOnboardingProbes[^1], "metering"),
                $"{scenario}: completion releases the session", ref checks);
            // Only the replay and demo scenarios assert an unchanged profile.
            if (existing) Assert(profileBefore == state["memory"]?.ToJsonString(), $"{scenario}: existing profile is preserved", ref checks);
            // Writes a per-scenario trace with one line per recorded probe.
            File.WriteAllLines(Path.Combine(directory, $"{scenario}-probes.log"), previewOnboardingProbes.Select(p => $"active={Flag(p, "active")} metering={Flag(p, "metering")} scene={Text(p, "scene", "")}"));
        }
        // The summary line carries the check count, followed by every check description.
        File.WriteAllLines(Path.Combine(directory, "onboarding-completion-checks.log"), [$"PASS {checks.Count} onboarding completion checks (isolated preview; no real account writes or microphone)", .. checks]);
    }
}
