/*
 * Loads an app's logo into an Image without blocking the UI. The identifier is first resolved to
 * an executable on a worker thread. Then it tries a packaged Square44x44 logo found through a
 * nearby AppxManifest, then the executable's 64-pixel shell thumbnail, and finally a bundled
 * asset. A native result is cached under the theme-qualified key, shown at full opacity with its
 * surface visible and the fallback collapsed. Any exception from the native steps is swallowed, so
 * control falls through to the bundled asset.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using System.Text.Encodings.Web;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.System;
using Windows.UI;
using Composition = Microsoft.UI.Composition;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    // Loads native application/mineral logos without blocking the shell. A packaged logo comes
    // first, then the executable's shell thumbnail; results are cached by identifier and theme.
    private static async Task LoadApplicationLogoAsync(Image image, FrameworkElement imageSurface, FrameworkElement fallback, string identifier, string theme)
    {
        try
        {
            // The lookup runs on the thread pool so a slow resolution does not stall the caller.
            // An empty or whitespace result skips both native sources.
            var executable = await Task.Run(() => ResolveAppIconSource(identifier));
            if (!string.IsNullOrWhiteSpace(executable))
            {
                // This is null unless the path ends in .exe and an AppxManifest in the
                // executable's folder or one of four parents names a logo file that exists.
                var packagedLogo = ResolvePackagedAppLogo(executable, theme);
                if (packagedLogo is not null)
                {
                    var packagedFile = await StorageFile.GetFileFromPathAsync(packagedLogo);
                    using var packagedStream = await packagedFile.OpenReadAsync();
                    var packagedBitmap = new BitmapImage();
                    await packagedBitmap.SetSourceAsync(packagedStream);
                    // The key joins theme and identifier; for example, theme "Dark" with
                    // "claude.exe" gives "Dark:claude.exe". A later request for the same pair then
                    // reuses this bitmap.
                    appLogoCache[AppLogoCacheKey(identifier, theme)] = packagedBitmap;
                    image.Source = packagedBitmap;
                    image.Opacity = 1;
                    imageSurface.Visibility = Visibility.Visible;
                    fallback.Visibility = Visibility.Collapsed;
                    return;
                }
                var executableFile = await StorageFile.GetFileFromPathAsync(executable);
                // A zero-size thumbnail stream falls through to the bundled asset. The using
                // declaration keeps the stream open until SetSourceAsync has read it.
                using var thumbnail = await executableFile.GetThumbnailAsync(ThumbnailMode.SingleItem, 64, ThumbnailOptions.UseCurrentScale);
                if (thumbnail.Size > 0)
                {
                    var bitmap = new BitmapImage();
                    await bitmap.SetSourceAsync(thumbnail);
                    appLogoCache[AppLogoCacheKey(identifier, theme)] = bitmap;
                    image.Source = bitmap;
                    image.Opacity = 1;
                    imageSurface.Visibility = Visibility.Visible;
                    fallback.Visibility = Visibility.Collapsed;
                    return;
                }
            }
        }
        catch
        {
            // The mineral text mark remains visible when an executable cannot provide an icon.
        }
        // Registered applications may not expose an executable icon through a file association.
        // Minerals provide their official Settings image as an explicit, bounded display source.
        var logo = BundledAppLogo(identifier);
        // This is reached after an exception or when neither native source produced an image. The
        // bundled source is not cached, and with no bundled asset the fallback keeps its current
        // visibility.
        if (logo is not null)
        {
            image.Source = BundledAppLogoSource(logo);
            image.Opacity = 1;
            imageSurface.Visibility = Visibility.Visible;
            fallback.Visibility = Visibility.Collapsed;
        }
    }
}
