// Code moved out of the build from src/MainWindow.9.2.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{
    /// <summary>Applies one model reply to the current story step.</summary>
    private void ApplyStoryEnvelope(string raw)
    {
        // The local ASR captured silence/noise: nothing for the model to rewrite.
        if (raw.Contains("[NO_SPEECH]"))
        {
            // Turns one model reply into onboarding story state: it catches no-speech, parses the
            // JSON, splices edits back into the selected text, stores artifacts per step, merges
            // fields into `storyContext`, counts turns and marks steps complete before persisting.
            // The other methods handle tone picking, saving the first-run profile, and the dark
            // story views. They also run the thinking animation, which a `DispatcherTimer`-style
            // `storyThinkingTimer` drives by redrawing a frozen envelope of captured levels
            // through `waveDots`.
            storyError = Onb("capture.noSpeech");
            return;
        }
        // Parse the outermost JSON object out of the raw reply.
        JsonObject reply = null;
        try
        {
            // Slices from the first '{' to the last '}' so any prose around the object is ignored.
            // For example, `ok {"a":1} done` becomes `{"a":1}`. A parse error is swallowed and
            // leaves `reply` null.
            int begin = raw.IndexOf('{'), end = raw.LastIndexOf('}');
            if (begin >= 0 && end > begin)
                reply = JsonNode.Parse(raw[begin..(end + 1)]) as JsonObject;
        }
        catch { }
        // The model can also report silence through its `move` field.
        if (Text(reply, "move", "") == "no_speech")
        {
            storyError = Onb("capture.noSpeech");
            return;
        }
        JsonObject artifacts = reply?["artifacts"] as JsonObject;
        // Also covers a reply that failed to parse, because `reply?[...]` yields null.
        if (artifacts is null)
        {
            // The model answered but without artifacts: treat it like other capture failures.
            StoryFailure(Onb("capture.parseFailed"));
            return;
        }
        // A usable reply clears any earlier error.
        storyError = "";
        // Edit phase refines the clone holding the user's selected text, not the seed.
        if (onboardingStep == OnboardingStep.Edit)
        {
            string edited = Text(artifacts, "rewritten");
            if (edited.Length > 0)
            {
                // The splice base is the stored edit source, else the step's previous rewritten
                // result, else the seed.
                string source = storyEditSource.Length > 0 ? storyEditSource : Text(StoryResult, "rewritten", StorySeed);
                // The range must fit inside the source. For example, source "Hello world", start
                // 6, length 5 and edit "there" give "Hello there".
                if (storySelectionStart >= 0 && storySelectionLength > 0 && storySelectionStart + storySelectionLength <= source.Length)
                    // Keep the selected window and put the refined copy back in place.
                    artifacts["rewritten"] = source.Substring(0, storySelectionStart) + edited
                                             + source.Substring(storySelectionStart + storySelectionLength);
                // An empty or stale selection is a whole-text edit: rewritten stays as the model returned it.
            }
        }
        // Replaces any earlier result for this step with an independent copy.
        storyResults[onboardingStep] = (JsonObject)artifacts.DeepClone();
        // Once the reply step produced a casual version, remember what was heard as the reply source.
        if (onboardingStep == OnboardingStep.Reply && Text(artifacts, "casual").Length > 0)
        {
            // Stored only when both the casual version and the heard text are non-empty.
            string heard = Text(reply, "heard").Trim();
            if (heard.Length > 0)
                storyContext["reply_source"] = heard;
        }
        string say = Text(reply, "say");
        // An empty `say` keeps the step's previous line, but the history entry below is still
        // added.
        if (say.Length > 0)
            storyLines[onboardingStep] = say;
        storyHistory.Add("用户：" + Text(reply, "heard") + "\nRelay：" + say);
        // Counting starts from 0, so the first turn stores 1.
        storyTurns[onboardingStep] = storyTurns.GetValueOrDefault(onboardingStep) + 1;
        // Only non-empty values are copied, so an empty artifact never clears a value that is
        // already remembered.
        foreach (string key in new[] { "name", "occupation", "language", "contact_name", "reply_incoming", "reply_hint", "edit_seed", "email", "email_subject", "reply_title", "edit_title" })
        {
            string value = Text(artifacts, key);
            if (value.Length > 0)
                storyContext[key] = value;
        }
        // Needs at least two contacts. Only the first two are used.
        if (artifacts["contacts"] is JsonArray people && people.Count >= 2)
        {
            storyContext["a_name"] = Text(people[0], "name");
            storyContext["a_desc"] = Text(people[0], "desc");
            storyContext["b_name"] = Text(people[1], "name");
            storyContext["b_desc"] = Text(people[1], "desc");
        }
        // The email the tone tasted reaches compose as its subject.
        string emailSubject = Text(artifacts, "subject");
        if (emailSubject.Length > 0)
            storyContext["email_subject"] = emailSubject;
        // Steps not listed here are never productive, so only the turn cap below completes them.
        bool productive = onboardingStep switch
        {
            OnboardingStep.FirstWords => Ctx("name").Length > 0 || Ctx("occupation").Length > 0,
            OnboardingStep.Edit => Text(artifacts, "rewritten").Length > 0,
            OnboardingStep.Partner => Text(artifacts, "to_a").Length > 0 || Text(artifacts, "to_b").Length > 0,
            _ => false,
        };
        // `&&` binds tighter than `||`. A step completes when it is productive and the move is
        // "advance", or once its turns reach 3 for FirstWords or 4 for any other step, whatever
        // the output.
        if (productive && Text(reply, "move") == "advance" || storyTurns[onboardingStep] >= (onboardingStep == OnboardingStep.FirstWords ? 3 : 4))
            storyCompleted.Add(onboardingStep);
        // The persist task is discarded, so this method returns before saving finishes.
        _ = PersistStoryAsync();
    }

    /// <summary>Tasting the email is keeping it: it becomes the reply clone.</summary>
    private async Task PickStoryToneAsync(string kind)
    {
        string tasted = Text(StoryResult, kind);
        // Only the first pick counts. Once `tone_kind` is set, later picks return at once.
        if (tasted.Length == 0 || Ctx("tone_kind").Length > 0) return;
        storyContext["chat"] = tasted;
        storyContext["tone"] = Onb("tone.style." + kind);
        storyContext["tone_kind"] = kind;
        // Picking a tone completes the Reply step directly, without the turn rules in
        // `ApplyStoryEnvelope`.
        storyCompleted.Add(OnboardingStep.Reply);
        storyLines[OnboardingStep.Reply] = Onb("tone.savedLine");
        await PersistStoryAsync();
        Render();
    }

    /// <summary>The final CTA saves the name and remembered style before the demo exits. Preview stays inert.</summary>
    private async Task SaveFirstRunProfileAsync()
    {
        // Nothing is sent in preview, in the demo, in a replay or once the config is onboarded.
        // `engine` is used only past this guard.
        if (preview || onboardingDemo || onboardingReplayAccount.Length > 0 || Flag(Config, "onboarded"))
            return;
        JsonObject profile = await engine.RequestAsync(new JsonObject
        {
            ["action"] = "onboarding_profile",
            ["replay"] = false,
            ["name"] = Ctx("name"),
            ["occupation"] = Ctx("occupation"),
            ["style"] = Ctx("tone"),
        });
        if (!Flag(profile, "ok"))
            throw new InvalidOperationException(Text(profile, "error", L10n.T("win.onboarding.profile.saveFailed")));
    }

    /// <summary>
    /// The line height is 1.5 times the font size, so 14 gives 21.
    /// </summary>
    private TextBlock StoryText(string text, double size = 14, byte opacity = 230) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = White(opacity),
        TextWrapping = TextWrapping.Wrap,
        LineHeight = size * 1.5,
    };

    /// <summary>
    /// Each access builds a new brush.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.SolidColorBrush StoryWindowBrush
        => new(Windows.UI.Color.FromArgb(255, 14, 14, 18));

    /// <summary>Recreated from the macOS email story frame: a dark host window around the sandbox.</summary>
    private Border StoryWindow(string title, UIElement content, bool active = true, bool contactIcon = false)
    {
        var titlebar = new Grid
        {
            Name = "OnboardingWindowTitlebar",
            Height = 36,
            Padding = new Thickness(12, 0, 8, 0),
        };
        // The three columns are icon (auto), title (fills the rest) and window glyphs (auto).
        titlebar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titlebar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titlebar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Border icon = new()
        {
            Width = 16,
            Height = 16,
            CornerRadius = new CornerRadius(3),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 37, 84, 194)),
            Child = contactIcon
                ? new FontIcon { Name = "OnboardingPartnerTitleIcon", Glyph = RelaySymbolGlyph("person", "\uE945"), FontSize = 11, Foreground = White(255), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                : new TextBlock { Text = "R", FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = White(255), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        titlebar.Children.Add(icon);
        TextBlock heading = new()
        {
            Text = title.Length > 0 ? title : L10n.T("scene.preset.email.name"),
            FontSize = 11.5,
            Foreground = White(165),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(heading, 1);
        titlebar.Children.Add(heading);
        StackPanel controls = new()
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            // IsHitTestVisible=false: the macOS decoration is inert, and a WinUI title bar
            // would treat a button as a window-drag region and swallow its clicks.
            IsHitTestVisible = false,
        };
        // Three decorative glyphs, drawn from the Segoe MDL2 Assets font.
        foreach (string glyph in new[] { "\uE921", "\uE922", "\uE8BB" })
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
                    VerticalAlignment = VerticalAlignment.Center,
                },
            });
        Grid.SetColumn(controls, 2);
        titlebar.Children.Add(controls);
        return new Border
        {
            Background = StoryWindowBrush,
            BorderBrush = White(active ? (byte)61 : (byte)36),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = new StackPanel
            {
                Children =
                {
                    titlebar,
                    new Border { Height = 1, Background = White(20) },
                    content,
                },
            },
        };
    }

    private StackPanel StoryPersonaLabel(string side, string name, string description) => new()
    {
        Name = "OnboardingPersona_" + side,
        Orientation = Orientation.Horizontal,
        Spacing = 9,
        Children =
        {
            new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(4),
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(side == "a"
                    ? Windows.UI.Color.FromArgb(255, 38, 69, 217)
                    : Windows.UI.Color.FromArgb(255, 184, 92, 48)),
                Child = new TextBlock
                {
                    Text = name.Length > 0 ? name[..1] : "?",
                    FontSize = 11,
                    Foreground = White(255),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
            new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new TextBlock { Text = name, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = White(235) },
                    StoryText(description, 11, 155),
                },
            },
        },
    };

    private static Microsoft.UI.Xaml.Media.SolidColorBrush StoryAccent => new(Windows.UI.Color.FromArgb(255, 38, 69, 217));
    /// <summary>
    /// Seconds since `storyThinkingSince`, computed as Stopwatch ticks divided by ticks per second.
    /// </summary>
    private double StoryThinkingElapsed => (Stopwatch.GetTimestamp() - storyThinkingSince) / (double)Stopwatch.Frequency;

    private void SetStoryThinking(bool on)
    {
        // Every toggle resets the still-working notice, so it can fire once per thinking session.
        storyStillWorking = false;
        if (!on) { storyThinkingTimer.Stop(); return; }
        // Captured when thinking starts, so the animation keeps that shape instead of following
        // live levels.
        storyFrozenEnvelope = FreezeStoryEnvelope();
        storyThinkingSince = Stopwatch.GetTimestamp();
        // The Tick handler is attached once. Without the flag, each call would add another handler
        // and the animation would run several times per tick.
        if (!storyThinkingWired)
        {
            storyThinkingWired = true;
            storyThinkingTimer.Tick += (_, _) => AnimateStoryThinking();
        }
        storyThinkingTimer.Start();
    }

    /// <summary>Freeze the captured bubble's own 6-bucket level trail (mac Envelope); silence falls back to the resting envelope.</summary>
    private float[] FreezeStoryEnvelope()
    {
        int count = storyLevelHistory.Count;
        // Fewer than four samples count as silence and use the fallback envelope.
        if (count < 4) return StoryFallbackEnvelope;
        const int bins = 6;
        float[] envelope = new float[bins];
        for (int i = 0; i < bins; i++)
        {
            // Splits the samples into six spans of at least one sample each. With 9 samples the
            // spans are [0,1), [1,3), [3,4), [4,6), [6,7) and [7,9).
            int begin = count * i / bins;
            int end = Math.Min(count, Math.Max(begin + 1, count * (i + 1) / bins));
            float peak = 0;
            for (int j = begin; j < end; j++) peak = Math.Max(peak, storyLevelHistory[j]);
            // Each bin's peak is clamped to 0–1 with a floor of 0.22, so quiet bins still show.
            envelope[i] = Math.Max(0.22f, Math.Clamp(peak, 0, 1));
        }
        return envelope;
    }

    private void AnimateStoryThinking()
    {
        // The timer stops itself once the story is no longer busy or onboarding has closed.
        if (!(storyBusy && onboardingActive))
        {
            storyThinkingTimer.Stop();
            return;
        }
        double elapsed = StoryThinkingElapsed;
        // After 8 seconds with no error, the status switches to still-working once per session.
        if (!storyStillWorking && elapsed >= 8 && storyError.Length == 0)
        {
            storyStillWorking = true;
            RefreshStoryStatus(false, true);
        }
        DrawFrozenWave(elapsed);
    }

    /// <summary>The bubble's ThinkingDots at a frozen captured envelope (mac Envelope/Height + ThinkingTrail).</summary>
    private void DrawFrozenWave(double t)
    {
        if (waveDots is null) return;
        // Any envelope whose length is not six is replaced by the fallback.
        float[] envelope = storyFrozenEnvelope.Length == 6 ? storyFrozenEnvelope : StoryFallbackEnvelope;
        double sweepTime = t % 1.3 / 1.3;
        // The sweep repeats every 1.3 s and its centre moves from −0.5 to 6.5 across six dots. At
        // t = 0.65 the centre is 3.0, so dot 3 is fully opaque and dot 2 gets 0.28 + 0.72 × (1 −
        // 1/1.2), about 0.40.
        double sweepCentre = sweepTime * (envelope.Length + 1) - 0.5;
        for (int index = 0; index < waveDots.Children.Count && index < envelope.Length; index++)
        {
            if (waveDots.Children[index] is not Microsoft.UI.Xaml.Shapes.Path dot) continue;
            double proximity = Math.Max(0, 1 - Math.Abs(index - sweepCentre) / 1.2);
            // The dot height is 8 + 28 × level: 14.16 at the 0.22 floor and 36 at full level.
            ShapeSpindle(dot, 8 + 28 * envelope[index]);
            dot.Opacity = 0.28 + 0.72 * proximity;
        }
    }

    /// <summary>
    /// Outgoing bubbles sit right on the accent color with a 320 maximum width. Incoming bubbles
    /// sit left on faint white with a 300 maximum width.
    /// </summary>
    private Border StoryBubble(string body, bool outgoing = false) => new()
    {
        Child = StoryText(body, 12.5, 235),
        Padding = new Thickness(11, 7, 11, 7),
        CornerRadius = new CornerRadius(8),
        MaxWidth = outgoing ? 320 : 300,
        HorizontalAlignment = outgoing ? HorizontalAlignment.Right : HorizontalAlignment.Left,
        Background = outgoing ? StoryAccent : White(26),
    };

    private static void StoryInputSkin(TextBox box)
    {
        box.FontSize = 12.5;
        box.Foreground = White(235);
        box.Background = White(9);
        box.BorderBrush = White(36);
        box.BorderThickness = new Thickness(1);
        box.CornerRadius = new CornerRadius(8);
        box.Padding = new Thickness(10, 8, 10, 8);
        // The TextBox's hover and focus visual states read these resource keys, so setting only
        // the properties above would not keep the dark skin in those states.
        box.Resources["TextControlBackground"] = White(9);
        box.Resources["TextControlBackgroundPointerOver"] = White(15);
        box.Resources["TextControlBackgroundFocused"] = White(15);
        box.Resources["TextControlBorderBrushFocused"] = White(115);
        box.Resources["TextControlForegroundFocused"] = White(235);
    }
}
