/*
 * Handles events from the WebView2 that shows the stage. A process failure closes the stage,
 * navigation is held to one exact URL, and string messages from that URL move the window through
 * configured and ready states. Any other message closes the stage. Handlers first check that their
 * browser is still the window's current one, so events from a replaced browser are ignored.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;

namespace Relay.Settings;

public partial class MainWindow
{
    private sealed class StageBrowser
    {
        public WebView2 browser = null!;
        public MainWindow owner = null!;

        internal void OnProcessFailed(CoreWebView2 sender, CoreWebView2ProcessFailedEventArgs args)
        {
            if (ReferenceEquals(browser, owner.qStageBrowser)) owner.CloseQStage();
        }
    }

    private sealed class StageNavigation
    {
        public string url = null!;
        public StageBrowser stage = null!;

        internal void OnNavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs e) =>
            e.Cancel = e.Uri != url;

        internal void OnWebMessageReceived(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (!ReferenceEquals(stage.browser, stage.owner.qStageBrowser) || e.Source != url) return;
            // A non-string message matches neither case below and closes the stage.
            string message = e.TryGetWebMessageAsString();
            if (message == "configured")
            {
                stage.owner.qStageConfigured = true;
                stage.owner.UpdateQStage();
            }
            else if (message == "ready")
            {
                stage.owner.qStageReady = true;
                // The browser becomes clickable only when ready; it takes the host's opacity, and
                // the host's first Grid child is collapsed so the browser replaces it.
                stage.browser.IsHitTestVisible = true;
                stage.browser.Opacity = stage.owner.qStageHost?.Opacity ?? 1;
                if (stage.owner.qStageHost?.Children.FirstOrDefault() is Grid nativeLogo)
                    nativeLogo.Visibility = Visibility.Collapsed;
            }
            else stage.owner.CloseQStage();
        }
    }
}
