using System.Runtime.InteropServices;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Relay.Settings;

public partial class MainWindow
{
    // An app key as the scene catalog stores it: the lower-case file name of a path or executable
    // ("C:\Apps\Claude.exe" and "claude.exe" both give "claude.exe"); other identifiers stay as they are.
    private static string AppIdentity(string identifier) =>
        identifier[(identifier.LastIndexOfAny(['\\', '/']) + 1)..].ToLowerInvariant();

    // The catalog app (Assets\scene_apps.json) known by this process, Mac identifier or name.
    private static SceneApp? SceneAppFor(string identifier) =>
        sceneAppByIdentity.Value.TryGetValue(identifier, out var app)
        || sceneAppByIdentity.Value.TryGetValue(AppIdentity(identifier), out app) ? app : null;

    private static BitmapImage BitmapImageFrom(byte[] png)
    {
        var bitmap = new BitmapImage();
        bitmap.SetSource(new MemoryStream(png).AsRandomAccessStream());
        return bitmap;
    }

    [DllImport("shell32.dll", EntryPoint = "ExtractIconExW", CharSet = CharSet.Unicode)]
    private static extern bool ExtractIconEx(string file, int index, out nint large, out nint small, uint icons);

    [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
    private static extern bool DestroyIcon(nint icon);
}
