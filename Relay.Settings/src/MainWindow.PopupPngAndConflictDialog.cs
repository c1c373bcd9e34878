/*
 * Saves rendered popups and sheets as PNG files, and lets the user settle one sync conflict in a
 * settings category. Both save methods use the same steps: they render the element with
 * RenderTargetBitmap, read its BGRA pixels, create an empty file so a StorageFile can be opened by
 * path, and encode that file as a 96 DPI PNG. The conflict method reads the shared state object
 * and shows the first conflict's two payloads in a dialog. It passes the user's choice to
 * CategoryCommand.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media.Animation;
using WinRT.Interop;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    private static async Task SavePlaybookPng(PlaybookSession session, string directory, string name)
    {
        // Forces any pending layout pass, so the render captures the popup's current size and
        // content.
        session.Surface.UpdateLayout();
        var bitmap = new RenderTargetBitmap();
        await bitmap.RenderAsync(session.Surface);
        var pixels = await bitmap.GetPixelsAsync();
        var path = Path.GetFullPath(Path.Combine(directory, $"playbook-popup-{name}.png"));
        Directory.CreateDirectory(directory);
        // GetFileFromPathAsync needs an existing file, so a zero-length file is written first;
        // this also empties any older snapshot with the same name.
        File.WriteAllBytes(path, []);
        var file = await StorageFile.GetFileFromPathAsync(path);
        using var stream = await file.OpenAsync(FileAccessMode.ReadWrite);
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        // GetPixelsAsync returns premultiplied BGRA8, so the format and alpha mode must match it.
        // Sizes come from the bitmap in physical pixels, so a 200x100 element at 150% scale is
        // encoded as 300x150.
        encoder.SetPixelData(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied,
            (uint)bitmap.PixelWidth,
            (uint)bitmap.PixelHeight,
            96,
            96,
            pixels.ToArray());
        await encoder.FlushAsync();
    }

    private static async Task SaveDocumentPng(FrameworkElement surface, string directory, string name)
    {
        var bitmap = new RenderTargetBitmap();
        await bitmap.RenderAsync(surface);
        var pixels = await bitmap.GetPixelsAsync();
        var path = Path.GetFullPath(Path.Combine(directory, $"sheet-{name}.png"));
        File.WriteAllBytes(path, []);
        var file = await StorageFile.GetFileFromPathAsync(path);
        using var stream = await file.OpenAsync(FileAccessMode.ReadWrite);
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
            (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, pixels.ToArray());
        await encoder.FlushAsync();
    }

    private async Task MaybeResolveCategoryConflict(string category)
    {
        // Returns quietly if the category, its conflicts entry or the array itself is missing or
        // empty.
        if (state["category_sync"]?[category]?["conflicts"] is not JsonArray conflicts || conflicts.Count == 0) return;
        // Only the first conflict is handled. DeepClone detaches it from the state tree so it can
        // be passed to CategoryCommand as its own node.
        var conflict = conflicts[0]?.DeepClone();
        if (conflict is null) return;
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(Label(L10n.T("settings.categorySync.localVersion"), 14));
        panel.Children.Add(Label(CategoryContent(category, conflict["payload"]), 13));
        panel.Children.Add(Label(L10n.T("settings.categorySync.remoteVersion"), 14));
        panel.Children.Add(Label(CategoryContent(category, conflict["conflict"]?["payload"]), 13));
        // A ContentDialog in WinUI 3 needs a XamlRoot to show. The theme is copied so the dialog
        // matches the window.
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            RequestedTheme = Root.ActualTheme,
            Title = L10n.T("settings.categorySync.conflictTitle"),
            Content = new ScrollViewer { Content = panel, MaxHeight = 450 },
            PrimaryButtonText = L10n.T("settings.categorySync.keepLocal"), SecondaryButtonText = L10n.T("settings.categorySync.keepRemote"), CloseButtonText = L10n.T("settings.categorySync.later")
        };
        var choice = await dialog.ShowAsync();
        // None means "later" or a dismiss, so nothing is sent and the conflict stays in state.
        if (choice != ContentDialogResult.None)
            await CategoryCommand(category, "resolve", false, conflict, choice == ContentDialogResult.Primary ? "local" : "remote");
    }
}
