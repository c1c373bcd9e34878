/*
 * Builds the native stage host and drives the single shared WebView2 renderer that draws over it.
 * QStage makes a host Grid whose first child is a non-interactive frame holding the poster, an
 * optional cue callout and optional pulsing lights. It records that host and its settings in the
 * shared qStage* fields. PositionQStage lays the renderer over the current host, UpdateQStage
 * posts those fields to the renderer, and CloseQStage tears it down and shows the poster again.
 * The qStageIdleVisit counter orders these steps: each new host and each release bumps it, so an
 * older idle timer that wakes later closes nothing.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Web.WebView2.Core;
using Windows.Foundation;

namespace Relay.Settings;

// The Relay Q 3-D stage: a native poster frame that the shared WebView2 renderer
// (https://relay-q.local/stage.html) covers once it reports "ready". One renderer serves every
// stage host; leaving a host hides it, and it closes after a while idle.
public partial class MainWindow
{
    /// <summary>
    /// Later calls replace the shared qStage* state, so the most recently built host becomes the
    /// one the renderer serves.
    /// </summary>
    private Grid QStage(Image poster, string pose, bool dark, double height, bool breathing, bool fillHeight, string cue, QPower power)
    {
        var viewport = new Canvas();
        viewport.Children.Add(poster);
        // The native frame is the host's first child: the renderer collapses it when ready.
        var frame = new Grid { IsHitTestVisible = false };
        frame.Children.Add(viewport);
        var host = new Grid { Height = height };
        host.Children.Add(frame);
        var stage = new StageFrame { pose = pose, fillHeight = fillHeight, poster = poster, cue = cue, viewport = viewport, owner = this, host = host };
        // cue must not be null. An empty cue adds no callout.
        if (cue.Length > 0)
        {
            stage.callout = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            stage.callout.Children.Add(new Border { Width = 22, Height = 1, VerticalAlignment = VerticalAlignment.Center, Background = ThemeBrush("RelayAccentBrush") });
            stage.callout.Children.Add(Label(QT(cue), 12, false));
            viewport.Children.Add(stage.callout);
        }
        if (breathing)
        {
            stage.lights = new Canvas();
            // Two 5×5 accent dots share one Canvas, so a single opacity animation pulses both.
            for (var i = 0; i < 2; i++) stage.lights.Children.Add(new Ellipse { Width = 5, Height = 5, Fill = ThemeBrush("RelayAccentBrush") });
            var fade = new DoubleAnimation { From = 0.25, To = 1, Duration = TimeSpan.FromSeconds(1.4) };
            Storyboard.SetTarget(fade, stage.lights);
            Storyboard.SetTargetProperty(fade, "Opacity");
            // With AutoReverse the opacity runs from 0.25 to 1 in 1.4 s and back in another 1.4 s.
            // That is a 2.8 s cycle, repeated forever.
            var pulse = new Storyboard { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, Children = { fade } };
            // The pulse is started from Loaded, so the lights only animate once they are in the
            // visual tree.
            stage.lights.Loaded += (_, _) => pulse.Begin();
            viewport.Children.Add(stage.lights);
        }
        viewport.SizeChanged += stage.OnViewportSizeChanged;
        host.Loaded += stage.OnHostLoaded;
        host.Unloaded += stage.OnHostDetached;
        host.Unloaded += stage.OnHostUnloaded;
        // Bumping the counter makes any pending ReleaseIdleQStageAsync see a newer visit, so it
        // leaves the renderer open for this host.
        qStageIdleVisit++;
        // PositionQStage and OpenQStageAsync act only for this host and ignore older ones.
        qStageHost = host;
        qStagePose = pose;
        qStageDark = dark;
        qStageBreathing = breathing;
        qStageFillHeight = fillHeight;
        qStageCue = cue;
        qStagePower = power;
        return host;
    }

    /// <summary>
    /// ??= caches the creation task, so every caller shares one environment and one user-data
    /// folder under LocalApplicationData. OpenQStageAsync clears a faulted task so the next call
    /// tries again.
    /// </summary>
    private Task<CoreWebView2Environment> QStageEnvironmentAsync() =>
        qStageEnvironment ??= CoreWebView2Environment.CreateWithOptionsAsync(null,
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Relay", "Settings", "WebView2"),
            new CoreWebView2EnvironmentOptions()).AsTask();

    // Lays the renderer over its host, clipped to the part the page shows.
    private void PositionQStage(Grid host)
    {
        // Does nothing without a renderer, or when asked about a host that is no longer current.
        if (qStageBrowser is not { } browser || !ReferenceEquals(host, qStageHost)) return;
        if (!host.IsLoaded || host.XamlRoot is null)
        {
            browser.Visibility = Visibility.Collapsed;
            return;
        }
        // During onboarding the whole Root is the visible area. Otherwise it is the scrolling
        // page.
        FrameworkElement coordinates = NeedsOnboarding ? Root : PageScroll;
        var bounds = host.TransformToVisual(QStageLayer).TransformBounds(new Rect(0, 0, host.ActualWidth, host.ActualHeight));
        var visible = coordinates.TransformToVisual(QStageLayer).TransformBounds(new Rect(0, 0, coordinates.ActualWidth, coordinates.ActualHeight));
        // If the two do not overlap, visible becomes Rect.Empty.
        visible.Intersect(bounds);
        // Unchanged geometry skips the layout and clip writes, so repeated size or scroll events
        // cost little.
        if (bounds == qStageBounds && visible == qStageVisible) return;
        qStageBounds = bounds;
        qStageVisible = visible;
        Canvas.SetLeft(browser, bounds.X);
        Canvas.SetTop(browser, bounds.Y);
        browser.Width = bounds.Width;
        browser.Height = bounds.Height;
        var shown = !visible.IsEmpty && visible.Width > 0 && visible.Height > 0;
        // The clip is in the renderer's own coordinates. Bounds at (100,50) sized 400×300, with
        // visible at (100,80) sized 400×270, give a clip of (0,30,400,270).
        browser.Clip = shown ? new RectangleGeometry { Rect = new Rect(visible.X - bounds.X, visible.Y - bounds.Y, visible.Width, visible.Height) } : null;
        browser.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
    }

    // Hands the renderer the current host's pose, theme, cue and power once it is configured.
    private void UpdateQStage()
    {
        // Once the renderer is ready, the host's first child (the native poster frame) is
        // collapsed, so only the renderer shows.
        if (qStageReady && qStageHost?.Children.FirstOrDefault() is Grid frame) frame.Visibility = Visibility.Collapsed;
        // Before configuration, or without a live CoreWebView2, nothing is posted. The fields keep
        // their latest values for the next call.
        if (!qStageConfigured || qStageBrowser?.CoreWebView2 is not { } core) return;
        core.PostWebMessageAsJson(new JsonObject
        {
            ["type"] = "configure",
            ["pose"] = qStagePose,
            ["theme"] = qStageDark ? "dark" : "light",
            ["breathing"] = qStageBreathing,
            ["fill_height"] = qStageFillHeight,
            ["cue"] = qStageCue,
            ["power"] = new JsonObject
            {
                ["core"] = qStagePower.Core, ["grip"] = qStagePower.Grip, ["stand"] = qStagePower.Stand,
                ["dock"] = qStagePower.Dock, ["external"] = qStagePower.External, ["grip_to_core"] = qStagePower.GripToCore,
            },
        }.ToJsonString());
    }

    private void CloseQStage()
    {
        var browser = qStageBrowser;
        qStageBrowser = null;
        // Readiness and configuration are reset, so the next open starts the handshake over.
        qStageReady = qStageConfigured = false;
        // Clearing the cached geometry forces the next PositionQStage call to apply its layout
        // again.
        qStageBounds = qStageVisible = default;
        // The current host's poster frame comes back, because no renderer covers it any more.
        if (qStageHost?.Children.FirstOrDefault() is Grid frame) frame.Visibility = Visibility.Visible;
        if (browser is null) return;
        // The field is cleared before the control is removed and closed. Code that awaited on the
        // old browser then fails its reference checks.
        QStageLayer.Children.Remove(browser);
        browser.Close();
    }

    // Leaving a stage host hides the renderer at once; it closes only if no host takes it back.
    private async Task ReleaseIdleQStageAsync()
    {
        // Each release takes a new ticket. Any later QStage call or release invalidates it.
        var visit = ++qStageIdleVisit;
        qStageHost = null;
        qStageBounds = qStageVisible = default;
        if (qStageBrowser != null) qStageBrowser.Visibility = Visibility.Collapsed;
        await Task.Delay(TimeSpan.FromSeconds(30));
        // The renderer closes only if nothing bumped the counter during the 30 s and no host was
        // claimed.
        if (visit == qStageIdleVisit && qStageHost is null) CloseQStage();
    }

    // Turns the resident stage's power cue off until the next render hands it the charging state.
    private void ResidentPowerOff()
    {
        // The power value is reset to its default and sent at once, if the renderer is configured.
        qStagePower = default;
        UpdateQStage();
    }
}
