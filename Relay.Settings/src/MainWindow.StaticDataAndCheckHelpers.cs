/*
 * Holds MainWindow's static data and small helpers: URL presets, sync categories, logo placement
 * options, bundled contracts and the share background, plus builders for a privacy note, styled
 * text fields and icon buttons. The rest serves the preview self-checks. Check methods throw on
 * the first false condition and otherwise count or record a pass. Tree walkers and IsWithin search
 * the visual tree, automation invokes press buttons, and fixture methods build state objects for
 * pairing recovery, firmware and the onboarding story. The story probes read the composer and wave
 * dots that those checks inspect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Relay.Settings;

public partial class MainWindow
{
    /// <summary>
    /// The static constructor in MainWindow.StaticConstructor.cs assigns this and several fields
    /// below again after these initializers run, so those assignments set the values in use.
    /// </summary>
    static readonly string[] SyncCategories = ["history", "memory", "scenes", "contacts"];
    static string comfortTheme = "Light";

    /// <summary>
    /// Name is either a display name or a localization key; both pass through L10n.T when the scene
    /// URL sheet builds its buttons. Pattern is the wildcard text written into the field.
    /// </summary>
    static readonly (string Name, string Pattern)[] UrlPresets =
    [
        ("Gmail", "*mail.google.com*"),
        ("Outlook", "*outlook.live.com*"),
        ("Outlook 365", "*outlook.office.com*"),
        ("Google Docs", "*docs.google.com/document*"),
        ("Notion", "*notion.so*"),
        ("Slack", "*slack.com*"),
        ("Discord", "*discord.com*"),
        ("Twitter/X", "*twitter.com*"),
        ("LinkedIn", "*linkedin.com*"),
        ("Google Calendar", "*calendar.google.com*"),
        ("settings.scenes.site.feishuDocs", "*feishu.cn/docx*"),
        ("settings.scenes.site.yuque", "*yuque.com*"),
        ("settings.scenes.site.weibo", "*weibo.com*"),
        ("settings.scenes.site.qqMail", "*mail.qq.com*"),
        ("settings.scenes.site.neteaseMail", "*mail.163.com*"),
        ("Todoist", "*todoist.com*")
    ];

    /// <summary>
    /// A 20px disc in the success brush carries a centred 13px icon, followed by a wrapping label
    /// in the same brush. The horizontal panel lets the label sit beside the disc and stay
    /// vertically centred with it.
    /// </summary>
    FrameworkElement PrivacyNote(string text)
    {
        var dot = new Grid { Width = 20, Height = 20, VerticalAlignment = VerticalAlignment.Center };
        dot.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Fill = ThemeBrush("RelaySuccessBrush") });
        dot.Children.Add(new Image
        {
            Source = new SvgImageSource(new Uri("ms-appx:///Assets/HomePrivacyLocal.svg")),
            Width = 13,
            Height = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        var label = Label(text, 11);
        label.Foreground = ThemeBrush("RelaySuccessBrush");
        label.VerticalAlignment = VerticalAlignment.Center;
        label.TextWrapping = TextWrapping.Wrap;
        return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center, Children = { dot, label } };
    }
    /// <summary>
    /// The box is changed in place and returned, so a call can wrap a new TextBox expression
    /// directly.
    /// </summary>
    TextBox Field(TextBox box)
    {
        box.BorderThickness = new Thickness(1);
        box.CornerRadius = new CornerRadius(4);
        // Keeps a 1px neutral border that switches to the accent brush on focus.
        box.Resources["TextControlBorderBrush"] = ThemeBrush("RelayDividerBrush");
        box.Resources["TextControlBorderBrushPointerOver"] = ThemeBrush("RelayDividerBrush");
        box.Resources["TextControlBorderBrushFocused"] = ThemeBrush("RelayAccentBrush");
        box.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(1);
        // The field's own brush is kept as the focused background as well.
        box.Resources["TextControlBackgroundFocused"] = ThemeBrush("RelayFieldBrush");
        return box;
    }
    /// <summary>
    /// The button is drawn as a bare 14px glyph without background or border, with a tooltip. Each
    /// click awaits the given delegate.
    /// </summary>
    static Button IconButton(string glyph, string tooltip, Func<Task> click)
    {
        var button = new Button { Content = new FontIcon { Glyph = glyph, FontSize = 14 } };
        button.Background = null;
        button.BorderThickness = new Thickness(0);
        button.Padding = new Thickness(8, 6, 8, 6);
        ToolTipService.SetToolTip(button, tooltip);
        button.Click += async (_, _) => await click();
        return button;
    }
    // Mac-style formatter: only "%@" is substituted, other percent signs stay literal.
    static string FormatText(string pattern, string value) => pattern.Length == 0 ? value : pattern.Replace("%@", value);
    void Account() => RenderAccountPage();

    void About() => RenderAboutPage();

    static readonly Dictionary<Windows.UI.Color, Microsoft.UI.Xaml.Media.ImageBrush> historyFadeCache = [];

    // The --preview DIR self-checks: RunPreviewFlagsAsync (MainWindow.PreviewFlagDispatcher.cs) runs the one its flags name.
    Task ExportPreviewAsync(string directory) => RunPreviewFlagsAsync(directory);

    /// <summary>
    /// Both caches compare keys without regard to case, so keys that differ only in letter case
    /// share one entry.
    /// </summary>
    static readonly Dictionary<string, string> appIconSourceCache = new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, Microsoft.UI.Xaml.Media.ImageSource> appLogoCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Read from Assets/mac_contract.json when the type initializes; a missing or unreadable file
    /// stops type initialization.
    /// </summary>
    static readonly System.Text.Json.Nodes.JsonNode bundledLabLabels = L10n.ContractGroup(
        System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "mac_contract.json"))),
        "labStrings");

    /// <summary>
    /// Each option pairs a display label with a variant id whose numeric prefix, 01 to 09, follows
    /// the list order.
    /// </summary>
    static readonly (string Display, string Variant)[] LogoPlacementOptions =
    [
        ("系统 A1", "01-system-A1"),
        ("系统 B1", "02-system-B1"),
        ("系统 B2", "03-system-B2"),
        ("系统 A2", "04-system-A2"),
        ("系统 C", "05-system-C"),
        ("导航 A", "06-navigation-A"),
        ("导航 B", "07-navigation-B"),
        ("视觉 A", "08-visual-A"),
        ("视觉 B", "09-visual-B")
    ];

    /// <summary>
    /// Parsed once at type initialization. AsObject throws if the file's root is not a JSON object.
    /// </summary>
    static readonly System.Text.Json.Nodes.JsonObject OnboardingContract =
        System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "onboarding_contract.json"))).AsObject();

    /// <summary>
    /// Six fallback levels, all between 0.30 and 0.80.
    /// </summary>
    static readonly float[] StoryFallbackEnvelope = [0.30f, 0.55f, 0.80f, 0.50f, 0.65f, 0.35f];

    static Microsoft.UI.Xaml.Media.SolidColorBrush StoryComposerBusyInk => White(80);

    /// <summary>
    /// The background is computed once on first access, as 1080 by 1350 pixels in blue, green, red,
    /// alpha order. Each pixel is sampled at half-size coordinates (540 by 675), so the shade term
    /// runs from 0 at the top-left to about 1 at the bottom-right. At the glow centre (480, 617.5)
    /// the pixel comes out at roughly red 227, green 231, blue 241.
    /// </summary>
    static readonly Lazy<byte[]> HomeShareBackgroundPixels = new(() =>
    {
        const int width = 1080, height = 1350;
        var pixels = new byte[width * height * 4];
        for (int row = 0; row < height; row++)
        {
            double y = (row + 0.5) / 2;
            for (int column = 0; column < width; column++)
            {
                double x = (column + 0.5) / 2;
                double shade = (x / 540 + y / 675) / 2;
                double red = 255 - 15 * shade;
                double green = 255 - 14 * shade;
                double blue = 255 - 11 * shade;
                double distance = Math.Sqrt((x - 480) * (x - 480) + (y - 617.5) * (y - 617.5));
                double glow = 0.06 / (1 + Math.Exp(1.702 * (distance - 130) / 34));
                red += (8 - red) * glow;
                green += (45 - green) * glow;
                blue += (177 - blue) * glow;
                int offset = (row * width + column) * 4;
                pixels[offset] = (byte)Math.Round(blue);
                pixels[offset + 1] = (byte)Math.Round(green);
                pixels[offset + 2] = (byte)Math.Round(red);
                pixels[offset + 3] = 255;
            }
        }
        return pixels;
    });

    /// <summary>
    /// A false value throws with the message, so the first failed check stops the run, and checks
    /// counts only the passes before it.
    /// </summary>
    void CheckPage(bool value, string message, ref int checks)
    {
        if (!value) throw new InvalidOperationException(message);
        checks++;
    }

    /// <summary>
    /// Depth-first, parent before children, including the starting node. Results are produced
    /// lazily, and recursion depth equals the tree's depth.
    /// </summary>
    internal static IEnumerable<DependencyObject> VisualSelfAndDescendants(DependencyObject node)
    {
        yield return node;
        for (int i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(node); i++)
            foreach (var child in VisualSelfAndDescendants(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(node, i)))
                yield return child;
    }

    /// <summary>
    /// True only for a TextBlock under Page whose text equals the localized string for key exactly.
    /// Other text controls are not searched.
    /// </summary>
    bool PageShowsText(string key) => VisualSelfAndDescendants(Page).OfType<TextBlock>().Any(t => t.Text == L10n.T(key));

    /// <summary>
    /// Same depth-first order as VisualSelfAndDescendants, but the starting node itself is left
    /// out.
    /// </summary>
    internal static IEnumerable<DependencyObject> VisualDescendants(DependencyObject parent)
    {
        for (int i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i);
            yield return child;
            foreach (var nested in VisualDescendants(child)) yield return nested;
        }
    }

    static void CheckPreview(bool value, string message, ref int checks)
    {
        if (!value) throw new InvalidOperationException(message);
        checks++;
    }

    /// <summary>
    /// The automation peer's Invoke pattern presses the button the way assistive technology would,
    /// raising its Click without a pointer.
    /// </summary>
    internal static void InvokePairingButton(Button button)
        => ((Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider)new Microsoft.UI.Xaml.Automation.Peers.ButtonAutomationPeer(button).GetPattern(Microsoft.UI.Xaml.Automation.Peers.PatternInterface.Invoke)).Invoke();

    /// <summary>
    /// Fixture state for pairing recovery checks. busy is true for unpairing, pairing or verifying,
    /// and can_start only for required or failed, so phase "failed" gives busy false and can_start
    /// true.
    /// </summary>
    internal static System.Text.Json.Nodes.JsonObject PairingRecoveryState(string phase = "required", string token = "repair-7", bool prompt = true) => new()
    {
        ["link"] = "connecting",
        ["readiness"] = "idle",
        ["paired_address"] = "112233445566",
        ["paired_name"] = "Relay Core",
        ["pairing_recovery"] = new System.Text.Json.Nodes.JsonObject
        {
            ["phase"] = phase,
            ["token"] = token,
            ["reason"] = "authentication",
            ["prompt"] = prompt,
            ["busy"] = phase == "unpairing" || phase == "pairing" || phase == "verifying",
            ["can_start"] = phase == "required" || phase == "failed",
            ["error"] = ""
        }
    };

    /// <summary>
    /// The prefix keeps an observed entry apart from an ordinary entry with the same id: id "a1"
    /// gives "observed:a1" or "a1". A missing id gives "observed:" or "".
    /// </summary>
    internal static string EntryKey((System.Text.Json.Nodes.JsonNode Entry, bool Observed) entry)
        => (entry.Observed ? "observed:" : "") + Text(entry.Entry, "id", "");

    static void CheckFeature(bool condition, string description, ref int checks)
    {
        if (!condition) throw new InvalidOperationException("Feature preview: " + description);
        checks++;
    }

    internal static void InvokeFeatureButton(Button button)
        => ((Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider)new Microsoft.UI.Xaml.Automation.Peers.ButtonAutomationPeer(button).GetPattern(Microsoft.UI.Xaml.Automation.Peers.PatternInterface.Invoke)).Invoke();

    /// <summary>
    /// Fixture state for firmware checks. connected sets link, readiness, has_status and
    /// firmware_connected together. firmware_size is 1,048,576 only for phases 2 to 9.
    /// firmware_received is 419,431, about 40 percent, only at phase 2 and the full 1,048,576
    /// otherwise. firmware_durable is fixed at 335,544.
    /// </summary>
    internal static System.Text.Json.Nodes.JsonObject QFirmwareState(int phase = 0, int deviceState = 0, bool connected = true, bool busy = false, int error = 0) => new()
    {
        ["link"] = connected ? "connected" : "off",
        ["readiness"] = connected ? "ready" : "idle",
        ["has_status"] = connected,
        ["battery"] = 81,
        ["accessories"] = new System.Text.Json.Nodes.JsonArray([
        new System.Text.Json.Nodes.JsonObject { ["stand"] = false, ["remote_type"] = 1, ["connected"] = true, ["bound"] = true, ["battery"] = 63 },
        new System.Text.Json.Nodes.JsonObject { ["stand"] = true, ["remote_type"] = 2, ["connected"] = true, ["bound"] = true, ["battery"] = 45 }
    ]),
        ["firmware_target"] = 2,
        ["firmware_connected"] = connected,
        ["firmware_busy"] = busy,
        ["firmware_phase"] = phase,
        ["firmware_state"] = deviceState,
        ["firmware_error"] = error,
        ["firmware_device_version"] = "1.0.4",
        ["firmware_size"] = phase is >= 2 and <= 9 ? 1_048_576 : 0,
        ["firmware_received"] = phase == 2 ? 419_431 : 1_048_576,
        ["firmware_durable"] = 335_544
    };

    /// <summary>
    /// True when every key is either a Ctrl key or present in other. For example ["left_ctrl", "a"]
    /// is within ["a"], and an empty keys array is within anything.
    /// </summary>
    static bool KeysWithin(string[] keys, string[] other) => keys.All(key => key is "left_ctrl" or "right_ctrl" || other.Contains(key));

    /// <summary>
    /// Unlike the counting checks, a pass is recorded as a "PASS " line naming the description.
    /// </summary>
    static void CheckCompletion(bool condition, string description, List<string> checks)
    {
        if (!condition) throw new InvalidOperationException("Onboarding completion: " + description);
        checks.Add("PASS " + description);
    }

    void CheckStory(bool condition, string description, List<string> checks)
    {
        if (!condition) throw new InvalidOperationException("Onboarding story: " + description);
        checks.Add("PASS " + description);
    }

    /// <summary>
    /// Both look up a named element under GateHost; the cast throws if the element found has
    /// another type.
    /// </summary>
    TextBox StoryComposer() => (TextBox)PreviewElement(GateHost, "OnboardingStoryComposer");

    TextBlock StoryStatus() => (TextBlock)PreviewElement(GateHost, "OnboardingStoryStatus");

    /// <summary>
    /// The state carries the window's current storyEpoch with turn 0, so only recording and busy
    /// vary between calls.
    /// </summary>
    System.Text.Json.Nodes.JsonObject StoryState(bool recording, bool busy) => new()
    {
        ["recording"] = recording,
        ["onboarding"] = new System.Text.Json.Nodes.JsonObject { ["epoch"] = storyEpoch, ["busy"] = busy, ["turn"] = 0 }
    };

    /// <summary>
    /// Only the alpha channel is compared with the busy ink, so any solid brush with the same alpha
    /// also counts.
    /// </summary>
    bool ComposerUsesBusyInk() => StoryComposer().PlaceholderForeground is Microsoft.UI.Xaml.Media.SolidColorBrush brush && brush.Color.A == StoryComposerBusyInk.Color.A;

    /// <summary>
    /// True only when no local value is set. A value that comes from a style or theme still counts
    /// as unset.
    /// </summary>
    bool ComposerInkUnset() => StoryComposer().ReadLocalValue(TextBox.PlaceholderForegroundProperty) == DependencyProperty.UnsetValue;

    /// <summary>
    /// The placeholder must begin with the hold text and also contain the example string from Onb.
    /// </summary>
    bool ComposerShowsHold(string hold) => StoryComposer().PlaceholderText.StartsWith(hold) && StoryComposer().PlaceholderText.Contains(Onb("partner.composer.example"));

    /// <summary>
    /// One opacity per wave dot, in child order.
    /// </summary>
    double[] WaveOpacities() => waveDots.Children.Select(child => child.Opacity).ToArray();

    /// <summary>
    /// Walks up from element itself, so an element counts as within itself. The walk follows visual
    /// parents only and ends when the root's parent is null.
    /// </summary>
    internal static bool IsWithin(DependencyObject element, DependencyObject parent)
    {
        for (; element is not null; element = ((Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(element)))) if (element == parent) return true;
        return false;
    }

    /// <summary>
    /// Same throw-or-count check as CheckPage, with a "Language preview: " prefix on the message.
    /// </summary>
    static void CheckLanguage(bool condition, string message, ref int checks)
    {
        if (!condition) throw new InvalidOperationException("Language preview: " + message);
        checks++;
    }

    /// <summary>
    /// Same throw-or-count check as CheckPage, with a "Portrait preview: " prefix on the message.
    /// </summary>
    static void CheckPortrait(bool ok, string message, ref int checks)
    {
        if (!ok) throw new InvalidOperationException("Portrait preview: " + message);
        checks++;
    }
}
