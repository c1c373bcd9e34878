/*
 * Runs the step logic of the first-run walkthrough and the Relay Q welcome branch that comes
 * before it. SetQWelcome changes the welcome phase and clears all capture, key-test and story
 * flags. It then restarts at KeyTest, renders and persists. QOnboardingWelcome builds the screen
 * for the current phase. On key-test screens it also creates the wave dots that ShapeSpindle and
 * DrawFrozenWave reshape. Computed properties such as StoryReady, CanAdvanceOnboarding and
 * StoryComposerVisible read the shared onboardingStep, storyFocused, storyCompleted and
 * storyResults to decide what each story step shows and whether it may advance.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    /// <summary>
    /// TryResumeStoryStep parses saved step names against these member names, so renaming a member
    /// stops saved progress that uses the old name from resuming.
    /// </summary>
    enum OnboardingStep
    {
        KeyTest,
        FirstWords,
        Reply,
        Edit,
        Partner,
        Access,
        Ending,
    }

    /// <summary>
    /// Only Pair and Test set qOnboarding in SetQWelcome, and QForkScreen is true only when the
    /// phase is not None on the KeyTest step.
    /// </summary>
    enum QWelcome { None, Ask, Pair, Test, Keyboard }

    /// <summary>
    /// Tries the localized "onboarding." + key string first, then the strings section of
    /// OnboardingContract under the same key, passing fallback to that second lookup.
    /// </summary>
    static string Onb(string key, string fallback = "") =>
        L10n.TryGet("onboarding." + key) ?? Text(OnboardingContract["strings"], "onboarding." + key, fallback);

    // One self-drawing spindle. Its bulge is fixed at 5.04px wide, so short
    // levels stay a slim spindle instead of a blob.
    static void ShapeSpindle(Microsoft.UI.Xaml.Shapes.Path dot, double height)
    {
        dot.Height = height;
        // Horizontal control offset from the center line x = 3, used on both sides so the outline
        // is mirror-symmetric.
        var c = 2.519325;
        // The outline is a flat top from x 1.479 to 4.521, two curves down the right side through
        // x 6 at mid-height, a flat bottom, then two curves up the left side through x 0. Only y
        // scales, so a height of 20 puts the side points at y 5, 10 and 15.
        var path = new PathFigure { StartPoint = new(1.479, 0), IsClosed = true };
        path.Segments.Add(new LineSegment { Point = new(4.521, 0) });
        path.Segments.Add(new QuadraticBezierSegment
        { Point1 = new(3 + c, height / 4), Point2 = new(6, height / 2) });
        path.Segments.Add(new QuadraticBezierSegment
        { Point1 = new(3 + c, height * 0.75), Point2 = new(4.521, height) });
        path.Segments.Add(new LineSegment { Point = new(1.479, height) });
        path.Segments.Add(new QuadraticBezierSegment
        { Point1 = new(3 - c, height * 0.75), Point2 = new(0, height / 2) });
        path.Segments.Add(new QuadraticBezierSegment
        { Point1 = new(3 - c, height / 4), Point2 = new(1.479, 0) });
        dot.Data = new PathGeometry { Figures = { path } };
    }

    /// <summary>
    /// Builds the profile card from the name and occupation in storyContext, or returns the editor
    /// while profileEditing is set. A filled card becomes a flat button that calls
    /// EditProfileDetails.
    /// </summary>
    FrameworkElement BuildOnboardingProfile()
    {
        if (profileEditing) return BuildOnboardingProfileEditor();
        var name = Ctx("name"); var occupation = Ctx("occupation");
        bool filled = name.Length > 0 || occupation.Length > 0;
        var content = new StackPanel { Name = "OnboardingProfileStack", Spacing = 0 };
        void AddHint(string text) => content.Children.Add(StoryText(text, 15, 90));
        if (name.Length > 0)
        {
            var nameText = StoryText(name, 19, 242);
            nameText.FontWeight = FontWeights.Medium;
            content.Children.Add(nameText);
        }
        else if (!filled)
            AddHint(L10n.T("profile.field.name"));
        // The divider shows when both fields are empty, between the two hints, or when both are
        // filled, between name and occupation. With only one value there is nothing to separate.
        if (!filled || (name.Length > 0 && occupation.Length > 0)) content.Children.Add(new Border
        {
            Width = 34, Height = 1, Background = White(filled ? (byte)140 : (byte)46),
            Margin = new(0, 14, 0, 14), HorizontalAlignment = HorizontalAlignment.Left,
        });
        if (occupation.Length > 0) content.Children.Add(StoryText(occupation, 15, 213));
        else if (!filled) AddHint(L10n.T("profile.field.about"));
        var surface = new Border
        {
            Name = "OnboardingProfileCard", MaxWidth = 460, HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(24, 22, 24, 22), Background = StoryWindowBrush,
            BorderBrush = White(36), BorderThickness = new(1), CornerRadius = new(12), Child = content,
        };
        // An empty card is returned as plain content, with no edit row and no button wrapper.
        if (!filled) return surface;
        var edit = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new(0, 18, 0, 0) };
        edit.Children.Add(new FontIcon { Glyph = "\uE70F", FontSize = 10, Foreground = White(158) });
        var editLabel = StoryText(L10n.T("common.edit"), 12, 158);
        editLabel.FontWeight = FontWeights.Medium;
        edit.Children.Add(editLabel);
        content.Children.Add(edit);
        var button = Button("", EditProfileDetails);
        button.Name = "OnboardingEditProfile";
        AutomationProperties.SetName(button, L10n.T("common.edit"));
        button.Content = surface;
        button.Padding = new(0); button.BorderThickness = new(0); button.Background = White(0);
        button.MaxWidth = 460; button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch; button.CornerRadius = new(12);
        // Transparent hover and pressed backgrounds keep the card's own look, so the only hover
        // feedback is the edit label brightening from 158 to 235.
        button.Resources["ButtonBackgroundPointerOver"] = White(0);
        button.Resources["ButtonBackgroundPressed"] = White(0);
        button.PointerEntered += (_, _) => editLabel.Foreground = White(235);
        button.PointerExited += (_, _) => editLabel.Foreground = White(158);
        return button;
    }

    bool QForkScreen => onboardingStep == OnboardingStep.KeyTest && qWelcome != QWelcome.None;
    /// <summary>
    /// True on a Relay Q Reply step when a tone is picked, double-click send is on and no reply has
    /// been sent yet. While it holds, CanAdvanceOnboarding will not pass on completion.
    /// </summary>
    bool QReplySend => qOnboarding && onboardingStep == OnboardingStep.Reply
        && Flag(Config, "q_double_click_send") && Ctx("tone_kind", "").Length > 0 && !qReplySent;

    // Teaching copy is one copy set per mode, suffixed `.toggle`; never interpolation.
    bool QTalkToggles => Text(Config, "q_button_mode", "") == "toggle";
    /// <summary>
    /// For key "k", toggle mode reads "k.toggle" and every other mode reads "k".
    /// </summary>
    string QTalkCopy(string key) => QT(key + (QTalkToggles ? ".toggle" : ""));

    // Whether Relay Q's own account status has answered on this first screen.
    bool QAccountStatusKnown =>
        Flag(QBle, "whitelisted")
        || state["account"]?["subscription"] is JsonObject { Count: > 0 };

    // Keep the two screen-1 buttons out until the same account has actually
    // been asked by Relay Q: the status probe either lands first or this grace ends.
    bool WaitingForQEligibility()
    {
        // Previews, demos, replays, an account status that is already known, or saved progress
        // other than "" or "{}" skip the wait entirely.
        bool skip = preview || onboardingDemo || onboardingReplayAccount.Length > 0 || QAccountStatusKnown
            || Text(Config, "onboarding_progress", "") is not ("" or "{}");
        if (skip) return false;
        var account = Text(state["account"], "id", "");
        // A changed account id starts a fresh three-second window and schedules one delayed
        // re-render. Repeated calls for the same account only read the deadline.
        if (qEligibilityAccount != account)
        {
            qEligibilityAccount = account;
            qEligibilityUntil = Environment.TickCount64 + 3000;
            _ = FinishEligibilityWaitAsync(account);
        }
        // TickCount64 counts monotonic milliseconds, so the wait ends 3000 ms after this account
        // was first seen, whatever the wall clock does.
        return Environment.TickCount64 < qEligibilityUntil;
    }

    async Task FinishEligibilityWaitAsync(string account)
    {
        await Task.Delay(3000);
        // Re-renders only while the window is open, onboarding is needed but not yet active, and
        // no other account has replaced this one. A stale delay therefore does nothing.
        if (!closed && !onboardingActive && NeedsOnboarding && qEligibilityAccount == account) Render();
    }

    void SetQWelcome(QWelcome phase)
    {
        // Leaving a stage you never finished closes its window too.
        if (qWelcome == QWelcome.Pair) EndQPair(true);
        qWelcome = phase;
        qOnboarding = phase is QWelcome.Pair or QWelcome.Test;
        // A restart of the walkthrough, not a resumption.
        onboardingStep = OnboardingStep.KeyTest;
        // Bumps storyEpoch and clears carry and busy state as part of restarting the story.
        storyEpoch++;
        storyCarryPending = storyBusy = false;
        storySeenTurn = storyCarrySeenTurn = 0;
        // Only the Test phase starts with keyChosen set.
        keyChosen = phase == QWelcome.Test;
        captureListening = keyHeld = keyTestPassed = capturingCustomKey = awaitingOtherKey = false;
        captureHint = storyHint = storyError = "";
        microphoneCaptured = pointerReleasePending = pointerHeld = false;
        liveLevel = 0;
        Array.Clear(levels);
        // Stops the probe timer so no old probe runs into the new phase. QOnboardingWelcome
        // restarts it on every phase except Ask and Pair.
        probeTimer.Stop();
        if (phase == QWelcome.Pair) BeginQPair();
        Render();
        // Persisting starts without being awaited, after Render has already drawn the new phase.
        PersistStoryAsync();
    }

    Grid QOnboardingWelcome()
    {
        // Clearing waveDots first means the Ask and Pair screens leave no dot panel for
        // DrawFrozenWave. Only the key-test branch creates a new one.
        waveDots = null;
        var stack = new StackPanel { Spacing = 14 };
        StackPanel? actions = null;
        if (qWelcome == QWelcome.Pair)
        {
            stack = QPairContent();
        }
        else if (qWelcome == QWelcome.Ask)
        {
            stack.Children.Add(StoryText(QT("onboarding.relayQ.title.ask"), 28, 230));
            stack.Children.Add(StoryText(QT("onboarding.relayQ.ask.open"), 16, 230));
            // "Yes" goes straight to Test when the device is already paired and ready, and to Pair
            // otherwise.
            var yes = Button(QT("onboarding.relayQ.ask.yes"), async () => { SetQWelcome(QBlePaired && QBleReady ? QWelcome.Test : QWelcome.Pair); await Task.CompletedTask; });
            yes.Name = "QOnboardingHasDevice"; StyleLightButton(yes, 38);
            var no = Button(QT("onboarding.relayQ.ask.no"), async () => { SetQWelcome(QWelcome.Keyboard); await Task.CompletedTask; });
            yes.MinWidth = no.MinWidth = 124; no.MinHeight = yes.MinHeight; no.CornerRadius = yes.CornerRadius;
            actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center };
            actions.Children.Add(yes); actions.Children.Add(no);
        }
        else
        {
            stack.Children.Add(StoryText(QT(keyTestPassed ? "onboarding.relayQ.title.keyTest.done" : "onboarding.relayQ.title.keyTest"), 28, 230));
            // Message priority is disconnected, then passed, then standby, then the toggle or hold
            // instruction.
            stack.Children.Add(StoryText(!QBleReady ? QT("onboarding.relayQ.disconnected")
                : keyTestPassed ? QT("onboarding.relayQ.keyTest.passed")
                : Flag(QBle, "standby") ? QT("onboarding.relayQ.keyTest.standby")
                : QTalkToggles ? QT("settings.relayQGuideV2.talk.title.toggle") : QT("onboarding.relayQ.keyTest.open"), 16, 230));
            waveDots = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, Height = 38 };
            // Adds one white Path, 6 wide, per entry in levels. Heights are set later through
            // ShapeSpindle.
            for (var i = 0; i < levels.Length; i++) waveDots.Children.Add(new Microsoft.UI.Xaml.Shapes.Path { Fill = White(245), Width = 6, VerticalAlignment = VerticalAlignment.Center });
            stack.Children.Add(waveDots);
            captureHintLabel = StoryText(captureHint, 13, 170);
            stack.Children.Add(captureHintLabel);
            StartProbe();
        }
        // The hint key is the hold-fn tip while pairing an unpaired device, the hot tip while the
        // test has not passed, and empty otherwise.
        var layout = QDeviceLayout(stack, true, actions,
            qWelcome == QWelcome.Pair && !QBlePaired ? "settings.relayQGuideV2.hot.fn.hold"
            : qWelcome == QWelcome.Test && !keyTestPassed ? "settings.relayQGuideV2.hot.tip" : "");
        layout.Padding = new(64, 0, 44, 0);
        layout.VerticalAlignment = VerticalAlignment.Center;
        return layout;
    }

    void PrepareStoryEditSelection()
    {
        // Seeds the Edit step with the whole StorySeed selected and marks automatic selection as
        // pending.
        storySelection = storyEditSource = StorySeed;
        storySelectionStart = 0;
        storySelectionLength = storySelection.Length;
        storyEditAutoSelectPending = true;
    }

    void FreezeStorySelection()
    {
        // Only captures while the Edit step has a live editor, so the last frozen selection
        // survives leaving the step.
        if (onboardingStep != OnboardingStep.Edit || storyEditor is null) return;
        storyEditSource = storyEditor.Text;
        storySelectionStart = storyEditor.SelectionStart;
        storySelectionLength = storyEditor.SelectionLength;
        // An empty selection falls back to the whole text. For "Hi there" with nothing selected,
        // start 0 and length 8 give the full string.
        if (storySelectionLength == 0)
        {
            storySelectionStart = 0;
            storySelectionLength = storyEditSource.Length;
        }
        storySelection = storyEditSource.Substring(storySelectionStart, storySelectionLength);
    }

    bool IsStoryVoice => onboardingStep is OnboardingStep.FirstWords or OnboardingStep.Reply
        or OnboardingStep.Edit or OnboardingStep.Partner;
    string StoryScene => onboardingStep switch
    {
        OnboardingStep.FirstWords => "welcome",
        OnboardingStep.Reply => "reply",
        OnboardingStep.Edit => "edit",
        OnboardingStep.Partner => "partner",
        _ => "",
    };
    /// <summary>
    /// FirstWords uses the key "firstWords" while its scene is "welcome". Every other step uses its
    /// scene name as the key.
    /// </summary>
    string StoryKey => onboardingStep == OnboardingStep.FirstWords ? "firstWords" : StoryScene;
    /// <summary>
    /// Ready on any story step that is not busy. Reply and Partner also need the composer focused,
    /// and Reply additionally needs no sent reply and either no casual sample yet or the step
    /// already completed.
    /// </summary>
    bool StoryReady => IsStoryVoice && !storyBusy
        && (onboardingStep != OnboardingStep.Reply || !qReplySent)
        && (onboardingStep is OnboardingStep.FirstWords or OnboardingStep.Edit || storyFocused.Contains(onboardingStep))
        && (onboardingStep != OnboardingStep.Reply || !storyResults.TryGetValue(OnboardingStep.Reply, out var reply) || Text(reply, "casual", "").Length <= 0 || storyCompleted.Contains(OnboardingStep.Reply));
    /// <summary>
    /// Nothing advances while storyCarryPending is set. KeyTest needs keyTestPassed and Access
    /// always passes. Any other step needs completion without a pending Q send, and demos pass
    /// every step except KeyTest.
    /// </summary>
    bool CanAdvanceOnboarding => !storyCarryPending && (onboardingStep == OnboardingStep.KeyTest
        ? keyTestPassed
        : onboardingStep == OnboardingStep.Access
        || (!QReplySend && storyCompleted.Contains(onboardingStep))
        || onboardingDemo);
    string Ctx(string key, string fallback = "") => Text(storyContext, key, fallback);

    /// <summary>
    /// Shown on Reply until a casual sample exists or the step completes, and on Partner until both
    /// to_a and to_b results exist.
    /// </summary>
    bool StoryComposerVisible => onboardingStep is OnboardingStep.Reply or OnboardingStep.Partner
        && (onboardingStep != OnboardingStep.Reply || Text(StoryResult, "casual", "").Length <= 0 && !storyCompleted.Contains(onboardingStep))
        && (onboardingStep != OnboardingStep.Partner || Text(StoryResult, "to_a", "").Length <= 0 || Text(StoryResult, "to_b", "").Length <= 0);
    /// <summary>
    /// Priority is still-working text while busy, nothing while listening, then any error, nothing
    /// during a Q send, and finally the click-first hint when the composer is visible but
    /// unfocused.
    /// </summary>
    string StoryStatusText(bool listening, bool busy)
    {
        if (busy) return storyStillWorking ? L10n.T("onboarding.capture.stillWorking") : "";
        if (listening) return "";
        if (storyError.Length > 0) return storyError;
        if (QReplySend) return "";
        return StoryComposerVisible && !storyFocused.Contains(onboardingStep) ? storyHint : "";
    }
    // The only off-hue pixels in onboarding: a present, dismissible warning.
    bool StoryStatusIsError => !captureListening && !storyBusy && storyError.Length > 0;
    static SolidColorBrush StoryWarning => new(Color.FromArgb(255, 255, 187, 85));
    void RefreshStoryStatus(bool listening, bool busy)
    {
        if (storyStatusLabel is null) return;
        storyStatusLabel.Text = StoryStatusText(listening, busy);
        storyStatusLabel.Foreground = StoryStatusIsError ? StoryWarning : White(110);
    }

    void NoteStoryTriggerWithoutFocus()
    {
        // Only sets the click-first hint when the composer is visible and unfocused and nothing is
        // busy or listening.
        if (!StoryComposerVisible || storyFocused.Contains(onboardingStep) || storyBusy || captureListening) return;
        storyHint = L10n.T("onboarding.composer.clickFirst"); RefreshStoryStatus(false, false);
    }

    string StoryComposerHint => onboardingStep == OnboardingStep.Reply
        ? Ctx("reply_hint", Onb("reply.composer.example", ""))
        : Onb("partner.composer.example", "");
    string StoryComposerPlaceholder()
    {
        // Focused shows the hold instruction (Relay Q copy, or formatted text with the trigger
        // key's face) above the example hint. Unfocused shows the step's idle text.
        if (storyFocused.Contains(onboardingStep))
            return (qOnboarding ? QTalkCopy("onboarding.relayQ.composer.hold") : L10n.F("onboarding.composer.hold", KeyFace(Text(Config, "trigger_key", "")).Item2)) + "\n" + StoryComposerHint;
        return onboardingStep == OnboardingStep.Partner
            ? Onb("partner.composer.idle", "") : Onb("reply.composer.idle", "");
    }
    /// <summary>
    /// ClearValue returns the placeholder ink to its styled default instead of pinning a new color.
    /// </summary>
    static void DimStoryComposer(TextBox composer, bool busy) { if (busy) composer.PlaceholderForeground = StoryComposerBusyInk; else composer.ClearValue(TextBox.PlaceholderForegroundProperty); }
    void ApplyStoryProgress(bool listening, bool busy)
    {
        RefreshStoryStatus(listening, busy);
        if (storyComposer is null) return;
        storyComposer.PlaceholderText = StoryComposerPlaceholder();
        DimStoryComposer(storyComposer, busy);
    }


    /// <summary>
    /// A missing result yields a new empty object that is not stored, so reads never fail but
    /// writes to it are not kept.
    /// </summary>
    JsonObject StoryResult => storyResults.TryGetValue(onboardingStep, out var r) ? r : new JsonObject();

    string StorySeed
    {
        get
        {
            var email = Ctx("email").Trim();
            // Never show only the recipient greeting as the user's source text.
            var body = email.Replace(StoryContact, "").Trim(' ', '\r', '\n', ':', '：', ',', '，');
            // For example, the email "Hi Alex," with contact Alex trims to "Hi", only 2
            // characters, so the built greeting text is used instead.
            if (body.Length > 3 && body is not ("你好" or "您好" or "Hi" or "Dear")) return email;
            // Takes the first non-blank of chat, edit_seed and the localized rewrite seed, then
            // appends the name as a sign-off when one exists.
            var fallback = new[] { Ctx("chat"), Ctx("edit_seed"), Onb("rewrite.seed", "") }
                .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";
            return L10n.F("win.onboarding.email.greeting", StoryContact) + "\n\n" + fallback
                + (Ctx("name").Length > 0 ? "\n\n" + Ctx("name") : "");
        }
    }
    /// <summary>
    /// The fallback contact is the localized fallback name, and "Alex" when that string is also
    /// missing.
    /// </summary>
    string StoryContact => Ctx("contact_name", Onb("thread.fallbackName", "Alex"));

    /// Accept only steps this build knows. A stale name skips one resume test
    /// instead of throwing from UI code into a native teardown frame.
    static bool TryResumeStoryStep(string name, out OnboardingStep step)
    {
        // Older saved progress named removed walkthrough steps; they map to the same screen now.
        if (name is "Permissions" or "ScreenUnderstanding")
            return (step = OnboardingStep.Access) == OnboardingStep.Access;
        // Enum.TryParse also accepts numeric text such as "2". IsDefined then rejects numbers
        // outside the members, such as "99".
        return Enum.TryParse(name, out step) && Enum.IsDefined(step);
    }
}
