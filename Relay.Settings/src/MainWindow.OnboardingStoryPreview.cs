/*
 * Drives the onboarding flow through scripted checks in a preview with no engine, and writes a log
 * file for each run. The completion check replays four starting scenarios against one snapshot of
 * state. For each, it applies a grid of subscription variants to the Ending step and then presses
 * the enter button through UI automation. The story check feeds hand-built probe objects into
 * ApplyStoryProbe to walk the partner step through its hint, wave, timeout, error and result
 * states, and then tests the carry rules on the Reply step. Both methods share the window's state,
 * Config, onboardingStep and probe history, and they call EndOnboarding and Render between phases
 * so each check starts from a known screen.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Windows;
using Windows.Graphics;
using Windows.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using AutomationProperties = Microsoft.UI.Xaml.Automation.AutomationProperties;

namespace Relay.Settings;

public partial class MainWindow
{

    private async Task VerifyOnboardingStoryPreviewAsync(string directory)
    {
        // Same isolation guard as the completion check. Unlike that check, state is not
        // snapshotted here, so the fixture edits below stay in place.
        if (!preview || engine is not null) throw new InvalidOperationException("Onboarding story preview must be isolated.");
        var checks = new List<string>();
        EndOnboarding();
        state["account"]!["internal"] = true;
        state["account"]!["id"] = "onboarding-story-fixture";
        Config["onboarded"] = false;
        // Resumes at Partner with a context that supplies the user's name plus names and
        // descriptions for two contacts, which the partner scene reads.
        Config["onboarding_progress"] = new JsonObject
        {
            ["step"] = OnboardingStep.Partner.ToString(),
            ["keyPassed"] = true,
            ["context"] = new JsonObject
            {
                ["name"] = "Kevin", ["a_name"] = "Marcus Chen",
                ["a_desc"] = "合作面料供应商，习惯用英文沟通细节",
                ["b_name"] = "林小满", ["b_desc"] = "同期入职的设计师朋友，平时聊天很随意"
            }
        }.ToJsonString();
        Render();
        await Task.Delay(100);
        Assert(onboardingActive && onboardingStep == OnboardingStep.Partner && StoryComposer().PlaceholderText == Onb("partner.composer.idle", "") && ScenePrimary()
            && StoryStatus().Text.Length == 0,
            "partner step opens with the idle composer and no left status", ref checks);
        // Simulates the trigger key being held while the composer has no focus.
        NoteStoryTriggerWithoutFocus();
        // The quiet colour is recognised by its alpha of 110.
        Assert(StoryStatus().Text == L10n.T("onboarding.composer.clickFirst")
            && StoryStatus().Foreground is SolidColorBrush placeholder && placeholder.Color.A == 110,
            "holding the key before clicking the composer explains the click-first rule in the quiet colour", ref checks);
        // Adding Partner to storyFocused stands in for clicking the composer, and
        // RefreshStoryStatus then re-evaluates the status line.
        storyFocused.Add(OnboardingStep.Partner);
        RefreshStoryStatus(false, false);
        Assert(StoryStatus().Text.Length == 0, "focusing the composer clears the click-first hint", ref checks);
        ApplyStoryProbe(StoryProbe(false, false));
        // Builds the expected hold hint from the configured trigger key's label; an empty key name
        // is used when trigger_key is absent.
        var hold = L10n.F("onboarding.composer.hold", KeyFace(Text(Config, "trigger_key", "")).Item2);
        Assert(HoldHintShown(hold) && ScenePrimary(), "a focused composer shows the hold hint with the example", ref checks);
        ApplyStoryProbe(StoryProbe(true, false));
        Assert(HoldHintShown(hold) && ScenePrimary() && StoryStatus().Text.Length == 0
            && waveDots is { Opacity: 1 } && !storyThinkingTimer.IsEnabled,
            "while speaking the hold hint stays at full strength, the left status stays empty and the live wave shows without a sweep", ref checks);
        // The image name records which composer state is on screen.
        await SaveLaunchPreviewAsync(directory, "onboarding-partner-listening");
        ApplyStoryProbe(StoryProbe(false, true));
        await Task.Delay(60);
        // After release, the frozen envelope must have six values that are not all equal, each
        // between 0.28 and 1, and every wave dot must be at least 14.16 tall.
        Assert(storyBusy && HoldHintShown(hold) && ScenePrimaryHidden() && StoryStatus().Text.Length == 0
            && waveDots is { Opacity: 1 } && storyThinkingTimer.IsEnabled && storyFrozenEnvelope.Length == 6
            && StoryEnvelope().Distinct().Count() > 1
            && StoryEnvelope().All(o => o >= 0.28d && o <= 1d)
            && waveDots.Children.OfType<Microsoft.UI.Xaml.Shapes.Path>().All(dot => dot.Height >= 14.16d),
            "after release the hold hint dims, the wave freezes into the sentence envelope with a sweeping highlight and the left status stays empty", ref checks);
        // Moves the thinking start back by 8 seconds' worth of Stopwatch ticks, so the next
        // AnimateStoryThinking call sees an elapsed time past the still-working threshold without
        // a real wait.
        storyThinkingSince -= 8 * Stopwatch.Frequency;
        AnimateStoryThinking();
        Assert(storyStillWorking && StoryStatus().Text == L10n.T("onboarding.capture.stillWorking") && storyThinkingTimer.IsEnabled,
            "waiting past the still-working threshold says so on the left without touching the composer", ref checks);
        await SaveLaunchPreviewAsync(directory, "onboarding-partner-processing");
        // A repeated busy probe must not restart or undim anything.
        ApplyStoryProbe(StoryProbe(false, true));
        Assert(HoldHintShown(hold) && ScenePrimaryHidden() && waveDots is { Opacity: 1 } && storyThinkingTimer.IsEnabled,
            "repeated busy probes keep the hint dimmed and the frozen wave sweeping", ref checks);
        // The failure probe uses the current storyEpoch so it is accepted; the error string
        // becomes the status text.
        ApplyStoryProbe(new JsonObject
        {
            ["recording"] = false,
            ["held_ms"] = 900,
            ["onboarding"] = new JsonObject { ["epoch"] = storyEpoch, ["busy"] = false, ["turn"] = 1, ["error"] = "fixture failure" }
        });
        await Task.Delay(60);
        // The warning colour is recognised as RGB 255, 187, 85.
        Assert(!storyBusy && !storyStillWorking && StoryStatus().Text == "fixture failure"
            && StoryStatus().Foreground is SolidColorBrush warning && warning.Color.R == 255 && warning.Color.G == 187 && warning.Color.B == 85
            && HoldHintShown(hold) && ScenePrimary() && waveDots is { Opacity: 0 } && !storyThinkingTimer.IsEnabled,
            "a failure returns to the left status, restores the hint to full strength and stops the wave", ref checks);
        // Starts speaking, then releases after only 200 ms with no output. The too-short rule must
        // fire here, while the 900 ms releases elsewhere do not trigger it.
        ApplyStoryProbe(StoryProbe(true, false));
        ApplyStoryProbe(new JsonObject
        {
            ["recording"] = false,
            ["held_ms"] = 200,
            ["onboarding"] = new JsonObject { ["epoch"] = storyEpoch, ["busy"] = false, ["turn"] = 1 }
        });
        Assert(StoryStatus().Text == L10n.F("onboarding.capture.holdLonger", KeyFace(Text(Config, "trigger_key", "")).Item2)
            && StoryStatus().Foreground is SolidColorBrush holdWarning && holdWarning.Color.R == 255 && holdWarning.Color.G == 187 && holdWarning.Color.B == 85
            && waveDots is { Opacity: 0 },
            "a too-short hold uses Mac's hold-longer line in the warning colour", ref checks);
        // Turn 2 carries a raw-string output with say, heard and per-contact artifacts, which is
        // enough for the result windows to replace the composer.
        ApplyStoryProbe(new JsonObject
        {
            ["recording"] = false,
            ["held_ms"] = 900,
            ["onboarding"] = new JsonObject
            {
                ["epoch"] = storyEpoch, ["busy"] = false, ["turn"] = 2,
                ["output"] = """{"say":"好的","heard":"周五上午评审初稿","artifacts":{"to_a":"Could you review the draft before Friday morning?","to_b":"周五上午评审初稿，先看下材料～"}}"""
            }
        });
        await Task.Delay(60);
        Assert(PreviewElement(GateHost, "OnboardingStoryComposer") is null && StoryStatus().Text.Length == 0
            && waveDots is { Opacity: 0 } && !storyThinkingTimer.IsEnabled
            && PreviewElement(GateHost, "OnboardingPartnerWindow_a") is not null,
            "results replace the composer, stop the wave and clear the status", ref checks);
        await SaveLaunchPreviewAsync(directory, "onboarding-partner-result");
        // Jumps straight to Reply with seeded results for three tones and neutral chosen, so the
        // carry rules can be tested without speaking.
        onboardingStep = OnboardingStep.Reply;
        storyResults[onboardingStep] = new JsonObject { ["casual"] = "casual", ["neutral"] = "neutral", ["formal"] = "formal" };
        storyContext["tone_kind"] = "neutral";
        Render();
        // Captured so that later probes can be shown to leave the contact and the result
        // untouched.
        var oldContact = StoryContact;
        var oldResult = StoryResult.ToJsonString();
        // A probe from the previous epoch must be ignored even though its turn number (99) is far
        // ahead.
        ApplyStoryProbe(new JsonObject
        {
            ["onboarding"] = new JsonObject
            {
                ["epoch"] = storyEpoch - 1,
                ["turn"] = 99,
                ["carry_output"] = """{"artifacts":{"email":"stale"}}"""
            }
        });
        Assert(Ctx("email", "") != "stale" && StoryResult.ToJsonString() == oldResult, "old scene carry cannot overwrite the current scene", ref checks);
        storyCompleted.Add(onboardingStep);
        // This probe object is reused and mutated through the remaining checks, so each
        // ApplyStoryProbe call sees the fields accumulated so far.
        var probe = new JsonObject
        {
            ["onboarding"] = new JsonObject
            {
                ["epoch"] = storyEpoch, ["turn"] = 2, ["busy"] = false,
                ["carry_pending"] = true
            }
        };
        ApplyStoryProbe(probe);
        // While carry_pending is set, continuation is blocked, but the current result stays in
        // place.
        Assert(!storyBusy && storyCarryPending && !CanAdvanceOnboarding && StoryResult.ToJsonString() == oldResult,
            "primary remains visible while only continuation waits for carry", ref checks);
        probe["onboarding"]!["carry_pending"] = false;
        ApplyStoryProbe(probe);
        Assert(CanAdvanceOnboarding, "carry grace expiry releases continuation without hiding current results", ref checks);
        // Mixes an allowed key (email) with keys that must not change: tone_kind, contact_name and
        // to_a.
        probe["onboarding"]!["carry_output"] = """{"artifacts":{"email":"future material","tone_kind":"malicious","contact_name":"wrong contact","to_a":"overwrite"}}""";
        var currentTone = Ctx("tone_kind", "");
        ApplyStoryProbe(probe);
        Assert(Ctx("email", "") == "future material" && Ctx("tone_kind", "") == currentTone
            && StoryContact == oldContact && StoryResult.ToJsonString() == oldResult,
            "carry only applies future material and preserves current result and chosen tone", ref checks);
        // Same turn, different carry: the email must keep its first value, because carry is
        // applied once per turn.
        probe["onboarding"]!["carry_output"] = """{"artifacts":{"email":"duplicate"}}""";
        ApplyStoryProbe(probe);
        Assert(Ctx("email", "") == "future material", "polling applies carry once per turn", ref checks);
        // Turn 3 brings primary output and carry in one probe, and both seen-turn counters must
        // advance to 3 together.
        probe["onboarding"]!["turn"] = 3;
        probe["onboarding"]!["output"] = """{"heard":"hello","say":"ready","move":"advance","artifacts":{"casual":"new result"}}""";
        probe["onboarding"]!["carry_output"] = """{"artifacts":{"email":"already ready"}}""";
        ApplyStoryProbe(probe);
        Assert(Ctx("email", "") == "already ready" && storySeenTurn == 3 && storyCarrySeenTurn == 3,
            "carry that finished first is applied in the same UI update as primary", ref checks);
        // Leaves onboarding before writing the log.
        EndOnboarding();
        File.WriteAllLines(Path.Combine(directory, "onboarding-story-checks.log"), [$"PASS {checks.Count} onboarding story checks (isolated preview; no engine or microphone)", .. checks]);
    }

    /// <summary>
    /// Saves name + ".png" in the directory. Preview mode uses SaveWindowSnapshotAsync, which also takes a
    /// relative directory; otherwise the window is captured through SaveVisualAsync.
    /// </summary>
    private async Task SaveLaunchPreviewAsync(string directory, string name)
    {
        if (preview) await SaveWindowSnapshotAsync(directory, name);
        else await SaveVisualAsync(Path.Combine(directory, name + ".png"));
    }
}
