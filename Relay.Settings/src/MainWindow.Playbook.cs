/*
 * Builds and runs a modal Playbook dialog inside the settings window. The session lays out a
 * header with back and close buttons, a divider and a scroll area, wraps them in a ContentDialog,
 * and swaps the scroll content between a library list and the detail view of one play. Opening a
 * detail saves the library's scroll offset, and going back restores it. Close and Navigate record
 * a result and then hide the dialog. Dispose detaches the window handlers and disposes any running
 * demo, while PlaybookDemo holds the per-play playback state.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.System;

namespace Relay.Settings;

public partial class MainWindow
{
    private sealed partial class PlaybookSession : IDisposable
    {
        /// <summary>
        /// Hosts either the library or a detail view. Horizontal scrolling is disabled so content
        /// wraps to the dialog width instead of overflowing sideways.
        /// </summary>
        private readonly ScrollViewer scroll = new()
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        private readonly Grid header = new()
        {
            Padding = new Thickness(18, 0, 18, 0),
            ColumnSpacing = 10,
        };

        /// <summary>
        /// Surface has three rows: a 52-pixel header, a 1-pixel divider and a star-sized row for
        /// the scroll area.
        /// </summary>
        public Grid Surface { get; } = new() { Name = "PlaybookSurface" };
        /// <summary>
        /// An empty string means the library is showing, and a non-empty value is the id of the
        /// open detail. The focus choice, Back and both offset restores branch on this.
        /// </summary>
        public string SelectedPlayId { get; private set; } = "";
        /// <summary>
        /// Defaults to Close, so a dialog dismissed without Close or Navigate still reports a
        /// close.
        /// </summary>
        public PlaybookResult Result { get; private set; } = new(PlaybookAction.Close, "");

        public PlaybookSession(MainWindow owner, JsonNode home, JsonNode? initial, bool animateDemo)
        {
            this.owner = owner;
            this.home = home;
            this.animateDemo = animateDemo;
            // Looks the key up under home's "labels" node, uses the fallback when it is absent,
            // and passes the text through PlaybookPlatformText.
            labels = (key, fallback) => MainWindow.PlaybookPlatformText(Text(home?["labels"], key, fallback));
            Surface.Background = ThemeBrush("RelayCanvasBrush");
            Surface.RowDefinitions.Add(new RowDefinition { Height = new GridLength(52) });
            Surface.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1) });
            Surface.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // In library mode the back button doubles as a non-interactive title (see
            // ShowLibrary).
            BackButton = HeaderButton("PlaybookBack", L10n.T("win.settings.playbook.back"), () => Back());
            BackButton.HorizontalAlignment = HorizontalAlignment.Left;
            CloseButton = HeaderButton("PlaybookClose", L10n.T("win.settings.playbook.close"), () => Close());
            CloseButton.Content = new FontIcon { Glyph = "\uE711", FontSize = 10.5 };
            header.Children.Add(BackButton);
            Grid.SetColumn(CloseButton, 1);
            header.Children.Add(CloseButton);
            Surface.Children.Add(header);
            var divider = new Border
            {
                Height = 1,
                Background = ThemeBrush("RelayDividerBrush"),
            };
            Grid.SetRow(divider, 1);
            Surface.Children.Add(divider);
            Grid.SetRow(scroll, 2);
            Surface.Children.Add(scroll);
            Dialog = new ContentDialog
            {
                XamlRoot = owner.Root.XamlRoot,
                RequestedTheme = owner.Root.ActualTheme,
                Content = Surface,
                Background = ThemeBrush("RelayCanvasBrush"),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(8),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
            };
            // Zeroing the dialog's padding, margins and borders lets Surface fill it edge to edge.
            // The 580 and 660 maximums match the clamps in Resize.
            Dialog.Resources["ContentDialogPadding"] = new Thickness(0);
            Dialog.Resources["ContentDialogTitleMargin"] = new Thickness(0);
            Dialog.Resources["ContentDialogBorderWidth"] = new Thickness(0);
            Dialog.Resources["ContentDialogSeparatorThickness"] = new Thickness(0);
            Dialog.Resources["ContentDialogMinWidth"] = 0d;
            Dialog.Resources["ContentDialogMaxWidth"] = 580d;
            Dialog.Resources["ContentDialogMaxHeight"] = 660d;
            Dialog.Resources["ContentDialogTopOverlay"] = ThemeBrush("RelayCanvasBrush");
            AutomationProperties.SetName(Dialog, "Playbook");
            // Demo playback stops on every close path, including Escape and Navigate.
            Dialog.Closing += (_, _) => Demo?.Stop();
            // Initial focus goes to Back when the session opened straight into a detail, and to
            // Close otherwise.
            Dialog.Opened += (_, _) => (SelectedPlayId.Length > 0 ? (Control)BackButton : CloseButton).Focus(FocusState.Programmatic);
            Surface.KeyDown += (_, args) =>
            {
                if (args.Key == VirtualKey.Escape)
                {
                    Close();
                    args.Handled = true;
                }
            };
            // This handler stays attached until Dispose removes it.
            owner.Root.SizeChanged += OwnerSizeChanged;

            // Sizing runs before the first content is built, so the first layout already uses the
            // clamped size.
            Resize();
            if (initial is not null)
                OpenDetail(initial);
            else
                ShowLibrary();
        }

        private static Button HeaderButton(string name, string caption, Action action)
        {
            var button = new Button
            {
                Name = name,
                Height = 26,
                MinHeight = 0,
                MinWidth = 0,
                Background = ThemeBrush("RelayCardBrush"),
                Foreground = ThemeBrush("RelaySecondaryTextBrush"),
                Padding = new Thickness(9, 0, 9, 0),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(4),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The hover overrides are set per button, so they do not leak into other buttons.
            button.Resources["ButtonBackgroundPointerOver"] = MainWindow.ThemeBrush("RelayControlBrush");
            button.Resources["ButtonForegroundPointerOver"] = MainWindow.ThemeBrush("RelayTextBrush");
            AutomationProperties.SetName(button, caption);
            ToolTipService.SetToolTip(button, caption);
            button.Click += (_, _) => action();
            return button;
        }

        private void Resize()
        {
            Size bounds = owner.Root.XamlRoot.Size;
            // The size follows the window minus a margin, clamped to a range. For a 1000x500
            // window, width = min(580, max(260, 968)) = 580 and height = min(660, max(220, 460)) =
            // 460. A 200-wide window still gets a width of 260.
            Surface.Width = Math.Min(580, Math.Max(260, bounds.Width - 32));
            Surface.Height = Math.Min(660, Math.Max(220, bounds.Height - 40));
        }

        private void OwnerSizeChanged(object sender, SizeChangedEventArgs args) => Resize();

        private void ShowLibrary()
        {
            // Leaving a detail disposes its demo, so no playback keeps running behind the library.
            Demo?.Dispose();
            Demo = null;
            SelectedPlayId = "";
            BackButton.Content = MainWindow.Label(labels("say.title", "Playbook"), 13.5, false);
            BackButton.Background = null;
            BackButton.Padding = new Thickness(0);
            BackButton.IsTabStop = false;
            BackButton.IsHitTestVisible = false;
            AutomationProperties.SetName(BackButton, labels("say.title", "Playbook"));
            // OpenDetail is passed as the callback, so library entries open their details in this
            // same session.
            scroll.Content = owner.LibraryBody(home, labels, OpenDetail);
            // Removing the handler before adding it keeps exactly one subscription when
            // ShowLibrary runs repeatedly.
            scroll.Loaded -= RestoreLibraryOffset;
            scroll.Loaded += RestoreLibraryOffset;
            // Loaded may not fire again if the scroll viewer is already loaded, so the restore is
            // also queued. The id check skips it if a detail was opened in the meantime.
            owner.DispatcherQueue.TryEnqueue(() =>
            {
                if (SelectedPlayId.Length == 0)
                    scroll.ChangeView(null, libraryOffset, null, true);
            });
        }

        private void RestoreLibraryOffset(object sender, RoutedEventArgs args)
        {
            // A one-shot handler that detaches itself on first use.
            scroll.Loaded -= RestoreLibraryOffset;
            if (SelectedPlayId.Length == 0)
                scroll.ChangeView(null, libraryOffset, null, true);
        }

        public void OpenDetail(string playId)
        {
            // The public overload throws for an id that is not among the available plays. The
            // private overload instead ignores unsupported plays.
            JsonNode play = AvailablePlaybookPlays(home).FirstOrDefault(p => Text(p, "id") == playId)
                ?? throw new InvalidOperationException("Unavailable Playbook entry: " + playId);
            OpenDetail(play);
        }

        private void OpenDetail(JsonNode play)
        {
            // An unsupported play leaves the current view untouched.
            if (!IsSupportedPlaybookPlay(play))
                return;
            // The offset is saved only when leaving the library. Moving from one detail to another
            // keeps the library offset saved earlier.
            if (SelectedPlayId.Length == 0)
                libraryOffset = scroll.VerticalOffset;
            Demo?.Dispose();
            JsonNode adapted = AdaptPlaybookValue(play);
            // The id comes from the adapted node, not the original one.
            SelectedPlayId = Text(adapted, "id");
            var backContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            backContent.Children.Add(new FontIcon { Glyph = "\uE76B", FontSize = 10 });
            backContent.Children.Add(MainWindow.Label(labels("say.title", "Playbook"), 12.5, false));
            BackButton.Content = backContent;
            BackButton.Background = ThemeBrush("RelayCardBrush");
            BackButton.Padding = new Thickness(9, 0, 9, 0);
            BackButton.IsTabStop = true;
            BackButton.IsHitTestVisible = true;
            AutomationProperties.SetName(BackButton, L10n.T("win.settings.playbook.back"));
            // Navigate is handed to the detail so that it can end the dialog with a destination.
            scroll.Content = owner.BuildPlaybookDetail(adapted, labels, Navigate, animateDemo, out PlaybookDemo detailDemo);
            Demo = detailDemo;
            // Each detail starts scrolled to the top.
            scroll.ChangeView(null, 0, null, true);
        }

        public void Back()
        {
            // Back does nothing on the library, so BackCount counts only real returns from a
            // detail.
            if (SelectedPlayId.Length == 0)
                return;
            BackCount++;
            ShowLibrary();
        }

        public void Close()
        {
            Result = new PlaybookResult(PlaybookAction.Close, "");
            // Hiding raises Closing, which stops the demo.
            Dialog.Hide();
        }

        public void Navigate(string destination)
        {
            // Only these four destinations are accepted. Any other value is ignored and the dialog
            // stays open.
            if (destination != "general" && destination != "memory" && destination != "people" && destination != "scenes")
                return;
            Result = new PlaybookResult(PlaybookAction.Navigate, destination);
            Dialog.Hide();
        }

        public void Dispose()
        {
            Demo?.Dispose();
            // Removing the window handler keeps the window from holding this session alive.
            owner.Root.SizeChanged -= OwnerSizeChanged;
            scroll.Loaded -= RestoreLibraryOffset;
        }
    }

    private sealed partial class PlaybookDemo : IDisposable
    {
        private readonly JsonNode play;
        private readonly JsonNode[] turns;
        private readonly bool animateDemo;
        private readonly string presentation;
        private Border? contextCard;
        private Border? resultField;
        private Microsoft.UI.Xaml.Shapes.Rectangle? screenOutline;
        private ScaleTransform? screenScale;
        /// <summary>
        /// Each playback gets its own token source, which is cancelled to abandon that run.
        /// </summary>
        private CancellationTokenSource? playbackCancellation;
        private bool disposed;

        public Button ReplayButton { get; }
        public bool IsAnimating { get; private set; }
        public bool ReducedMotion { get; private set; }
        public int ReplayCount { get; private set; }
        public int VisibleTurnIndex { get; private set; }
        public Exception? PlaybackError { get; private set; }
    }
}
