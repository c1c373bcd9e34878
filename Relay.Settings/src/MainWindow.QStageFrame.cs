/*
 * Lays out a placeholder stage inside a viewport and ties a host element's lifecycle to the owning
 * window's stage browser. OnViewportSizeChanged scales the poster to the viewport and places the
 * optional callout and light markers relative to it. OnHostLoaded subscribes to host layout and
 * page scroll so the window repositions its stage and tries to open it once the host is on screen.
 * OnHostDetached removes those handlers, and OnHostUnloaded defers a release check to the
 * dispatcher queue.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Relay.Settings;

public partial class MainWindow
{
    private sealed class StageFrame
	    {
	        /// <summary>
	        /// A pose of "standing" selects square sizing from the shorter side and the first set
	        /// of light offsets; any other value uses the wider sizing.
	        /// </summary>
	        public string pose = null!;
	        public bool fillHeight;
	        public Image poster = null!;
	        public StackPanel callout = null!;
	        public string cue = null!;
	        public Canvas lights = null!;
	        public Canvas viewport = null!;
	        public MainWindow owner = null!;
	        public Grid host = null!;
	        public DispatcherQueueHandler openCallback = null!;

        internal void OnViewportSizeChanged(object sender, SizeChangedEventArgs e)
        {
            double wide = e.NewSize.Width, tall = e.NewSize.Height;
            // Example: for a 400×300 viewport, standing gives 1.12×300=336, so the poster sits at
            // left 32 and top -18; otherwise, without fillHeight, min(450, 800)=450.
            double size = pose == "standing"
                ? 1.12 * Math.Min(wide, tall)
                : Math.Min(tall * 1.5, wide * (fillHeight ? 3.8 : 2.0));
            poster.Width = poster.Height = size;
            Canvas.SetLeft(poster, (wide - size) / 2);
            Canvas.SetTop(poster, (tall - size) / 2);
            if (callout is not null)
            {
                bool valid = cue == "settings.relayQGuideV2.hot.tip";
                // Measuring with unbounded space fills DesiredSize so the callout can be clamped
                // and vertically centred by its natural size.
                callout.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(callout, Math.Clamp(wide / 2 + size * (valid ? .02 : -.035),
                    0, Math.Max(0, wide - callout.DesiredSize.Width)));
                Canvas.SetTop(callout, tall / 2 + size * (valid ? -.29 : .20) -
                    callout.DesiredSize.Height / 2);
            }
            if (lights is not null)
            {
                bool standing = pose == "standing";
                // Offsets are fractions of size, so the two lights follow the poster as it scales;
                // lights must contain at least two children.
                Canvas.SetLeft(lights.Children[0], (wide - size) / 2 + size * (standing ? .4659 : .458255) - 2.5);
                Canvas.SetTop(lights.Children[0], (tall - size) / 2 + size * (standing ? .635587 : .630996) - 2.5);
                Canvas.SetLeft(lights.Children[1], (wide - size) / 2 + size * (standing ? .465967 : .456358) - 2.5);
                Canvas.SetTop(lights.Children[1], (tall - size) / 2 + size * (standing ? .657024 : .653045) - 2.5);
            }
            // The poster can be larger than the viewport, so clipping to the viewport rectangle
            // hides whatever spills outside it.
            viewport.Clip = new RectangleGeometry { Rect = new(0, 0, wide, tall) };
        }

        internal void OpenIfVisible()
        {
            // A late DispatcherQueue Low handoff can outlive a startup downgrade.
            // Never attach a replacement native frame after closing.
            if (owner.closed || !host.IsLoaded || !ReferenceEquals(host, owner.qStageHost) ||
                owner.qStageBrowser is not null) return;
            // During onboarding, bounds are measured against Root, otherwise against PageScroll;
            // the stage opens only if the host has area and overlaps that element vertically.
            FrameworkElement coordinates = owner.NeedsOnboarding ? owner.Root : owner.PageScroll;
            var bounds = host.TransformToVisual(coordinates)
                .TransformBounds(new(0, 0, host.ActualWidth, host.ActualHeight));
            if (bounds.Width > 0 && bounds.Height > 0 && bounds.Bottom > 0 && bounds.Top < coordinates.ActualHeight)
                owner.OpenQStageAsync(host);
        }

        internal void OnHostLayoutUpdated(object? sender, object args) => owner.PositionQStage(host);

        internal void OnPageScrollViewChanged(object? sender, ScrollViewerViewChangedEventArgs args)
        {
            owner.PositionQStage(host);
            // Repositioning follows every scroll step, but opening is only attempted once
            // scrolling settles.
            if (!args.IsIntermediate) OpenIfVisible();
        }

        internal void OnHostLoaded(object sender, RoutedEventArgs args)
        {
            host.LayoutUpdated += OnHostLayoutUpdated;
            owner.PageScroll.ViewChanged += OnPageScrollViewChanged;
            // Cached visibility and bounds are reset only when this frame's host is the window's
            // current stage host.
            if (ReferenceEquals(host, owner.qStageHost)) owner.qStageVisible = owner.qStageBounds = default;
            owner.PositionQStage(host);
            if (ReferenceEquals(host, owner.qStageHost)) owner.UpdateQStage();
            // Low priority runs the visibility check after pending layout; OpenIfVisible repeats
            // its guards because the window may have changed by then.
            owner.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, OpenIfVisible);
        }

        internal void OnHostDetached(object sender, RoutedEventArgs args)
        {
            // These removals must match the subscriptions in OnHostLoaded so a detached host stops
            // driving positioning.
            host.LayoutUpdated -= OnHostLayoutUpdated;
            owner.PageScroll.ViewChanged -= OnPageScrollViewChanged;
        }

        internal async void OnStageRequested(object sender, RoutedEventArgs args)
        {
            await owner.OpenQStageAsync(host);
        }

        internal void OnHostUnloaded(object sender, RoutedEventArgs args) =>
            owner.DispatcherQueue.TryEnqueue(ReleaseIfUnloaded);

        internal void ReleaseIfUnloaded()
        {
            if (ReferenceEquals(owner.qStageHost, host) && !host.IsLoaded)
                owner.ReleaseIdleQStageAsync();
        }
    }
}
