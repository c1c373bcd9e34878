/*
 * Builds the General settings page and the Home dashboard into Page. General's microphone picker
 * saves each user selection through CommandAsync, and RefreshMicrophonePickerAsync asks the engine
 * to rebuild the device list. That refresh replaces the whole shared state with the reply and sets
 * the picker's options and selection while hydrating is true, so the picker's own handler skips
 * saving them. Home hands its cards to a HomePageScope, which places them in a two-column grid
 * sized from the page width. Format fills numbered and plain %d or %@ placeholders in localized
 * captions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    /// <summary>
    /// Adds the General page to Page in fixed section order: talk controls, app options, privacy,
    /// and the latency experiment for eligible accounts.
    /// </summary>
    private void General()
    {
        CategoryOptions();
        Header(L10n.T("settings.tab"), "", null);

        var microphone = new RelayPicker(ThemeBrush) { MaxWidth = 200 };
        microphone.SetOptions(MicrophoneChoices());
        microphone.SelectionChanged += async (_, _) =>
        {
            // Options set by code during a refresh run with hydrating true, so only a selection
            // made by the user is saved back as input_device_id.
            if (!hydrating && microphone.Selected is { } option)
            {
                await CommandAsync("save", "input_device_id", JsonValue.Create(option.Id), null);
            }
        };
        // Stored under the same key as the config value it saves, so lookups by setting name find
        // this picker too.
        pickers["input_device_id"] = microphone;
        AutomationProperties.SetName(microphone, L10n.T("settings.mic.device.title"));
        // The refresh returns early while the picker is open, so the list is only replaced before
        // it drops down and never while the user is choosing.
        microphone.RefreshBeforeOpen(() => RefreshMicrophonePickerAsync(microphone));

        var menu = new MenuFlyout();
        var refresh = new MenuFlyoutItem { Text = L10n.T("win.settings.general.microphone.refresh") };
        refresh.Click += async (_, _) => await RefreshMicrophonePickerAsync(microphone);
        var systemSettings = new MenuFlyoutItem { Text = L10n.T("win.settings.general.microphone.systemSettings") };
        systemSettings.Click += async (_, _) => await OpenMicrophonePrivacyAsync();
        menu.Items.Add(refresh);
        menu.Items.Add(systemSettings);
        microphone.ContextFlyout = menu;
        ToolTipService.SetToolTip(microphone, L10n.T("win.settings.general.microphone.tooltip"));

        // Each key tuple's first item is the stored id and its third item is the label. Only the
        // entry matching DefaultTriggerKey has its label wrapped in the hotkey.default format,
        // which marks it as the default.
        var keyChoices = RecommendedKeys.Concat(AlternativeKeys)
            .Select(key => new Choice(key.Item1, key.Item1 == DefaultTriggerKey ? L10n.F("win.settings.hotkey.default", key.Item3) : key.Item3))
            .ToArray();

        Section(L10n.T("settings.general.section.talk.title"), new UIElement[]
        {
            Picker("trigger_key", L10n.T("settings.shortcut.triggerKey.title"), CustomKeyAdvice(Text(Config, "trigger_key", DefaultTriggerKey)), keyChoices),
            Picker("trigger_mode", L10n.T("settings.shortcut.triggerMode.title"), "", new[]
            {
                new Choice("hold", L10n.T("settings.shortcut.triggerMode.hold")),
                new Choice("toggle", L10n.T("settings.shortcut.triggerMode.toggle")),
            }),
            Row(L10n.T("settings.mic.device.title"), "", microphone),
            Toggle("live_transcript_preview", L10n.T("settings.general.liveText.title"), L10n.T("settings.general.liveText.caption"), false),
            Toggle("trigger_cue", L10n.T("settings.general.triggerCue.title"), L10n.T("settings.general.triggerCue.caption"), false),
            Toggle("duck_media", Text(state["context"], "mediaDuck.title", L10n.T("settings.general.mediaDuck.title")), Text(state["context"], "mediaDuck.caption", L10n.T("settings.general.mediaDuck.caption")), false),
        });

        Section(L10n.T("settings.general.section.app.title"), new UIElement[]
        {
            Toggle("launch_at_login", L10n.T("settings.general.launchAtLogin.title"), L10n.T("win.settings.general.launchAtLogin.caption"), false),
            Picker("appearance", L10n.T("win.settings.general.appearance.title"), "", new[]
            {
                new Choice("system", L10n.T("win.settings.general.appearance.system")),
                new Choice("light", L10n.T("win.settings.general.appearance.light")),
                new Choice("dark", L10n.T("win.settings.general.appearance.dark")),
            }),
        });

        JsonNode context = state["context"];
        // The context caption or its localized fallback is adapted for this platform and has the
        // screen-recording note removed before it is shown.
        string visionCaption = L10n.WithoutScreenRecordingNote(L10n.Platformize(Text(context, "ambientVision.caption", L10n.T("settings.context.ambientVision.caption"))));
        Section(L10n.T("settings.general.section.privacy.title"), new UIElement[]
        {
            Toggle("vision_enabled", Text(context, "ambientVision.title", L10n.T("settings.context.ambientVision.title")), visionCaption, false),
        });

        // Both conditions are needed: without internal features, or without the
        // lab_latency_display flag, the show_latency row is not created and has no entry in
        // toggles.
        if (InternalFeatures && Flag(Config, "lab_latency_display"))
        {
            Section(L10n.T("settings.lab.experiments.title"), new UIElement[]
            {
                Toggle("show_latency", L10n.T("win.settings.general.showLatency.title"), L10n.T("win.settings.general.showLatency.caption"), false),
            });
        }
    }

    /// <summary>
    /// Lists the system-default entry first, then each device in state order. seen is preseeded
    /// with the default's id, so a device with that id or a repeated id is dropped. If the saved
    /// input_device_id matches none of these, it is appended with the disconnected label. For
    /// example, devices A and B with saved id C give default, A, B, C (disconnected), so the saved
    /// choice can always be shown.
    /// </summary>
    private List<Choice> MicrophoneChoices()
    {
        var choices = new List<Choice> { new Choice("", L10n.T("settings.mic.device.systemDefault")) };
        var seen = new HashSet<string>(StringComparer.Ordinal) { "" };
        if (state["devices"] is JsonArray devices)
        {
            foreach (JsonNode device in devices)
            {
                string id = Text(device, "id", "");
                if (seen.Add(id))
                {
                    choices.Add(new Choice(id, Text(device, "name", L10n.T("settings.mic.device.title"))));
                }
            }
        }

        string current = Text(Config, "input_device_id", "");
        if (seen.Add(current))
        {
            choices.Add(new Choice(current, L10n.T("win.settings.general.microphone.disconnected")));
        }
        return choices;
    }

    /// <summary>
    /// Also returns early when no engine exists, after the window has closed, or while a refresh is
    /// already running; refreshingDevices blocks overlapping requests.
    /// </summary>
    private async Task RefreshMicrophonePickerAsync(RelayPicker picker)
    {
        if (engine == null || closed || refreshingDevices || picker.IsOpen)
        {
            return;
        }

        refreshingDevices = true;
        try
        {
            JsonObject reply = await engine.RequestAsync(new JsonObject { ["action"] = "refresh_devices" });
            // Checked again after the await, because the window may have closed, the user may have
            // left General, or the picker may have opened during the request.
            if (closed || selected != "general" || picker.IsOpen)
            {
                return;
            }
            if (!Flag(reply, "ok"))
            {
                Notice.Title = Text(reply, "error", L10n.T("win.settings.notice.refreshDevicesFailed"));
                Notice.IsOpen = true;
                return;
            }

            // The reply replaces the entire shared state, so it has to carry the full state and
            // not only the device list.
            state = reply;
            hydrating = true;
            try
            {
                List<Choice> choices = MicrophoneChoices();
                picker.SetOptions(choices);
                // MicrophoneChoices always includes the saved input_device_id, either as a listed
                // device or as the appended disconnected entry, so this lookup finds a match.
                picker.Selected = choices.FirstOrDefault(device => device.Id == Text(Config, "input_device_id", ""));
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
            // Cleared in every path, so the next refresh can run after a failure.
            refreshingDevices = false;
        }
    }

    /// <summary>
    /// Assembles the Home page: a hero with the banner and trigger instructions, an optional Relay
    /// Q entry card, and a dashboard whose cards are kept on the HomePageScope for layout.
    /// </summary>
    private void Home()
    {
        var view = new HomePageScope { window = this };
        LoadHomePreferences();
        view.home = state["home"];
        string banner = Text(view.home, "banner", "");
        string triggerKey = Text(Config, "trigger_key", DefaultTriggerKey);
        bool toggle = Text(Config, "trigger_mode", "") == "toggle";
        string before = toggle ? view.Label("greeting.toggleBefore", "") : view.Label("greeting.holdKey.before", "");
        // For a key whose id starts with right_ or left_, the side word is appended to the text
        // before the keycap. The joining space is added only when the language is en, so other
        // languages receive the side word directly after the greeting.
        if (triggerKey.StartsWith("right_") || triggerKey.StartsWith("left_"))
        {
            before = before + (L10n.Language == "en" ? " " : "") + L10n.T("win.settings.hotkey.side." + (triggerKey.StartsWith("right_") ? "right" : "left"));
        }
        string after = toggle ? view.Label("greeting.toggleAfter", "") : view.Label("greeting.holdKey.after", "");

        view.title = Label(banner.Length > 0 ? banner : L10n.T("win.settings.home.bannerFallback"), 28, false);

        var instruction = new StackPanel { Name = "HomeTalkInstruction", Orientation = Orientation.Horizontal, Spacing = 7 };
        TextBlock beforeLabel = Label(before, 16, true);
        beforeLabel.VerticalAlignment = VerticalAlignment.Center;
        TextBlock afterLabel = Label(after, 16, true);
        afterLabel.VerticalAlignment = VerticalAlignment.Center;
        instruction.Children.Add(beforeLabel);
        instruction.Children.Add(HomeKeycap(triggerKey));
        instruction.Children.Add(afterLabel);

        var hero = new StackPanel { Name = "HomeHero", Spacing = 12 };
        hero.Children.Add(view.title);
        hero.Children.Add(instruction);
        Page.Children.Add(hero);
        // The Relay Q entry card appears only while QEntryDot is true and the account has not set
        // q_entry_dismissed.
        if (QEntryDot && !Flag(Config, "q_entry_dismissed"))
        {
            var record = Button(QT("home.relayQ.action"), view.OpenRelayQAsync);
            var dismiss = Button(QT("home.relayQ.dismiss"), view.DismissEntryAsync);
            Page.Children.Add(Card(Stack(Label(QT("home.relayQ.title"), 18, false),
                Label(QT("home.relayQ.body"), 13, true),
                QRecorderActions(dismiss, record))));
        }

        view.left = new StackPanel { Spacing = 12 };
        view.rail = new StackPanel { Name = "HomeRail", Spacing = 12 };
        view.dashboard = new Grid { Name = "HomeDashboard", ColumnSpacing = 14, VerticalAlignment = VerticalAlignment.Top };
        view.dashboard.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The left column takes all remaining width and the rail column stays fixed at 272.
        view.dashboard.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(272) });
        view.dashboard.Children.Add(view.left);
        Grid.SetColumn(view.rail, 1);
        view.dashboard.Children.Add(view.rail);

        view.say = SayCard(view.home, view.Label);
        view.history = BuildHistoryCard(view.Label);
        view.promotion = HomePromotionCard(view.home, out view.artwork, false);
        view.insights = InsightsCard(view.Label);
        view.portrait = PortraitCard();
        view.wideLayout = null;
        // Page has an ActualWidth of 0 before it is first measured, so 764 is used as the starting
        // width; later size changes go to view.OnSizeChanged.
        view.ApplyLayout(Page.ActualWidth > 0 ? Page.ActualWidth : 764);
        view.dashboard.SizeChanged += view.OnSizeChanged;
        Page.Children.Add(view.dashboard);
    }

    /// <summary>
    /// Returns null when the home data has no featured play, so callers have to handle a missing
    /// card.
    /// </summary>
    private Border SayCard(JsonNode home, Func<string, string, string> L)
    {
        JsonNode featured = FeaturedPlaybookPlay(home);
        if (featured == null)
        {
            return null;
        }

        TextBlock title = Label(L("say.label", ""), 20, false);
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        title.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(title);

        Button all = Button(L("say.all", ""), () => LibraryAsync(home, L));
        all.FontSize = 12;
        all.Height = 32;
        all.Padding = new Thickness(20, 0, 20, 0);
        all.Background = ThemeBrush("RelayControlBrush");
        all.BorderThickness = new Thickness(0);
        all.CornerRadius = new CornerRadius(4);
        all.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(all, 1);
        header.Children.Add(all);

        return HomeSurface(new StackPanel
        {
            Spacing = 20,
            Children =
            {
                header,
                PlayRow(featured, () => { DetailAsync(featured, L); }, false),
            },
        }, null);
    }

    /// <summary>
    /// With library set, the value text uses 12 instead of 14 and the row gets inner padding;
    /// otherwise the row sits flush inside its card.
    /// </summary>
    private static Button PlayRow(JsonNode play, Action open, bool library = false)
    {
        TextBlock title = Label(Text(play, "title", ""), 14, false);
        title.FontWeight = FontWeights.Medium;
        TextBlock value = Label(Text(play, "value", ""), library ? 12 : 14, true);
        value.MaxLines = 2;

        var text = new StackPanel { Spacing = 3 };
        text.Children.Add(title);
        text.Children.Add(value);

        var content = new Grid { ColumnSpacing = 10 };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.Children.Add(text);

        var chevron = new FontIcon { Glyph = "\uE76C", FontSize = 11 };
        chevron.Foreground = ThemeBrush("RelayTertiaryTextBrush");
        Grid.SetColumn(chevron, 1);
        content.Children.Add(chevron);

        var button = new Button
        {
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = null,
            BorderThickness = new Thickness(0),
            Padding = library ? new Thickness(14, 12, 14, 12) : new Thickness(0),
        };
        button.Click += (_, _) => open();
        return button;
    }

    /// <summary>
    /// Returns null when the state has no insights entry. Otherwise it shows two metrics: direct
    /// sends, with a caption filled from direct_sends and confirmed_sends, and saved minutes, with
    /// a caption filled from voice_minutes and words.
    /// </summary>
    private Border InsightsCard(Func<string, string, string> L)
    {
        JsonNode insights = state["insights"];
        if (insights == null)
        {
            return null;
        }

        long directSends = Count(insights, "direct_sends");
        long words = Count(insights, "words");

        TextBlock title = Label(L("week.title", ""), 20, false);
        title.VerticalAlignment = VerticalAlignment.Center;
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(title);

        Button share = IconButton("\uE72D", L("share.action", ""), () =>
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
        if (share.Content is FontIcon icon)
        {
            icon.FontSize = 11;
        }
        Grid.SetColumn(share, 1);
        header.Children.Add(share);

        var card = new StackPanel { Spacing = 10 };
        card.Children.Add(header);

        var metrics = new StackPanel { Spacing = 0 };
        metrics.Children.Add(Metric(directSends.ToString(), L("week.unit.items", ""), L("insights.direct", ""), Format(L("insights.directCaption", ""), directSends, Count(insights, "confirmed_sends"))));
        metrics.Children.Add(new Border { Height = 1, Margin = new Thickness(0, 8, 0, 8), Background = ThemeBrush("RelayDividerBrush") });
        metrics.Children.Add(Metric(Count(insights, "saved_minutes").ToString(), L("week.unit.minutes", ""), L("insights.saved", ""), Format(L("insights.savedCaption", ""), Count(insights, "voice_minutes"), words)));
        card.Children.Add(metrics);

        return HomeSurface(card, null);
    }

    /// <summary>
    /// The number is drawn large in the display font and accent brush with its unit aligned to the
    /// bottom. An empty caption adds no row, and a longer one is cut to two lines.
    /// </summary>
    private static StackPanel Metric(string value, string unit, string title, string caption)
    {
        Brush accent = ThemeBrush("RelayAccentBrush");
        TextBlock number = Label(value, 48, false);
        number.FontWeight = FontWeights.Medium;
        number.FontFamily = (FontFamily)Application.Current.Resources["RelayDisplayFont"];
        number.Foreground = accent;

        TextBlock unitLabel = Label(unit, 15, false);
        unitLabel.Foreground = accent;
        unitLabel.Margin = new Thickness(2, 0, 0, 8);
        unitLabel.VerticalAlignment = VerticalAlignment.Bottom;

        var figure = new StackPanel { Orientation = Orientation.Horizontal };
        figure.Children.Add(number);
        figure.Children.Add(unitLabel);

        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(figure);
        panel.Children.Add(Label(title, 15, false));
        if (!string.IsNullOrEmpty(caption))
        {
            TextBlock captionLabel = Label(caption, 14, false);
            captionLabel.Foreground = ThemeBrush("RelayTertiaryTextBrush");
            captionLabel.MaxLines = 2;
            panel.Children.Add(captionLabel);
        }
        return panel;
    }

    private static Border Divider(double gap = 8)
    {
        return new Border { Height = 1, Margin = new Thickness(0, gap, 0, gap), Background = ThemeBrush("RelayDividerBrush") };
    }

    /// <summary>
    /// Makes two passes. The first replaces every numbered token, so %1$d or %1$@ takes values[0]
    /// and %2$d takes values[1]. The second fills any remaining bare %d or %@ from values in order
    /// and stops at the first % that is not followed by d or @. For example, "%1$d of %2$d" with 3
    /// and 5 gives "3 of 5", and "%d sent" with 3 gives "3 sent". An empty or null pattern gives
    /// "".
    /// </summary>
    private static string Format(string pattern, params long[] values)
    {
        if (string.IsNullOrEmpty(pattern))
        {
            return "";
        }

        string result = pattern;
        for (int index = 0; index < values.Length; index++)
        {
            foreach (string token in new[] { $"%{index + 1}$d", $"%{index + 1}$@" })
            {
                result = result.Replace(token, values[index].ToString());
            }
        }

        // This pass starts again at values[0], so a bare token left after the numbered ones
        // receives the first value again.
        for (int index = 0; index < values.Length; index++)
        {
            int position = result.IndexOf('%');
            if (position < 0 || position + 1 >= result.Length || (result[position + 1] != 'd' && result[position + 1] != '@'))
            {
                break;
            }
            result = result.Substring(0, position) + values[index].ToString() + result.Substring(position + 2);
        }
        return result;
    }

    /// <summary>
    /// Adds BuildHistoryCard's result to the end of Page, outside the Home dashboard grid.
    /// </summary>
    private void HistoryCard(Func<string, string, string> L)
    {
        Page.Children.Add(BuildHistoryCard(L));
    }
}
