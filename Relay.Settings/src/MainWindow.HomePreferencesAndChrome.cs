/*
 * Holds Home-page helpers. One writes two fixed HTML history tables into a directory. Others keep
 * a per-account preference that hides the early supporter promotion, and two build themed card and
 * chip chrome. The preference path is scoped by a SHA-256 hash of the account id, or by a guest
 * folder. LoadHomePreferences rereads the file only when that path differs from the last one
 * loaded, and DismissHomePromotion writes it through a temporary file before setting the flag and
 * rendering again. In preview mode both skip the disk and keep the flag in memory only.
 */
using System;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using WinRT.Interop;
using Path = System.IO.Path;
namespace Relay.Settings;

public partial class MainWindow : Window
{
    /// <summary>
    /// Creates the directory if needed and overwrites both files. The Light table has a Kind column
    /// where the Dark table has Destination, and its status values differ. The rows share times,
    /// tokens, word counts and text.
    /// </summary>
    private async Task ExportHistoryPreviewAsync(string directory)
    {
        Directory.CreateDirectory(directory);
        await File.WriteAllTextAsync(Path.Combine(directory, "Light.html"),
            "<!doctype html><meta charset=\"utf-8\"><table><thead><tr><th>Time</th><th>Kind</th><th>Status</th><th>Token</th><th>Words</th><th>Context</th><th>Text</th></tr></thead><tbody>" +
"<tr><td>30 Jul 2025, 6:55 pm</td><td>Speech</td><td>Transcribed</td><td>api-platform.en.natural.1.0</td><td>41</td><td>Comments on the EMEA API launch.</td><td>Thanks team, I really appreciate all the hard work you've been putting into our API developer platform and everything that we've shipped in the last couple months.</td></tr>" +
"<tr><td>30 Jul 2025, 6:54 pm</td><td>Audio</td><td>Sent</td><td>api-platform.en.natural.1.0</td><td>20</td><td>Slack message edit in review.</td><td>It turned out there was an inconsistency with the code name again. I will fix that upstream.</td></tr>" +
"<tr><td>30 Jul 2025, 6:51 pm</td><td>Speech</td><td>Copied</td><td>api-platform.en.natural.1.0</td><td>28</td><td>Meeting notes from product review.</td><td>Tomorrow I should set aside time to prepare the notes for the conference management API docs.</td></tr>" +
"<tr><td>30 Jul 2025, 6:51 pm</td><td>Audio</td><td>Transcribed</td><td>api-platform.en.natural.1.0</td><td>12</td><td>Weekly standup recap.</td><td>I actually made good progress this week. I merged in the first PR.</td></tr>" +
"<tr><td>30 Jul 2025, 6:51 pm</td><td>Speech</td><td>Transcribed</td><td>api-platform.en.natural.1.0</td><td>33</td><td>Message draft for Dana.</td><td>Yeah and then there was also an API fix in leasepipe with the descriptions. I'm putting that up for review now.</td></tr>" +
"<tr><td>30 Jul 2025, 6:51 pm</td><td>Audio</td><td>Transcribed</td><td>api-platform.en.natural.1.0</td><td>67</td><td>SBA and conference API docs</td><td>The conference docs require changes to the underlying SBA specs, and I'll try to make as many of those fixes upstream as possible.</td></tr>" +
"</tbody></table>");
        await File.WriteAllTextAsync(Path.Combine(directory, "Dark.html"),
            "<!doctype html><meta charset=\"utf-8\"><table><thead><tr><th>Time</th><th>Destination</th><th>Status</th><th>Token</th><th>Words</th><th>Context</th><th>Text</th></tr></thead><tbody>" +
"<tr><td>30 Jul 2025, 6:55 pm</td><td>WhatsApp</td><td>Sent</td><td>api-platform.en.natural.1.0</td><td>41</td><td>Sending thanks and launch context.</td><td>Thanks team, I really appreciate all the hard work you've been putting into our API developer platform and everything that we've shipped in the last couple months.</td></tr>" +
"<tr><td>30 Jul 2025, 6:54 pm</td><td>Microsoft Outlook</td><td>Sent</td><td>api-platform.en.natural.1.0</td><td>20</td><td>Opened Slack draft before sending.</td><td>It turned out there was an inconsistency with the code name again. I will fix that upstream.</td></tr>" +
"<tr><td>30 Jul 2025, 6:51 pm</td><td>Microsoft Teams</td><td>Copied</td><td>api-platform.en.natural.1.0</td><td>28</td><td>Preparing API docs notes.</td><td>Tomorrow I should set aside time to prepare the notes for the conference management API docs.</td></tr>" +
"<tr><td>30 Jul 2025, 6:51 pm</td><td>Google Chrome</td><td>Sent</td><td>api-platform.en.natural.1.0</td><td>12</td><td>Reading Slack standup context.</td><td>I actually made good progress this week. I merged in the first PR.</td></tr>" +
"<tr><td>30 Jul 2025, 6:51 pm</td><td>Microsoft Outlook</td><td>Sent</td><td>api-platform.en.natural.1.0</td><td>33</td><td>Outlook message to Dana.</td><td>Yeah and then there was also an API fix in leasepipe with the descriptions. I'm putting that up for review now.</td></tr>" +
"<tr><td>30 Jul 2025, 6:51 pm</td><td>Slack</td><td>Sent</td><td>api-platform.en.natural.1.0</td><td>67</td><td>Slack message about SBA docs.</td><td>The conference docs require changes to the underlying SBA specs, and I'll try to make as many of those fixes upstream as possible.</td></tr>" +
"</tbody></table>");
    }

    private string HomePreferencePath()
    {
        // An empty id selects the guest folder instead of a hashed one.
        var id = Text(state["account"], "id", "");
        // Hashing keeps the raw id out of the path. For any id length it gives a 64-character
        // lowercase hex folder name, because SHA-256 yields 32 bytes.
        var scope = id.Length == 0 ? "guest" : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(id))).ToLowerInvariant();
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RelayNext", "settings-ui", scope, "preferences.json");
    }

    private void LoadHomePreferences()
    {
        var path = HomePreferencePath();
        // homePromotionScope remembers the last path loaded, so repeated calls for the same
        // account skip the read and keep any dismissal already held in memory.
        if (path == homePromotionScope) return;
        homePromotionScope = path;
        // Reset before reading, so a newly signed-in account never inherits the previous account's
        // dismissal. A caught read or parse error also leaves it false.
        homePromotionDismissed = false;
        // Preview mode never touches disk, so the promotion starts undismissed there.
        if (preview) return;
        try
        {
            if (File.Exists(path))
                homePromotionDismissed = Flag(JsonNode.Parse(File.ReadAllText(path)), "early_supporter_dismissed");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
        }
    }

    private void DismissHomePromotion()
    {
        try
        {
            if (!preview)
            {
                var path = HomePreferencePath();
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Writing to a uniquely named sibling and then moving it over the target replaces
                // the preferences file in one step, so a failed write never leaves it
                // half-written.
                var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
                try
                {
                    // The whole file is replaced with this single flag, so any other keys stored
                    // there before are dropped.
                    File.WriteAllText(temp, new JsonObject { ["early_supporter_dismissed"] = true }.ToJsonString());
                    File.Move(temp, path, true);
                }
                finally
                {
                    // The temp file is still present only if the write or move failed; after a
                    // successful move it no longer exists, so nothing is deleted.
                    if (File.Exists(temp)) File.Delete(temp);
                }
            }

            // Reached only after the write succeeds. An IO or access error skips the flag and the
            // render and opens the notice instead, so the promotion stays visible.
            homePromotionDismissed = true;
            Render();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Notice.Title = L10n.T("win.settings.home.promotion.dismissFailed");
            Notice.Message = L10n.T("win.settings.notice.tryAgainLater");
            Notice.IsOpen = true;
        }
    }

    /// <summary>
    /// Padding defaults to 20 on every side when none is given.
    /// </summary>
    private static Border HomeSurface(UIElement child, Thickness? padding = null) => new()
    {
        Child = child,
        Background = ThemeBrush("RelayCardBrush"),
        BorderThickness = new(0),
        CornerRadius = new(8),
        Padding = padding ?? new(20),
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };

    /// <summary>
    /// Stacks, back to front, a shadow host, a nearly opaque rounded surface, the chip itself and a
    /// hairline outline that reuses the chip's border brush. Only the chip takes input, because
    /// every other layer has hit testing off.
    /// </summary>
    private static Grid HistoryChipChrome(Border chip)
    {
        var host = new Grid { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        var shadowHost = new Grid { IsHitTestVisible = false };
        var surface = new Rectangle
        {
            RadiusX = 15,
            RadiusY = 15,
            Fill = HistoryChromeBrush("RelayCardBrush", .98),
            IsHitTestVisible = false,
        };
        host.Children.Add(shadowHost); host.Children.Add(surface); host.Children.Add(chip);
        host.Children.Add(new Rectangle { RadiusX = 15, RadiusY = 15, Stroke = chip.BorderBrush,
            StrokeThickness = .75, IsHitTestVisible = false });
        // Held in the closure so Loaded builds the composition shadow once and Unloaded can
        // dispose it. Because Unloaded resets both to null, a later Loaded builds a fresh pair.
        SpriteVisual? shadowVisual = null;
        DropShadow? shadow = null;
        host.Loaded += (_, _) =>
        {
            if (shadowVisual is not null) return;
            var compositor = ElementCompositionPreview.GetElementVisual(shadowHost).Compositor;
            shadow = compositor.CreateDropShadow(); shadow.Color = Microsoft.UI.Colors.Black; shadow.Opacity = .14f;
            shadow.BlurRadius = 4; shadow.Offset = new(0, 1, 0);
            // The shadow takes its shape from the surface rectangle's alpha mask, so it follows
            // the 15-pixel rounded corners rather than a plain box.
            shadow.Mask = surface.GetAlphaMask();
            shadowVisual = compositor.CreateSpriteVisual();
            // A relative size of one makes the sprite track the host's size as layout changes.
            shadowVisual.RelativeSizeAdjustment = Vector2.One; shadowVisual.Shadow = shadow;
            // Keeps the live shadow reachable from the element through Tag; Unloaded clears it
            // again.
            shadowHost.Tag = shadow;
            ElementCompositionPreview.SetElementChildVisual(shadowHost, shadowVisual);
        };
        host.Unloaded += (_, _) =>
        {
            // Detaches the child visual before disposing, so the element is never left pointing at
            // a disposed sprite.
            ElementCompositionPreview.SetElementChildVisual(shadowHost, null);
            shadowHost.Tag = null;
            shadowVisual?.Dispose(); shadow?.Dispose();
            shadowVisual = null; shadow = null;
        };
        return host;
    }

}
