// Code moved out of the build from src/MainWindow.HomeShare.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{

    /// <summary>
    /// Copies the portrait text to the clipboard, shows the copied label on the button for two
    /// seconds, then puts back the copy label. Any exception from these steps opens the failure
    /// notice instead.
    /// </summary>
    async Task CopyPortraitAsync(JsonObject version, Button copy)
    {
        try
        {
            DataPackage package = new();
            package.SetText(PortraitText(version));
            Clipboard.SetContent(package);
            copy.Content = L10n.T("common.copied");
            await Task.Delay(2000);
            copy.Content = L10n.T("home.portrait.copy");
        }
        catch
        {
            Notice.Title = L10n.T("win.settings.share.copyFailed");
            Notice.IsOpen = true;
        }
    }

    /// <summary>
    /// True only when the note's title and its body both appear in shown.
    /// </summary>
    static bool ShowsReleaseNote(IEnumerable<string> shown, ReleaseNote item) =>
        shown.Contains(item.Title) && shown.Contains(item.Body);
}
