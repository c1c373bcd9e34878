/*
 * Holds the state objects behind the settings window's event handlers: each scope captures the
 * controls and data that one page or row needs, and its methods are attached as event handlers or
 * button actions. The memory scopes turn user edits into JSON objects with an "action" key and
 * pass them to the window's SendAsync; the smaller fact, question and text scopes reach the window
 * through a shared MemoryPageScope. The layout scopes re-run their layout when a size changes and
 * switch between stacked and side-by-side arrangements at fixed width thresholds. The history-row
 * scope tracks pointer, selection and focus state to decide when its actions show.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Core;

namespace Relay.Settings;

public partial class MainWindow : Window {
    /// <summary>
    /// Appends one line per KeyDown event to the file at keyboardLog, which must be set before the
    /// handler is attached, because AppendAllText cannot take a null path.
    /// </summary>
    private sealed class KeyboardLogScope {
        public string keyboardLog;
        public KeyboardLogScope() {
        }
        internal void OnKeyDown(object? sender, KeyRoutedEventArgs key) {
            // The right Shift state is read from the current thread's keyboard, because
            // KeyRoutedEventArgs only describes the key that raised the event.
            CoreVirtualKeyStates rightShift = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.RightShift);
            File.AppendAllText(keyboardLog, $"key={key.Key} original={key.OriginalKey} scan={key.KeyStatus.ScanCode:X} extended={key.KeyStatus.IsExtendedKey} repeat={key.KeyStatus.WasKeyDown} rightShift={rightShift}\n");
        }
    }
    private sealed class ChoiceMatch {
        public string? value;
        public ChoiceMatch() {
        }
        /// <summary>
        /// Used as a predicate to find the Choice whose Id equals value; a null value matches only
        /// a Choice with a null Id.
        /// </summary>
        internal bool Matches(Choice x) {
            return x.Id == value;
        }
    }
    /// <summary>
    /// Moves control from beside its label to below it when the row gets narrower than 410 pixels.
    /// </summary>
    private sealed class ResponsiveRowScope {
        public Grid? row;
        public FrameworkElement? control;
        public ResponsiveRowScope() {
        }
        internal void OnSizeChanged(object? sender, SizeChangedEventArgs args) {
            bool narrow = args.NewSize.Width < 410.0;
            // Collapsing column 1 to zero width, rather than removing it, lets the same grid serve
            // both layouts; a wide row gives the control a fixed 200-pixel column.
            row!.ColumnDefinitions[1].Width = new GridLength(narrow ? 0 : 200);
            Grid.SetColumn(control, !narrow ? 1 : 0);
            Grid.SetRow(control, narrow == true ? 1 : 0);
            // The control goes to row 1, column 0 when narrow, so the top and bottom margins only
            // apply in the stacked layout.
            control!.Margin = new Thickness(0.0, narrow ? 10.0 : 0.0, 0.0, narrow ? 12.0 : 0.0);
        }
    }
    /// <summary>
    /// Lays out a list pane (left), a divider and a detail pane (detailScroll) in a three-column
    /// grid, stacking them below 610 pixels of width. The people flag picks a variant whose height
    /// is fitted to the visible page.
    /// </summary>
    private sealed class SplitLayoutScope {
        public bool people;
        public Grid? grid;
        public MainWindow? window;
        public Border? left;
        public ScrollViewer? detailScroll;
        public Border? divider;
        public SplitLayoutScope() {
        }
        /// <summary>
        /// Sizes the grid so that it ends at the bottom of the page scroller's viewport. For
        /// example, with a viewport of 800, page margins of 20 and 20, and the grid 150 below the
        /// page's top, available is 609 and the height becomes 609.
        /// </summary>
        internal void FitPeopleHeight() {
            // Runs only for the people variant in wide mode, and only after loading, because
            // TransformToVisual needs the grid to be in the visual tree.
            if (!people || !grid!.IsLoaded || grid.ActualWidth < 610.0) {
                return;
            }
            GeneralTransform transform = grid.TransformToVisual(window!.Page);
            double top, available, height;
            Point origin;
            origin = default(Point);
            origin = transform.TransformPoint(origin);
            top = origin.Y;
            // The extra 1.0 keeps the grid a pixel short of the viewport, and Math.Max below keeps
            // a negative result from becoming the height.
            available = window.PageScroll.ActualHeight - window.Page.Margin.Top - window.Page.Margin.Bottom - top - 1.0;
            height = Math.Max(0.0, Math.Floor(available));
            // Setting Height triggers another layout pass and so another LayoutUpdated call;
            // writing only on a real change keeps that loop from running forever.
            if (double.IsNaN(grid.Height) || Math.Abs(grid.Height - height) > 0.1) {
                grid.Height = height;
            }
        }
        /// <summary>
        /// A grid that has not been measured yet has an ActualWidth of 0, so it is laid out as wide
        /// until its first SizeChanged.
        /// </summary>
        internal void ApplyLayout() {
            bool narrow = grid!.ActualWidth > 0.0 && grid.ActualWidth < 610.0;
            left!.CornerRadius = people ? (narrow ? new CornerRadius(8.0, 8.0, 0.0, 0.0) : new CornerRadius(8.0, 0.0, 0.0, 8.0)) : new CornerRadius(8.0);
            // Only the wide people layout may shrink below 430, because its height is fitted to
            // the viewport instead.
            grid.MinHeight = people && !narrow ? 0 : 430;
            if (narrow) {
                grid.Height = double.NaN;
            }
            else if (people) {
                FitPeopleHeight();
            }
            else {
                // Non-people wide grids fill the viewport less 110 pixels, but never drop below
                // 430.
                grid.Height = Math.Max(430.0, window!.PageScroll.ActualHeight - 110.0);
            }
            // The list column takes a share of the width, clamped to a range. At 800 pixels a
            // people grid gets 800 × 0.32 = 256; at 1000 pixels it gets 320, clamped to 280. A
            // non-people grid at 800 pixels gets 248.
            grid.ColumnDefinitions[0].Width = narrow ? new GridLength(1.0, GridUnitType.Star) : new GridLength(Math.Clamp(grid.ActualWidth * (people ? 0.32 : 0.31), (double)(people ? 220 : 216), (double)(people ? 280 : 260)));
            // In wide mode column 1 holds the divider: 1 pixel for people and a 24-pixel gap
            // otherwise.
            grid.ColumnDefinitions[1].Width = new GridLength(narrow ? 0 : people ? 1 : 24);
            grid.ColumnDefinitions[2].Width = narrow ? new GridLength(0.0) : new GridLength(1.0, GridUnitType.Star);
            // When stacked, the list row gets a fixed 230 pixels and the detail pane flows below
            // it in row 1.
            grid.RowDefinitions[0].Height = narrow ? new GridLength(230.0) : new GridLength(1.0, GridUnitType.Star);
            grid.RowDefinitions[1].Height = GridLength.Auto;
            Grid.SetColumnSpan(left, narrow ? 3 : 1);
            Grid.SetColumn(detailScroll, narrow ? 0 : 2);
            Grid.SetColumnSpan(detailScroll, narrow ? 3 : 1);
            Grid.SetRow(detailScroll, narrow == true ? 1 : 0);
            // Scrolling is turned off in the narrow layout, so the stacked detail pane grows to
            // its content.
            detailScroll!.VerticalScrollBarVisibility = narrow ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
            detailScroll.Margin = new Thickness(0.0, narrow && !people ? 12.0 : 0.0, 0.0, 0.0);
            divider!.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        }
        internal void OnPageScrollSizeChanged(object? sender, SizeChangedEventArgs args) {
            ApplyLayout();
        }
        internal void OnLayoutUpdated(object? sender, object args) {
            FitPeopleHeight();
        }
        /// <summary>
        /// The grid height depends on the page scroller's viewport, so the handler on PageScroll is
        /// added here and removed in OnUnloaded, tying the subscription to the grid's time in the
        /// tree.
        /// </summary>
        internal void OnLoaded(object? sender, RoutedEventArgs e) {
            window!.PageScroll.SizeChanged += OnPageScrollSizeChanged;
            if (people) {
                grid!.LayoutUpdated += OnLayoutUpdated;
            }
            ApplyLayout();
        }
        internal void OnUnloaded(object? sender, RoutedEventArgs e) {
            window!.PageScroll.SizeChanged -= OnPageScrollSizeChanged;
            if (people) {
                grid!.LayoutUpdated -= OnLayoutUpdated;
            }
        }
        internal void OnSizeChanged(object? sender, SizeChangedEventArgs e) {
            ApplyLayout();
        }
    }
    /// <summary>
    /// Working-memory entries use their own "memory_remove_working" action, separate from stored
    /// facts.
    /// </summary>
    private sealed class WorkingMemoryScope {
        public string? workingId;
        public MainWindow.MemoryPageScope memoryScope;
        public WorkingMemoryScope() {
        }
        internal Task RemoveAsync() {
            return memoryScope.owner!.SendAsync(new JsonObject {
                ["action"] = "memory_remove_working",
                ["id"] = workingId
            });
        }
    }
    /// <summary>
    /// Builds the home dashboard, which has one column below 760 pixels of width and a main column
    /// plus a 272-pixel rail at or above it. The optional cards (say, away, insights, portrait) may
    /// be null and are then skipped.
    /// </summary>
    private sealed class HomePageScope {
        public JsonNode? home;
        public MainWindow? window;
        public TextBlock? title;
        public Grid? artwork;
        public bool? wideLayout;
        public StackPanel? left;
        public StackPanel? rail;
        public Grid? dashboard;
        public Border? say;
        public Border? away;
        public Border? history;
        public Border? promotion;
        public Border? insights;
        public Border? portrait;
        public HomePageScope() {
        }
        internal string Label(string key, string fallback = "") {
            // The label comes from home's "labels" node, then the localized "home." string, then
            // fallback, and the result is passed through L10n.Platformize.
            return L10n.Platformize(Relay.Settings.MainWindow.Text(home?["labels"], key, L10n.TryGet("home." + key) ?? fallback));
        }
        internal Task OpenRelayQAsync() {
            window!.NavigateTo("relayQ");
            return Task.CompletedTask;
        }
        internal Task DismissEntryAsync() {
            return window!.CommandAsync("save", "q_entry_dismissed", JsonValue.Create(true), null);
        }
        internal void ApplyLayout(double width) {
            bool wide = width >= 760.0;
            title!.FontSize = wide ? 28 : 25;
            window!.Page.Spacing = wide ? 22 : 20;
            // When narrow, the artwork scales with the width: at 400 pixels it is 400 × 0.46 =
            // 184, and from about 479 pixels on it is capped at 220. Math.Max keeps a zero width
            // from producing a zero height.
            artwork!.Height = wide ? 160.0 : Math.Min(Math.Max(width, 1.0) * 0.46, 220.0);
            // Sizes update on every call, but the cards are rebuilt only when the mode changes.
            // wideLayout starts as null, so the first call always builds them.
            if (wideLayout == wide) {
                return;
            }
            wideLayout = wide;
            // Both panels are cleared before the cards are re-added, because an element can have
            // only one parent.
            left!.Children.Clear();
            rail!.Children.Clear();
            dashboard!.ColumnSpacing = wide ? 14 : 0;
            dashboard.ColumnDefinitions[1].Width = new GridLength(wide ? 272 : 0);
            rail.Visibility = wide ? Visibility.Visible : Visibility.Collapsed;
            if (say != null) {
                left.Children.Add(say);
            }
            // Wide mode keeps the conversation cards in the main column and moves the promotion,
            // insights and portrait cards to the rail.
            if (wide) {
                if (away != null) {
                    left.Children.Add(away);
                }
                left.Children.Add(history!);
                rail.Children.Add(promotion!);
                if (insights != null) {
                    rail.Children.Add(insights);
                }
                if (portrait != null) {
                    rail.Children.Add(portrait);
                }
            }
            else {
                // Narrow mode stacks everything in one column, with promotion first and history
                // last.
                left.Children.Add(promotion!);
                if (insights != null) {
                    left.Children.Add(insights);
                }
                if (portrait != null) {
                    left.Children.Add(portrait);
                }
                if (away != null) {
                    left.Children.Add(away);
                }
                left.Children.Add(history!);
            }
        }
        internal void OnSizeChanged(object? sender, SizeChangedEventArgs args) {
            ApplyLayout(args.NewSize.Width);
        }
    }
    private sealed partial class HistoryRowScope {
        /// <summary>
        /// State of one history row: its copy, retry and delete actions, plus the pointer, focus
        /// and text-selection flags that decide when those actions show.
        /// </summary>
        public MainWindow window;
        public string? id;
        public bool asrActive;
        public string? cachedTranscript;
        public Button? asrButton;
        public Func<string, string, string>? L;
        public string? copy;
        public Button? copyButton;
        public bool selecting;
        public List<TextBlock>? selectableText;
        public bool keyboardActions;
        /// <summary>
        /// A TickCount64 deadline; hover styling and pointer-driven actions stay hidden until it
        /// passes.
        /// </summary>
        public long suppressHoverUntil;
        public Grid? actions;
        public bool pointerInside;
        public Border? hoverSurface;
        public Border? actionFade;
        public Border? divider;
        public Grid? row;
        public bool expanded;
        public TextBlock? content;
        public StackPanel? list;
        public RoutedEventHandler? routedHandler;
        public HistoryRowScope() {
        }
        internal Task RetryAsync() {
            return window.CommandAsync("history_retry", null, null, id);
        }
        /// <summary>
        /// Copies the text to the clipboard, then shows a check glyph and a "copied" label for 1.8
        /// seconds before putting back the copy glyph.
        /// </summary>
        internal async Task CopyAsync() {
            try {
                DataPackage package = new DataPackage();
                package.SetText(copy);
                Clipboard.SetContent(package);
                // Flush keeps the text on the clipboard after the app exits.
                Clipboard.Flush();
                copyButton!.Content = Relay.Settings.MainWindow.HistoryGlyph("check", false);
                ToolTipService.SetToolTip(copyButton, L10n.T("common.copied"));
                AutomationProperties.SetName(copyButton, L10n.T("common.copied"));
                await Task.Delay(1800);
                copyButton.Content = Relay.Settings.MainWindow.HistoryGlyph("copy", false);
                ToolTipService.SetToolTip(copyButton, L!.Invoke("history.icon.copy", ""));
                AutomationProperties.SetName(copyButton, L.Invoke("history.icon.copy", ""));
            } catch (Exception) {
                window.Notice.Title = L10n.T("win.settings.notice.copyTextFailed.title");
                window.Notice.Message = L10n.T("win.settings.notice.copyTextFailed.message");
                window.Notice.IsOpen = true;
            }
        }
        internal Task DeleteAsync() {
            return window.CommandAsync("history_delete", null, null, id);
        }
        /// <summary>
        /// The actions show only when asked for, when no selection is in progress and no text in
        /// the row is selected, and when either focus came from the keyboard or the hover delay has
        /// passed.
        /// </summary>
        internal void ShowActions(bool show) {
            bool visible;
            if (show && !selecting && !selectableText!.Any(block => block.SelectedText.Length > 0)) {
                visible = keyboardActions || Environment.TickCount64 >= suppressHoverUntil;
            }
            else {
                visible = false;
            }
            show = visible;
            actions!.Opacity = show ? 1.0 : 0.0;
            actions.IsHitTestVisible = show;
            // Hover styling follows the pointer alone, not keyboard focus, so a focused row keeps
            // its card background.
            bool hovered = pointerInside && !(Environment.TickCount64 < suppressHoverUntil);
            hoverSurface!.Background = hovered ? Relay.Settings.MainWindow.ThemeBrush("RelayControlBrush") : new SolidColorBrush(Colors.Transparent);
            actionFade!.Background = Relay.Settings.MainWindow.HistoryFadeBrush(Relay.Settings.MainWindow.ThemeBrush(hovered ? "RelayControlBrush" : "RelayCardBrush"));
            if (divider != null) {
                divider.Opacity = hovered ? 0.0 : 1.0;
            }
            // Raising the hovered row above its neighbours keeps its hover surface from being
            // drawn under them.
            Canvas.SetZIndex(row, hovered ? 1 : 0);
        }
        internal void OnPointerEntered(object? sender, PointerRoutedEventArgs args) {
            pointerInside = true;
            selecting = args.GetCurrentPoint(row).Properties.IsLeftButtonPressed;
            ShowActions(true);
        }
        internal void OnPointerExited(object? sender, PointerRoutedEventArgs e) {
            pointerInside = false;
            ShowActions(keyboardActions);
        }
        internal void OnPointerMoved(object? sender, PointerRoutedEventArgs args) {
            selecting = args.GetCurrentPoint(row).Properties.IsLeftButtonPressed;
            ShowActions(pointerInside || keyboardActions);
        }
        internal void OnPointerPressed(object? sender, PointerRoutedEventArgs args) {
            // Walks up from the pressed element to the row; a press on any Button inside the row
            // leaves the actions visible so that the click can land.
            for (DependencyObject? node = args.OriginalSource as DependencyObject; node != null && node != row!; node = VisualTreeHelper.GetParent(node)) {
                if (node is Button) {
                    return;
                }
            }
            // Any other press may start a text selection, so the actions hide until the pointer is
            // released.
            selecting = true;
            ShowActions(false);
        }
        internal void OnPointerReleased(object? sender, PointerRoutedEventArgs e) {
            selecting = false;
            ShowActions(pointerInside || keyboardActions);
        }
        /// <summary>
        /// Focus sets keyboardActions, which makes the actions show and stay visible after the
        /// pointer leaves.
        /// </summary>
        internal void OnGotFocus(object? sender, RoutedEventArgs e) {
            keyboardActions = true;
            ShowActions(true);
        }
    }
}
