using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Relay.Settings;

public partial class MainWindow
{
    // Any JSON number as a double; 0 for anything else and for NaN or infinity.
    private static double ReadDouble(JsonNode? node, string key) =>
        node?[key] is JsonValue value && value.TryGetValue<double>(out var number)
            ? double.IsFinite(number) ? number : 0
            : Count(node!, key);

    // "one decimal" rounds to tenths and drops a trailing ".0" (7.25 gives "7.3", 7.0 gives "7");
    // any other precision shows a whole number with group separators. The suffix follows the number.
    private static string DisplayAmount(double value, string precision, string suffix) =>
        value.ToString(precision == "one decimal" ? "#,0.#" : "N0", CultureInfo.CurrentCulture) + suffix;

    // The share card (OpenHomeShare) opens with the brand lockup, the time saved and the home banner.
    private static Image HomeShareLockup() => new()
    {
        Source = new SvgImageSource(new Uri("ms-appx:///Assets/RelayLockupLight.svg")),
        Height = 34,
        Stretch = Stretch.Uniform,
        HorizontalAlignment = HorizontalAlignment.Left,
    };

    private string homeShareSuccessText =>
        L10n.F("home.share.timeBack", DisplayAmount(ReadDouble(state["insights"], "saved_minutes"), "one decimal", ""));

    private string homeShareCaption =>
        Text(state["home"], "banner", "") is { Length: > 0 } banner ? banner : L10n.T("win.settings.home.bannerFallback");

    // Moves one group of the impact card (BuildHomeImpactShareCard) by an offset, grouped by the
    // band each element sits in: period is the header row, hero the headline count, panel the
    // four metric tiles, footer the tagline row.
    private static void ApplyHomeShareLayoutOffset(Canvas canvas, string element, double x, double y)
    {
        foreach (var child in canvas.Children)
            if (HomeShareLayoutGroup(Canvas.GetTop(child)) == element)
                child.RenderTransform = new TranslateTransform { X = x, Y = y };
    }

    private static string HomeShareLayoutGroup(double top) =>
        top < 100 ? "period" : top < 350 ? "hero" : top < 600 ? "panel" : "footer";
}
