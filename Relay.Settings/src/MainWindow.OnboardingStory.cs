/*
 * Builds the pieces of the onboarding story inside the main window: recording the chosen reply
 * tone, saving the first-run profile, and drawing the mock windows, persona labels, bubbles, input
 * fields, quiet buttons and disclosures on the dark scene canvas. Tone picks and the access
 * stage's vision toggle write into shared story state (storyContext, storyLines, storyCompleted,
 * storyHint) and then call Render. While work runs, SetStoryThinking freezes a six-value envelope
 * from the recent level history and starts a timer. Each timer tick sweeps a highlight across the
 * wave dots and raises a still-working status once after eight seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Relay.Settings;

public partial class MainWindow
{
    /// <summary>
    /// Reads the sample reply for this kind from StoryResult and records it, the tone preset and
    /// the kind in storyContext, then updates the Reply step and persists.
    /// </summary>
    private async Task PickStoryToneAsync(string kind)
    {
        var chat = Text(StoryResult, kind, "");
        // An empty sample, or a tone_kind already stored, returns with nothing changed, so only
        // the first pick counts and repeated clicks are ignored.
        if (chat.Length == 0 || Ctx("tone_kind", "").Length > 0) return;
        storyContext["chat"] = chat;
        // The preset choice is both the guided-setup signal and the adaptation
        // target. A user can fully overwrite it later; this is the initial read.
        storyContext["tone"] = Onb("tone.style." + kind, "");
        storyContext["tone_kind"] = kind;
        // With QReplySend on, the Reply step is removed from the completed set so it stays open
        // with the send prompt. Otherwise it is marked completed and shows the saved-tone line.
        if (QReplySend)
        {
            storyHint = QT("onboarding.relayQ.send.hint");
            storyCompleted.Remove(OnboardingStep.Reply);
            storyLines[OnboardingStep.Reply] = QT("onboarding.relayQ.send.open");
        }
        else
        {
            storyCompleted.Add(OnboardingStep.Reply);
            storyLines[OnboardingStep.Reply] = Onb("tone.savedLine", "");
        }
        // Persisting and rendering run only after every context and step field above is set, so
        // both see the same finished state.
        await PersistStoryAsync();
        Render();
    }

    /// <summary>
    /// Sends one onboarding_profile request built from storyContext. style is the "tone" value
    /// stored by PickStoryToneAsync, so it is an empty string if no tone was picked.
    /// </summary>
    private async Task SaveFirstRunProfileAsync()
    {
        // Previews, demos, replays and already onboarded configurations never
        // write the first-run profile.
        if (preview || onboardingDemo || onboardingReplayAccount.Length > 0 || Flag(Config, "onboarded")) return;
        var ack = await engine.RequestAsync(new JsonObject {
            ["action"] = "onboarding_profile", ["replay"] = false,
            ["name"] = Ctx("name", ""), ["occupation"] = Ctx("occupation", ""),
            ["style"] = Ctx("tone", "")
        });
        // A reply without ok throws, using the engine's error text when present and the localized
        // save-failed text otherwise, so the caller must handle the exception.
        if (!Flag(ack, "ok")) throw new InvalidOperationException(Text(ack, "error", L10n.T("win.onboarding.profile.saveFailed")));
    }

    /// <summary>
    /// opacity is the alpha given to White, and line height is 1.5 times the font size, for example
    /// 14 gives 21.
    /// </summary>
    private TextBlock StoryText(string text, double size = 14, byte opacity = 230) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = White(opacity),
        TextWrapping = TextWrapping.Wrap,
        LineHeight = size * 1.5
    };

    /// <summary>
    /// Returns a new brush on every access, so each element gets its own instance.
    /// </summary>
    private static SolidColorBrush StoryWindowBrush => new(Windows.UI.Color.FromArgb(255, 14, 14, 18));

    /// <summary>
    /// Stacks a titlebar, a 1-pixel divider and the caller's content inside a rounded dark border.
    /// active chooses border alpha 61 over 36, and an empty title falls back to the localized email
    /// preset name.
    /// </summary>
    private Border StoryWindow(string title, UIElement content, bool active = true, bool contactIcon = false)
    {
        // Title badge is R; a sender tile uses a person mark. The caption buttons are decorative.
        var grid = new Grid
        {
            Name = "OnboardingWindowTitlebar",
            Height = 36,
            Padding = new Thickness(12, 0, 8, 0)
        };
        // The three columns are badge (auto), title (fills the rest) and caption glyphs (auto), so
        // a long title never pushes the glyphs out of view.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // contactIcon swaps the "R" letter for the person glyph from RelaySymbolGlyph, with a
        // fixed glyph as fallback.
        FrameworkElement mark = contactIcon
            ? new FontIcon
            {
                Name = "OnboardingPartnerTitleIcon",
                Glyph = RelaySymbolGlyph("person", "\uE945"),
                FontSize = 11,
                Foreground = White(255),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
            : new TextBlock
            {
                Text = "R",
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = White(255),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        var avatar = new Border
        {
            Width = 16,
            Height = 16,
            CornerRadius = new CornerRadius(3),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 37, 84, 194)),
            Child = mark
        };
        grid.Children.Add(avatar);
        var label = new TextBlock
        {
            Text = title.Length > 0 ? title : L10n.T("scene.preset.email.name"),
            FontSize = 11.5,
            Foreground = White(165),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);
        // IsHitTestVisible false lets pointer input pass through the caption glyphs.
        var controls = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        foreach (var glyph in new[] { "\uE921", "\uE922", "\uE8BB" })
            controls.Children.Add(new Border
            {
                Width = 28,
                Height = 28,
                Child = new FontIcon
                {
                    Glyph = glyph,
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 10,
                    Foreground = White(90),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            });
        Grid.SetColumn(controls, 2);
        grid.Children.Add(controls);
        return new Border
        {
            Background = StoryWindowBrush,
            BorderBrush = White(active ? (byte)61 : (byte)36),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = new StackPanel { Children = { grid, new Border { Height = 1, Background = White(20) }, content } }
        };
    }

    /// <summary>
    /// Side "a" gets a blue tile and any other side an orange one. The tile shows the first
    /// character of name, or "?" when name is empty.
    /// </summary>
    private StackPanel StoryPersonaLabel(string side, string name, string description)
    {
        var avatar = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(4),
            Background = new SolidColorBrush(side == "a"
                ? Windows.UI.Color.FromArgb(255, 38, 69, 217)
                : Windows.UI.Color.FromArgb(255, 184, 92, 48)),
            Child = new TextBlock
            {
                Text = name.Length > 0 ? name[..1] : "?",
                FontSize = 11,
                Foreground = White(255),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(new TextBlock { Text = name, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = White(235) });
        text.Children.Add(StoryText(description, 11, 155));
        // The side is part of the element name, so the two persona labels get different names.
        return new StackPanel
        {
            Name = "OnboardingPersona_" + side,
            Orientation = Orientation.Horizontal,
            Spacing = 9,
            Children = { avatar, text }
        };
    }

    /// <summary>
    /// Same blue as the side "a" persona tile.
    /// </summary>
    private static SolidColorBrush StoryAccent => new(Windows.UI.Color.FromArgb(255, 38, 69, 217));
    /// <summary>
    /// Seconds since thinking began, from Stopwatch ticks: a gap of 3 × Frequency ticks gives 3.0.
    /// </summary>
    private double StoryThinkingElapsed => (double)(Stopwatch.GetTimestamp() - storyThinkingSince) / Stopwatch.Frequency;

    /// <summary>
    /// Both turning on and turning off clear the still-working flag, so each thinking session can
    /// raise that status once.
    /// </summary>
    private void SetStoryThinking(bool on)
    {
        storyStillWorking = false;
        if (!on) { storyThinkingTimer.Stop(); return; }
        storyFrozenEnvelope = FreezeStoryEnvelope();
        storyThinkingSince = Stopwatch.GetTimestamp();
        // The Tick handler is attached only the first time, so repeated starts do not stack
        // handlers that would animate several times per tick.
        if (!storyThinkingWired)
        {
            storyThinkingWired = true;
            storyThinkingTimer.Tick += (_, _) => AnimateStoryThinking();
        }
        storyThinkingTimer.Start();
    }

    /// <summary>
    /// Fewer than four level samples gives the fallback envelope. Otherwise the history is split
    /// into six buckets and each keeps its peak.
    /// </summary>
    private float[] FreezeStoryEnvelope()
    {
        var count = storyLevelHistory.Count;
        if (count < 4) return StoryFallbackEnvelope;
        var frozen = new float[6];
        for (var i = 0; i < frozen.Length; i++)
        {
            // Bucket bounds for count 9 are [0,1), [1,3), [3,4), [4,6), [6,7), [7,9). The start+1
            // floor keeps every bucket at least one sample wide, and the cap at count keeps it
            // inside the list.
            var start = count * i / frozen.Length;
            var end = Math.Min(count, Math.Max(start + 1, count * (i + 1) / frozen.Length));
            var peak = 0f;
            for (var j = start; j < end; j++) peak = Math.Max(peak, storyLevelHistory[j]);
            // Peaks are clamped to 0–1 and raised to at least 0.22, so silent stretches still draw
            // a visible dot: 0.05 becomes 0.22 and 1.4 becomes 1.
            frozen[i] = Math.Max(0.22f, Math.Clamp(peak, 0f, 1f));
        }
        return frozen;
    }

    private void AnimateStoryThinking()
    {
        // The timer stops itself once the story is no longer busy or onboarding has ended.
        if (!storyBusy || !onboardingActive) { storyThinkingTimer.Stop(); return; }
        var t = StoryThinkingElapsed;
        // After eight seconds with no error, the status is refreshed once, and the flag prevents
        // repeats on later ticks.
        if (!storyStillWorking && t >= 8 && storyError.Length == 0)
        {
            storyStillWorking = true;
            RefreshStoryStatus(false, true);
        }
        DrawFrozenWave(t);
    }

    /// <summary>
    /// Skips drawing when the dot panel is absent. An envelope that is not six long is replaced by
    /// the fallback.
    /// </summary>
    private void DrawFrozenWave(double t)
    {
        if (waveDots is null) return;
        var envelope = storyFrozenEnvelope.Length == 6 ? storyFrozenEnvelope : StoryFallbackEnvelope;
        // Over each 1.3-second cycle the highlight moves from -0.5 to 6.5. At t = 0.65 it sits at
        // 3.0, so dot 3 is fully bright, dots 2 and 4 get near ≈ 0.17 (opacity ≈ 0.40), and the
        // rest stay at 0.28.
        var position = t % 1.3 / 1.3 * (envelope.Length + 1) - 0.5;
        for (var i = 0; i < waveDots.Children.Count && i < envelope.Length; i++)
        {
            // Children that are not Path elements are skipped, without shifting the index match
            // with the envelope.
            if (waveDots.Children[i] is not Path dot) continue;
            var near = Math.Max(0, 1 - Math.Abs(i - position) / 1.2);
            // The size given to ShapeSpindle runs from 8 + 28 × 0.22 ≈ 14.2 up to 36.
            ShapeSpindle(dot, 8f + 28f * envelope[i]);
            dot.Opacity = 0.28 + 0.72 * near;
        }
    }

    /// <summary>
    /// Outgoing bubbles sit on the right in the accent color and are capped at 320 wide. Incoming
    /// bubbles sit on the left, translucent, capped at 300.
    /// </summary>
    private Border StoryBubble(string body, bool outgoing = false)
    {
        // Same messaging shape as the real conversation app, so teaching uses
        // the user's actual mental model instead of a marketing approximation.
        return new Border
        {
            Child = StoryText(body, 12.5, 235),
            Padding = new Thickness(11, 7, 11, 7),
            CornerRadius = new CornerRadius(8),
            MaxWidth = outgoing ? 320 : 300,
            HorizontalAlignment = outgoing ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Background = outgoing ? StoryAccent : White(26)
        };
    }

    private static void StoryInputSkin(TextBox box)
    {
        // A guided setup field should be visible as a field before the mouse
        // crosses it: same material in control and focus states. Native white
        // controls read as foreign stickers on the dark scene canvas.
        box.FontSize = 12.5;
        box.Foreground = White(235);
        box.Background = White(9);
        box.BorderBrush = White(36);
        box.BorderThickness = new Thickness(1);
        box.CornerRadius = new CornerRadius(8);
        box.Padding = new Thickness(10, 8, 10, 8);
        // These resource overrides cover the pointer-over and focused states, which the direct
        // Background and BorderBrush set above do not reach.
        box.Resources["TextControlBackground"] = White(9);
        box.Resources["TextControlBackgroundPointerOver"] = White(15);
        box.Resources["TextControlBackgroundFocused"] = White(15);
        box.Resources["TextControlBorderBrushFocused"] = White(115);
        box.Resources["TextControlForegroundFocused"] = White(235);
    }
}
