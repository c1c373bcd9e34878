/*
 * Connects the onboarding key test to the engine and draws its feedback, and builds the bottom
 * action bar and the profile editor. StartProbe wires probeTimer so each tick runs ProbeAsync.
 * ProbeAsync, SetProbeAsync and SetHoldAsync all send OnboardingProbeRequest, and replies pass
 * through ApplyOnboardingProbe either to the story handler or to UpdateOnboardingCapture. That
 * method eases the shared levels array, redraws the wave through DrawWave, and on release decides
 * whether keyTestPassed is set. The checks on closed, onboardingActive, keyChosen and
 * onboardingStep are repeated after each await because the user can leave the step while a request
 * is pending.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using Windows.UI.Text;
namespace Relay.Settings;

// Onboarding surface: bottom bar, key-test probe and wave meter, profile card
// and the voice-story state helpers.
public partial class MainWindow
{
    // Styles a light-ink onboarding action to the same visual family as the orange setup action.
    void StyleLightButton(global::Microsoft.UI.Xaml.Controls.Button button, double height)
    {
        button.Background = new SolidColorBrush(Microsoft.UI.Colors.White);
        button.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Black);
        button.MinHeight = height;
        button.Padding = new Thickness(16, 8, 16, 8);
        button.FontSize = 13;
        button.FontWeight = Microsoft.UI.Text.FontWeights.Medium;
        button.CornerRadius = new CornerRadius(8);
        // The hover and pressed foregrounds take the black brush set just above. A caller that
        // later replaces Foreground, as the Continue button does, still gets black text on hover
        // and press.
        button.Resources["ButtonBackgroundPointerOver"] = White(230);
        button.Resources["ButtonForegroundPointerOver"] = button.Foreground;
        button.Resources["ButtonBackgroundPressed"] = White(210);
        button.Resources["ButtonForegroundPressed"] = button.Foreground;
        button.Resources["ButtonBackgroundDisabled"] = White(24);
        button.Resources["ButtonForegroundDisabled"] = White(80);
    }

    // Bottom actions: Back/Retry/Later on the voice steps, key reselection on the key test, Continue on the right.
    Grid BuildBottomBar()
    {
        var grid = new Grid { Margin = new Thickness(64, 0, 64, 0), Height = 72 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        if (IsStoryVoice)
        {
            if (onboardingStep != OnboardingStep.FirstWords)
            {
                var back = StoryQuietButton(L10n.T("common.back"), () => MoveStoryAsync(-1, false));
                back.Name = "OnboardingBack";
                left.Children.Add(back);
            }
            // Retry is added only for steps already in storyCompleted. Later is added on every
            // voice step and moves forward with the skip argument true, unlike Continue.
            if (storyCompleted.Contains(onboardingStep))
            {
                var retry = StoryQuietButton(L10n.T("onboarding.nav.retry"), RetryStoryAsync);
                retry.Name = "OnboardingRetry"; left.Children.Add(retry);
            }
            var skip = StoryQuietButton(L10n.T("onboarding.nav.later"), () => MoveStoryAsync(1, true));
            skip.Name = "OnboardingSkip"; left.Children.Add(skip);
        }
        else if (onboardingStep == OnboardingStep.KeyTest && keyChosen && !awaitingOtherKey)
        {
            // Reselect goes back to choosing a key. Polling stops, the chosen key and the pass
            // flag are cleared, and the levels are zeroed so the next hold starts from a flat
            // wave; Render then rebuilds the screen.
            left.Children.Add(TextLink(L10n.T("onboarding.keyTest.reselect"), () => {
                StopProbe();
                keyChosen = false;
                keyTestPassed = false;
                Array.Clear(levels);
                Render();
            }, new Thickness(0), White(110), false));
        }
        else if (onboardingStep == OnboardingStep.Access)
        {
            var back = StoryQuietButton(L10n.T("common.back"), () => MoveStoryAsync(-1, false));
            back.Name = "OnboardingBack"; left.Children.Add(back);
        }
        grid.Children.Add(left);
        if (onboardingStep != OnboardingStep.Ending)
        {
            // The ending screen gets no Continue action.
            var proceed = Button(L10n.T("common.continue") + "  \u2192", () => MoveStoryAsync(1, false));
            proceed.Name = "OnboardingContinue";
            StyleLightButton(proceed, 34);
            // These assignments run after StyleLightButton, so they override its white and black.
            // When CanAdvanceOnboarding is false the button is also disabled, so the style's
            // disabled resources apply.
            proceed.Background = CanAdvanceOnboarding ? White(242) : White(23);
            proceed.Foreground = CanAdvanceOnboarding ? new SolidColorBrush(
                Windows.UI.Color.FromArgb(255, 20, 20, 26)) : White(80);
            proceed.IsEnabled = CanAdvanceOnboarding;
            proceed.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(proceed, 2);
            grid.Children.Add(proceed);
        }
        return grid;
    }

    // Borderless text button in the given ink, optionally underlined.
    Button TextLink(string text, Action action, Thickness margin, Brush ink, bool underline)
    {
        // Button takes a Task-returning callback, so the plain Action is wrapped and reports
        // completion at once.
        var link = Button(text, () => { action(); return Task.CompletedTask; });
        link.Background = White(0);
        link.BorderThickness = new Thickness(0);
        link.Padding = new Thickness(16, 8, 16, 8);
        link.MinWidth = 96;
        link.MinHeight = 36;
        link.HorizontalContentAlignment = HorizontalAlignment.Center;
        link.VerticalContentAlignment = VerticalAlignment.Center;
        link.Margin = margin;
        link.HorizontalAlignment = HorizontalAlignment.Center;
        link.VerticalAlignment = VerticalAlignment.Center;
        // Content is replaced with a TextBlock so the text can carry an underline and its own ink.
        link.Content = new TextBlock { Text = text, FontSize = 12.5, Foreground = ink,
            TextDecorations = underline ? TextDecorations.Underline : TextDecorations.None };
        link.Resources["ButtonBackgroundPointerOver"] = White(0);
        link.Resources["ButtonBackgroundPressed"] = White(0);
        return link;
    }

    void StartProbe()
    {
        if (onboardingDemo)
        {
            // Demo mode: activate the probe once without metering or polling.
            SetProbeAsync(true, false);
            return;
        }
        // probeWired guards the Tick subscription, so calling StartProbe on every rebuild adds the
        // handler once. The timer is started only when it is stopped.
        if (!probeWired)
        {
            probeWired = true;
            probeTimer.Tick += async (_, _) => await ProbeAsync();
        }
        if (!probeTimer.IsEnabled) probeTimer.Start();
        SetProbeAsync(true, onboardingStep == OnboardingStep.KeyTest || StoryReady);
    }

    void StopProbe()
    {
        // Stopping the timer ends polling. The request that follows keeps the probe active but
        // turns metering off.
        probeTimer.Stop();
        SetProbeAsync(true, false);
    }

    async Task SetProbeAsync(bool active, bool metering)
    {
        if (preview)
        {
            previewOnboardingProbes.Add(OnboardingProbeRequest(active, metering));
            return;
        }
        if (engine == null) return;
        try
        {
            var reply = await engine.RequestAsync(OnboardingProbeRequest(active, metering));
            // Only a metering activation looks at the reply, and it is applied only when its ok
            // flag is not set, so its error or state reaches the display. A thrown request is
            // reported the same way as a failed poll.
            if (active && metering && !Flag(reply, "ok"))
                ApplyOnboardingProbe(reply);
        }
        catch (Exception)
        {
            if (active && metering) ReportProbeConnectionFailure();
        }
    }

    // Sends the key hold state to the engine; a failed request reports "not recording" with a retry hint.
    async Task<JsonObject?> SetHoldAsync(bool down)
    {
        // Null tells the caller there is no reply to apply. A thrown request becomes a reply with
        // recording false and a localized error, which ApplyOnboardingProbe turns into a release
        // showing that hint.
        if (onboardingDemo) return null;
        if (engine == null) return null;
        try { return await engine.RequestAsync(OnboardingProbeRequest(true, true, down)); }
        catch (Exception) { return new JsonObject { ["recording"] = false, ["error"] = L10n.T("win.onboarding.capture.connectionHoldRetry") }; }
    }

    async Task ProbeAsync()
    {
        // Polls only while the key test or a voice step is current.
        if (probeInFlight || engine == null || closed || !onboardingActive ||
            !keyChosen || (onboardingStep != OnboardingStep.KeyTest && !IsStoryVoice)) return;
        // probeInFlight is checked in the guard above and cleared in finally. It keeps timer ticks
        // from overlapping while a request is awaited, including when the request throws.
        probeInFlight = true;
        try
        {
            var epoch = storyEpoch;
            var reply = await engine.RequestAsync(OnboardingProbeRequest(
                true, onboardingStep == OnboardingStep.KeyTest || StoryReady));
            // A story change landed while awaiting: this reply is stale and is discarded.
            if (epoch != storyEpoch) return;
            if (closed || !onboardingActive || !keyChosen ||
                (onboardingStep != OnboardingStep.KeyTest && !IsStoryVoice)) return;
            ApplyOnboardingProbe(reply);
        }
        catch (Exception) { ReportProbeConnectionFailure(); }
        finally { probeInFlight = false; }
    }

    void ApplyOnboardingProbe(JsonObject reply)
    {
        // Voice steps hand the whole reply to ApplyStoryProbe. The key test reads recording,
        // level, ready, bands, held_ms and error, and level falls back to 0 when absent.
        if (IsStoryVoice) { ApplyStoryProbe(reply); return; }
        // Replies arriving after the key test was closed, reset or left are ignored.
        if (closed || !onboardingActive || !keyChosen ||
            (onboardingStep != OnboardingStep.KeyTest && !IsStoryVoice)) return;
        UpdateOnboardingCapture(
            Flag(reply, "recording"), (float)(reply["level"]?.GetValue<double>() ?? 0),
            Flag(reply, "ready"), reply["bands"] as JsonArray,
            Count(reply, "held_ms"), Text(reply, "error", ""));
    }

    void ReportProbeConnectionFailure()
    {
        // On a voice step the failure becomes storyError. On the key test it is fed in as a
        // release with no signal and an error, so the cap is drawn released and the error becomes
        // the hint.
        if (IsStoryVoice)
        {
            storyError = L10n.T("win.onboarding.capture.connectionReopen");
            RefreshStoryStatus(false, false);
            return;
        }
        if (closed || !onboardingActive || !keyChosen ||
            (onboardingStep != OnboardingStep.KeyTest && !IsStoryVoice)) return;
        UpdateOnboardingCapture(false, 0f, false, null, 0, L10n.T("win.onboarding.keyTest.connectionFailed"));
    }

    void SetOnboardingPressedVisual(bool down)
    {
        keyHeld = down;
        paintHeldKey?.Invoke(down);
        if (waveDots != null) waveDots.Opacity = down ? 1 : 0;
    }

    void UpdateOnboardingCapture(bool down, float rms, bool ready,
        JsonArray? bands, double heldMs, string error = "")
    {
        // captureListening holds the previous down state. Up-to-down resets the attempt;
        // down-to-up runs the pass check below.
        var wasDown = captureListening;
        if (down && !wasDown)
        {
            // Every new hold starts a fresh attempt.
            captureStartedAt = Stopwatch.GetTimestamp();
            lastWaveFrame = 0;
            microphoneCaptured = false;
            Array.Clear(levels);
            captureHint = "";
        }
        captureListening = down;
        // microphoneCaptured is sticky within one hold: any reply with ready while held sets it,
        // and only a new hold clears it.
        microphoneCaptured |= down && ready;
        // While a pointer release is still awaiting the engine, the cap stays drawn up even if a
        // reply says down.
        SetOnboardingPressedVisual(down && !pointerReleasePending);
        // Map -55..-15 dBFS onto 0..1.
        var target = (float)Math.Clamp((20 * Math.Log10(Math.Max(rms, 1e-5)) + 55) / 40, 0, 1);
        // The live level follows the raw envelope only while the key is held.
        liveLevel = down ? target : 0f;
        // Frame-rate-independent easing of the band levels.
        var now = Stopwatch.GetTimestamp();
        // dt is the seconds since the previous reply: 1/30 on the first frame, capped at 0.1 so a
        // long gap cannot jump. ease = 1 - e^(-dt/0.09) gives about 0.31 at 1/30 s and 0.67 at 0.1
        // s.
        var dt = lastWaveFrame == 0 ? 1.0 / 30 : Math.Min(0.100, (double)(now - lastWaveFrame) / Stopwatch.Frequency);
        lastWaveFrame = now;
        var ease = (float)(1 - Math.Exp(-dt / 0.09));
        // Without six bands, each bar is target × (0.7 + 0.3·cos(|i/5 − 0.5|·π)). Bar 0 gets 0.7
        // of the target and bar 2 about 0.985.
        for (var index = 0; index < levels.Length; index++)
        {
            // Use the engine's six bands when present, otherwise shape the overall level.
            var raw = bands != null && bands.Count == 6
                ? (float)(bands[index]?.GetValue<double>() ?? 0)
                : target * (float)(0.7 + 0.3 * Math.Cos(Math.Abs(index / 5.0 - 0.5) * Math.PI));
            // A small floor keeps every bar visible; the curve lifts quieter input.
            var response = (float)Math.Min(1.0,
                0.035 + Math.Min(1.0, Math.Pow(Math.Clamp(raw, 0f, 1f), 0.88) * 1.12) * 0.965);
            // response maps raw 0 to 0.035, 0.5 to about 0.62, and 1 to 1. Each bar moves the
            // fraction ease toward it: with ease 0.31, a bar at 0 heading for 0.62 lands near
            // 0.19.
            levels[index] += (response - levels[index]) * ease;
        }
        DrawWave();
        if (!down && wasDown)
        {
            // On release: the test passes when the hold lasted at least 500 ms and the microphone delivered signal.
            if (heldMs == 0) heldMs = (now - captureStartedAt) * 1000d / Stopwatch.Frequency;
            // One hint is kept, in this order: engine error, a hold under 500 ms naming the
            // current trigger key, then no microphone signal. Render runs only when keyTestPassed
            // flips to true.
            if (error.Length > 0) captureHint = error;
            else if (heldMs < 500)
                captureHint = L10n.F("onboarding.capture.holdLonger", KeyFace(Text(Config, "trigger_key")).Item2);
            else if (!microphoneCaptured)
                captureHint = L10n.T("win.onboarding.keyTest.noSignal");
            else if (!keyTestPassed)
            {
                keyTestPassed = true;
                Render();
            }
        }
        else if (error.Length > 0) captureHint = error;
        if (captureHintLabel != null) captureHintLabel.Text = captureHint;
    }

    void DrawWave()
    {
        if (waveDots == null) return;
        for (var index = 0; index < waveDots.Children.Count && index < levels.Length; index++)
        {
            // A dot's size runs from 8 px at level 0 to 36 px at level 1. The 0.035 floor gives
            // about 9 px.
            if (waveDots.Children[index] is Microsoft.UI.Xaml.Shapes.Path dot) ShapeSpindle(dot, 8 + levels[index] * 28);
        }
    }

    // Profile editor: Save/Cancel appear only here, never on the card itself.
    FrameworkElement BuildOnboardingProfileEditor()
    {
        var fields = new StackPanel { Spacing = 8 };
        // Name and About fields; edits stay in the draft values until Save.
        ProfileField(fields, "profile.field.name", "OnboardingProfileName", profileDraftName, 80, text => profileDraftName = text);
        // The name is limited to 80 characters and the about text to 1500.
        ProfileField(fields, "profile.field.about", "OnboardingProfileOccupation", profileDraftOccupation, 1500, text => profileDraftOccupation = text);
        // Cancel on the left, Save on the right.
        var actions = new Grid();
        var cancel = StoryQuietButton(L10n.T("common.cancel"), () => { profileEditing = false; Render(); return Task.CompletedTask; });
        cancel.Name = "OnboardingCancelProfile";
        cancel.HorizontalAlignment = HorizontalAlignment.Left;
        cancel.Padding = new Thickness(0, 8, 0, 8);
        cancel.Foreground = White(158);
        cancel.FontSize = 13;
        var save = Button(L10n.T("common.save"), SaveProfile);
        save.Name = "OnboardingSaveProfile";
        save.HorizontalAlignment = HorizontalAlignment.Right;
        StyleLightButton(save, 32);
        save.CornerRadius = new CornerRadius(4);
        // Both buttons share the grid's single cell and are kept apart by their left and right
        // alignment.
        actions.Children.Add(cancel);
        actions.Children.Add(save);
        fields.Children.Add(actions);
        return new Border
        {
            Name = "OnboardingProfileEditor", MaxWidth = 348, HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(14),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 23, 23, 29)),
            BorderBrush = White(36), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Child = fields
        };
    }
    static readonly object StoryAbort = new();
}
