// Code moved out of the build from src/MainWindow.17.2.xaml.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{
    private sealed partial class LaunchPreviewChecks
    {
        /// <summary>
        /// A false condition throws with the description after the "Launch preview: " prefix, which
        /// ends the run; only passing checks increment checks.
        /// </summary>
        internal void Expect(bool condition, string description)
        {
            if (!condition)
                throw new InvalidOperationException("Launch preview: " + description);
            checks++;
        }

        /// <summary>
        /// Scales the named button's keycap chrome to 1.05, waits 60 ms for layout, then checks
        /// that the chrome's transformed bounds still fit inside the keycap before saving a
        /// "-hover" capture and restoring the scale. The casts expect a StackPanel whose first
        /// child is a Border wrapping an element with a ScaleTransform; any other shape throws.
        /// </summary>
        internal async Task AssertInputPressFeedbackAsync(string name)
        {
            var stack = (StackPanel)((Button)PreviewElement(ahd.aha.GateHost, name)!).Content;
            var keycap = (Border)stack.Children[0];
            var chrome = (FrameworkElement)keycap.Child;
            var scale = (ScaleTransform)chrome.RenderTransform;
            scale.ScaleY = scale.ScaleX = 1.05;
            await Task.Delay(60);
            var bounds = chrome.TransformToVisual(keycap)
                .TransformBounds(new Windows.Foundation.Rect(0, 0, chrome.ActualWidth, chrome.ActualHeight));
            Expect(bounds.Left >= 0 && bounds.Top >= 0
                && bounds.Right <= keycap.ActualWidth && bounds.Bottom <= keycap.ActualHeight,
                "hovered keycap stays within its layout bounds: " + name);
            await ahd.aha.SaveLaunchPreviewAsync(ahd.directory, name + "-hover");
            scale.ScaleY = scale.ScaleX = 1;
        }
    }
}
