/*
 * Drives the Playbook dialog in the settings window by switching one scroll viewer between the
 * library list and the detail view of a single entry, while a demo object builds the surface that
 * plays an entry's spoken-to-text example. An empty SelectedPlayId marks library mode, and the
 * navigation methods check it before they act. Opening a detail from the library saves the library
 * scroll offset, and going back restores it once the rebuilt list has loaded. The session ends by
 * hiding the dialog with a result that records either a plain close or a request to jump to a
 * settings section. The demo reads the entry's "demo" turns, an optional "screen" and an optional
 * "presentation" from JSON.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Text;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.Media.SpeechRecognition;
using Windows.UI;
using WinRT.Interop;
using WinRT;
using FileOpenPicker = Windows.Storage.Pickers.FileOpenPicker;
using Panel = Microsoft.UI.Xaml.Controls.Panel;
using SelectionChangedEventHandler = Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler;
using TextChangedEventHandler = Microsoft.UI.Xaml.Controls.TextChangedEventHandler;

namespace Relay.Settings;

public partial class MainWindow : Window { private sealed partial class PlaybookSession : IDisposable {
        /// <summary>
        /// Disposes any running demo, then turns the back button into a plain title that takes no
        /// focus or clicks. The offset is restored twice: once in a one-shot Loaded handler and
        /// once in a queued dispatcher callback, so whichever comes after layout applies it. Each
        /// path first checks that SelectedPlayId is still empty, so a detail opened in the meantime
        /// is not scrolled. The handler is removed before it is added, so repeated calls never
        /// attach it twice.
        /// </summary>
        private void ShowLibrary() { Demo?.Dispose(); Demo = null; SelectedPlayId = ""; BackButton.Content = Label(labels("say.title", "Playbook"), 13.5, false); BackButton.Background = null; BackButton.Padding = new Thickness(0); BackButton.IsTabStop = false; BackButton.IsHitTestVisible = false; AutomationProperties.SetName(BackButton, labels("say.title", "Playbook")); scroll.Content = owner.LibraryBody(home, labels, OpenDetail); scroll.Loaded -= RestoreLibraryOffset; scroll.Loaded += RestoreLibraryOffset; owner.DispatcherQueue.TryEnqueue(() => { if (SelectedPlayId.Length == 0) scroll.ChangeView(null, libraryOffset, null, true); }); }
        /// <summary>
        /// Unsubscribes itself first, so it runs once for each ShowLibrary call.
        /// </summary>
        private void RestoreLibraryOffset(object sender, RoutedEventArgs args) { scroll.Loaded -= RestoreLibraryOffset; if (SelectedPlayId.Length == 0) scroll.ChangeView(null, libraryOffset, null, true); }
        /// <summary>
        /// The first available entry whose "id" matches is used. An id that is not available throws
        /// instead of silently staying on the current view.
        /// </summary>
        public void OpenDetail(string playId) { JsonNode play = AvailablePlaybookPlays(home).FirstOrDefault(p => Text(p, "id", "") == playId) ?? throw new InvalidOperationException("Unavailable Playbook entry: " + playId); OpenDetail(play); }
        /// <summary>
        /// Unsupported entries are ignored and leave the current view unchanged. The offset is
        /// saved only in library mode, so moving from one detail to another keeps the original
        /// library position. SelectedPlayId comes from the adapted node. The detail receives
        /// Navigate as its callback, so links inside it can end the dialog, and the view then jumps
        /// to the top without animation.
        /// </summary>
        private void OpenDetail(JsonNode play) { if (!IsSupportedPlaybookPlay(play)) return; if (SelectedPlayId.Length == 0) libraryOffset = scroll.VerticalOffset; Demo?.Dispose(); JsonNode adapted = AdaptPlaybookValue(play); SelectedPlayId = Text(adapted, "id", ""); var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 }; header.Children.Add(new FontIcon { Glyph = "\uE76B", FontSize = 10 }); header.Children.Add(Label(labels("say.title", "Playbook"), 12.5, false)); BackButton.Content = header; BackButton.Background = ThemeBrush("RelayCardBrush"); BackButton.Padding = new Thickness(9, 0, 9, 0); BackButton.IsTabStop = true; BackButton.IsHitTestVisible = true; AutomationProperties.SetName(BackButton, L10n.T("win.settings.playbook.back")); scroll.Content = owner.BuildPlaybookDetail(adapted, labels, Navigate, animateDemo, out PlaybookDemo demo); Demo = demo; scroll.ChangeView(null, 0, null, true); }
        /// <summary>
        /// Does nothing while the library is shown, so BackCount counts only real returns from a
        /// detail.
        /// </summary>
        public void Back() { if (SelectedPlayId.Length == 0) return; BackCount++; ShowLibrary(); }
        /// <summary>
        /// An empty destination goes with Close. Result is set before Hide so it is already in
        /// place when the dialog finishes.
        /// </summary>
        public void Close() { Result = new PlaybookResult(PlaybookAction.Close, ""); Dialog.Hide(); }
        /// <summary>
        /// Only the four listed sections are accepted. Any other value returns without setting
        /// Result, and the dialog stays open.
        /// </summary>
        public void Navigate(string destination) { if (destination is not ("general" or "memory" or "people" or "scenes")) return; Result = new PlaybookResult(PlaybookAction.Navigate, destination); Dialog.Hide(); }
        /// <summary>
        /// Removes the handlers attached to the owner's root and to the scroll viewer, so the
        /// session is not reachable through those objects. It does not hide the dialog.
        /// </summary>
        public void Dispose() { Demo?.Dispose(); owner.Root.SizeChanged -= OwnerSizeChanged; scroll.Loaded -= RestoreLibraryOffset; } }
    private sealed partial class PlaybookDemo : IDisposable { private readonly JsonNode play; private readonly JsonNode[] turns; private readonly bool animateDemo; private readonly string presentation; private readonly TextBlock spoken = DemoText("", 13, PlaybookBrush(255, 255, 255, 255)), result = DemoText("", 12.5, PlaybookBrush(201, 203, 212, 255)), contextText = Label("", 11.5, true); private readonly StackPanel messages = new() { Spacing = 7, HorizontalAlignment = HorizontalAlignment.Stretch }; private readonly List<Rectangle> bars = []; private readonly DispatcherTimer waveTimer = new() { Interval = TimeSpan.FromMilliseconds(33) }; private Border? contextCard; private Border? resultField; private Rectangle? screenOutline; private ScaleTransform? screenScale; private CancellationTokenSource? playbackCancellation; private bool disposed;
            public Button ReplayButton { get; }
            public StackPanel Surface { get; } = new() { Name = "PlaybookDemo", Spacing = 10 };
            /// <summary>
            /// Starts as a completed task, so awaiting it before any playback returns at once.
            /// </summary>
            public Task CurrentPlayback { get; private set; } = Task.CompletedTask;
            public bool IsAnimating { get; private set; }
            public bool ReducedMotion { get; private set; }
            public int ReplayCount { get; private set; }
            public int VisibleTurnIndex { get; private set; }
            public string DisplayedResult { get; private set; } = "";
            public Exception? PlaybackError { get; private set; }
            /// <summary>
            /// A missing or non-array "demo" gives zero turns. An explicit "presentation" wins;
            /// without one, only the "messageSplit" entry defaults to "messages" and every other
            /// entry to "text". The context card is built only if at least one turn has non-empty
            /// "context". Each turn's spoken text is also placed as an invisible copy in the same
            /// grid cell as the visible block, so the cell is sized for the longest phrase and the
            /// layout does not shift while words change. The five wave bars are hidden from
            /// automation. Each timer tick, every 33 ms, redraws the wave with animation, while the
            /// closing DrawWave(false) draws its first, unanimated state.
            /// </summary>
            public PlaybookDemo(JsonNode? play, Func<string, string, string> labels, bool animateDemo) { this.play = play; this.animateDemo = animateDemo; turns = ((play?["demo"]) as JsonArray ?? []).ToArray(); presentation = Text(play, "presentation", Text(play, "id", "") == "messageSplit" ? "messages" : "text"); if (play?["screen"] is { } screen) Surface.Children.Add(BuildScreen(screen, labels)); if (turns.Any(turn => Text(turn, "context", "").Length > 0)) { var context = new Grid { ColumnSpacing = 7 }; context.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); context.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); context.Children.Add(new FontIcon { Glyph = Text(play, "id", "") is "peopleTone" or "messageSplit" ? "\uE77B" : "\uE8A9", FontSize = 10.5, Foreground = ThemeBrush("RelayAccentBrush"), VerticalAlignment = VerticalAlignment.Center }); contextText.FontWeight = FontWeights.Medium; contextText.VerticalAlignment = VerticalAlignment.Center; contextText.MaxLines = 2; Grid.SetColumn(contextText, 1); context.Children.Add(contextText); contextCard = new Border { Child = context, MinHeight = 30, Padding = new Thickness(10, 4, 10, 4), Background = ThemeBrush("RelayCardBrush"), BorderBrush = ThemeBrush("RelayDividerBrush"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8) }; Surface.Children.Add(contextCard); } var spokenZone = new StackPanel { Spacing = 4 }; spokenZone.Children.Add(ZoneLabel(labels("say.demo.you", L10n.T("home.say.demo.you")))); var spokenRow = new Grid { ColumnSpacing = 10 }; spokenRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(AccountCardSpacing) }); spokenRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); var wave = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2.5, Width = AccountCardSpacing, Height = 18, VerticalAlignment = VerticalAlignment.Center }; for (int index = 0; index < 5; index++) { var bar = new Rectangle { Width = 2.5, Height = 4, RadiusX = 1, RadiusY = 1, Fill = PlaybookBrush(255, 255, 255, 255), Opacity = .4, VerticalAlignment = VerticalAlignment.Center }; bars.Add(bar); wave.Children.Add(bar); } AutomationProperties.SetAccessibilityView(wave, AccessibilityView.Raw); spokenRow.Children.Add(wave); var spokenWords = new Grid(); foreach (JsonNode turn in turns) spokenWords.Children.Add(ReserveText(Text(turn, "spoken", ""), 13)); spokenWords.Children.Add(spoken); Grid.SetColumn(spokenWords, 1); spokenRow.Children.Add(spokenWords); spokenZone.Children.Add(new Border { Child = spokenRow, Padding = new Thickness(14, 11, 14, 11), Background = ThemeBrush("RelayBlueBrush"), CornerRadius = new CornerRadius(12) }); Surface.Children.Add(spokenZone); var heading = new Grid(); heading.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); var resultLabel = ZoneLabel(labels("say.demo.result", L10n.T("home.say.demo.result"))); resultLabel.VerticalAlignment = VerticalAlignment.Center; heading.Children.Add(resultLabel); var replayContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 }; replayContent.Children.Add(new FontIcon { Glyph = "\uE72C", FontSize = 9.5, Foreground = ThemeBrush("RelaySecondaryTextBrush"), VerticalAlignment = VerticalAlignment.Center }); replayContent.Children.Add(Label(labels("say.demo.replay", L10n.T("home.say.demo.replay")), 10.5, true)); ReplayButton = new Button { Name = "PlaybookReplay", Content = replayContent, Padding = new Thickness(0), MinWidth = 0, MinHeight = 0, Background = null, BorderThickness = new Thickness(0), Height = 20 }; AutomationProperties.SetName(ReplayButton, labels("say.demo.replay", L10n.T("win.settings.playbook.replayDemo"))); ReplayButton.Click += async (_, _) => await ReplayAsync(); Grid.SetColumn(ReplayButton, 1); heading.Children.Add(ReplayButton); Surface.Children.Add(heading); Surface.Children.Add(BuildResult()); waveTimer.Tick += (_, _) => DrawWave(true); Surface.Loaded += OnLoaded; DrawWave(false); }
            /// <summary>
            /// Line height follows the font size plus five, so 13 gives 18, which keeps visible and
            /// reserve copies the same height.
            /// </summary>
            private static TextBlock DemoText(string text, double size, Brush ink) { var block = Label(text, size, false); block.Foreground = ink; block.LineHeight = size + 5; return block; }
            private static TextBlock ZoneLabel(string text) { var block = Label(text, 10, false); block.Foreground = ThemeBrush("RelayTertiaryTextBrush"); return block; }
            /// <summary>
            /// Uses fully transparent ink and ignores pointer input. The raw accessibility view
            /// keeps screen readers from announcing the duplicate text.
            /// </summary>
            private static TextBlock ReserveText(string text, double size) { var block = DemoText(text, size, PlaybookBrush(0, 0, 0, 0)); block.IsHitTestVisible = false; AutomationProperties.SetAccessibilityView(block, AccessibilityView.Raw); return block; }
            /// <summary>
            /// The "before" and "after" lines are added only when non-empty, but the focus text is
            /// always added, even when empty. When "framed" is set, a dashed outline is laid over
            /// the focus box; it starts fully transparent and scaled down to 0.14 by 0.35, and it
            /// and its transform are kept in fields. When "framed" is not set, both fields stay
            /// null. The whole body is wrapped in a bordered card under the screen zone label.
            /// </summary>
            private UIElement BuildScreen(JsonNode screen, Func<string, string, string> labels) { var body = new StackPanel { Spacing = 7 }; string before = Text(screen, "before", ""); if (before?.Length > 0) body.Children.Add(DemoText(before, 11, PlaybookBrush(119, 121, 130, 255))); var focus = DemoText(Text(screen, "focus", ""), 12, PlaybookBrush(51, 52, 58, 255)); if (Flag(screen, "framed")) { var focusZone = new Grid(); focusZone.Children.Add(new Border { Child = focus, Padding = new Thickness(9, 7, 9, 7), CornerRadius = new CornerRadius(4), Background = PlaybookBrush(53, 89, 214, 20) }); screenScale = new ScaleTransform { ScaleX = .14, ScaleY = .35 }; screenOutline = new Rectangle { Stroke = PlaybookBrush(53, 89, 214, 255), StrokeThickness = 1.5, StrokeDashArray = new DoubleCollection { 5, 4 }, RadiusX = 4, RadiusY = 4, IsHitTestVisible = false, Opacity = 0, RenderTransform = screenScale }; focusZone.Children.Add(screenOutline); body.Children.Add(focusZone); } else body.Children.Add(focus); string after = Text(screen, "after", ""); if (after?.Length > 0) body.Children.Add(DemoText(after, 11, PlaybookBrush(119, 121, 130, 255))); var presentationArea = new StackPanel { Spacing = 4, Children = { ZoneLabel(labels("say.demo.screen", L10n.T("home.say.demo.screen"))) } }; presentationArea.Children.Add(new Border { Child = body, Padding = new Thickness(11, 9, 11, 9), CornerRadius = new CornerRadius(8), Background = PlaybookBrush(240, 241, 244, 255), BorderBrush = PlaybookBrush(217, 218, 222, 255), BorderThickness = new Thickness(1) }); return presentationArea; } } }
