/*
 * Builds the internal Lab settings page and the full-window previews it opens, all gated on
 * InternalFeatures. Lab() assembles panels of toggles, pickers and action buttons from Config and
 * state. Each Render() rebuilds the page, which is how conditional rows follow the current
 * pipeline mode. The dictionary and insights previews each lay a WebView2 overlay over Root, load
 * WebSettings.HtmlDocument and push a made-up JSON snapshot through an injected
 * window.__relayResetStatus hook. The auth and share-layout previews share one native overlay from
 * OpenLabPreview, so opening either closes the other; each overlay kind lives in its own field and
 * is removed by its matching Close method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using WinRT.Interop;

namespace Relay.Settings;

public partial class MainWindow
{

    /// <summary>
    /// Opens a layout editor for the share card: one slider pair moves the selected card element,
    /// and offsets are remembered per element while the card is open.
    /// </summary>
    private void ShowLabShareLayout()
    {
        // Nothing opens unless state holds an insights object, so with no insights data the button
        // does nothing.
        if (!InternalFeatures || state["insights"] is not JsonObject source) return;
        // The card is built from a detached deep copy of the insights node, not the live node in
        // state.
        var snapshot = source.DeepClone();
        var shell = OpenLabPreview(LabText("home.share.layout.open"));
        var workspace = new Grid { ColumnSpacing = 20 };
        workspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The card takes the flexible left column and the controls a fixed 230-pixel right column.
        workspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
        Grid.SetRow(workspace, 1);
        shell.Children.Add(workspace);
        var card = BuildHomeImpactShareCard(snapshot);
        // The cast assumes the card's Child is a Canvas; the offset calls below act on that
        // canvas.
        var canvas = (Canvas)card.Child;
        // A uniform Viewbox scales the whole card to fit the column while keeping its proportions.
        var viewbox = new Viewbox { Child = card, Stretch = Stretch.Uniform, Margin = new Thickness(10) };
        workspace.Children.Add(viewbox);
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(Label(L10n.T("win.lab.shareLayout.heading"), 15, false));
        panel.Children.Add(Label(L10n.T("win.lab.shareLayout.caption"), 11.5, true));
        var picker = new RelayPicker(ThemeBrush);
        picker.SetOptions(new[]
        {
            new Choice("period", L10n.T("home.share.layout.element.impactPeriod")),
            new Choice("hero", L10n.T("home.share.layout.element.impactHero")),
            new Choice("panel", L10n.T("home.share.layout.element.impactPanel")),
            new Choice("footer", L10n.T("home.share.layout.element.impactFooter"))
        });
        panel.Children.Add(picker);
        // Offsets range from -80 to 80 in whole steps on each axis.
        var x = new Slider { Minimum = -80, Maximum = 80, StepFrequency = 1, Name = "LabShareOffsetX" };
        var y = new Slider { Minimum = -80, Maximum = 80, StepFrequency = 1, Name = "LabShareOffsetY" };
        panel.Children.Add(Label(L10n.T("win.lab.shareLayout.horizontal"), 12, false)); panel.Children.Add(x);
        panel.Children.Add(Label(L10n.T("win.lab.shareLayout.vertical"), 12, false)); panel.Children.Add(y);
        // Offsets are stored per element id; ids never moved are absent, and GetValueOrDefault
        // reads them as (0, 0).
        var offsets = new Dictionary<string, (double X, double Y)>();
        // True while code sets the sliders itself, so the ValueChanged handlers neither store nor
        // apply those writes.
        var syncing = false;
        // Each slider change stores both current slider values under the selected id and moves
        // that element. With nothing selected the id falls back to "period", the first option.
        x.ValueChanged += (_, _) => { if (!syncing) { offsets[picker.Selected?.Id ?? "period"] = (x.Value, y.Value); ApplyHomeShareLayoutOffset(canvas, picker.Selected?.Id ?? "period", x.Value, y.Value); } };
        y.ValueChanged += (_, _) => { if (!syncing) { offsets[picker.Selected?.Id ?? "period"] = (x.Value, y.Value); ApplyHomeShareLayoutOffset(canvas, picker.Selected?.Id ?? "period", x.Value, y.Value); } };
        // Switching element loads that element's saved offset into the sliders without moving
        // anything. For example, after setting hero to (12, -5), choosing footer shows (0, 0) and
        // choosing hero again restores (12, -5). Without the syncing guard, setting x first would
        // store the new element under a mixed (new X, old Y) pair.
        picker.SelectionChanged += (_, _) =>
        {
            syncing = true;
            var offset = offsets.GetValueOrDefault(picker.Selected?.Id ?? "period");
            x.Value = offset.X; y.Value = offset.Y;
            syncing = false;
        };
        // Selecting the first option runs the handler above, so the sliders start at period's
        // offset, which is (0, 0).
        picker.Selected = picker.Options.First();
        // Reset zeroes every stored offset and both sliders, and calls ApplyHomeShareLayoutOffset
        // with (0, 0) for the selected element only; it sets syncing so the slider writes do not
        // store or apply anything themselves.
        panel.Children.Add(Button(L10n.T("home.share.layout.reset"), () =>
        {
            syncing = true;
            foreach (var key in offsets.Keys.ToArray()) offsets[key] = (0, 0);
            // Adds the selected id even if it had never been moved, so the dictionary ends with an
            // explicit (0, 0) entry for it.
            offsets[picker.Selected?.Id ?? "period"] = (0, 0);
            x.Value = y.Value = 0;
            ApplyHomeShareLayoutOffset(canvas, picker.Selected?.Id ?? "period", 0, 0);
            syncing = false;
            return Task.CompletedTask;
        }));
        // The control column scrolls vertically when the window is too short for all of its
        // controls.
        var scroll = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(scroll, 1);
        workspace.Children.Add(scroll);
    }
}
