/*
 * Builds the closing onboarding screen and its bottom navigation bar, and runs the microphone
 * probe that drives the key-test and story-voice capture visuals. A dispatcher timer calls
 * ProbeAsync at a fixed interval once StartProbe wires it. Each engine reply passes through
 * ApplyOnboardingProbe, either into story handling or into UpdateOnboardingCapture.
 * UpdateOnboardingCapture turns the reported level or bands into smoothed per-dot heights that
 * DrawWave paints. State shared across these methods includes storyEpoch, the levels array and the
 * capture flags, and replies belonging to an older epoch are dropped.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    /// <summary>
    /// Lays out the final screen as a vertical stack: identity card, greeting, an optional
    /// welcome-gift badge, an optional note about Q, the enter button and any save error from the
    /// last attempt.
    /// </summary>
    private FrameworkElement BuildEnding()
    {
        var account = state["account"];
        // The display name falls back from name to email to the literal "RELAY" when each earlier
        // value is blank.
        var name = Text(account, "name", "");
        if (string.IsNullOrWhiteSpace(name)) name = Text(account, "email", "RELAY");
        var panel = new StackPanel { Spacing = 0, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 470 };
        var card = AccountIdentityCard(name, Count(account, "member_no")); card.Width = 470;
        panel.Children.Add(card);
        panel.Children.Add(new TextBlock { Text = L10n.F("onboarding.ending.open.named", name), FontSize = 19, Foreground = White(242), FontWeight = FontWeights.Medium,
            Margin = new Thickness(0, 40, 0, 0), TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap });
        var subscription = account?["subscription"];
        // The gift badge appears only when all four conditions hold: the plan is unlimited, it
        // came from the welcome source, the welcome flag is set, and the expiry (Unix seconds) is
        // still in the future.
        if (Text(subscription, "plan", "") == "unlimited" && Text(subscription, "entitlement_source", "") == "welcome" && Flag(subscription, "is_welcome_unlimited")
            && Count(subscription, "welcome_unlimited_expires_at") > DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        {
            var gift = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // Draws a 14x14 sparkle: a four-pointed star centred at (8,8) plus a small star
            // centred at (2,2) in the top-left corner.
            var mark = new Grid { Width = 14, Height = 14, VerticalAlignment = VerticalAlignment.Center };
            mark.Children.Add(new Polygon { Fill = White(242), Points = new PointCollection { new(8,2), new(9.5,6.5), new(14,8), new(9.5,9.5), new(8,14), new(6.5,9.5), new(2,8), new(6.5,6.5) } });
            mark.Children.Add(new Polygon { Fill = White(242), Points = new PointCollection { new(2,0), new(2.5,1.5), new(4,2), new(2.5,2.5), new(2,4), new(1.5,2.5), new(0,2), new(1.5,1.5) } });
            gift.Children.Add(mark);
            gift.Children.Add(new TextBlock { Text = L10n.T("onboarding.depart.unlimitedGift"), FontSize = 15, Foreground = White(242), FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center });
            panel.Children.Add(new Border { Name = "OnboardingUnlimitedGift", Child = gift, Height = 38, Padding = new Thickness(16, 0, 16, 0), CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Center,
                Background = White(23), BorderBrush = White(33), BorderThickness = new Thickness(1) });
        }
        if (qOnboarding || qAsked)
        {
            // During Q onboarding the note names the configured trigger key; if Q was only asked
            // about, the note says pairing can happen later.
            var note = qOnboarding ? L10n.F("onboarding.relayQ.ending.note", KeyFace(Text(Config, "trigger_key", "")).face) : QT("onboarding.relayQ.ending.pairLater");
            panel.Children.Add(StoryText(note, 14, 175));
        }
        var enter = Button(L10n.T("onboarding.depart.enter") + "  →", async () =>
        {
            // The profile is saved before onboarded is marked, so a failed save leaves onboarding
            // open with the error shown.
            try { await SaveFirstRunProfileAsync(); }
            catch (Exception error)
            {
                // An InvalidOperationException carries a message meant for display; any other
                // failure shows the generic save-failed text.
                storyError = (error as InvalidOperationException)?.Message ?? L10n.T("win.onboarding.profile.saveFailed");
                Render(); return;
            }
            // A replayed onboarding ends without touching the onboarded flag. Preview mode only
            // sets it in the in-memory config, and a normal run persists it through the engine's
            // save command.
            if (onboardingReplayAccount.Length > 0) EndOnboarding();
            else if (preview) Config["onboarded"] = true;
            else await CommandAsync("save", "onboarded", JsonValue.Create(true));
            // Onboarding ends only once nothing else still requires it. The screen is then
            // re-rendered in either case.
            if (!NeedsOnboarding) EndOnboarding();
            Render();
        }); enter.Name = "OnboardingEnter"; StyleLightButton(enter, 34);
        enter.Margin = new Thickness(0, 22, 0, 0); enter.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(enter);
        if (storyError.Length > 0) panel.Children.Add(StoryText(storyError, 12, 180));
        return panel;
    }

    /// <summary>
    /// Paints a white button with black text and overrides the theme's pointer-over, pressed and
    /// disabled resources, so the hover and press states stay light instead of using the default
    /// theme colors.
    /// </summary>
    private void StyleLightButton(Button button, double height)
    {
        button.Background = new SolidColorBrush(Microsoft.UI.Colors.White);
        button.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Black);
        button.MinHeight = height; button.Padding = new Thickness(16, 8, 16, 8);
        button.FontSize = 13; button.FontWeight = FontWeights.Medium;
        button.CornerRadius = new CornerRadius(8);
        button.Resources["ButtonBackgroundPointerOver"] = White(230);
        button.Resources["ButtonForegroundPointerOver"] = button.Foreground;
        button.Resources["ButtonBackgroundPressed"] = White(210);
        button.Resources["ButtonForegroundPressed"] = button.Foreground;
        button.Resources["ButtonBackgroundDisabled"] = White(24);
        button.Resources["ButtonForegroundDisabled"] = White(80);
    }

    /// <summary>
    /// Builds a three-column bar: quiet navigation buttons in the auto-width left column, a star
    /// spacer in the middle, and Continue in the right column.
    /// </summary>
    private Grid BuildBottomBar()
    {
        var bar = new Grid { Margin = new Thickness(64, 0, 64, 0), Height = 72 };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // On the Q fork screen in the Ask state the bar is returned empty, so neither back nor
        // Continue appears.
        if (qWelcome == QWelcome.Ask && QForkScreen) return bar;
        if (onboardingStep == OnboardingStep.Call && qAsked && qKeyboardReturn == null) left.Children.Add(StoryQuietButton(L10n.T("common.back"),
            () => { SetQWelcome(QWelcome.Ask); return Task.CompletedTask; }));
        if (QForkScreen) left.Children.Add(StoryQuietButton(QT("onboarding.relayQ.useKeyboard"),
            () => { SetQWelcome(QWelcome.Keyboard); return Task.CompletedTask; }));
        // Records the step being left in qKeyboardReturn before switching to keyboard, and that
        // non-null value hides the back button added on the Call step.
        if (qOnboarding && IsStoryVoice && !QBleReady) left.Children.Add(StoryQuietButton(QT("onboarding.relayQ.disconnected.useKeyboard"),
            () => { qKeyboardReturn = onboardingStep; SetQWelcome(QWelcome.Keyboard); return Task.CompletedTask; }));
        if (IsStoryVoice)
        {
            if (onboardingStep != OnboardingStep.FirstWords)
            {
                var back = StoryQuietButton(L10n.T("common.back"), () => MoveStoryAsync(-1)); back.Name = "OnboardingBack";
                left.Children.Add(back);
            }
            // Retry is offered after a story step has completed, or after an error once no request
            // is busy.
            if (storyCompleted.Contains(onboardingStep) || (storyError.Length > 0 && !storyBusy))
            {
                var retry = StoryQuietButton(L10n.T("onboarding.nav.retry"), RetryStoryAsync);
                retry.Name = "OnboardingRetry";
                left.Children.Add(retry);
            }
            // Passing true to MoveStoryAsync marks the advance as a skip rather than a normal
            // continue.
            var skip = StoryQuietButton(L10n.T("onboarding.nav.later"), () => MoveStoryAsync(1, true));
            skip.Name = "OnboardingSkip";
            left.Children.Add(skip);
        }
        else if (onboardingStep == OnboardingStep.Call && !QForkScreen && keyChosen
            && !awaitingOtherKey)
        {
            left.Children.Add(TextLink(L10n.T("onboarding.keyTest.reselect"), () =>
            {
                // Reselecting the key stops the probe and clears the chosen key, the test result
                // and the wave levels, so the key test starts over.
                StopProbe(); keyChosen = false; keyTestPassed = false;
                Array.Clear(levels); Render();
            }, new Thickness(0), White(110), false));
        }
        else if (onboardingStep == OnboardingStep.Access)
        {
            var back = StoryQuietButton(L10n.T("common.back"), () => MoveStoryAsync(-1)); back.Name = "OnboardingBack";
            left.Children.Add(back);
        }
        bar.Children.Add(left);
        // Continue is hidden on the Ending screen, which has its own enter button, and on the fork
        // screen while pairing is in progress.
        if (onboardingStep != OnboardingStep.Ending && (!QForkScreen || qWelcome != QWelcome.Pair))
        {
            var next = Button(L10n.T("common.continue") + "  →", () => MoveStoryAsync(1)); next.Name = "OnboardingContinue"; StyleLightButton(next, 34);
            // When advancing is not allowed, the button is both disabled and restyled dim,
            // replacing the light style applied just before.
            next.Background = CanAdvanceOnboarding ? White(242) : White(23);
            next.Foreground = CanAdvanceOnboarding ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 20, 20, 26)) : White(80);
            next.IsEnabled = CanAdvanceOnboarding;
            next.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(next, 2);
            bar.Children.Add(next);
        }
        return bar;
    }

    /// <summary>
    /// Wraps Button for a synchronous action and shows the text as a TextBlock with the given ink
    /// and optional underline.
    /// </summary>
    private Button TextLink(string text, Action action, Thickness margin, Brush ink, bool underline)
    {
        var b = Button(text, () => { action(); return Task.CompletedTask; });
        b.Background = White(0); b.BorderThickness = new Thickness(0);
        b.Padding = new Thickness(16, 8, 16, 8); b.MinWidth = 96; b.MinHeight = 36;
        b.HorizontalContentAlignment = HorizontalAlignment.Center;
        b.VerticalContentAlignment = VerticalAlignment.Center;
        b.Margin = margin; b.HorizontalAlignment = HorizontalAlignment.Center;
        b.VerticalAlignment = VerticalAlignment.Center;
        // A transparent 96x36 padded control is a much larger invisible target.
        b.Content = new TextBlock { Text = text, FontSize = 12.5, Foreground = ink,
            TextDecorations = underline ? Windows.UI.Text.TextDecorations.Underline : Windows.UI.Text.TextDecorations.None };
        // Hover and press keep the background transparent, so only the text stays visible.
        b.Resources["ButtonBackgroundPointerOver"] = White(0);
        b.Resources["ButtonBackgroundPressed"] = White(0);
        return b;
    }

    /// <summary>
    /// Starts polling the engine for capture state. In demo mode it only sends a non-metering probe
    /// and never starts the timer.
    /// </summary>
    private void StartProbe()
    {
        if (onboardingDemo) { _ = SetProbeAsync(true, false); return; }
        // The probeWired flag ensures the Tick handler is attached only once, so repeated starts
        // do not stack up duplicate polls.
        if (!probeWired)
        {
            probeWired = true;
            probeTimer.Tick += async (_, _) => await ProbeAsync();
        }
        // The interval is 80 ms (about 12.5 polls a second) during Q onboarding and 33 ms (about
        // 30 a second) otherwise.
        probeTimer.Interval = TimeSpan.FromMilliseconds(qOnboarding ? 80 : 33);
        if (!probeTimer.IsEnabled) probeTimer.Start();
        // Metering is requested on the Call step or once the story is ready.
        _ = SetProbeAsync(true, onboardingStep == OnboardingStep.Call || StoryReady);
    }

    private void StopProbe()
    {
        probeTimer.Stop();
        _ = SetProbeAsync(true, false);
    }

    private async Task SetProbeAsync(bool active, bool metering)
    {
        // Preview mode records each request instead of sending it.
        if (preview) { previewOnboardingProbes.Add(OnboardingProbeRequest(active, metering)); return; }
        if (engine == null) return;
        try
        {
            var reply = await engine.RequestAsync(OnboardingProbeRequest(active, metering));
            // A failed probe start replies ok=false plus its own error line; a
            // failed request means the engine connection is gone.
            if (active && metering && !Flag(reply, "ok")) ApplyOnboardingProbe(reply);
        }
        catch (Exception)
        {
            // Only a metering start reports connection loss; other failures are silent.
            if (active && metering) ReportProbeConnectionFailure();
        }
    }

    // One exchange carries both the press edge and the meter.
    private async Task<JsonObject?> SetHoldAsync(bool down)
    {
        // A failure here is returned as a synthetic reply with recording false and a retry
        // message, so callers handle it like any engine reply.
        if (onboardingDemo) return null;
        if (engine == null) return null;
        try
        {
            return await engine.RequestAsync(OnboardingProbeRequest(true, true, down));
        }
        catch (Exception) { return new JsonObject { ["recording"] = false, ["error"] = L10n.T("win.onboarding.capture.connectionHoldRetry") }; }
    }

    private async Task ProbeAsync()
    {
        // probeInFlight keeps timer ticks from overlapping while a request is still awaiting its
        // reply.
        if (probeInFlight || engine == null || closed || !onboardingActive || !keyChosen || (onboardingStep != OnboardingStep.Call && !IsStoryVoice)) return;
        probeInFlight = true;
        try
        {
            // The epoch is captured before the await so a reply started under an earlier story
            // state can be discarded afterwards.
            var probeEpoch = storyEpoch;
            var reply = await engine.RequestAsync(OnboardingProbeRequest(true, onboardingStep == OnboardingStep.Call || StoryReady));
            if (probeEpoch != storyEpoch) return;
            // Skip/Retry can race the request; never let a just-closed capture
            // repaint.
            if (closed || !onboardingActive || !keyChosen || (onboardingStep != OnboardingStep.Call && !IsStoryVoice)) return;
            ApplyOnboardingProbe(reply);
        }
        catch (Exception) { ReportProbeConnectionFailure(); }
        finally { probeInFlight = false; }
    }

    private void ApplyOnboardingProbe(JsonObject reply)
    {
        // During Q onboarding, a reply whose onboarding epoch differs from the current storyEpoch
        // is ignored.
        if (qOnboarding && Count(reply["onboarding"], "epoch") != storyEpoch) return;
        if (IsStoryVoice)
        {
            if (QReplySend)
            {
                var replyHint = Text(reply, "q_tap_hint", "");
                // Only the hints "again" and "faster" have their own text; any other value,
                // including none, maps to the generic "hint" string.
                var translationKey = replyHint is "again" or "faster" ? replyHint : "hint";
                storyHint = QT("onboarding.relayQ.send." + translationKey);
                if (qReplyHintLabel != null) qReplyHintLabel.Text = storyHint;
            }
            // A positive q_sent count completes the Reply step, persists the story and repaints.
            if (QReplySend && Count(reply, "q_sent") > 0)
            {
                qReplySent = true;
                storyCompleted.Add(OnboardingStep.Reply);
                storyLines[OnboardingStep.Reply] = QT("onboarding.relayQ.send.sent");
                PersistStoryAsync();
                Render();
            }
            ApplyStoryProbe(reply);
            return;
        }
        // In the Q welcome test, the engine can pass the key test directly; Render runs only on
        // the first pass.
        if (qOnboarding && qWelcome == QWelcome.Test && Flag(reply, "q_test_passed") && !keyTestPassed)
        {
            keyTestPassed = true;
            Render();
        }
        // The same state gate as ProbeAsync, repeated because this method is also reached from
        // SetProbeAsync.
        if (closed || !onboardingActive || !keyChosen || (onboardingStep != OnboardingStep.Call && !IsStoryVoice)) return;
        UpdateOnboardingCapture(Flag(reply, "recording"), (float)(reply["level"]?.GetValue<double>() ?? 0),
            Flag(reply, "ready"), reply["bands"] as JsonArray, Count(reply, "held_ms"), Text(reply, "error", ""));
    }

    private void ReportProbeConnectionFailure()
    {
        // Story voice shows a reopen message in the story status; the key test instead shows the
        // failure as a capture hint with recording stopped.
        if (IsStoryVoice) { storyError = L10n.T("win.onboarding.capture.connectionReopen"); RefreshStoryStatus(); return; }
        if (closed || !onboardingActive || !keyChosen || (onboardingStep != OnboardingStep.Call && !IsStoryVoice)) return;
        UpdateOnboardingCapture(false, 0, false, null, 0,
            L10n.T("win.onboarding.keyTest.connectionFailed"));
    }

    private void SetOnboardingPressedVisual(bool down)
    {
        keyHeld = down; paintHeldKey?.Invoke(down);
        if (waveDots != null) waveDots.Opacity = down ? 1 : 0;
    }

    /// <summary>
    /// Turns one probe reply into capture state. It resets on a new press, smooths the dot levels
    /// toward the reported signal, and on release decides the hint or the test result.
    /// </summary>
    private void UpdateOnboardingCapture(bool down, float rms, bool ready, JsonArray? bands,
        double heldMs, string error = "")
    {
        var wasListening = captureListening;
        // A fresh press clears the previous capture's timing, signal flag, levels and hint.
        if (down && !wasListening)
        {
            captureStartedAt = Stopwatch.GetTimestamp();
            lastWaveFrame = 0;
            microphoneCaptured = false;
            Array.Clear(levels);
            captureHint = "";
        }
        captureListening = down;
        if (qOnboarding && wasListening != down) UpdateQStage();
        // The flag stays true once any ready frame arrives during the hold.
        microphoneCaptured |= down && ready;
        // Never re-raise the held fill while a pointer release is still pending.
        SetOnboardingPressedVisual(down && !pointerReleasePending);

        // Maps RMS to 0..1 over a 40 dB window: 0 at -55 dBFS or below, 1 at -15 dBFS or above.
        // For example, rms 0.01 gives (-40+55)/40 = 0.375.
        var targetLevel = (float)Math.Clamp((20 * Math.Log10(Math.Max(rms, 0.00001)) + 55) / 40.0, 0.0, 1.0);
        liveLevel = down ? targetLevel : 0;
        var now = Stopwatch.GetTimestamp();
        // The first frame assumes 1/30 s; later frames use the real elapsed time, capped at 0.1 s
        // so a long pause cannot jump too far.
        var wall = lastWaveFrame == 0
            ? 1.0 / 30.0
            : Math.Min(0.1, (now - lastWaveFrame) / (double)Stopwatch.Frequency);
        lastWaveFrame = now;
        // Exponential smoothing with a 0.09 s time constant: a 1/30 s frame moves about 31% of the
        // way to the target, and a 0.1 s frame about 67%.
        var follow = (float)(1 - Math.Exp(-wall / 0.09));
        for (var i = 0; i < levels.Length; ++i)
        {
            // Real bands are used only when exactly six arrive. Otherwise the level is shaped so
            // middle dots are taller: i=0 and i=5 get 0.7x, i=2 gets about 0.985x.
            float value = bands is { Count: 6 } ? (float)(bands[i]?.GetValue<double>() ?? 0)
                : targetLevel * (float)(0.7 + 0.3 * Math.Cos(Math.Abs(i / 5.0 - 0.5) * Math.PI));
            // Lifts quiet values to a visible floor: input 0 gives 0.035, 0.5 gives about 0.62,
            // and 1 gives 1.
            var floorMapped = (float)Math.Min(1, 0.035 +
                Math.Min(1, Math.Pow(Math.Clamp(value, 0f, 1f), 0.88) * 1.12) * 0.965);
            levels[i] += (floorMapped - levels[i]) * follow;
        }
        DrawWave();

        if (!down && wasListening)
        {
            // If the engine reported no hold time, it is taken from the local stopwatch since the
            // press began.
            if (heldMs == 0) heldMs = (now - captureStartedAt) * 1000.0 / Stopwatch.Frequency;
            if (error.Length > 0) captureHint = error;
            else if (qOnboarding) captureHint = "";
            else if (heldMs < 500) captureHint = L10n.F("onboarding.capture.holdLonger", KeyFace(Text(Config, "trigger_key", "")).face);
            else if (!microphoneCaptured) captureHint = L10n.T("win.onboarding.keyTest.noSignal");
            else if (!keyTestPassed)
            {
                keyTestPassed = true;
                Render();
            }
        }
        else if (error.Length > 0)
            captureHint = error;
        if (captureHintLabel != null) captureHintLabel.Text = captureHint;
    }

    /// <summary>
    /// Each dot's spindle height runs from 8 at level 0 to 36 at level 1. Only as many dots as both
    /// the panel and levels hold are drawn.
    /// </summary>
    private void DrawWave()
    {
        if (waveDots == null) return;
        for (var i = 0; i < waveDots.Children.Count && i < levels.Length; ++i)
            if (waveDots.Children[i] is Microsoft.UI.Xaml.Shapes.Path dot) ShapeSpindle(dot, 8 + levels[i] * 28);
    }
}
