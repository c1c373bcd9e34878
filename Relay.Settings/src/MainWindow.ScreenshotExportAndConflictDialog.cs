/*
 * Renders parts of the settings UI to PNG files and handles category sync conflicts. Each of the
 * three exporters renders one element with RenderTargetBitmap, reads back its pixels and encodes
 * them as PNG into a file named from a fixed prefix plus the given name. Conflict resolution reads
 * the first pending conflict for a category from the shared state JSON and shows the local and
 * remote versions side by side in a dialog. The user's choice is then passed to CategoryCommand as
 * a "resolve" request.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media.Imaging;
using UiColors = Microsoft.UI.Colors;
using UiBrush = Microsoft.UI.Xaml.Media.Brush;
using UiCornerRadius = Microsoft.UI.Xaml.CornerRadius;
using UiDuration = Microsoft.UI.Xaml.Duration;
using UiThickness = Microsoft.UI.Xaml.Thickness;
namespace Relay.Settings;

public partial class MainWindow : Window {
    /// <summary>
    /// Captures the whole Root element to "&lt;name&gt;.png". The directory is not created here, so
    /// it must already exist.
    /// </summary>
    private async Task ExportPageScreenshotAsync(string directory, string name) {
        var renderTarget = new RenderTargetBitmap();
        await renderTarget.RenderAsync(Root);
        var pixelBuffer = await renderTarget.GetPixelsAsync();
        var outputPath = Path.GetFullPath(Path.Combine(directory, name + ".png"));
        // Creates the file, or empties an existing one, because GetFileFromPathAsync only opens a
        // file that is already on disk.
        File.WriteAllBytes(outputPath, Array.Empty<byte>());
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(outputPath);
        using var stream = await file.OpenAsync(Windows.Storage.FileAccessMode.ReadWrite);
        var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, stream);
        // RenderTargetBitmap returns BGRA8 premultiplied pixels, so the format flags must match
        // that. The size is in physical pixels, and 96 DPI is written as the image resolution.
        encoder.SetPixelData(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
            (uint)renderTarget.PixelWidth,
            (uint)renderTarget.PixelHeight,
            96, 96,
            pixelBuffer.ToArray());
        // The PNG data is only written on flush. The stream is disposed when the method returns.
        await encoder.FlushAsync();
    }
    private static async Task ExportDialogScreenshotAsync(FrameworkElement surface, string directory, string name) {
        var renderTarget = new RenderTargetBitmap();
        await renderTarget.RenderAsync(surface);
        var pixelBuffer = await renderTarget.GetPixelsAsync();
        // Same pipeline as the page export, but it renders the given surface and adds the "sheet-"
        // prefix.
        var outputPath = Path.GetFullPath(Path.Combine(directory, "sheet-" + name + ".png"));
        File.WriteAllBytes(outputPath, Array.Empty<byte>());
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(outputPath);
        using var stream = await file.OpenAsync(Windows.Storage.FileAccessMode.ReadWrite);
        var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, stream);
        encoder.SetPixelData(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
            (uint)renderTarget.PixelWidth,
            (uint)renderTarget.PixelHeight,
            96, 96,
            pixelBuffer.ToArray());
        await encoder.FlushAsync();
    }
    private static async Task ExportPlaybookBubbleScreenshotAsync(PlaybookSession session, string directory, string name) {
        // Runs any pending measure and arrange so that the render reflects the current content and
        // size.
        session.Surface.UpdateLayout();
        var renderTarget = new RenderTargetBitmap();
        await renderTarget.RenderAsync(session.Surface);
        var pixelBuffer = await renderTarget.GetPixelsAsync();
        var outputPath = Path.GetFullPath(Path.Combine(directory, "playbook-popup-" + name + ".png"));
        // Unlike the other exporters, this one creates the target directory if it is missing.
        Directory.CreateDirectory(directory);
        File.WriteAllBytes(outputPath, Array.Empty<byte>());
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(outputPath);
        using var stream = await file.OpenAsync(Windows.Storage.FileAccessMode.ReadWrite);
        var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, stream);
        encoder.SetPixelData(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
            (uint)renderTarget.PixelWidth,
            (uint)renderTarget.PixelHeight,
            96, 96,
            pixelBuffer.ToArray());
        await encoder.FlushAsync();
    }
    private async Task ResolveCategoryConflictAsync(string category) {
        // Any missing key along state → category_sync → category → conflicts yields null, and the
        // method then returns without showing anything.
        var conflicts = state["category_sync"]?[category]?["conflicts"] as JsonArray;
        if (conflicts == null || conflicts.Count == 0) return;
        // Only the first conflict is handled per call. The deep clone gives a detached copy, so
        // the request does not share a node with state.
        var conflict = conflicts[0]?.DeepClone();
        if (conflict == null) return;
        var text = new StackPanel { Spacing = 12 };
        text.Children.Add(Label(L10n.T("settings.categorySync.localVersion"), 14));
        // The local version comes from conflict["payload"], and the remote one from the nested
        // conflict["conflict"]["payload"].
        text.Children.Add(Label(CategoryContent(category, conflict["payload"]), 13));
        text.Children.Add(Label(L10n.T("settings.categorySync.remoteVersion"), 14));
        text.Children.Add(Label(CategoryContent(category, conflict["conflict"]?["payload"]), 13));
        // WinUI 3 dialogs need a XamlRoot to be shown. The theme is copied so the dialog matches
        // the window.
        var dialog = new ContentDialog {
            XamlRoot = Root.XamlRoot,
            RequestedTheme = Root.ActualTheme,
            Title = L10n.T("settings.categorySync.conflictTitle"),
            Content = new ScrollViewer { Content = text, MaxHeight = 450 },
            PrimaryButtonText = L10n.T("settings.categorySync.keepLocal"),
            SecondaryButtonText = L10n.T("settings.categorySync.keepRemote"),
            CloseButtonText = L10n.T("settings.categorySync.later")
        };
        var result = await dialog.ShowAsync();
        // None means "later" or a dismissal, so the conflict stays pending and no command is sent.
        if (result == ContentDialogResult.None) return;
        // Primary ("keep local") maps to "local" and Secondary maps to "remote". The cloned
        // conflict is sent along with the choice.
        await CategoryCommand(category, "resolve", false, conflict, result == ContentDialogResult.Primary ? "local" : "remote");
    }
}
