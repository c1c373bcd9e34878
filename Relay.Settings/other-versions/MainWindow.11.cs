/*
 * Builds two pages of the settings window, General and Home, from the shared `state` JSON and the
 * `Config` node. General lays out talk, app, privacy and an optional lab section, and writes
 * changes through `CommandAsync`. The microphone list comes from `state["devices"]` plus the saved
 * device id. A refresh asks the engine for `refresh_devices` and replaces `state` with the reply.
 * The `hydrating` flag is raised around programmatic selection so that a refresh does not write
 * the selection back. Home builds a hero line around the trigger key and an optional entry card,
 * then creates its dashboard cards into fields and hands placement to `ApplyResponsiveHomeLayout`,
 * which runs again on every resize.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Windowing;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Relay.Settings;

public partial class MainWindow
{
    private void General()
    {
        CategoryOptions();
        Header(L10n.T("settings.tab"));
        var microphone = new RelayPicker(ThemeBrush) { MaxWidth = 200 };
        microphone.SetOptions(MicrophoneChoices());
        // Ignores changes while `hydrating` is set, so the re-selection done inside
        // `RefreshMicrophonePickerAsync` is not saved back. It also ignores a null selection.
        microphone.SelectionChanged += async (_, _) =>
        {
            if (hydrating || microphone.Selected is not { } device) return;
            await CommandAsync("save", "input_device_id", JsonValue.Create(device.Id));
        };
        pickers["input_device_id"] = microphone;
        AutomationProperties.SetName(microphone, L10n.T("settings.mic.device.title"));
        // The refresh routine returns at once if the picker is already open, so the list is only
        // rebuilt while it is closed.
        microphone.RefreshBeforeOpen(() => RefreshMicrophonePickerAsync(microphone));
        var microphoneMenu = new MenuFlyout();
        var refreshMicrophones = new MenuFlyoutItem { Text = L10n.T("win.settings.general.microphone.refresh") };
        refreshMicrophones.Click += async (_, _) => await RefreshMicrophonePickerAsync(microphone);
        var openMicrophoneSettings = new MenuFlyoutItem { Text = L10n.T("win.settings.general.microphone.systemSettings") };
        openMicrophoneSettings.Click += (_, _) => MicrophoneSettingsPage.Open();
        microphoneMenu.Items.Add(refreshMicrophones);
        microphoneMenu.Items.Add(openMicrophoneSettings);
        microphone.ContextFlyout = microphoneMenu;
        ToolTipService.SetToolTip(microphone, L10n.T("win.settings.general.microphone.tooltip"));
        // Trigger keys list the recommended keys first, then the alternatives. `Item1` is the
        // stored id and `Item3` the label, and only the key equal to `DefaultTriggerKey` gets the
        // localized default marker. The media-duck title and caption prefer text from
        // `state["context"]` and fall back to localized strings.
        Section(L10n.T("settings.general.section.talk.title"),
            Picker("trigger_key", L10n.T("settings.shortcut.triggerKey.title"), CustomKeyAdvice(Text(Config, "trigger_key", DefaultTriggerKey)),
                RecommendedKeys.Concat(AlternativeKeys).Select(key => new Choice(key.Item1, key.Item1 == DefaultTriggerKey
                    ? L10n.F("win.settings.hotkey.default", key.Item3)
                    : key.Item3)).ToArray()),
            Picker("trigger_mode", L10n.T("settings.shortcut.triggerMode.title"), "",
                new Choice("hold", L10n.T("settings.shortcut.triggerMode.hold")),
                new Choice("toggle", L10n.T("settings.shortcut.triggerMode.toggle"))),
            Row(L10n.T("settings.mic.device.title"), "", microphone),
            Toggle("live_transcript_preview", L10n.T("settings.general.liveText.title"), L10n.T("settings.general.liveText.caption"), false),
            Toggle("trigger_cue", L10n.T("settings.general.triggerCue.title"), L10n.T("settings.general.triggerCue.caption"), false),
            Toggle("duck_media", Text(state["context"], "mediaDuck.title", L10n.T("settings.general.mediaDuck.title")), Text(state["context"], "mediaDuck.caption", L10n.T("settings.general.mediaDuck.caption")), false));
        Section(L10n.T("settings.general.section.app.title"),
            Toggle("launch_at_login", L10n.T("settings.general.launchAtLogin.title"), L10n.T("win.settings.general.launchAtLogin.caption"), false),
            Picker("appearance", L10n.T("win.settings.general.appearance.title"), "",
                new Choice("system", L10n.T("win.settings.general.appearance.system")),
                new Choice("light", L10n.T("win.settings.general.appearance.light")),
                new Choice("dark", L10n.T("win.settings.general.appearance.dark"))));
        // The privacy caption also comes from the context node first. It is then passed through
        // `Platformize` and `WithoutScreenRecordingNote` before display.
        var context = state["context"];
        var captionText = L10n.WithoutScreenRecordingNote(L10n.Platformize(Text(
            context,
            "ambientVision.caption",
            L10n.T("settings.context.ambientVision.caption"))));
        Section(L10n.T("settings.general.section.privacy.title"),
            Toggle("vision_enabled", Text(context, "ambientVision.title", L10n.T("settings.context.ambientVision.title")), captionText, false));
        // The lab section appears only when both `InternalFeatures` and the `lab_latency_display`
        // config flag are true.
        if (InternalFeatures && Flag(Config, "lab_latency_display"))
            Section(L10n.T("settings.lab.experiments.title"),
                Toggle("show_latency", L10n.T("win.settings.general.showLatency.title"), L10n.T("win.settings.general.showLatency.caption"), false));
    }

    private List<Choice> MicrophoneChoices()
    {
        // The system-default entry uses the empty id, and `known` is seeded with "". As a result,
        // neither a device reporting an empty id nor an empty saved id adds a second default row.
        var devices = new List<Choice> { new("", L10n.T("settings.mic.device.systemDefault")) };
        var known = new HashSet<string>(StringComparer.Ordinal) { "" };
        var liveDevices = state["devices"] as JsonArray;
        if (liveDevices is not null)
            foreach (var item in liveDevices)
            {
                var id = Text(item, "id");
                // `HashSet.Add` returns false for an id already seen, so a duplicate id keeps only
                // its first name. A nameless device falls back to the generic microphone title.
                if (known.Add(id)) devices.Add(new(id, Text(item, "name", L10n.T("settings.mic.device.title"))));
            }
        // If the saved device is not among the live ones, it is appended as a disconnected entry
        // so the picker can still show it. Example: live [A, B] with saved C gives [default, A, B,
        // C (disconnected)]. Saved "" or A adds nothing. If `state["devices"]` is not an array,
        // the list is just the default plus the saved id.
        var saved = Text(Config, "input_device_id");
        if (known.Add(saved)) devices.Add(new(saved, L10n.T("win.settings.general.microphone.disconnected")));
        return devices;
    }

    private async Task RefreshMicrophonePickerAsync(RelayPicker picker)
    {
        // Skips the refresh when there is no engine, the window is closed, or a refresh is already
        // running. The in-flight check stops the context-menu item and the pre-open hook from
        // overlapping.
        if (engine is null || closed || refreshingDevices || picker.IsOpen) return;
        refreshingDevices = true;
        try
        {
            var refreshed = await engine.RequestAsync(new JsonObject { ["action"] = "refresh_devices" });
            // Checked again after the await, because the window may have closed, the user may have
            // left the General page, or the picker may have opened meanwhile. In those cases the
            // reply is dropped and `state` is left unchanged.
            if (closed || selected != "general" || picker.IsOpen) return;
            // On a reply without `ok`, the engine's own `error` text (or a localized fallback)
            // goes into the notice, and the old `state` is kept.
            if (!Flag(refreshed, "ok"))
            {
                Notice.Title = Text(refreshed, "error", L10n.T("win.settings.notice.refreshDevicesFailed"));
                Notice.IsOpen = true;
                return;
            }
            // The whole `state` is replaced by the reply, not just its device list. Later reads of
            // `state["context"]`, `state["home"]` or `state["insights"]` therefore see this new
            // object.
            state = refreshed;
            hydrating = true;
            try
            {
                var devices = MicrophoneChoices();
                picker.SetOptions(devices);
                // `MicrophoneChoices` always contains an entry for the saved id, since it appends
                // it when missing. So this lookup always finds a row while `Config` is unchanged.
                picker.Selected = devices.FirstOrDefault(device => device.Id == Text(Config, "input_device_id"));
            }
            finally
            {
                hydrating = false;
            }
        }
        catch (Exception)
        {
            Notice.Title = L10n.T("win.settings.notice.refreshDevicesFailed");
            Notice.IsOpen = true;
        }
        finally
        {
            refreshingDevices = false;
        }
    }

    private void Home()
    {
        LoadHomePreferences();
        var home = state["home"];
        // Looks up a key in the home node first, then the localized `settings.` + key, with
        // `value` as the last fallback. Example: `L("say.all")` uses `home["say.all"]` if present.
        string L(string key, string value = "") => Text(home, key, L10n.T("settings." + key, value));
        var banner = Text(home, "banner");
        var triggerKey = Text(Config, "trigger_key", DefaultTriggerKey);
        var toggleMode = Text(Config, "trigger_mode") == "toggle";
        var before = toggleMode ? L("greeting.toggleBefore") : L("greeting.holdKey.before");
        // For a sided key such as `right_alt`, a localized side word is appended to the text
        // before the keycap. A space separates them only when the language is English, so "Hold"
        // becomes "Hold " plus the right-side word.
        if (triggerKey.StartsWith("right_") || triggerKey.StartsWith("left_"))
            before = before + (L10n.Language == "en" ? " " : "")
                + L10n.T("win.settings.hotkey.side." + (triggerKey.StartsWith("right_") ? "right" : "left"));
        var after = toggleMode ? L("greeting.toggleAfter") : L("greeting.holdKey.after");
        title = Label(banner.Length > 0 ? banner : L10n.T("win.settings.home.bannerFallback"), 28, false);

        var playground = new StackPanel
        {
            Name = "HomeTalkInstruction",
            Orientation = Orientation.Horizontal,
            Spacing = 7
        };
        var introduction = Label(before, 16, true);
        introduction.VerticalAlignment = VerticalAlignment.Center;
        var ending = Label(after, 16, true);
        ending.VerticalAlignment = VerticalAlignment.Center;
        playground.Children.Add(introduction);
        playground.Children.Add(HomeKeycap(triggerKey));
        playground.Children.Add(ending);
        var hero = new StackPanel
        {
            Name = "HomeHero",
            Spacing = 12
        };
        hero.Children.Add(title);
        hero.Children.Add(playground);
        Page.Children.Add(hero);
        // The entry card shows only when `QEntryDot` is on and the user has not set
        // `q_entry_dismissed`.
        if (QEntryDot && !Flag(Config, "q_entry_dismissed"))
        {
            var record = Button(QT("home.relayQ.action"), OpenRelayRecorderAsync);
            var dismiss = Button(QT("home.relayQ.dismiss"), DismissRelayQAsync);
            Page.Children.Add(Card(Stack(Label(QT("home.relayQ.title"), 18, false),
                Label(QT("home.relayQ.body"), 13, true),
                QRecorderActions(dismiss, record))));
        }
        // `left`, `rail` and `dashboard` are fields rebuilt on every Home call. The right column
        // has a fixed width of 272 and the left one takes the remaining width.
        left = new StackPanel { Spacing = 12 };
        rail = new StackPanel { Name = "HomeRail", Spacing = 12 };
        dashboard = new Grid
        {
            Name = "HomeDashboard",
            ColumnSpacing = 14,
            VerticalAlignment = VerticalAlignment.Top
        };
        dashboard.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        dashboard.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(272) });
        dashboard.Children.Add(left);
        Grid.SetColumn(rail, 1);
        dashboard.Children.Add(rail);
        // `SayCard` and `InsightsCard` return null when their data is missing, so these fields may
        // hold null.
        say = SayCard(home, L);
        history = BuildHistoryCard(L);
        away = AwayCard();
        promotion = HomePromotionCard(home, out artwork, false);
        insights = InsightsCard(L);
        portrait = PortraitCard();
        wideLayout = null;
        // Before the first layout pass `ActualWidth` is 0, so 764 is used as the width until the
        // page has been measured.
        ApplyResponsiveHomeLayout(Page.ActualWidth > 0 ? Page.ActualWidth : 764);
        dashboard.SizeChanged += (_, _) => ApplyResponsiveHomeLayout();
        Page.Children.Add(dashboard);
    }

    private Border SayCard(JsonNode home, Func<string, string, string> L)
    {
        // With no featured play the card is omitted entirely and null is returned.
        if (FeaturedPlaybookPlay(home) is not { } featured) return null;

        var title = Label(L("say.label", ""), 20, false);
        var heading = new Grid();
        heading.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        title.VerticalAlignment = VerticalAlignment.Center;
        heading.Children.Add(title);
        var all = Button(L("say.all", ""), () => LibraryAsync(home, L));
        all.FontSize = 12;
        all.Height = 32;
        all.Padding = new Thickness(20, 0, 20, 0);
        all.Background = ThemeBrush("RelayControlBrush");
        all.BorderThickness = new Thickness(0);
        all.CornerRadius = new CornerRadius(4);
        all.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(all, 1);
        heading.Children.Add(all);

        var stack = new StackPanel { Spacing = 20 };
        stack.Children.Add(heading);
        // The detail task is discarded, because the row's `Click` only takes a synchronous
        // `Action`.
        stack.Children.Add(PlayRow(featured, () => _ = DetailAsync(featured, L)));
        return HomeSurface(stack);
    }

    /// <summary>
    /// The whole row is one borderless button with no background. It shows the play's `title` and,
    /// below it, its `value` clamped to two lines, with a chevron on the right. The `library`
    /// variant uses a smaller second line and inner padding.
    /// </summary>
    private static Button PlayRow(JsonNode play, Action open, bool library = false)
    {
        var title = Label(Text(play, "title", ""), 14, false);
        title.FontWeight = FontWeights.Medium;
        var date = Label(Text(play, "value", ""), library ? 12 : 14, true);
        date.MaxLines = 2;
        var copy = new StackPanel { Spacing = 3 };
        copy.Children.Add(title);
        copy.Children.Add(date);
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(copy);
        var chevron = new FontIcon { Glyph = "\uE76C", FontSize = 11 };
        chevron.Foreground = ThemeBrush("RelayTertiaryTextBrush");
        Grid.SetColumn(chevron, 1);
        row.Children.Add(chevron);
        var button = new Button
        {
            Content = row,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = null,
            BorderThickness = new(0),
            Padding = library ? new(14, 12, 14, 12) : new(0)
        };
        button.Click += (_, _) => open();
        return button;
    }

    private Border InsightsCard(Func<string, string, string> L)
    {
        var insights = state["insights"];
        // Returns null when the state has no `insights` node, so the card is left out.
        if (insights is null) return null;
        var directSends = Count(insights, "direct_sends");
        var words = Count(insights, "words");
        var title = Label(L("week.title", ""), 20, false);
        title.VerticalAlignment = VerticalAlignment.Center;
        var heading = new Grid();
        heading.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        heading.Children.Add(title);
        var share = IconButton(
            "\uE72D",
            L("share.action", ""),
            () =>
            {
                ShowHomeShare();
                return Task.CompletedTask;
            });
        share.Name = "HomeShareButton";
        share.Width = 26;
        share.Height = 26;
        share.MinWidth = 0;
        share.MinHeight = 0;
        share.Padding = new Thickness(0);
        share.CornerRadius = new CornerRadius(13);
        share.Background = ThemeBrush("RelayControlBrush");
        if (share.Content is FontIcon shareIcon) shareIcon.FontSize = 11;
        Grid.SetColumn(share, 1);
        heading.Children.Add(share);
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(heading);
        var metricsPanel = new StackPanel { Spacing = 0 };
        // The first metric is direct sends; its caption is filled with the direct and confirmed
        // counts. The second is saved minutes; its caption gets voice minutes and words. Example:
        // `"%1$d min, %2$d words"` with 12 and 900 gives "12 min, 900 words".
        metricsPanel.Children.Add(Metric(directSends.ToString(), L("week.unit.items", ""), L("insights.direct", ""),
            Format(L("insights.directCaption", ""), directSends, Count(insights, "confirmed_sends"))));
        metricsPanel.Children.Add(new Border { Height = 1, Margin = new Thickness(0, 8, 0, 8), Background = ThemeBrush("RelayDividerBrush") });
        metricsPanel.Children.Add(Metric(Count(insights, "saved_minutes").ToString(), L("week.unit.minutes", ""), L("insights.saved", ""),
            Format(L("insights.savedCaption", ""), Count(insights, "voice_minutes"), words)));
        stack.Children.Add(metricsPanel);
        return HomeSurface(stack);
    }

    private static StackPanel Metric(string value, string unit, string title, string caption)
    {
        var color = ThemeBrush("RelayAccentBrush");
        var number = Label(value, 48, false);
        number.FontWeight = FontWeights.Medium;
        number.FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["RelayDisplayFont"];
        number.Foreground = color;
        var suffix = Label(unit, 15, false);
        suffix.Foreground = color;
        suffix.Margin = new Thickness(2, 0, 0, 8);
        suffix.VerticalAlignment = VerticalAlignment.Bottom;
        var valueLine = new StackPanel { Orientation = Orientation.Horizontal };
        valueLine.Children.Add(number);
        valueLine.Children.Add(suffix);

        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(valueLine);
        stack.Children.Add(Label(title, 15, false));
        // A caption that is null or empty drops the detail line. `Format` returns "" for an empty
        // pattern, so a missing caption string never leaves an empty row.
        if (!string.IsNullOrEmpty(caption))
        {
            var detail = Label(caption, 14, false);
            detail.Foreground = ThemeBrush("RelayTertiaryTextBrush");
            detail.MaxLines = 2;
            stack.Children.Add(detail);
        }
        return stack;
    }

    private static Border Divider(double gap = 8) => new() { Height = 1, Margin = new Thickness(0, gap, 0, gap), Background = ThemeBrush("RelayDividerBrush") };

    /// <summary>
    /// Fills printf-style placeholders in two passes. First, every positional `%n$d` or `%n$@` is
    /// replaced by value n. Second, bare `%d` or `%@` are filled left to right from the first
    /// value. Example: `"%2$d of %1$d"` with (3, 5) gives "5 of 3", and `"%d of %d"` with (3, 5)
    /// gives "3 of 5".
    /// </summary>
    private static string Format(string pattern, params long[] values)
    {
        if (string.IsNullOrEmpty(pattern)) return "";
        var formatted = pattern;
        for (var index = 0; index < values.Length; index++)
            foreach (var specifier in new[] { $"%{index + 1}$d", $"%{index + 1}$@" })
                formatted = formatted.Replace(specifier, values[index].ToString());
        for (var index = 0; index < values.Length; index++)
        {
            // The second pass stops at the first `%` not followed by `d` or `@`, or at a trailing
            // `%`. Placeholders after it, including `%%`, are left as they are. Its value index
            // always starts at 0, whatever the first pass consumed.
            var start = formatted.IndexOf('%');
            if (start < 0 || start + 1 >= formatted.Length || (formatted[start + 1] != 'd' && formatted[start + 1] != '@')) break;
            formatted = formatted[..start] + values[index].ToString() + formatted[(start + 2)..];
        }
        return formatted;
    }

    /// <summary>
    /// Unlike Home, which keeps the built card in a field for layout, this variant appends the
    /// history card straight to the page.
    /// </summary>
    private void HistoryCard(Func<string, string, string> L) => Page.Children.Add(BuildHistoryCard(L));
}
