// Code moved out of the build from src/MainWindow.3.xaml.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{

    /// <summary>
    /// Formats a synced item as readable text: for each field, a localized field name, a newline
    /// and the value, with fields separated by blank lines. Any category other than memory, history
    /// or scenes uses the contact field list.
    /// </summary>
    private string CategoryContent(string category, JsonNode? payload)
    {
        var fields = category switch
        {
            "memory" => new[] { "key", "value", "category", "notes", "manual" },
            "history" => new[] { "result_text", "final_text", "created_at", "kind" },
            "scenes" => new[] { "name", "instructions", "prompt_override" },
            _ => new[] { "name", "is_group", "notes", "salutation", "email", "phone", "organization", "relationship", "contact_notes" }
        };
        // Example: a memory payload with key "a" and an empty value gives the key label, "a", a
        // blank line, then the value label with the empty placeholder, and so on through the other
        // fields.
        return string.Join("\n\n", fields.Select(field =>
        {
            // "manual" and "is_group" are flags and are shown as localized yes or no. All other
            // fields are read as text.
            var value = field is "manual" or "is_group" ? L10n.T(Flag(payload, field) ? "settings.categorySync.field.yes" : "settings.categorySync.field.no") : Text(payload, field);
            // Only the two known "kind" values are translated; any other kind is shown as it is.
            if (field == "kind" && (value == "dictation" || value == "action_result")) value = L10n.T("settings.categorySync.field." + value);
            // Empty values get a placeholder, so every field keeps a visible line.
            if (value.Length == 0) value = L10n.T("settings.categorySync.field.empty");
            return L10n.T("settings.categorySync.field." + field) + "\n" + value;
        }));
    }

    /// <summary>
    /// Opens a scrollable dialog that shows each conflict as two side-by-side panels. The left
    /// panel is the version now in place with RemoteWinnerText; the right is the item's local
    /// version waiting for confirmation, with ConflictChoice.
    /// </summary>
    private async Task ShowCategoryConflicts(string category)
    {
        var node = state["category_sync"]?[category];
        var local = node?["local"];
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(Label(L10n.T("settings.categorySync.conflicts"), 12, true));
        // Pause and resume can also be reached from this view, using the same paused-flag logic as
        // the options panel.
        panel.Children.Add(Button(L10n.T(Flag(local, "paused") ? "settings.categorySync.resume" : "settings.categorySync.pause"),
            () => CategoryCommand(category, Flag(local, "paused") ? "resume" : "pause", false, null, "")));
        // A missing or non-array "conflicts" node gives an empty loop, so the dialog shows only
        // the heading and the pause button.
        foreach (var item in node?["conflicts"] as JsonArray ?? [])
        {
            var version = item?["remote"] as JsonObject;
            // When the remote version has no payload object, the category's "local" node is shown
            // in its place.
            var remoteItem = version?["payload"] as JsonObject ?? local;
            var actions = new StackPanel { Spacing = 4 };
            actions.Children.Add(Button(L10n.T("settings.categorySync.keepThis"), () => ConfirmAsync(
                L10n.T("settings.categorySync.keepTitle"),
                L10n.T("settings.categorySync.confirmBody"),
                L10n.T("settings.categorySync.keepThis"),
                () => CategoryCommand(category, "resolveKeepLocal", false, item, ""))));
            actions.Children.Add(Button(L10n.T("settings.categorySync.keepOther"), () => ConfirmAsync(
                L10n.T("settings.categorySync.keepTitle"),
                L10n.T("settings.categorySync.confirmBody"),
                L10n.T("settings.categorySync.keepOther"),
                () => CategoryCommand(category, "resolveUseRemote", false, item, ""))));
            actions.Children.Add(Button(L10n.T("settings.categorySync.keepBoth"), () => ConfirmAsync(
                L10n.T("settings.categorySync.keepTitle"),
                L10n.T("settings.categorySync.confirmBody"),
                L10n.T("settings.categorySync.keepBoth"),
                () => CategoryCommand(category, "resolveKeepBoth", false, item, ""))));
            // The first column takes the remaining width (star) and the second sizes to its
            // content (Auto).
            panel.Children.Add(new Grid
            {
                ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto } },
                Children =
                {
                    Panel(LocalizedValue("settings.categorySync.nowOn", "\n" + CategoryContent(category, remoteItem) + "\n\n" + RemoteWinnerText(version), 0)),
                    Panel(LocalizedValue("settings.categorySync.waitingConfirmation", "\n" + CategoryContent(category, item?["local"]) + "\n\n" + ConflictChoice(item), 1))
                }
            });
            // `^1` is the grid just added, so each conflict grid gets its own accessible name.
            AutomationProperties.SetName(panel.Children[^1], L10n.T("settings.categorySync.conflictNamed", CategoryTitle(category)));
        }
        // The dialog is capped at 560 pixels high and scrolls when there are many conflicts.
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 560, Content = panel };
        await CenterAsync(WithBack(scroll, L10n.T("settings.categorySync.versions")));
    }

    /// <summary>
    /// Screenshot self-check that runs only when the environment variable is exactly "1". It takes
    /// the sync screenshot, then the home screenshot and, with internal features, the lab
    /// screenshot, and finally clears three key settings through the local API.
    /// </summary>
    private async Task VerifyCategorySyncPreviewAsync(string directory)
    {
        if (Environment.GetEnvironmentVariable("RELAY_CATEGORY_SYNC_PREVIEW") != "1") return;
        // The two-second timeout keeps each API or log call from hanging the check for long.
        using var http = new HttpClient { BaseAddress = new("http://127.0.0.1:7193"), Timeout = TimeSpan.FromSeconds(2) };
        // Polls up to 40 times at 250 ms, about 10 seconds, for the memory tab to be selected,
        // re-rendering each time. The loop ends early once it is selected, and the check carries
        // on even if it never is.
        for (var attempt = 0; attempt < 40 && selected != "memory"; attempt++)
        {
            await Task.Delay(250);
            Render();
        }
        // Waits for the snapshot and tab-selection log events, then pauses one second so the
        // layout can settle before the capture.
        await WaitForLogsAsync(http, ["category_sync_snapshot", "settings_select_tab"]);
        await Task.Delay(1000);
        AssertWindowRenders(Root.XamlRoot);
        var categorySyncPath = Path.Combine(directory, "14D-Category-Sync-Privacy.ja.png");
        Capture(Root.XamlRoot, categorySyncPath);
        AssertPngHasContrast(categorySyncPath);
        // The sync screenshot and the report check both run before any settings are changed below.
        AssertReportExcludesSecret();
        await API(http, "/selectTab?tab=home&origin=external");
        await WaitForLogsAsync(http, ["settings_select_tab", "settings_gate_changed"]);
        var normalHomePath = Path.Combine(directory, "15-Normal-Home.ja.png");
        Capture(Root.XamlRoot, normalHomePath);
        AssertPngHasContrast(normalHomePath);
        if (InternalFeatures)
            await API(http, "/selectTab?tab=lab&origin=external");
        // Without internal features this path is the home screenshot again, and the block below is
        // skipped, so that file is not written a second time.
        var displayPath = Path.Combine(directory, InternalFeatures ? "16-Lab.ja.png" : "15-Normal-Home.ja.png");
        if (InternalFeatures)
        {
            await WaitForLogsAsync(http, ["settings_select_tab", "settings_gate_changed"]);

            Capture(Root.XamlRoot, displayPath);
            AssertPngHasContrast(displayPath);
        }
        await WaitForLogsAsync(http, ["window_screenshot_capture", InternalFeatures ? "settings_select_tab" : "settings_gate_changed", "settings_gate_changed"]);
        // Setting each key to an empty value clears it. The final log wait confirms the clear and
        // the settings-change events.
        await API(http, "/set?key=gemini_api_key&value=");
        await API(http, "/set?key=openai_api_key&value=");
        await API(http, "/set?key=go_license_key&value=");
        await WaitForLogsAsync(http, ["settings_tokens_cleared", "relay_api_token_success", "relay_api_settings_changed"]);
    }

    /// <summary>
    /// Looks up `key` in the theme dictionary named by `comfortTheme` ("Dark" or "Light") and falls
    /// back to the top-level application resources when that dictionary lacks the key.
    /// </summary>
    private static Brush ThemeBrush(string key)
    {
        return ((ResourceDictionary)Application.Current.Resources.ThemeDictionaries[comfortTheme]).TryGetValue(key, out var themed)
            ? (Brush)themed : (Brush)Application.Current.Resources[key];
    }

    private void UpdateComfortTheme()
    {
        // Dark is forced while the window is gated, restoring a session or onboarding. Otherwise
        // it follows the root element's actual theme.
        comfortTheme = Gated || RestoringSession || NeedsOnboarding || Root.ActualTheme == Microsoft.UI.Xaml.ElementTheme.Dark ? "Dark" : "Light";
        TitleBarBackdrop.Visibility = Gated || RestoringSession || NeedsOnboarding ? Visibility.Collapsed : Visibility.Visible;
        var titleBar = AppWindow.TitleBar;
        // The caption buttons get transparent backgrounds so the window content shows through
        // behind them.
        titleBar.PreferredHeightOption = TitleBarHeightOption.Tall;
        titleBar.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
        titleBar.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
        // These casts need the named theme resources to be SolidColorBrush values; any other brush
        // type throws here.
        titleBar.ButtonForegroundColor = ((SolidColorBrush)ThemeBrush("RelayTextBrush")).Color;
        titleBar.ButtonInactiveForegroundColor = ((SolidColorBrush)ThemeBrush("RelayTertiaryTextBrush")).Color;
        titleBar.ButtonHoverBackgroundColor = ((SolidColorBrush)ThemeBrush("RelayControlBrush")).Color;
        titleBar.ButtonHoverForegroundColor = titleBar.ButtonForegroundColor;
    }

    /// <summary>
    /// Creates each sidebar button once, registers it in `sidebarButtons` by id, and routes clicks
    /// to NavigateTo. Visibility and colours are left to UpdateSidebar.
    /// </summary>
    private void BuildSidebar()
    {
        (string Id, string Label, string Glyph)[] items =
        [
        ("home", L10n.T("home.tab"), "\uE80F"),
        ("memory", L10n.T("MEMORY"), "\uE950"),
        ("scenes", L10n.T("SCENE"), "\uE7B3"),
        ("people", L10n.T("people.title"), "\uE716"),
        ("recorder", L10n.T("settings.bleAccessory.tab"), "\uE702"),
        ("relayQ", "Relay Q", ""),
        ("lab", L10n.T("settings.lab.tab"), "\uEA8C"),
        ("general", L10n.T("settings.tab"), "\uE713"),
        ("account", L10n.T("ACCOUNT"), "\uE77B"),
        ("about", L10n.T("ABOUT"), "\uE946")
        ];
        // The loop order sets the sidebar order. Dividers before "memory" and "general" split it
        // into three groups: home; memory to lab; general to about.
        foreach (var (id, label, glyph) in items)
        {
            if (id is "memory" or "general")
                SidebarItems.Children.Add(new Border { Height = 1, Margin = new(4, 10, 4, 10), Background = ThemeBrush("RelayDividerBrush") });
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            content.Children.Add(SidebarIcon(id, glyph));
            var text = Label(label, 14, false);
            text.VerticalAlignment = VerticalAlignment.Center;
            text.Margin = new(0, 1, 0, 0); content.Children.Add(text);
            // The relayQ button gets a small dot that starts collapsed; UpdateSidebar decides
            // whether to show it and what colour it takes.
            if (id == "relayQ") content.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 7, Height = 7, Fill = ThemeBrush("RelayAccentBrush"), Visibility = Visibility.Collapsed });
            var button = new Button { Content = content, Tag = id, Style = (Style)Application.Current.Resources["RelaySidebarButtonStyle"] };
            if (id == "relayQ")
            {
                // Hover and focus both call WarmQStageEnvironmentAsync before a click.
                button.PointerEntered += async (_, _) => await WarmQStageEnvironmentAsync();
                button.GotFocus += async (_, _) => await WarmQStageEnvironmentAsync();
            }
            AutomationProperties.SetName(button, label);
            button.Click += (_, _) => NavigateTo(id);
            sidebarButtons[id] = button;
            SidebarItems.Children.Add(button);
        }
    }

    /// <summary>
    /// Brings the sidebar up to date with the current theme, version, feature flags and selection.
    /// It must run after BuildSidebar, because it only changes the controls BuildSidebar made.
    /// </summary>
    private void UpdateSidebar()
    {
        // The logo file name includes `comfortTheme`, so the lockup image follows the light or
        // dark choice.
        var logo = new SvgImageSource(new Uri($"ms-appx:///Assets/RelayLockup{comfortTheme}.svg"));
        SidebarLockup.Source = logo;
        // When the state has no "version" text, the fallback string is shown; internal builds add
        // a lab suffix.
        SidebarVersion.Text = $"v{Text(state, "version", "0.5.7")}" + (InternalFeatures ? " · LAB" : "");
        var labTop = labTopLayoutPreview && InternalFeatures;
        SidebarBrandFooter.Visibility = Visibility.Visible;
        // The lab top-layout preview with internal features gets a 48-pixel header row and an
        // 8-pixel top margin on the items; otherwise the row is 46 pixels with no top margin.
        SidebarGrid.RowDefinitions[0].Height = new(labTop ? 48 : 46);
        SidebarItems.Margin = new(12, labTop ? 8 : 0, 12, 16);
        foreach (var (id, button) in sidebarButtons)
        {
            // Lab, recorder and relayQ buttons are collapsed when their feature or device flag is
            // off. All other ids stay visible.
            button.Visibility = (id == "lab" && !InternalFeatures) || (id == "recorder" && !RecorderAvailable) || (id == "relayQ" && !QRecorderAvailable) ? Visibility.Collapsed : Visibility.Visible;
            var active = selected == id;
            button.Background = active ? (Brush)(Application.Current.Resources["RelayBlueBrush"]) : null;
            // The active button uses white content on the blue background; the others use the
            // themed text brush.
            var foreground = active ? (Brush)new SolidColorBrush(Microsoft.UI.Colors.White) : ThemeBrush("RelayTextBrush");
            foreach (var child in ((StackPanel)button.Content).Children)
            {
                if (id == "relayQ" && child is Microsoft.UI.Xaml.Shapes.Ellipse relayQDot)
                {
                    // The dot shows when either flag is set. The firmware flag takes priority for
                    // the red danger colour and the spoken name, and white is used when the button
                    // is active.
                    relayQDot.Visibility = QEntryDot || QFirmwareDot ? Visibility.Visible : Visibility.Collapsed;
                    relayQDot.Fill = active ? (Brush)new SolidColorBrush(Microsoft.UI.Colors.White) : ThemeBrush(QFirmwareDot ? "RelayDangerBrush" : "RelayAccentBrush");
                    AutomationProperties.SetName(relayQDot, L10n.T(QFirmwareDot ? "settings.relayQ.tab.firmwareUpdate" : "settings.relayQ.tab.new"));
                }
                if (child is TextBlock text) text.Foreground = foreground;
                if (child is FontIcon icon) icon.Foreground = foreground;
                // Stroke icons from StrokeIcon are recoloured through their Path stroke, since
                // they have no Foreground.
                if (child is Viewbox { Child: Microsoft.UI.Xaml.Shapes.Path path }) path.Stroke = foreground;
            }
            AutomationProperties.SetItemStatus(button, active ? L10n.T("onboarding.skills.card.selected") : "");
        }
        // Dividers are recoloured on every pass because ThemeBrush gave BuildSidebar the brush for
        // the theme at that time.
        foreach (var separator in SidebarItems.Children.OfType<Border>())
            separator.Background = ThemeBrush("RelayDividerBrush");
    }

    /// <summary>
    /// Turns SVG-style path data into an icon: a Path is parsed from XAML on a 24×24 canvas and
    /// scaled uniformly into a Viewbox `AccountCardSpacing` wide and `height` tall.
    /// </summary>
    private static Viewbox StrokeIcon(string data, double height, double strokeThickness = 1.5)
    {
        // The thickness is formatted with the invariant culture, so 1.5 is written as "1.5" and
        // not "1,5" in locales that use a comma, which the XAML parser would reject.
        var path = (Microsoft.UI.Xaml.Shapes.Path)Microsoft.UI.Xaml.Markup.XamlReader.Load($"<Path xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' Width='24' Height='24' Data='{data}' Stroke='Black' StrokeThickness='{strokeThickness.ToString(System.Globalization.CultureInfo.InvariantCulture)}' StrokeStartLineCap='Round' StrokeEndLineCap='Round' StrokeLineJoin='Round' />");
        return new Viewbox { Child = path, Width = AccountCardSpacing, Height = height, Stretch = Stretch.Uniform };
    }

    /// <summary>
    /// Chooses a stroke icon for ids that have path data and a FontIcon with `glyph` for all
    /// others, such as home, people or about.
    /// </summary>
    private static FrameworkElement SidebarIcon(string id, string glyph)
    {
        var path = id switch { "memory" => BrainPathData, "relayQ" => RelayQSidebarPath.Value, "scenes" => "M 8,3 L 5,3 Q 3,3 3,5 L 3,8 M 16,3 L 19,3 Q 21,3 21,5 L 21,8 M 3,16 L 3,19 Q 3,21 5,21 L 8,21 M 16,21 L 19,21 Q 21,21 21,19 L 21,16",
            "general" => "M 3,5 L 7,5 M 11,5 L 21,5 M 3,12 L 14,12 M 18,12 L 21,12 M 3,19 L 7,19 M 11,19 L 21,19 M 7,3 L 11,3 L 11,7 L 7,7 Z M 14,10 L 18,10 L 18,14 L 14,14 Z M 7,17 L 11,17 L 11,21 L 7,21 Z",
            "lab" => "M 9,3 L 15,3 M 10,3 L 10,9 L 4,18 Q 2,21 6,21 L 18,21 Q 22,21 20,18 L 14,9 L 14,3 M 7,14 L 17,14",
            _ => ""
        };
        if (path.Length == 0) return new FontIcon { Glyph = glyph, FontSize = 16, Width = AccountCardSpacing, Height = 22 };
        var icon = StrokeIcon(path, 16);
        // The 3-pixel top and bottom margins add 6 to the 16-pixel icon, giving 22 pixels, the
        // same height as the FontIcon branch, so rows line up.
        icon.Margin = new(0, 3, 0, 3);
        return icon;
    }
}
