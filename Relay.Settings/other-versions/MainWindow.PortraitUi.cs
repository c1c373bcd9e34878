// Code moved out of the build from src/MainWindow.PortraitUi.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{
    /// <summary>
    /// Returns null when state holds no "portrait" object. The generating and failure values are
    /// read once up front and shared by both layouts.
    /// </summary>
    private Border? PortraitCard()
    {
        if (state["portrait"] is not JsonObject portrait) return null;
        var panel = new StackPanel { Spacing = 16 };
        panel.Children.Add(Label(L10n.T("home.portrait.title"), 11, bold: true));
        var generating = Flag(portrait, "generating");
        var failure = Text(portrait, "failure");
        // The account generation is deep-cloned during render, so the retry handler later passes
        // this render's snapshot rather than the live node.
        var generation = portrait["account_generation"]?.DeepClone();
        // A present "current" object selects the finished layout even while generating or after a
        // failure. The status rows below are still appended to it.
        if (portrait["current"]?.DeepClone() is JsonObject version)
        {
            var title = Label(Text(version, "title"), 20, bold: false);
            title.FontFamily = (FontFamily)Application.Current.Resources["RelayBodyMediumFont"];
            panel.Children.Add(title);
            var paragraphs = new StackPanel { Spacing = 12 };
            foreach (var node in version["paragraphs"] as JsonArray ?? [])
            {
                var paragraph = Label(node?.GetValue<string>() ?? "", 14, bold: false);
                paragraph.IsTextSelectionEnabled = true;
                paragraph.LineHeight = 23;
                paragraphs.Children.Add(paragraph);
            }
            panel.Children.Add(paragraphs);
            // A missing generated_at becomes 0, which leaves out the updated label. The value is
            // read as Unix seconds.
            var generatedAt = version["generated_at"]?.GetValue<long>() ?? 0;
            // Chinese and Japanese get a year-month-day pattern with unit characters, and other
            // languages get an abbreviated month name. Both are formatted with the culture of
            // L10n.Language.
            var date = L10n.Language is "zh-Hans" or "ja" ? "yyyy年M月d日" : "MMM d, yyyy";
            // The date fills the star column and the copy button takes auto column 1. With no
            // date, the footer holds only the button.
            var footer = new Grid { Name = "PortraitFooter", ColumnSpacing = 8 };
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            if (generatedAt > 0)
            {
                var updated = Label(L10n.F("home.portrait.updated", DateTimeOffset.FromUnixTimeSeconds(generatedAt).ToLocalTime().ToString(date, System.Globalization.CultureInfo.GetCultureInfo(L10n.Language))), 10.5, bold: true);
                updated.VerticalAlignment = VerticalAlignment.Center;
                footer.Children.Add(updated);
            }
            // The variable is declared before assignment so the click lambda can refer to its own
            // button.
            Button? copy = null;
            copy = Button(L10n.T("home.portrait.copy"), async () =>
            {
                // Copies the share package and shows the copied caption for 1.4 seconds. The
                // caption is restored only if the button still has a XamlRoot.
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(await BuildHomeSharePackageAsync());
                copy!.Content = L10n.T("win.portrait.copied");
                await Task.Delay(1400);
                if (copy.XamlRoot is not null) copy.Content = L10n.T("home.portrait.copy");
            });
            copy.Name = "PortraitCopy"; copy.FontSize = 11;
            copy.FontFamily = (FontFamily)Application.Current.Resources["RelayBodyMediumFont"];
            // Padding, minimum sizes, background and border are removed, so the button renders as
            // accent-colored text in line with the date.
            copy.Padding = new Thickness(0); copy.MinHeight = 0; copy.MinWidth = 0;
            copy.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
            copy.BorderThickness = new Thickness(0); copy.Foreground = ThemeBrush("RelayAccentBrush"); copy.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(copy, 1); footer.Children.Add(copy); panel.Children.Add(footer);
        }
        else
        {
            // The stage chooses the placeholder. "word" adds the stage_word text above the bars,
            // "blank" draws three bars at 0.4 opacity, and any other stage draws five bars at 0.8.
            var stage = Text(portrait, "stage");
            var pattern = new StackPanel { Spacing = 7, Margin = new Thickness(0, 4, 0, 4) };
            if (stage == "word") pattern.Children.Add(Label(Text(portrait, "stage_word"), 22, bold: false));
            foreach (var width in stage == "blank" ? new double[] { 120, 170, 100 } : new double[] { 220, 190, 150, 205, 110 })
                pattern.Children.Add(new Border { Height = 5, Width = width, MaxWidth = width,
                    HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(3),
                    Background = ThemeBrush("RelayDividerBrush"), Opacity = stage == "blank" ? 0.4 : 0.8 });
            panel.Children.Add(pattern);
            // The caption appears only with no generation running and no failure set. An unlocked
            // portrait shows the forming caption; otherwise the key is built from the stage, so
            // "outline" gives home.portrait.stage.outline.
            if (!generating && failure.Length == 0)
                panel.Children.Add(Label(L10n.T(Flag(portrait, "unlocked") ? "home.portrait.forming" : $"home.portrait.stage.{stage}"), 13, bold: true));
        }
        // Generating wins: if both generating and failure are set, only the spinner row is shown.
        if (generating)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(new ProgressRing { Width = 16, Height = 16, IsActive = true });
            row.Children.Add(Label(L10n.T("win.portrait.generating"), 12, bold: true));
            panel.Children.Add(row);
        }
        else if (failure.Length > 0)
        {
            // Only "signal" and "storage" have their own messages. Any other non-empty failure,
            // such as "validation", maps to win.portrait.failed.
            panel.Children.Add(Label(L10n.T($"win.portrait.{(failure is "signal" or "storage" ? failure : "failed")}"), 12, bold: true));
            // A storage failure gets no retry button; every other failure gets one.
            if (failure != "storage")
            {
                var retry = Button(L10n.T("win.portrait.retry"), async () =>
                {
                    // Retry does nothing unless engine.Running is true. Otherwise it restarts
                    // generation with the snapshot taken in this render.
                    if (engine.Running) await StartPortraitGenerationAsync(generation);
                });
                retry.Name = "PortraitRetry";
                panel.Children.Add(retry);
            }
        }
        var card = HomeSurface(panel);
        card.Name = "HomePortraitCard";
        return card;
    }
}
