using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage;

namespace Relay.Settings;

public partial class MainWindow
{
    private async Task LaunchRouteAsync(string route)
    {
        if (preview) return;
        // Reopening a Relay-published destination goes through the model, so no UI-owned payload
        // can choose a different executable; free-web external housing keeps its URI fallback.
        if (engine is not null && Flag(state["account"], "logged_in"))
            await CommandAsync("account_handoff", "route", JsonValue.Create(route));
        else if (!await Windows.System.Launcher.LaunchUriAsync(new Uri("https://accounts.example/" + route)))
        {
            Notice.Title = L10n.T("agent.exec.browser.openError");
            Notice.Message = L10n.F("win.settings.account.openBrowser.message", route);
            Notice.IsOpen = true;
        }
    }

    // Exported PNG uses the complete live canvas and replaces any file already at the path.
    private async Task SaveVisualAsync(string path)
    {
        var bitmap = new RenderTargetBitmap();
        await bitmap.RenderAsync(Root);
        var pixels = await bitmap.GetPixelsAsync();
        var folder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(path));
        var file = await folder.CreateFileAsync(Path.GetFileName(path), CreationCollisionOption.ReplaceExisting);
        using var stream = await file.OpenAsync(FileAccessMode.ReadWrite);
        stream.Size = 0;
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, pixels.ToArray());
        await encoder.FlushAsync();
    }
}
