/*
 * Fades a ScrollViewer's template scrollbars out and back in, driven by an attached boolean that
 * creates or tears down a per-viewer State object kept in a private attached property. On load,
 * State finds the bars in the template, makes them transparent with an opacity transition, and
 * watches pointer entry and exit on each bar. ViewChanged compares offsets against the last seen
 * values, and a real move shows the bars only under the conditions the class summary lists. Each
 * Show restarts a single-shot dispatcher timer whose tick hides the bars unless the pointer is on
 * a bar or a manipulation is running.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Relay.Settings;

/// <summary>
/// Hides a ScrollViewer's scrollbars; they return on actual scroll and on
/// hovering a bar. An offset change counts as a scroll while the bars are
/// already shown, during direct manipulation, while the pointer is over a bar,
/// or shortly after wheel or key input on the ScrollViewer.
/// </summary>
public static class ScrollBarAutoHide
{
    /// <summary>
    /// Each Show restarts this countdown, so the bars stay up until 900 ms pass with no qualifying
    /// scroll.
    /// </summary>
    private static readonly TimeSpan HideDelay = TimeSpan.FromMilliseconds(900);
    /// <summary>
    /// Wheel or key input at time t makes an offset change at t+300 ms count as a scroll, but not
    /// one at t+700 ms while the bars are hidden and no other condition holds.
    /// </summary>
    private static readonly TimeSpan InputWindow = TimeSpan.FromMilliseconds(600);
    private static readonly TimeSpan FadeDuration = TimeSpan.FromMilliseconds(180);

    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled", typeof(bool), typeof(ScrollBarAutoHide),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// Holds the State created for one ScrollViewer, so that disabling can find it again and detach
    /// it.
    /// </summary>
    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached(
            "State", typeof(object), typeof(ScrollBarAutoHide), new PropertyMetadata(null));

    public static bool GetIsEnabled(ScrollViewer scroll)
        => (bool)scroll.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(ScrollViewer scroll, bool value)
        => scroll.SetValue(IsEnabledProperty, value);

    /// <summary>The ScrollViewer's own bars, for chroming. Empty until loaded.</summary>
    internal static IReadOnlyList<ScrollBar> Bars(ScrollViewer scroll)
        => (scroll.GetValue(StateProperty) as State)?.Bars ?? System.Array.Empty<ScrollBar>();

    private static void OnIsEnabledChanged(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        if (target is not ScrollViewer scroll) return;

        // The old State is detached before any new one is attached, so its handlers are never left
        // on the viewer alongside a fresh set.
        if (scroll.GetValue(StateProperty) is State old)
        {
            old.Detach();
            scroll.ClearValue(StateProperty);
        }

        if (args.NewValue is bool enabled && enabled)
            scroll.SetValue(StateProperty, new State(scroll));
    }

    private sealed class State
    {
        private readonly ScrollViewer scroll;
        private readonly List<ScrollBar> bars = new();
        /// <summary>
        /// Kept as fields because RemoveHandler needs the same delegate instances that AddHandler
        /// received.
        /// </summary>
        private readonly PointerEventHandler wheel;
        private readonly KeyEventHandler key;
        private DispatcherQueueTimer? hideTimer;
        /// <summary>
        /// MinValue makes the input-window test fail until the first wheel or key event arrives.
        /// </summary>
        private DateTime lastInput = DateTime.MinValue;
        /// <summary>
        /// Offsets from the previous ViewChanged, used to skip notifications that do not move the
        /// content.
        /// </summary>
        private double lastX, lastY;
        private bool manipulating, overBar, shown;

        public IReadOnlyList<ScrollBar> Bars => bars;

        public State(ScrollViewer scroll)
        {
            this.scroll = scroll;
            wheel = (_, _) => lastInput = DateTime.UtcNow;
            key = (_, _) => lastInput = DateTime.UtcNow;

            scroll.Loaded += Loaded;
            scroll.Unloaded += Unloaded;
            scroll.ViewChanged += ViewChanged;
            scroll.DirectManipulationStarted += ManipulationStarted;
            scroll.DirectManipulationCompleted += ManipulationCompleted;
            // handledEventsToo records the timestamp even when another handler has already marked
            // the wheel or key event handled.
            scroll.AddHandler(UIElement.PointerWheelChangedEvent, wheel, handledEventsToo: true);
            scroll.AddHandler(UIElement.KeyDownEvent, key, handledEventsToo: true);

            // A viewer that is already loaded has no Loaded event left to raise for this State, so
            // the setup runs directly and its unused args are passed as null.
            if (scroll.IsLoaded)
                Loaded(scroll, null!);
        }

        public void Detach()
        {
            hideTimer?.Stop();
            scroll.Loaded -= Loaded;
            scroll.Unloaded -= Unloaded;
            scroll.ViewChanged -= ViewChanged;
            scroll.DirectManipulationStarted -= ManipulationStarted;
            scroll.DirectManipulationCompleted -= ManipulationCompleted;
            scroll.RemoveHandler(UIElement.PointerWheelChangedEvent, wheel);
            scroll.RemoveHandler(UIElement.KeyDownEvent, key);

            // Disabling leaves every bar fully opaque, without a fade and with its handlers
            // removed.
            foreach (ScrollBar bar in bars)
            {
                bar.PointerEntered -= BarEntered;
                bar.PointerExited -= BarExited;
                bar.OpacityTransition = null;
                bar.Opacity = 1;
                bar.IsHitTestVisible = true;
            }
        }

        private void Loaded(object sender, RoutedEventArgs e)
        {
            // Offsets are refreshed on each load, so a position carried over from before a reload
            // is not taken for a scroll.
            lastX = scroll.HorizontalOffset;
            lastY = scroll.VerticalOffset;

            // The bars are searched for only once, so later loads do not subscribe BarEntered and
            // BarExited twice.
            if (bars.Count > 0) return;

            if (VisualTreeHelper.GetChildrenCount(scroll) > 0)
                FindBars(VisualTreeHelper.GetChild(scroll, 0));

            foreach (ScrollBar bar in bars)
            {
                bar.Opacity = 0;
                bar.IsHitTestVisible = true;
                bar.OpacityTransition = new ScalarTransition { Duration = FadeDuration };
                bar.PointerEntered += BarEntered;
                bar.PointerExited += BarExited;
            }
        }

        // Looks only in the viewport's own chrome. ScrollContentPresenter hosts
        // the user's content, so its subtree must not be searched.
        private void FindBars(DependencyObject node)
        {
            if (node is ScrollContentPresenter) return;

            // A matching bar is not searched further, and any other node's children are all
            // visited recursively.
            if (node is ScrollBar { Name: "VerticalScrollBar" or "HorizontalScrollBar" } bar)
                bars.Add(bar);
            else
                for (int i = 0, n = VisualTreeHelper.GetChildrenCount(node); i < n; i++)
                    FindBars(VisualTreeHelper.GetChild(node, i));
        }

        private void Unloaded(object sender, RoutedEventArgs e)
        {
            // Clears both flags so that a hover or manipulation from before the unload cannot keep
            // the bars up or block the hide timer later.
            manipulating = overBar = false;
            Hide();
        }

        private void ViewChanged(object? sender, ScrollViewerViewChangedEventArgs e)
        {
            // With lastY 100 and VerticalOffset still 100, nothing moved and the method returns
            // without showing.
            bool offsetChanged = scroll.HorizontalOffset != lastX || scroll.VerticalOffset != lastY;
            lastX = scroll.HorizontalOffset;
            lastY = scroll.VerticalOffset;

            if (!offsetChanged) return;

            if (shown || manipulating || overBar || DateTime.UtcNow - lastInput < InputWindow)
                Show();
        }

        private void ManipulationStarted(object? sender, object e) => manipulating = true;

        private void ManipulationCompleted(object? sender, object e)
        {
            manipulating = false;
            // Ticks do nothing while manipulating, so the hide countdown is restarted once the
            // manipulation ends.
            if (shown) ScheduleHide();
        }

        private void BarEntered(object sender, PointerRoutedEventArgs e)
        {
            overBar = true;
            Show();
            // Show has just restarted the timer, and stopping it keeps the bars up for as long as
            // the pointer stays on a bar.
            hideTimer?.Stop();
        }

        private void BarExited(object sender, PointerRoutedEventArgs e)
        {
            overBar = false;
            // Leaving a bar starts the 900 ms countdown instead of hiding at once.
            if (shown) ScheduleHide();
        }

        private void Show()
        {
            // Opacity changes only on the hidden-to-shown transition, but every call still extends
            // the hide countdown.
            if (!shown)
            {
                shown = true;
                foreach (ScrollBar bar in bars)
                {
                    bar.Opacity = 1;
                    bar.IsHitTestVisible = true;
                }
            }
            ScheduleHide();
        }

        private void Hide()
        {
            // The timer is stopped even when the bars are already hidden, so no pending tick
            // remains.
            hideTimer?.Stop();
            if (!shown) return;

            shown = false;
            foreach (ScrollBar bar in bars)
            {
                bar.Opacity = 0;
                bar.IsHitTestVisible = true;
            }
        }

        private void ScheduleHide()
        {
            // Created lazily on the viewer's dispatcher queue, then reused for every later
            // schedule.
            if (hideTimer is null)
            {
                hideTimer = scroll.DispatcherQueue.CreateTimer();
                hideTimer.Interval = HideDelay;
                hideTimer.IsRepeating = false;
                hideTimer.Tick += (_, _) =>
                {
                    // A tick during hover or manipulation is ignored, and BarExited or
                    // ManipulationCompleted schedules the next one.
                    if (!overBar && !manipulating) Hide();
                };
            }

            // Stopping before starting restarts the countdown from the full interval.
            hideTimer.Stop();
            hideTimer.Start();
        }
    }
}
