// Code moved out of the build from src/MainWindow.5.3.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{

    /// <summary>
    /// Drives the onboarding story through a scripted sequence in an isolated preview. On the
    /// partner step it checks the composer, hint and wave through recording, processing, failure, a
    /// short hold and a result, then checks carry handling on the reply step. Each Check gets a
    /// description and the shared list. Three launch previews are saved, and at the end a log
    /// headed by a PASS line is written.
    /// </summary>
    private async Task VerifyOnboardingStoryPreviewAsync(string directory)
    {
        // Refuses to run unless in preview with no engine, so the fixture never reaches a live
        // engine.
        if (!preview || engine is not null) throw new InvalidOperationException("Onboarding story preview must be isolated.");
        var checks = new List<string>();
        // Starts from a clean onboarding state, and the method ends the same way.
        EndOnboarding();
        state["account"]!["internal"] = true;
        state["account"]!["id"] = "onboarding-story-fixture";
        Config!["onboarded"] = false;
        // Progress is stored as a JSON string that places the story at the partner step, with the
        // key check passed and a fixed context.
        Config["onboarding_progress"] = new JsonObject {
            ["step"] = "Partner", ["keyPassed"] = true,
            ["context"] = new JsonObject { ["name"] = "Sam", ["a_name"] = "Jordan Reyes", ["a_desc"] = "合作面料供应商，习惯用英文沟通细节", ["b_name"] = "周小禾", ["b_desc"] = "同期入职的设计师朋友，平时聊天很随意" },
        }.ToJsonString();
        Render();
        // Short delays give queued UI updates time to apply before the checks read the controls.
        await Task.Delay(100);
        Check(onboardingActive && onboardingStep == OnboardingStep.Partner && StoryComposer().PlaceholderText == Onb("partner.composer.idle", "") && HintFullStrength() && StoryInput().Text.Length == 0,
            "partner step opens with the idle composer and no left status", checks);
        // Focusing the composer must clear the click-first hint.
        NoteStoryTriggerWithoutFocus();
        Check(StoryInput().Text == L10n.T("onboarding.composer.clickFirst") && StoryInput().Foreground is SolidColorBrush quiet && quiet.Color.A == 110,
            "holding the key before clicking the composer explains the click-first rule in the quiet colour", checks);
        // Marks the composer as focused directly instead of moving real focus.
        storyFocused.Add(OnboardingStep.Partner);
        RefreshStoryStatus(false, false);
        Check(StoryInput().Text.Length == 0, "focusing the composer clears the click-first hint", checks);
        // In the checks below, StoryProbe's first flag stands for speaking and its second for a
        // busy reply.
        ApplyStoryProbe(StoryProbe(false, false));
        var hold = L10n.F("onboarding.composer.hold", KeyFace(Text(Config, "trigger_key", "")).Item2);
        Check(HoldHintShown(hold) && HintFullStrength(),
            "a focused composer shows the hold hint with the example", checks);
        // Recording must stay readable: the hint keeps its full strength while the live
        // compact wave appears, with no sweep (Mac only animates the frozen processing wave).
        ApplyStoryProbe(StoryProbe(true, false));
        Check(HoldHintShown(hold) && HintFullStrength() && StoryInput().Text.Length == 0
            && waveDots is { Opacity: 1.0 } && !storyThinkingTimer.IsEnabled,
            "while speaking the hold hint stays at full strength, the left status stays empty and the live wave shows without a sweep", checks);
        await SaveLaunchPreviewAsync(directory, "onboarding-partner-listening");
        // Release reads as a pending reply - the hint dims and the wave re-seeds into its
        // processing role while the left status stays empty.
        ApplyStoryProbe(StoryProbe(false, true));
        await Task.Delay(60);
        // The frozen envelope holds six values, the dot shapes must differ and stay within 0.28 to
        // 1, and each dot must be at least 14.16 high.
        Check(storyBusy && HoldHintShown(hold) && HintDimmed() && StoryInput().Text.Length == 0
            && waveDots is { Opacity: 1.0 } && storyThinkingTimer.IsEnabled && storyFrozenEnvelope.Length == 6
            && Shapes().Distinct().Count() > 1 && Shapes().All(o => o >= 0.28 && o <= 1)
            && waveDots.Children.OfType<Microsoft.UI.Xaml.Shapes.Path>().All(dot => dot.Height >= 14.16),
            "after release the hold hint dims, the wave freezes into the sentence envelope with a sweeping highlight and the left status stays empty", checks);
        // Thinking past the still-working threshold says so on the left and stops nothing else.
        storyThinkingSince -= 8 * Stopwatch.Frequency;
        AnimateStoryThinking();
        Check(storyStillWorking && StoryInput().Text == L10n.T("onboarding.capture.stillWorking")
            && storyThinkingTimer.IsEnabled, "waiting past the still-working threshold says so on the left without touching the composer", checks);
        await SaveLaunchPreviewAsync(directory, "onboarding-partner-processing");
        ApplyStoryProbe(StoryProbe(false, true)); // repeated baseline polls must keep the processing wave
        Check(HoldHintShown(hold) && HintDimmed()
            && waveDots is { Opacity: 1.0 } && storyThinkingTimer.IsEnabled, "repeated busy probes keep the hint dimmed and the frozen wave sweeping", checks);
        // A 900 ms hold that is not busy and carries an error ends processing with that error
        // text.
        ApplyStoryProbe(new JsonObject { ["recording"] = false, ["held_ms"] = 900, ["onboarding"] = new JsonObject { ["epoch"] = storyEpoch, ["busy"] = false, ["turn"] = 1, ["error"] = "fixture failure" } });
        await Task.Delay(60);
        Check(!storyBusy && !storyStillWorking && StoryInput().Text == "fixture failure"
            && StoryInput().Foreground is SolidColorBrush failure && failure.Color.R == 0xFF && failure.Color.G == 0xBB
            && failure.Color.B == 0x55 && HoldHintShown(hold) && HintFullStrength()
            && waveDots is { Opacity: 0.0 } && !storyThinkingTimer.IsEnabled,
            "a failure returns to the left status, restores the hint to full strength and stops the wave", checks);
        ApplyStoryProbe(StoryProbe(true, false));
        // The same release with only 200 ms held must give the hold-longer line instead.
        ApplyStoryProbe(new JsonObject { ["recording"] = false, ["held_ms"] = 200, ["onboarding"] = new JsonObject { ["epoch"] = storyEpoch, ["busy"] = false, ["turn"] = 1 } });
        Check(StoryInput().Text == L10n.F("onboarding.capture.holdLonger", KeyFace(Text(Config, "trigger_key", "")).Item2)
            && StoryInput().Foreground is SolidColorBrush warning && warning.Color.R == 0xFF && warning.Color.G == 0xBB
            && warning.Color.B == 0x55 && waveDots is { Opacity: 0.0 },
            "a too-short hold uses Mac's hold-longer line in the warning colour", checks);
        ApplyStoryProbe(new JsonObject { ["recording"] = false, ["held_ms"] = 900, ["onboarding"] = new JsonObject {
            ["epoch"] = storyEpoch, ["busy"] = false, ["turn"] = 2,
            ["output"] = "{\"say\":\"好的\",\"heard\":\"周五上午评审初稿\",\"artifacts\":{\"to_a\":\"Could you review the draft before Friday morning?\",\"to_b\":\"周五上午评审初稿，先看下材料～\"}}",
        }});
        await Task.Delay(60);
        Check(PreviewElement(GateHost!, "OnboardingStoryComposer") is null && StoryInput().Text.Length == 0 && waveDots is { Opacity: 0.0 }
            && !storyThinkingTimer.IsEnabled && PreviewElement(GateHost!, "OnboardingPartnerWindow_a") is not null,
            "results replace the composer, stop the wave and clear the status", checks);
        await SaveLaunchPreviewAsync(directory, "onboarding-partner-result");
        // Jumps to the reply step with fixed results for each tone and neutral chosen.
        onboardingStep = OnboardingStep.Reply;
        storyResults[onboardingStep] = new JsonObject { ["casual"] = "casual", ["neutral"] = "neutral", ["formal"] = "formal" };
        storyContext!["tone_kind"] = "neutral";
        Render();
        // These snapshots let the carry probes below prove that the current scene is untouched.
        var contact = StoryContact;
        var result = StoryResult.ToJsonString();
        // An epoch one behind the current one marks this carry as coming from an old scene.
        ApplyStoryProbe(new JsonObject { ["onboarding"] = new JsonObject { ["epoch"] = storyEpoch - 1, ["turn"] = 99,
            ["carry_output"] = "{\"artifacts\":{\"email\":\"stale\"}}" } });
        Check(Ctx("email", "") != "stale" && StoryResult.ToJsonString() == result, "old scene carry cannot overwrite the current scene", checks);
        // Marked completed so that only the carry state decides whether the step can advance.
        storyCompleted.Add(onboardingStep);
        var carryProbe = new JsonObject { ["onboarding"] = new JsonObject {
            ["epoch"] = storyEpoch, ["turn"] = 2, ["busy"] = false, ["carry_pending"] = true,
        } };
        ApplyStoryProbe(carryProbe);
        Check(!storyBusy && storyCarryPending && !CanAdvanceOnboarding && StoryResult.ToJsonString() == result,
            "primary remains visible while only continuation waits for carry", checks);
        carryProbe["onboarding"]!["carry_pending"] = false;
        ApplyStoryProbe(carryProbe);
        Check(CanAdvanceOnboarding, "carry grace expiry releases continuation without hiding current results", checks);
        // This carry output also names current-scene fields, and the check below expects only the
        // email to change.
        carryProbe["onboarding"]!["carry_output"] = "{\"artifacts\":{\"email\":\"future material\",\"tone_kind\":\"malicious\",\"contact_name\":\"wrong contact\",\"to_a\":\"overwrite\"}}";
        var protectedTone = Ctx("tone_kind", "");
        ApplyStoryProbe(carryProbe);
        Check(Ctx("email", "") == "future material" && Ctx("tone_kind", "") == protectedTone
            && StoryContact == contact && StoryResult.ToJsonString() == result,
            "carry only applies future material and preserves current result and chosen tone", checks);
        // This is the same turn as the carry already applied, so this newer text must be ignored.
        carryProbe["onboarding"]!["carry_output"] = "{\"artifacts\":{\"email\":\"duplicate\"}}";
        ApplyStoryProbe(carryProbe);
        Check(Ctx("email", "") == "future material", "polling applies carry once per turn", checks);
        // A carry already on disk is applied in the same pass that shows the finished turn.
        carryProbe["onboarding"]!["turn"] = 3;
        carryProbe["onboarding"]!["output"] = "{\"heard\":\"hello\",\"say\":\"ready\",\"move\":\"advance\",\"artifacts\":{\"casual\":\"new result\"}}";
        carryProbe["onboarding"]!["carry_output"] = "{\"artifacts\":{\"email\":\"already ready\"}}";
        ApplyStoryProbe(carryProbe);
        Check(Ctx("email", "") == "already ready" && storySeenTurn == 3 && storyCarrySeenTurn == 3,
            "carry that finished first is applied in the same UI update as primary", checks);
        EndOnboarding();
        // The log's first line counts the list entries, and each entry follows on its own line.
        File.WriteAllLines(Path.Combine(directory, "onboarding-story-checks.log"),
            new[] { $"PASS {checks.Count} onboarding story checks (isolated preview; no engine or microphone)" }.Concat(checks));
    }
}
