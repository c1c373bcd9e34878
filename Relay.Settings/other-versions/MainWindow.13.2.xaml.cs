// Code moved out of the build from src/MainWindow.13.2.xaml.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{

    /// <summary>
    /// Only a missing key or a null node yields `fallback`, which defaults to an empty string.
    /// </summary>
    private static string Text(JsonNode? node, string key, string fallback = "") =>
        node?[key]?.GetValue<string>() ?? fallback;

    /// History detail: what was recognized and how it was corrected,
    /// with each part of the status spelled out beside it.
    private string Recognized(JsonNode item)
    {
        // Empty entries are dropped before the parts are joined with " · " at the end.
        var parts = new List<string>();
        // `lane` is only listed when `InternalFeatures` is on; `scene` always is.
        foreach (var field in InternalFeatures
            ? new[] { "lane", "scene" } : new[] { "scene" })
        {
            var value = Text(item, field);
            if (value is not null && value.Length > 0)
            {
                parts.Add(value);
            }
        }
        // Latency needs internal features plus both latency flags. Timing version 3 reads
        // `delivery_ms` with the delivery label, and other versions read `latency_ms`. For
        // example, 1234 ms shows as "1.23".
        if (InternalFeatures && Flag(Config, "lab_latency_display") && Flag(Config, "show_latency"))
        {
            long latency = Count(
                item,
                Count(item, "timing_version") == 3
                    ? "delivery_ms"
                    : "latency_ms");
            if (latency > 0)
            {
                parts.Add(L10n.F(
                    Count(item, "timing_version") == 3
                        ? "win.settings.history.deliveryLatency"
                        : "win.settings.history.latency",
                    $"{latency / 1000.0:0.00}"));
            }
        }
        var partner = Text(item, "partner");
        if (partner is not null && partner.Length > 0)
        {
            parts.Add(L10n.F(
                Text(item, "partner_source") == "pinned"
                    ? "win.settings.history.partnerSaved"
                    : "win.settings.history.partner",
                partner));
        }
        else if (Text(item, "partner_rejected").Length > 0)
        {
            // A rejected partner is shown only when no partner was accepted.
            parts.Add(L10n.T("win.settings.history.partnerUnconfirmed"));
        }
        // The operator sees why a written result stayed on the clipboard.
        var injectionError = Text(item, "injection_error");
        if (injectionError is not null && injectionError.Length > 0)
        {
            parts.Add(injectionError);
        }
        if (Text(item, "trigger") == "ble")
        {
            parts.Add(L10n.T("win.settings.history.trigger.recorder"));
        }
        // The guard limits the switch to the five known vision modes, so the empty default case is
        // not reached from here.
        if (Text(item, "vision") is "scene" or "partner" or "selection" or "selection+text"
            or "recapture")
        {
            parts.Add(Text(item, "vision") switch
            {
                "scene" => L10n.T("win.settings.history.vision.scene"),
                "partner" => L10n.T("win.settings.history.vision.partner"),
                "selection" => L10n.T("win.settings.history.vision.selection"),
                "selection+text" => L10n.T("win.settings.history.vision.selectionText"),
                "recapture" => L10n.T("win.settings.history.vision.recapture"),
                _ => "",
            });
        }
        long split = Count(item, "split");
        // For example, with split 3, a sent count of 0 reads pending, 3 or more reads sent, and 1
        // reads partial with "1" and "3".
        if (split >= 2)
        {
            long sent = Count(item, "split_sent");
            parts.Add(sent == 0
                ? L10n.F("win.settings.history.split.pending", split)
                : sent >= split
                    ? L10n.F("win.settings.history.split.sent", split)
                    : L10n.F("win.settings.history.split.partial", sent, split));
        }
        bool confirmedSend = Text(item, "edit_evidence") == "confirmed-send";
        // The evidence suffix is only appended in the confirmed-send branches of the edit switch
        // below.
        string evidence = Text(item, "edit_source") switch
        {
            "send-confirmed-bubble" => " · " + L10n.T("win.settings.history.evidence.bubble"),
            "send-confirmed-bubble-crosscheck" =>
                " · " + L10n.T("win.settings.history.evidence.crosscheck"),
            "send-confirmed-screen" =>
                " · " + L10n.T("win.settings.history.evidence.screen"),
            _ => "",
        };
        // An unrecognised or missing `edit` value reads "deleted" when the evidence is
        // "abandoned". Otherwise it yields an empty part, which the final join drops.
        parts.Add(Text(item, "edit") switch
        {
            "unmodified" when confirmedSend =>
                L10n.T("win.settings.history.edit.sentUnchanged") + evidence,
            "unmodified" =>
                L10n.T("win.settings.history.edit.unchanged"),
            "modified" when confirmedSend =>
                L10n.T("win.settings.history.edit.sentEdited") + evidence,
            "modified" =>
                L10n.T("settings.history.badge.edited"),
            _ when Text(item, "edit_evidence") == "abandoned" =>
                L10n.T("win.settings.history.edit.deleted"),
            _ => "",
        });
        return string.Join(" · ", parts.FindAll(part => part.Length > 0));
    }

    /// Settings flags cross the engine boundary as JSON booleans; an absent
    /// flag reads as off.
    private static bool Flag(JsonNode? node, string key) =>
        node?[key]?.GetValue<bool>() == true;

    /// <summary>
    /// Integers are read as `long` or `int`. A double counts only if it is finite, whole and within
    /// ±(2^53−1), the range where doubles hold exact integers; so 3.0 gives 3, while 2.5, NaN and a
    /// missing key give 0.
    /// </summary>
    private static long Count(JsonNode? node, string key)
    {
        if (node?[key] is not JsonValue value)
        {
            return 0;
        }
        if (value.TryGetValue<long>(out var integer))
        {
            return integer;
        }
        if (value.TryGetValue<int>(out var narrow))
        {
            return narrow;
        }
        if (value.TryGetValue<double>(out var real)
            && double.IsFinite(real)
            && Math.Abs(real) <= 9_007_199_254_740_991
            && Math.Truncate(real) == real)
        {
            return (long)real;
        }
        return 0;
    }

    /// <summary>
    /// The null-forgiving operator means `state` is expected to always hold a `config` node.
    /// </summary>
    private JsonNode Config => state["config"]!;
    /// <summary>
    /// Defaults to 13.5-point primary text in the reading font, with wrapping on.
    /// </summary>
    private static TextBlock Label(
        string text,
        double size = 13.5,
        bool secondary = false) =>
        new()
        {
            Text = text,
            FontSize = size,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = (FontFamily)Application.Current.Resources["RelayReadingFont"],
            Foreground = ThemeBrush(secondary ? "RelaySecondaryTextBrush" : "RelayTextBrush"),
        };

    private static StackPanel Stack(params UIElement[] children)
    {
        // Callers adjust the default spacing of 8 after construction when they need a different
        // gap.
        var stack = new StackPanel { Spacing = 8 };
        foreach (var child in children)
        {
            stack.Children.Add(child);
        }
        return stack;
    }

    /// <summary>
    /// The look of every card comes from the shared `RelayCardStyle` resource.
    /// </summary>
    private static Border Card(UIElement child) =>
        new() { Child = child, Style = (Style)Application.Current.Resources["RelayCardStyle"] };

    private static TextBlock PageTitle(string title)
    {
        // The title starts as a normal 20-point label, then switches to the display font with
        // medium weight.
        var label = Label(title, 20);
        label.FontFamily = (FontFamily)Application.Current.Resources["RelayDisplayFont"];
        label.FontWeight = Microsoft.UI.Text.FontWeights.Medium;
        return label;
    }
}
