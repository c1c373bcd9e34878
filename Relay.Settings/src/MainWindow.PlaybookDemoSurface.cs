/*
 * Builds and drives the demo shown in a tip's detail page: an optional screen mock-up, an optional
 * context card, a spoken-utterance bubble with a five-bar wave, and a result area, all stacked in
 * Surface. The turns come from the play's "demo" array. Each changing text sits in one grid cell
 * on top of transparent copies of every turn's text, so the cell keeps the size of the longest
 * turn and does not resize as turns change. Playback starts on the first Loaded event or through
 * ReplayAsync, which stops any earlier run, makes a fresh cancellation source and keeps the
 * running task in CurrentPlayback. SetResult, SetContext and Speak update the shared text blocks,
 * borders and wave timer, and ShowFinal jumps straight to the last turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using WinRT.Interop;
namespace Relay.Settings
{
    public sealed partial class MainWindow
    {
        private sealed partial class PlaybookDemo : IDisposable
        {
            /// <summary>
            /// Holds the current turn's spoken words. It is drawn over the reserve copies added in
            /// the constructor.
            /// </summary>
            private readonly TextBlock spoken = DemoText("", 13, MainWindow.PlaybookBrush(255, 255, 255));
            /// <summary>
            /// The live result text for the "text" and "action" presentations. Its initial grey
            /// matches the non-typing colour that SetResult restores.
            /// </summary>
            private readonly TextBlock result = DemoText("", 12.5, MainWindow.PlaybookBrush(201, 203, 212));
            private readonly TextBlock contextText = Label("", 11.5, true);
            /// <summary>
            /// Receives the bubbles of the current turn in the "messages" presentation. SetResult
            /// clears and refills it on each call.
            /// </summary>
            private readonly StackPanel messages = new() { Spacing = 7, HorizontalAlignment = HorizontalAlignment.Stretch };
            /// <summary>
            /// Filled with the five wave rectangles in the constructor. DrawWave indexes gains by
            /// the same positions, so the two must stay the same length.
            /// </summary>
            private readonly List<Rectangle> bars = [];
            /// <summary>
            /// A 33 ms interval gives about 30 wave redraws per second while Speak(true) keeps the
            /// timer running.
            /// </summary>
            private readonly DispatcherTimer waveTimer = new() { Interval = TimeSpan.FromMilliseconds(33) };
            public StackPanel Surface { get; } = new() { Name = "PlaybookDemo", Spacing = 10 };
            /// <summary>
            /// Starts as a completed task, so awaiting it before any replay returns at once.
            /// </summary>
            public Task CurrentPlayback { get; private set; } = Task.CompletedTask;
            public string DisplayedResult { get; private set; } = "";
            public PlaybookDemo(JsonNode play, Func<string, string, string> labels, bool animateDemo)
            {
                this.play = play;
                this.animateDemo = animateDemo;
                // A null play or a missing "demo" array gives an empty turn list. In that case no
                // reserve texts are built and ShowFinal leaves the texts unchanged.
                turns = (play?["demo"] as JsonArray ?? new JsonArray()).ToArray();
                // An explicit "presentation" value wins. Without one, the id "messageSplit"
                // selects "messages" and every other id selects "text".
                presentation = MainWindow.Text(play, "presentation",
                    MainWindow.Text(play, "id", "") == "messageSplit" ? "messages" : "text");
                if (play?["screen"] is JsonNode screen) Surface.Children.Add(BuildScreen(screen, labels));
                // The context card is built only when at least one turn has a non-empty context.
                // Otherwise contextCard stays null and SetContext skips its visibility change.
                if (turns.Any(turn => MainWindow.Text(turn, "context", "").Length > 0))
                {
                    var context = new Grid { ColumnSpacing = 7 };
                    context.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                    context.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
                    context.Children.Add(new FontIcon
                    {
                        Glyph = MainWindow.Text(play, "id", "") is "peopleTone" or "messageSplit" ? "\uE77B" : "\uE8A9",
                        FontSize = 10.5,
                        Foreground = MainWindow.ThemeBrush("RelayBlueBrush"),
                        VerticalAlignment = VerticalAlignment.Center
                    });
                    contextText.FontWeight = Microsoft.UI.Text.FontWeights.Medium;
                    contextText.VerticalAlignment = VerticalAlignment.Center;
                    contextText.MaxLines = 2;
                    Grid.SetColumn(contextText, 1);
                    context.Children.Add(contextText);
                    contextCard = new Border
                    {
                        Child = context,
                        MinHeight = 30,
                        Padding = new Thickness(10, 4, 10, 4),
                        Background = MainWindow.ThemeBrush("RelayCardBrush"),
                        BorderBrush = MainWindow.ThemeBrush("RelayDividerBrush"),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(8)
                    };
                    Surface.Children.Add(contextCard);
                }
                var heard = new StackPanel { Spacing = 4 };
                // labels is always called with a key and a localized default.
                heard.Children.Add(ZoneLabel(labels("say.demo.you", global::Relay.Settings.L10n.T("home.say.demo.you"))));
                var utterance = new Grid { ColumnSpacing = 10 };
                utterance.ColumnDefinitions.Add(new() { Width = new GridLength(24) });
                utterance.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
                var wave = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 2.5,
                    Width = 24,
                    Height = 18,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Five bars match the five gains in DrawWave.
                for (int bar = 0; bar < 5; bar++)
                {
                    Rectangle item = new()
                    {
                        Width = 2.5,
                        Height = 4,
                        RadiusX = 1,
                        RadiusY = 1,
                        Fill = MainWindow.PlaybookBrush(255, 255, 255),
                        Opacity = .4,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    bars.Add(item);
                    wave.Children.Add(item);
                }
                // The wave is decorative, so its Raw view keeps it out of the accessibility tree.
                AutomationProperties.SetAccessibilityView(wave, AccessibilityView.Raw);
                utterance.Children.Add(wave);
                // A Grid without row or column definitions puts every child in one cell and sizes
                // that cell to its largest child. A transparent copy of each turn's spoken text
                // therefore reserves the height of the longest utterance.
                Grid words = new();
                foreach (JsonNode turn in turns)
                    words.Children.Add(ReserveText(MainWindow.Text(turn, "spoken", ""), 13));
                // Added last, so it is drawn above the reserve copies.
                words.Children.Add(spoken);
                Grid.SetColumn(words, 1);
                utterance.Children.Add(words);
                heard.Children.Add(new Border
                {
                    Child = utterance,
                    Padding = new Thickness(14, 11, 14, 11),
                    Background = MainWindow.ThemeBrush("RelayBlueBrush"),
                    CornerRadius = new CornerRadius(12)
                });
                Surface.Children.Add(heard);
                Grid resultHeader = new();
                resultHeader.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
                resultHeader.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                TextBlock resultLabel = ZoneLabel(labels("say.demo.result", global::Relay.Settings.L10n.T("home.say.demo.result")));
                resultLabel.VerticalAlignment = VerticalAlignment.Center;
                resultHeader.Children.Add(resultLabel);
                StackPanel replayText = new() { Orientation = Orientation.Horizontal, Spacing = 4 };
                replayText.Children.Add(new FontIcon
                {
                    Glyph = "\uE72C",
                    FontSize = 9.5,
                    Foreground = MainWindow.ThemeBrush("RelaySecondaryTextBrush"),
                    VerticalAlignment = VerticalAlignment.Center
                });
                replayText.Children.Add(Label(labels("say.demo.replay", global::Relay.Settings.L10n.T("home.say.demo.replay")), 10.5, true));
                ReplayButton = new Button
                {
                    Name = "PlaybookReplay",
                    Content = replayText,
                    Padding = new Thickness(0),
                    MinWidth = 0,
                    MinHeight = 0,
                    Background = null,
                    BorderThickness = new(0),
                    Height = 20
                };
                AutomationProperties.SetName(ReplayButton, labels("say.demo.replay", global::Relay.Settings.L10n.T("win.settings.playbook.replayDemo")));
                // Each click restarts playback through ReplayAsync, which first stops a run that
                // is still in progress.
                ReplayButton.Click += async (_, _) => await ReplayAsync();
                Grid.SetColumn(ReplayButton, 1);
                resultHeader.Children.Add(ReplayButton);
                Surface.Children.Add(resultHeader);
                Surface.Children.Add(BuildResult());
                // The timer only animates the bars. Start and stop are handled by Speak.
                waveTimer.Tick += (_, _) => DrawWave(true);
                // Playback is started from Loaded, not from the constructor, so it begins once the
                // surface is in the visual tree.
                Surface.Loaded += OnLoaded;
                // Draws the resting heights at once, so the bars are not left at their
                // construction height of 4.
                DrawWave(false);
            }
            private static TextBlock DemoText(string text, double size, Brush ink)
            {
                TextBlock block = Label(text, size);
                block.Foreground = ink;
                // The line height is the font size plus 5. For example, size 13 gives a line
                // height of 18.
                block.LineHeight = size + 5;
                return block;
            }
            private static TextBlock ZoneLabel(string text)
            {
                TextBlock block = Label(text, 10);
                block.Foreground = MainWindow.ThemeBrush("RelayTertiaryTextBrush");
                return block;
            }
            private static TextBlock ReserveText(string text, double size)
            {
                // A zero-alpha brush keeps the text invisible while it still takes up layout
                // space. Turning off hit testing and using the Raw view keeps the copy from taking
                // clicks or being read aloud.
                TextBlock block = DemoText(text, size, MainWindow.PlaybookBrush(0, 0, 0, 0));
                block.IsHitTestVisible = false;
                AutomationProperties.SetAccessibilityView(block, AccessibilityView.Raw);
                return block;
            }
            private UIElement BuildScreen(JsonNode screen, Func<string, string, string> labels)
            {
                StackPanel wrapper = new() { Spacing = 4 };
                wrapper.Children.Add(ZoneLabel(labels("say.demo.screen", global::Relay.Settings.L10n.T("home.say.demo.screen"))));
                StackPanel body = new() { Spacing = 7 };
                string before = MainWindow.Text(screen, "before", "");
                if (before.Length > 0) body.Children.Add(DemoText(before, 11, MainWindow.PlaybookBrush(119, 121, 130)));
                TextBlock focus = DemoText(MainWindow.Text(screen, "focus", ""), 12, MainWindow.PlaybookBrush(51, 52, 58));
                if (MainWindow.Flag(screen, "framed"))
                {
                    Grid framed = new();
                    framed.Children.Add(new Border
                    {
                        Child = focus,
                        Padding = new Thickness(9, 7, 9, 7),
                        CornerRadius = new CornerRadius(4),
                        Background = MainWindow.PlaybookBrush(53, 89, 214, 20)
                    });
                    // The outline starts invisible and shrunk to 14% of its width and 35% of its
                    // height. ShowFinal sets opacity and both scales to 1, which reveals it at
                    // full size.
                    screenScale = new ScaleTransform { ScaleX = .14, ScaleY = .35 };
                    screenOutline = new()
                    {
                        Stroke = MainWindow.PlaybookBrush(53, 89, 214),
                        StrokeThickness = 1.5,
                        StrokeDashArray = new DoubleCollection { 5, 4 },
                        RadiusX = 4,
                        RadiusY = 4,
                        IsHitTestVisible = false,
                        Opacity = 0,
                        RenderTransform = screenScale
                    };
                    framed.Children.Add(screenOutline);
                    body.Children.Add(framed);
                }
                else body.Children.Add(focus);
                string after = MainWindow.Text(screen, "after", "");
                if (after.Length > 0) body.Children.Add(DemoText(after, 11, MainWindow.PlaybookBrush(119, 121, 130)));
                wrapper.Children.Add(new Border
                {
                    Child = body,
                    Padding = new Thickness(11, 9, 11, 9),
                    CornerRadius = new CornerRadius(8),
                    Background = MainWindow.PlaybookBrush(240, 241, 244),
                    BorderBrush = MainWindow.PlaybookBrush(217, 218, 222),
                    BorderThickness = new Thickness(1)
                });
                return wrapper;
            }
            private UIElement BuildResult()
            {
                // In the "messages" presentation, resultField is not assigned here. SetResult
                // returns before it touches that field in this case.
                if (presentation == "messages")
                {
                    // Every turn's bubbles are stacked invisibly in one cell, so the area keeps
                    // the height of the tallest turn. The live messages panel is added last, on
                    // top.
                    Grid stack = new();
                    foreach (JsonNode turn in turns)
                    {
                        StackPanel item = MessageBubbles(MainWindow.Text(turn, "result", ""));
                        item.Opacity = 0;
                        item.IsHitTestVisible = false;
                        AutomationProperties.SetAccessibilityView(item, AccessibilityView.Raw);
                        stack.Children.Add(item);
                    }
                    stack.Children.Add(messages);
                    return new Border
                    {
                        Child = stack,
                        Padding = new Thickness(12),
                        Background = MainWindow.PlaybookBrush(240, 241, 244),
                        CornerRadius = new CornerRadius(8)
                    };
                }

                Grid text = new();
                foreach (JsonNode turn in turns)
                    text.Children.Add(ReserveText(MainWindow.Text(turn, "result", ""), 12.5));
                result.IsTextSelectionEnabled = true;
                text.Children.Add(result);
                // Only "action" gets the card with an icon. Any other presentation value falls
                // through to the dark terminal-style frame below.
                if (presentation == "action")
                {
                    Grid row = new() { ColumnSpacing = 11 };
                    row.ColumnDefinitions.Add(new() { Width = new GridLength(28) });
                    row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
                    row.Children.Add(new FontIcon
                    {
                        Glyph = "\uE945",
                        FontSize = 13,
                        Foreground = MainWindow.ThemeBrush("RelayBlueBrush"),
                        VerticalAlignment = VerticalAlignment.Top
                    });
                    Grid.SetColumn(text, 1);
                    row.Children.Add(text);
                    resultField = new Border
                    {
                        Child = row,
                        Padding = new Thickness(12),
                        Background = MainWindow.ThemeBrush("RelayCardBrush"),
                        BorderBrush = MainWindow.ThemeBrush("RelayDividerBrush"),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(8)
                    };
                    return resultField;
                }
                // For the text presentation, resultField is the inner frame whose border SetResult
                // highlights while typing. It is wrapped in a darker outer border.
                resultField = new Border
                {
                    Child = text,
                    Padding = new Thickness(10),
                    Background = MainWindow.PlaybookBrush(30, 31, 39),
                    BorderBrush = MainWindow.PlaybookBrush(60, 61, 72),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4)
                };
                return new Border
                {
                    Child = resultField,
                    Padding = new Thickness(12),
                    CornerRadius = new CornerRadius(8),
                    Background = MainWindow.PlaybookBrush(10, 10, 15)
                };
            }
            private static StackPanel MessageBubbles(string text)
            {
                StackPanel stack = new() { Spacing = 7, HorizontalAlignment = HorizontalAlignment.Stretch };
                // Messages are separated by a blank line, and empty pieces are dropped. For
                // example, "Hi\n\nSee you" gives two bubbles, and an empty string gives none.
                foreach (string message in text.Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
                    stack.Children.Add(new Border
                    {
                        Child = DemoText(message, 12.5, MainWindow.PlaybookBrush(255, 255, 255)),
                        Padding = new Thickness(11, 8, 11, 8),
                        CornerRadius = new CornerRadius(8),
                        Background = MainWindow.ThemeBrush("RelayBlueBrush"),
                        HorizontalAlignment = HorizontalAlignment.Right,
                        MaxWidth = 450
                    });
                return stack;
            }
            private void SetResult(string text, bool typing)
            {
                // DisplayedResult is recorded before the early return, so it holds the latest text
                // in every presentation.
                DisplayedResult = text;
                if (presentation == "messages")
                {
                    messages.Children.Clear();
                    StackPanel output = MessageBubbles(text);
                    // A UIElement can have only one parent. Each bubble is therefore removed from
                    // the temporary panel before it is added to messages.
                    while (output.Children.Count > 0)
                    {
                        UIElement bubble = output.Children[0];
                        output.Children.RemoveAt(0);
                        messages.Children.Add(bubble);
                    }
                    return;
                }
                result.Text = text;
                // The action card always uses the theme text colour. The dark frame turns white
                // while typing and returns to the same grey as the field's initial value.
                result.Foreground = presentation == "action"
                    ? MainWindow.ThemeBrush("RelayTextBrush")
                    : MainWindow.PlaybookBrush(typing ? (byte)255 : (byte)201, typing ? (byte)255 : (byte)203, typing ? (byte)255 : (byte)212);
                // While typing, the border turns blue. Afterwards it goes back to the brush that
                // BuildResult gave the border for that presentation.
                if (resultField != null) resultField.BorderBrush = typing ? MainWindow.PlaybookBrush(80, 124, 255)
                    : presentation == "action" ? MainWindow.ThemeBrush("RelayDividerBrush") : MainWindow.PlaybookBrush(60, 61, 72);
            }
            private void SetContext(JsonNode turn)
            {
                contextText.Text = MainWindow.Text(turn, "context", "");
                // A turn without context collapses the card, so an earlier turn's card does not
                // stay visible with empty text.
                if (contextCard != null) contextCard.Visibility = contextText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            private void DrawWave(bool active)
            {
                // Symmetric gains make the middle bar the tallest.
                double[] gains = [.45, .75, 1, .75, .45];
                double now = Environment.TickCount64 / 1000.0;
                for (int i = 0; i < bars.Count; i++)
                {
                    // The inner factor ranges from .35 to 1, so the base height ranges from 8.2 to
                    // 16. With gain 1 the middle bar moves between 8.2 and 16, and the outer bars
                    // (gain .45) move between about 3.7 and 7.2. The 1.15 phase step keeps the
                    // bars from peaking together.
                    bars[i].Height = active
                        ? (4 + 12 * (.35 + .65 * Math.Abs(Math.Sin(now * 6.5 + i * 1.15)))) * gains[i]
                        : 4 * gains[i] + 2;
                    bars[i].Opacity = active ? 1 : .4;
                }
            }
            private void Speak(bool active)
            {
                if (active)
                    waveTimer.Start();
                else
                    waveTimer.Stop();
                // Redraws at once so that stopping the timer does not leave the bars frozen at
                // their last animated heights.
                DrawWave(active);
            }
            private void OnLoaded(object sender, RoutedEventArgs args)
            {
                // Loaded can be raised again when the surface re-enters the tree. The ReplayCount
                // check limits automatic playback to the first load.
                if (!disposed && ReplayCount == 0) _ = ReplayAsync();
            }
            public Task ReplayAsync()
            {
                if (disposed)
                    return Task.CompletedTask;
                // Stop cancels the previous run before the new source is created, so two runs
                // never share the surface.
                Stop();
                ReplayCount++;
                PlaybackError = null;
                // Reduced motion is read again on each replay. It turns on when the caller
                // disabled animation or when the system animation setting is off.
                ReducedMotion = !animateDemo || !new Windows.UI.ViewManagement.UISettings().AnimationsEnabled;
                playbackCancellation = new();
                // The task is stored before it is returned, so callers that use CurrentPlayback
                // later await the same run.
                CurrentPlayback = RunAsync(playbackCancellation.Token);
                return CurrentPlayback;
            }
            public void Stop()
            {
                // Cancel comes before Dispose because a disposed source cannot be cancelled.
                // Setting the field to null makes a repeated Stop only reset the wave and the
                // flag.
                playbackCancellation?.Cancel();
                playbackCancellation?.Dispose();
                playbackCancellation = null;
                Speak(false);
                IsAnimating = false;
            }
            public void ShowFinal()
            {
                result.TextHighlighters.Clear();
                // With no turns, only the highlighters, outline and wave are reset.
                if (turns.Length > 0)
                {
                    VisibleTurnIndex = turns.Length - 1;
                    SetContext(turns[^1]);
                    spoken.Text = MainWindow.Text(turns[^1], "spoken", "");
                    SetResult(MainWindow.Text(turns[^1], "result", ""), false);
                }
                // Puts the framed outline in its end state. The outline and scale exist only when
                // the screen is framed.
                if (screenOutline != null) screenOutline.Opacity = 1;
                if (screenScale != null)
                {
                    screenScale.ScaleX = 1;
                    screenScale.ScaleY = 1;
                }
                Speak(false);
                IsAnimating = false;
            }
        }
    }
}
