using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Pickers;
using Windows.UI;
using WinRT.Interop;

namespace Relay.Settings;

public partial class MainWindow
{
    // Brand finishes for the release history's version chips: light on Carbon in the dark theme,
    // grey on Pearl in the light one.
    private static readonly Color BrandOnyx = Color.FromArgb(255, 0xD8, 0xD5, 0xCF);
    private static readonly Color BrandStandardGrey = Color.FromArgb(255, 0x5F, 0x61, 0x66);
    private static readonly Color BrandCarbon = Color.FromArgb(255, 0x2C, 0x2D, 0x30);
    private static readonly Color BrandPearl = Color.FromArgb(255, 0xF3, 0xF1, 0xEC);

    // "1.0.5 · Build 20261123.102453"; the build part only when one is known, "" without a version.
    internal static string QFirmwareDisplayVersion(string version, string build) =>
        version.Length == 0 ? "" : build.Length == 0 ? version : version + " · Build " + build;

    // The firmware status line the page shows now; "" on a screen that shows none.
    private string DisplayedFirmwareStatus() => (PreviewElement(Page, "QFirmwareStatus") as TextBlock)?.Text ?? "";

    private string QFirmwareStatus() => DisplayedFirmwareStatus();

    // The system file picker shows no title or message of its own, so those two go unshown.
    private async Task<string?> PickOpenFile(string header, string title, string[] patterns)
    {
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.Downloads };
        foreach (var pattern in patterns) picker.FileTypeFilter.Add(pattern.TrimStart('*'));
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        return (await picker.PickSingleFileAsync())?.Path;
    }

    private static BitmapImage QPng(string name) => new(new Uri("ms-appx:///Assets/RelayQ/" + name + ".png"));

    // The home page's firmware row: the installed system version, and one action: open the
    // update page while an update is offered or under way, otherwise check for one.
    private Grid QResidentFirmwareRow()
    {
        var offer = QFirmwareDisplayVersion(Text(QBle, "firmware_version"), Text(QBle, "firmware_build_version"));
        var installed = QInstalledVersion;
        var open = offer.Length > 0 || QFirmwareOngoing;
        var action = open
            ? DirectoryPrimaryButton(QFirmwareCopy("install"), () => { ShowQView(QView.Firmware); return Task.CompletedTask; })
            : Button(QFirmwareCopy("check"), () => CommandAsync("q_firmware_check"));
        action.Name = "QResidentFirmwareAction";
        action.IsEnabled = open || Flag(QBle, "firmware_connected") && !Flag(QBle, "firmware_busy")
            && !Flag(QBle, "firmware_fetching") && !Flag(QBle?["stand_pairing"], "blocks_other_operations");
        return Row(QFirmwareCopy("currentVersion") + "  " + (installed.Length > 0 ? installed : QFirmwareCopy("systemVersionUnknown")),
            offer.Length > 0 ? QFirmwareCopy("availableVersion") + "  " + offer : Text(QBle, "firmware_message"), action);
    }

    // Release notes in the catalog's light Markdown: "#" headings, "-" or "*" bullets, paragraphs
    // split by blank lines, and **bold** spans.
    private sealed class FirmwareNoteMarkdown : StackPanel
    {
        public FirmwareNoteMarkdown(string markdown, bool dark)
        {
            Spacing = 6;
            var ink = new SolidColorBrush(dark ? BrandPearl : BrandCarbon);
            var paragraph = new List<string>();
            void Add(string text, double size, bool heading, bool bullet)
            {
                var block = new TextBlock { FontSize = size, TextWrapping = TextWrapping.Wrap, Foreground = ink };
                if (heading) block.FontWeight = FontWeights.SemiBold;
                if (bullet) block.Inlines.Add(new Run { Text = "•  " });
                var parts = text.Split("**");
                for (var i = 0; i < parts.Length; i++)
                    if (parts[i].Length > 0)
                        block.Inlines.Add(i % 2 == 1 ? new Bold { Inlines = { new Run { Text = parts[i] } } } : new Run { Text = parts[i] });
                Children.Add(block);
            }
            void Flush()
            {
                if (paragraph.Count > 0) Add(string.Join(" ", paragraph), 13, false, false);
                paragraph.Clear();
            }
            foreach (var raw in markdown.Replace("\r\n", "\n").Split('\n'))
            {
                var line = raw.Trim();
                if (line.StartsWith('#')) { Flush(); Add(line.TrimStart('#').Trim(), 14, true, false); }
                else if (line.StartsWith("- ") || line.StartsWith("* ")) { Flush(); Add(line[2..].Trim(), 13, false, true); }
                else if (line.Length == 0) Flush();
                else paragraph.Add(line);
            }
            Flush();
        }
    }
}
