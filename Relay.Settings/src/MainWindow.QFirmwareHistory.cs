/*
 * Shows the firmware release history in a modal dialog and pages through it from a catalog URL,
 * and separately renders the window's root element to PNG files. QFirmwareHistoryAsync builds the
 * dialog, starts fetching the first page while the dialog is open, and lets a button fetch later
 * pages through QFirmwareHistoryPageAsync, using an offset shared by its local functions. Closing
 * the dialog cancels the shared token, and the method waits for the first fetch before disposing
 * the token source. The two SaveWindowSnapshotAsync overloads encode the same rendered pixels and
 * differ only in how they name and truncate the target file.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Channels;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Web.WebView2.Core;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    private async Task QFirmwareHistoryAsync()
    {
        string catalog = Text(QBle, "firmware_history_url", "");
        string language = FirmwareNotesLanguage;
        bool _dark = comfortTheme == "Dark";
        StackPanel panel = new() { Spacing = 12 };
        // Entries go into the same panel; root stacks them above the status line and, once added
        // at the end, the button.
        var entries = panel;
        TextBlock status = Label("", 13, true); StackPanel root = new() { Spacing = 10 };
        root.Children.Add(entries); root.Children.Add(status);
        CancellationTokenSource stop = new();
        try
        {
            CancellationToken token = stop.Token;
            int offset = 0;
            Button more = new() { HorizontalAlignment = HorizontalAlignment.Left };
            void Populate(JsonArray values, bool hasMore)
            {
                foreach (JsonNode? item in values)
                {
                    JsonObject? entry = item as JsonObject;
                    // A non-object entry or a missing or unparsable timestamp throws inside the
                    // caller's try, so the status shows the error text; entries already added on
                    // that page stay visible.
                    DateTimeOffset time = DateTimeOffset.Parse((string)entry!["timestamp"]!, CultureInfo.InvariantCulture);
                    Border header = new() { CornerRadius = new(6), Padding = new(8, 6, 8, 6), HorizontalAlignment = HorizontalAlignment.Left };
                    TextBlock title = Label($"v{(string)entry["version"]!} — {time.ToLocalTime():yyyy-MM-dd HH:mm}", 13, true);
                    title.Foreground = new SolidColorBrush(_dark ? BrandOnyx : BrandStandardGrey); header.Child = title;
                    header.Background = new SolidColorBrush(_dark ? BrandCarbon : BrandPearl); entries.Children.Add(header);
                    entries.Children.Add(new FirmwareNoteMarkdown((string)entry["notes"]!, _dark) { MaxWidth = 9999.0 });
                }
                // The offset advances by the entries actually received, so after a first page of
                // 10 the next request asks for offset=10.
                offset += values.Count;
                // The button gets its text only when a page arrives; it stays collapsed until
                // then.
                more.Content = QFirmwareCopy("history.more");
                more.Visibility = hasMore ? Visibility.Visible : Visibility.Collapsed;
            }
            async void PopulateMore(object _1, RoutedEventArgs _2)
            {
                more.IsEnabled = false; status.Text = L10n.T("win.q.firmware.historyLoading");
                // Overlapping clicks are prevented by disabling the button until the page request
                // settles.
                try { (JsonArray values, bool hasMore) = await QFirmwareHistoryPageAsync(catalog, language, offset, null, token); Populate(values, hasMore); status.Text = ""; }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { }
                catch { status.Text = QFirmwareCopy("history.error"); }
                more.IsEnabled = true;
            }
            async Task LoadFirstAsync()
            {
                // The first load hides the button, so it appears only when the first page reports
                // more entries.
                more.Visibility = Visibility.Collapsed; status.Text = L10n.T("win.q.firmware.historyLoading");
                try { (JsonArray values, bool hasMore) = await QFirmwareHistoryPageAsync(catalog, language, offset, null, token); Populate(values, hasMore); status.Text = ""; }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { }
                catch { status.Text = QFirmwareCopy("history.error"); }
            }
            more.Click += PopulateMore;
            root.Children.Add(more);
            // The scroll height is capped at 480 or 60% of the window height, whichever is
            // smaller: a 700-high window gives 420.
            ContentDialog dialog = new() { XamlRoot = Root.XamlRoot, RequestedTheme = Root.ActualTheme, Title = QFirmwareCopy("history"), Content = new ScrollViewer { Content = root, MaxHeight = Math.Min(480, Root.XamlRoot.Size.Height * .6) }, CloseButtonText = QFirmwareCopy("history.close"), DefaultButton = ContentDialogButton.Close };
            // The first fetch starts before ShowAsync, so it runs while the dialog is open;
            // ShowAsync returns only when the dialog closes.
            Task loading = LoadFirstAsync();
            try { await dialog.ShowAsync(); }
            finally
            {
                // Cancelling first and then awaiting lets the pending fetch end before the token
                // source is disposed in the outer finally.
                stop.Cancel();
                await loading;
            }
        }
        finally { stop.Dispose(); }
    }

    // One page of the firmware release history from the catalog URL the engine gives; a hash asks
    // for the one release with that package digest.
    private static async Task<(JsonArray Versions, bool HasMore)> QFirmwareHistoryPageAsync(string catalog, string language, int offset, string? hash, CancellationToken token)
    {
        // Only absolute HTTPS catalog URLs are fetched; anything else throws InvalidDataException,
        // which callers turn into the error text.
        if (!Uri.TryCreate(catalog, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException();
        // Parameters follow an '&' after the catalog URL: offset 20 with no hash gives
        // "&lang=…&offset=20&limit=10"; with a hash, limit=1 plus the digest filter.
        string url = $"{catalog}&lang={language}&offset={offset.ToString(CultureInfo.InvariantCulture)}" + (hash == null ? "&limit=10" : $"&limit=1&package_sha256={hash}");
        JsonNode? node = JsonNode.Parse(await FirmwareHistoryClient.GetStringAsync(url, token));
        // The reply must have success true, an entries array and a boolean has_more; has_more true
        // with zero entries is also rejected, since the offset would not move and the same page
        // would repeat.
        if (node == null || node["success"]?.GetValue<bool>() != true || node["data"]?["entries"] is not JsonArray values || node["data"]?["has_more"] is not JsonValue flag || !flag.TryGetValue<bool>(out bool more) || more && values.Count == 0) throw new InvalidDataException();
        return (values, more);
    }

    /// <summary>
    /// Takes a full file path, replaces any existing file and encodes the root element as PNG at 96
    /// DPI from the premultiplied BGRA8 pixels the render returns.
    /// </summary>
    private async Task SaveWindowSnapshotAsync(string path)
    {
        RenderTargetBitmap bitmap = new();
        await bitmap.RenderAsync(Root);
        IBuffer pixels = await bitmap.GetPixelsAsync();
        StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(System.IO.Path.GetDirectoryName(path));
        StorageFile file = await folder.CreateFileAsync(System.IO.Path.GetFileName(path), CreationCollisionOption.ReplaceExisting);
        using IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.ReadWrite);
        // The size is set to zero so no leftover bytes of the replaced file remain after the new
        // PNG.
        stream.Size = 0;
        BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, pixels.ToArray());
        await encoder.FlushAsync();
    }

    /// <summary>
    /// Writes "&lt;name&gt;.png" in the directory; the path is made absolute before the storage API
    /// opens it.
    /// </summary>
    private async Task SaveWindowSnapshotAsync(string directory, string name)
    {
        RenderTargetBitmap bitmap = new();
        await bitmap.RenderAsync(Root);
        IBuffer pixels = await bitmap.GetPixelsAsync();
        string target = System.IO.Path.GetFullPath(System.IO.Path.Combine(directory, name + ".png"));
        // Writing zero bytes creates the file or truncates an existing one, so
        // GetFileFromPathAsync can find it and no old bytes remain past the new PNG.
        File.WriteAllBytes(target, ReadOnlySpan<byte>.Empty);
        StorageFile file = await StorageFile.GetFileFromPathAsync(target);
        using IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.ReadWrite);
        BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, pixels.ToArray());
        await encoder.FlushAsync();
    }
}
