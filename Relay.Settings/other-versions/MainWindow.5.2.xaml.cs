// Code moved out of the build from src/MainWindow.5.2.xaml.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{

        /// <summary>
        /// For internal accounts that have an insights object, opens a lab preview of the share
        /// card built from a deep copy. Beside it is a 230-wide control column, where a picker
        /// chooses a card element and two sliders move it up to 80 units either way.
        /// </summary>
        void ShowLabShareLayout()
        {
            if (!InternalFeatures || state["insights"] is not JsonObject payload) return;
            var live = payload.DeepClone();
            var page = OpenLabPreview(LabText("home.share.layout.open"));
            var content = new Grid { ColumnSpacing = 20 };
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
            Grid.SetRow(content, 1);
            page.Children.Add(content);
            var card = BuildHomeImpactShareCard(live);
            // Assumes the card's child is a Canvas; the cast throws otherwise.
            var canvas = (Canvas)card.Child;
            // The Viewbox scales the whole card uniformly to fit the left column.
            var preview = new Viewbox { Child = card, Stretch = Stretch.Uniform, Margin = new Thickness(10) };
            content.Children.Add(preview);
            var controls = new StackPanel { Spacing = 12 };
            controls.Children.Add(Label(L10n.T("win.lab.shareLayout.heading"), 15));
            controls.Children.Add(Label(L10n.T("win.lab.shareLayout.caption"), 11.5, true));
            var picker = new RelayPicker(ThemeBrush);
            picker.SetOptions(new[] {
                new Choice("period", L10n.T("home.share.layout.element.impactPeriod")),
                new Choice("hero", L10n.T("home.share.layout.element.impactHero")),
                new Choice("panel", L10n.T("home.share.layout.element.impactPanel")),
                new Choice("footer", L10n.T("home.share.layout.element.impactFooter"))
            });
            controls.Children.Add(picker);
            var x = new Slider { Minimum = -80, Maximum = 80, StepFrequency = 1, Name = "LabShareOffsetX" };
            var y = new Slider { Minimum = -80, Maximum = 80, StepFrequency = 1, Name = "LabShareOffsetY" };
            controls.Children.Add(Label(L10n.T("win.lab.shareLayout.horizontal"), 12));
            controls.Children.Add(x);
            controls.Children.Add(Label(L10n.T("win.lab.shareLayout.vertical"), 12));
            controls.Children.Add(y);
            // Remembers each element's offsets, so switching back to an element restores its
            // sliders.
            var offsets = new Dictionary<string, (double x, double y)>();
            // Set while the sliders are changed in code, so those changes neither store offsets
            // nor move elements.
            var syncing = false;
            // With no selection, the offset is stored under "period" while the move gets a null
            // element.
            x.ValueChanged += (_, e) => { if (syncing) return; offsets[picker.Selected?.Value ?? "period"] = (e.NewValue, y.Value); HomeShareLayout.MoveLayoutElement(canvas, picker.Selected?.Value, e.NewValue, y.Value); };
            y.ValueChanged += (_, e) => { if (syncing) return; offsets[picker.Selected?.Value ?? "period"] = (x.Value, e.NewValue); HomeShareLayout.MoveLayoutElement(canvas, picker.Selected?.Value, x.Value, e.NewValue); };
            // An element that was never moved restores to (0, 0).
            picker.SelectionChanged += (_, _) => { var item = picker.Selected?.Value ?? "period"; syncing = true; var value = offsets.TryGetValue(item, out var saved) ? saved : (x: 0.0, y: 0.0); x.Value = value.x; y.Value = value.y; syncing = false; };
            picker.Selected = picker.Options.First();
            controls.Children.Add(Button(L10n.T("home.share.layout.reset"), () =>
            {
                // Clears every stored offset and resets the canvas, then zeroes the sliders with
                // syncing on so nothing moves again.
                offsets.Clear(); HomeShareLayout.Reset(canvas);
                syncing = true; x.Value = 0; y.Value = 0; syncing = false;
                return Task.CompletedTask;
            }));
            var scroll = new ScrollViewer { Content = controls, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Grid.SetColumn(scroll, 1);
            content.Children.Add(scroll);
        }
}
