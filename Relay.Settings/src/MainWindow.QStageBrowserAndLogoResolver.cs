/*
 * Loads app logos, opens account pages and starts the shared Q stage renderer.
 * SetResolvedAppLogoAsync tries, in order, a packaged logo for the theme, then an executable's
 * icon, then a bundled logo, then the fallback element. Resolved images are cached by identifier
 * and theme, and failures are recorded. OpenAccountPageAsync hands the route to the engine when
 * logged in, and otherwise opens the browser. OpenQStageAsync creates the single WebView2, sets it
 * up in steps and navigates it to the local stage. After each await it checks that it is still the
 * current renderer.
 */
using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;

namespace Relay.Settings
{

    #region Main Window

    public partial class MainWindow : Microsoft.UI.Xaml.Window
    {
        #region Resolved app logos

        /// <summary>
        /// The logo surface is shown in place of the fallback only when some image source is found.
        /// The surface and fallback are UI elements, so this should run on the UI thread.
        /// </summary>
        private static async Task SetResolvedAppLogoAsync(Border imageSurface, Image image, FrameworkElement fallback, string? identifier, string theme)
        {
            try
            {
                // Resolving the icon source runs on the thread pool. The awaits that follow resume
                // on the caller's context.
                string? path = await Task.Run(() => ResolveAppIconSource(identifier!));
                if (!string.IsNullOrWhiteSpace(path))
                {
                    string? packaged = ResolvePackagedAppLogo(path, theme);
                    if (packaged != null)
                    {
                        StorageFile file = await StorageFile.GetFileFromPathAsync(packaged);
                        using IRandomAccessStreamWithContentType stream = await file.OpenReadAsync();
                        BitmapImage source = new BitmapImage();
                        await source.SetSourceAsync(stream);
                        // A cached logo is keyed by both identifier and theme, so light and dark
                        // variants are stored separately.
                        appLogoCache[AppLogoCacheKey(identifier, theme)] = source;
                        image.Source = source;
                        imageSurface.Background = ThemeBrush("RelayCardBrush");
                        image.Opacity = 1;
                        imageSurface.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                        fallback.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                        return;
                    }
                    // If there is no packaged logo, the resolved path is tried as an executable to
                    // take its icon.
                    if (await ExecutableIconAsync(path) is { } icon)
                    {
                        appLogoCache[AppLogoCacheKey(identifier, theme)] = icon;
                        image.Source = icon;
                        imageSurface.Background = ThemeBrush("RelayCardBrush");
                        image.Opacity = 1;
                        imageSurface.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                        fallback.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                        return;
                    }
                }
            }
            catch (Exception error)
            {
                // The failure map is shared, so writes to it are locked.
                lock (appLogoFailures)
                {
                    // The HResult is printed as 8 hex digits. For example, -2147024894 prints as
                    // 0x80070002.
                    appLogoFailures[identifier!] = $"{error.GetType().Name} 0x{error.HResult:X8} {error.Message}";
                }
            }
            // This is reached after an exception, an empty path, or a path that gave neither kind
            // of image.
            string? bundled = BundledAppLogo(identifier);
            if (bundled != null)
            {
                image.Source = BundledAppLogoSource(bundled);
                imageSurface.Background = BundledAppLogoPlate(bundled);
                image.Opacity = 1;
                imageSurface.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                fallback.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            }
            else
            {
                fallback.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            }
        }

        #endregion

        #region Account pages

        private async Task OpenAccountPageAsync(string route)
        {
            // Preview mode never leaves the app.
            if (preview) return;
            // With a running engine and a logged-in account, the engine opens the route itself.
            if (engine != null && Flag(state["account"], "logged_in"))
            {
                await CommandAsync("account_handoff", "route", JsonValue.Create(route), null);
                return;
            }
            // If the launcher reports failure, a localized notice names the route.
            if (!await Launcher.LaunchUriAsync(new Uri("https://account-portal.example/" + route)))
            {
                Notice.Title = L10n.T("agent.exec.browser.openError");
                Notice.Message = L10n.F("win.settings.account.openBrowser.message", route);
                Notice.IsOpen = true;
            }
        }

        #endregion

        #region Q stage

        private async Task OpenQStageAsync(Grid host)
        {
            // Only one renderer exists at a time, and it is only built for the current host.
            if (qStageBrowser != null || host != qStageHost) return;
            WebView2? browser = null;
            try
            {
                string url = "https://relay-q.local/stage.html?v=3&theme=" + (qStageDark ? "dark" : "light");
                // The renderer starts transparent, invisible and ignoring input.
                browser = new WebView2 { DefaultBackgroundColor = Windows.UI.Color.FromArgb(0, 0, 0, 0), Opacity = 0, IsHitTestVisible = false };
                // The field is published before the first await. That lets CloseQStage or a newer
                // open replace it, which the later reference checks detect.
                qStageBrowser = browser;
                QStageLayer.Children.Add(browser);
                PositionQStage(host);
                CoreWebView2Environment environment = await QStageEnvironmentAsync();
                // A closed or replaced renderer is abandoned here without further setup.
                if (browser != qStageBrowser) return;
                await browser.EnsureCoreWebView2Async(environment);
                if (browser != qStageBrowser) return;
                CoreWebView2 core = browser.CoreWebView2;
                core.Settings.AreDefaultContextMenusEnabled = core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsZoomControlEnabled = false;
                // relay-q.local serves files from the app's Assets/RelayQ/WebStage folder. Access
                // is set to Deny.
                core.SetVirtualHostNameToFolderMapping("relay-q.local", Path.Combine(AppContext.BaseDirectory, "Assets", "RelayQ", "WebStage"), CoreWebView2HostResourceAccessKind.Deny);
                StageBrowser stageBrowser = new() { browser = browser, owner = this };
                StageNavigation navigation = new() { url = url, stage = stageBrowser };
                core.NavigationStarting += navigation.OnNavigationStarting;
                // Requests for new windows are swallowed, so the stage never opens popups.
                core.NewWindowRequested += (_, e) => e.Handled = true;
                core.ProcessFailed += stageBrowser.OnProcessFailed;
                core.WebMessageReceived += navigation.OnWebMessageReceived;
                core.Navigate(url);
                // The page has 12 s to report ready. Otherwise this renderer is closed, unless it
                // has already been replaced.
                await Task.Delay(12000);
                if (browser == qStageBrowser && !qStageReady) CloseQStage();
            }
            catch (Exception)
            {
                // A faulted environment task is dropped so the next open creates a fresh one.
                if (qStageEnvironment?.IsFaulted ?? false) qStageEnvironment = null;
                if (browser == qStageBrowser) CloseQStage();
            }
        }

        #endregion
    }

    #endregion
}
