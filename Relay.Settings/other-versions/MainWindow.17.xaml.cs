// Code moved out of the build from src/MainWindow.17.xaml.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{

    partial class PlaybookDemo
    {
        /// Shows the generated result the way Relay presents it.
        private UIElement BuildResult()
        {
            // Each turn's bubbles share one Grid cell at zero opacity, hidden from hit testing and
            // from the accessibility tree, so the grid is as large as its largest turn. The live
            // messages panel is added last, so it draws on top and can change without resizing the
            // card.
            if (presentation == "messages")
            {
                var chat = new Grid();
                foreach (var turn in turns)
                {
                    var bubbles = MessageBubbles(Text(turn, "result"));
                    bubbles.Opacity = 0;
                    bubbles.IsHitTestVisible = false;
                    AutomationProperties.SetAccessibilityView(bubbles, AccessibilityView.Raw);
                    chat.Children.Add(bubbles);
                }
                chat.Children.Add(messages);
                return new Border
                {
                    Child = chat,
                    Padding = new Thickness(12),
                    Background = PlaybookBrush(240, 241, 244, 255),
                    CornerRadius = new CornerRadius(8)
                };
            }
            var content = new Grid();
            // Each turn's result text goes through ReserveText into the same cell as result, which
            // is added last so it draws above them.
            foreach (var turn in turns) content.Children.Add(ReserveText(Text(turn, "result"), 12.5));
            result.IsTextSelectionEnabled = true;
            content.Children.Add(result);
            // The action style puts an accent icon in a 28-pixel column beside the text, inside a
            // card. Any other style gets a dark inner field inside a darker frame, and resultField
            // is the inner border that SetResult recolours.
            if (presentation == "action")
            {
                var field = new Grid { ColumnSpacing = 11 };
                field.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
                field.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                field.Children.Add(new FontIcon
                {
                    Glyph = "\uE945",
                    FontSize = 13,
                    Foreground = ThemeBrush("RelayAccentBrush"),
                    VerticalAlignment = VerticalAlignment.Top
                });
                Grid.SetColumn(content, 1);
                field.Children.Add(content);
                resultField = new Border
                {
                    Child = field,
                    Padding = new Thickness(12),
                    Background = ThemeBrush("RelayCardBrush"),
                    BorderBrush = ThemeBrush("RelayDividerBrush"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8)
                };
                return resultField;
            }
            resultField = new Border
            {
                Child = content,
                Padding = new Thickness(10),
                Background = PlaybookBrush(30, 31, 39, 255),
                BorderBrush = PlaybookBrush(60, 61, 72, 255),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4)
            };
            return new Border
            {
                Child = resultField,
                Padding = new Thickness(12),
                CornerRadius = new CornerRadius(8),
                Background = PlaybookBrush(10, 10, 15, 255)
            };
        }

        private static StackPanel MessageBubbles(string text)
        {
            var stack = new StackPanel { Spacing = 7, HorizontalAlignment = HorizontalAlignment.Stretch };
            // Blank lines separate bubbles and empty pieces are dropped, so "Hi\n\n\n\nThere"
            // gives two bubbles and empty text gives none.
            var slices = text.Split("\n\n", StringSplitOptions.RemoveEmptyEntries);
            foreach (var slice in slices)
                stack.Children.Add(new Border
                {
                    Child = DemoText(slice, 12.5, PlaybookBrush(255, 255, 255, 255)),
                    Padding = new Thickness(11, 8, 11, 8),
                    CornerRadius = new CornerRadius(8),
                    Background = ThemeBrush("RelayBlueBrush"),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    MaxWidth = 450
                });
            return stack;
        }

        private void SetResult(string text, bool typing)
        {
            DisplayedResult = text;
            if (presentation == "messages")
            {
                messages.Children.Clear();
                var bubbles = MessageBubbles(text);
                // Each bubble is detached from the temporary stack before it is added to messages,
                // because a XAML element can have only one parent.
                while (bubbles.Children.Count > 0)
                {
                    var child = bubbles.Children[0];
                    bubbles.Children.RemoveAt(0);
                    messages.Children.Add(child);
                }
                return;
            }
            result.Text = text;
            // Outside the action style the text is white while typing and grey once settled. The
            // border turns blue while typing and then returns to the style's resting colour.
            result.Foreground = presentation == "action"
                ? ThemeBrush("RelayTextBrush")
                : typing ? PlaybookBrush(255, 255, 255, 255) : PlaybookBrush(201, 203, 212, 255);
            if (resultField is not null)
                resultField.BorderBrush = typing
                    ? PlaybookBrush(80, 124, 255, 255)
                    : presentation == "action" ? ThemeBrush("RelayDividerBrush") : PlaybookBrush(60, 61, 72, 255);
        }

        private void SetContext(JsonNode turn)
        {
            // The card is collapsed when the turn has no context text, and nothing changes when no
            // card exists.
            contextText.Text = Text(turn, "context");
            if (contextCard is not null)
                contextCard.Visibility = contextText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void DrawWave(bool active)
        {
            // The five profile entries taper the bars from the middle outwards. Active heights
            // follow a sine of time in seconds, with each bar offset by 1.15 radians so the peak
            // travels. The middle bar ranges from 8.2 (4 + 12 × 0.35) to 16 pixels, and an end bar
            // from about 3.7 to 7.2. Idle heights are 6 in the middle and 3.8 at the ends.
            double[] profile = [0.45, 0.75, 1, 0.75, 0.45];
            var time = Environment.TickCount64 / 1000.0;
            for (var index = 0; index < bars.Count; index++)
            {
                bars[index].Height = active
                    ? (4 + 12 * (0.35 + 0.65 * Math.Abs(Math.Sin(time * 6.5 + index * 1.15)))) * profile[index]
                    : 4 * profile[index] + 2;
                bars[index].Opacity = active ? 1 : 0.4;
            }
        }

        private void Speak(bool active)
        {
            // Drawing here applies the new state at once, so stopping settles the bars at idle
            // height even though the timer no longer ticks.
            if (active) waveTimer.Start();
            else waveTimer.Stop();
            DrawWave(active);
        }

        private void OnLoaded(object sender, RoutedEventArgs args)
        {
            // Only the first load starts playback: ReplayCount stays above zero afterwards, so the
            // surface loading again does not restart the demo.
            if (!disposed && ReplayCount == 0) _ = ReplayAsync();
        }

        public Task ReplayAsync()
        {
            // Stop cancels the previous run, so it ends at its next awaited delay before the new
            // token is made. Reduced motion applies when the demo is not meant to animate or when
            // system animations are off.
            if (disposed) return Task.CompletedTask;
            Stop();
            ReplayCount++;
            PlaybackError = null;
            ReducedMotion = !animateDemo || !new Windows.UI.ViewManagement.UISettings().AnimationsEnabled;
            playbackCancellation = new CancellationTokenSource();
            CurrentPlayback = RunAsync(playbackCancellation.Token);
            return CurrentPlayback;
        }

        /// Halts playback without presenting an arbitrary intermediate frame.
        public void Stop()
        {
            // Cancelling makes the pending delay in RunAsync or RevealAsync throw
            // OperationCanceledException, which RunAsync catches silently; the source is disposed
            // only after it has been cancelled.
            playbackCancellation?.Cancel();
            playbackCancellation?.Dispose();
            playbackCancellation = null;
            Speak(false);
            IsAnimating = false;
        }

        public void ShowFinal()
        {
            // Jumps to the last turn's context, speech and settled, unhighlighted result, and sets
            // the screen to full size. With no turns, only the screen and the wave are reset.
            result.TextHighlighters.Clear();
            if (turns.Length > 0)
            {
                VisibleTurnIndex = turns.Length - 1;
                SetContext(turns[^1]);
                spoken.Text = Text(turns[^1], "spoken");
                SetResult(Text(turns[^1], "result"), false);
            }
            if (screenOutline is not null) screenOutline.Opacity = 1;
            if (screenScale is not null)
            {
                screenScale.ScaleX = 1;
                screenScale.ScaleY = 1;
            }
            Speak(false);
            IsAnimating = false;
        }

        private async Task RunAsync(CancellationToken token)
        {
            try
            {
                if (ReducedMotion) { ShowFinal(); return; }
                IsAnimating = true;
                VisibleTurnIndex = 0;
                spoken.Text = "";
                SetResult("", false);
                result.TextHighlighters.Clear();
                if (turns.Length > 0) SetContext(turns[0]);
                if (screenOutline is not null) screenOutline.Opacity = 0;
                await Task.Delay(320, token);
                if (screenOutline is not null && screenScale is not null)
                {
                    screenOutline.Opacity = 1;
                    // Over 12 frames of 30 ms the screen grows from a narrow strip to full size.
                    // Frame 6 gives ScaleX 0.14 + 0.86 × 6 / 12 = 0.57 and ScaleY 0.675, and frame
                    // 12 gives 1 by 1.
                    for (var frame = 1; frame <= 12; frame++)
                    {
                        screenScale.ScaleX = .14 + .86 * frame / 12;
                        screenScale.ScaleY = .35 + .65 * frame / 12;
                        await Task.Delay(30, token);
                    }
                    await Task.Delay(160, token);
                }
                var previous = "";
                for (var turnIndex = 0; turnIndex < turns.Length; turnIndex++)
                {
                    VisibleTurnIndex = turnIndex;
                    var turn = turns[turnIndex];
                    // The peopleTone play pauses 700 ms before each later turn and 1300 ms after
                    // each turn except the last, against 420 and 700 ms for other plays.
                    if (turnIndex > 0) await Task.Delay(Text(play, "id") == "peopleTone" ? 700 : 420, token);
                    SetContext(turn);
                    spoken.Text = "";
                    Speak(true);
                    await RevealAsync(Text(turn, "spoken"), value => spoken.Text = value, 1150, token);
                    Speak(false);
                    await Task.Delay(260, token);
                    var fragment = Text(turn, "highlight");
                    // Without an explicit highlight, voiceEdit turns after the first mark the part
                    // of the previous result that the new result changes. The fragment is searched
                    // for in previous because that text is on screen; an empty or unfound fragment
                    // gives -1 and no highlight.
                    if (fragment.Length == 0 && Text(play, "id") == "voiceEdit" && turnIndex > 0)
                        fragment = ChangedFragment(previous, Text(turn, "result"));
                    var range = fragment.Length == 0 ? -1 : previous.IndexOf(fragment, StringComparison.Ordinal);
                    if (range >= 0)
                    {
                        var highlighter = new TextHighlighter
                        {
                            Background = PlaybookBrush(53, 89, 214, 160),
                            Foreground = PlaybookBrush(255, 255, 255, 255)
                        };
                        highlighter.Ranges.Add(new TextRange { StartIndex = range, Length = fragment.Length });
                        result.TextHighlighters.Add(highlighter);
                        await Task.Delay(650, token);
                        result.TextHighlighters.Clear();
                        await Task.Delay(120, token);
                    }
                    await RevealAsync(Text(turn, "result"), value => SetResult(value, true), 1250, token);
                    previous = Text(turn, "result");
                    SetResult(previous, false);
                    if (turnIndex < turns.Length - 1) await Task.Delay(Text(play, "id") == "peopleTone" ? 1300 : 700, token);
                }
                // This line is reached only when the run completes. A cancelled run relies on Stop
                // to clear IsAnimating, and any other error is stored in PlaybackError while the
                // final frame is shown.
                IsAnimating = false;
            }
            catch (OperationCanceledException) { }
            catch (Exception error)
            {
                PlaybackError = error;
                ShowFinal();
            }
        }

        private static async Task RevealAsync(string text, Action<string> update, int maximumDuration, CancellationToken token)
        {
            // Boundaries are the start indices of text elements, so no step splits a surrogate
            // pair or a combining sequence. Each step waits maximumDuration divided by the element
            // count, clamped to 12–38 ms. For example, 1150 over 20 elements gives 57, cut to 38,
            // while over 200 elements it gives 5, raised to 12, which is 2400 ms in all. Empty
            // text only calls update("") and never divides.
            var boundaries = StringInfo.ParseCombiningCharacters(text);
            update("");
            for (var index = 0; index < boundaries.Length; index++)
            {
                token.ThrowIfCancellationRequested();
                update(text[..(index + 1 < boundaries.Length ? boundaries[index + 1] : text.Length)]);
                await Task.Delay(Math.Clamp(maximumDuration / boundaries.Length, 12, 38), token);
            }
        }

        private static string ChangedFragment(string before, string after)
        {
            // Removes the common prefix, then a common suffix that cannot overlap it, and returns
            // what is left of before. "send at 5" against "send at 6" gives prefix 8, suffix 0 and
            // "5"; an insertion such as "ab" to "axb" gives an empty string.
            var prefix = 0;
            while (prefix < Math.Min(before.Length, after.Length) && before[prefix] == after[prefix]) prefix++;
            var suffix = 0;
            while (suffix < before.Length - prefix && suffix < after.Length - prefix &&
                   before[^(suffix + 1)] == after[^(suffix + 1)]) suffix++;
            return before[prefix..^suffix];
        }

        public void Dispose()
        {
            // disposed is set first so that OnLoaded and ReplayAsync start nothing afterwards;
            // then playback is cancelled and the Loaded handler is detached.
            disposed = true;
            Stop();
            Surface.Loaded -= OnLoaded;
        }
    }
}

partial class MainWindow
{

    internal record Choice(string Id, string Name)
    {
        /// <summary>
        /// Controls that show items through ToString display Name instead of the record's generated
        /// text, while Id remains available for matching.
        /// </summary>
        public override string ToString() => Name;
    }
}
