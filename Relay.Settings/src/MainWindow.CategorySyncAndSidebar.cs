using System;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Web.WebView2.Core;
using Microsoft.Windows.ApplicationModel.DynamicDependency;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Media.Capture;
using Windows.Storage.Pickers;
using Windows.Storage.AccessCache;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using WinRT.Interop;

namespace Relay.Settings;

public sealed partial class MainWindow : Window
{
    private async Task ExportAccountPreviewAsync(string directory)
    {
        var path = Path.Combine(directory, "account.preview.json");
        var request = new JsonObject { ["id"] = "account-export-preview", ["type"] = "control", ["action"] = "dataset_preview", ["scope"] = "account" };
        string? failureKey = null;
        JsonNode? response = null;
        await SendWhenSyncIdleAsync(request, (nextResponse, _) =>
        {
            response = nextResponse;
            failureKey = Text(nextResponse, "type") == "error" ? "error.checkScreen"
                : Text(nextResponse, "action") != "dataset_preview" ? "error.actionNotCompleted"
                : !Flag(nextResponse, "ok") && !string.Equals(Text(nextResponse, "error_code"), "confirmation_required", StringComparison.Ordinal) ? "exportTerminal.noChanges"
                : null;
            return Task.CompletedTask;
        });
        if (failureKey is not null || response is null)
            throw new InvalidOperationException(L10n.T(failureKey ?? "error.actionNotCompleted"));
        await File.WriteAllTextAsync(path, response.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }
    private bool DataSyncEnabled => InternalFeatures && Flag(Config, "lab_data_sync");
    private string CategoryTitle(string category) => category switch { "history" => L10n.T("settings.categorySync.history"), "memory" => L10n.T("settings.categorySync.memory"), "scenes" => L10n.T("settings.categorySync.scenes"), _ => L10n.T("settings.categorySync.contacts") };
    private Task CategoryCommand(string category, string op, bool confirmed = false, JsonNode? row = null, string choice = "")
    {
        if (!DataSyncEnabled) return Task.CompletedTask;
        var request = new JsonObject
        {
            ["action"] = "category_sync", ["category"] = category, ["op"] = op, ["confirmed"] = confirmed,
            ["account_generation"] = state["category_sync"]?["account_generation"]?.DeepClone(),
            ["id"] = Text(row, "id"), ["local_version"] = row?["local_version"]?.DeepClone(), ["choice"] = choice
        };
        return SendAsync(request);
    }
    private string CategoryStatus(string category)
    {
        var item = state["category_sync"]?[category]; var v = item?["local"]; var status = Text(item, "status");
        if (status.Length > 0) return status; if (Text(v, "intent") == "join") return L10n.T("settings.categorySync.waitingEnable"); if (!Flag(v, "enabled")) return L10n.T("settings.categorySync.localOnly"); if (Flag(v, "paused")) return L10n.T("settings.categorySync.paused"); return L10n.T("settings.categorySync.waiting");
    }
    private string CategoryPrivacyText(string category)
    {
        var enabled = DataSyncEnabled && Flag(state["category_sync"]?[category]?["local"], "enabled");
        if (category == "history" && !enabled) return L10n.T("win.settings.home.security.caption");
        var key = DataSyncEnabled
            ? "settings.categorySync.privacy." + category + (enabled ? ".on" : ".off")
            : category switch { "memory" => "settings.memory.privacy.note", "contacts" => "people.localOnly", _ => "settings.categorySync.privacy.scenes.off" };
        return L10n.Platformize(L10n.T(key));
    }
    private FrameworkElement CategoryPrivacyRow(string category)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var note = PrivacyNote(CategoryPrivacyText(category)); if (category == "contacts") ToolTipService.SetToolTip(note, L10n.T("settings.categorySync.contactsScope")); grid.Children.Add(note);
        var toggle = CategorySwitch(category); Grid.SetColumn(toggle, 1); grid.Children.Add(toggle); return grid;
    }
    private async Task ShowCategoryConflicts(string category)
    {
        var rows = state?["category_sync"]?[category]?["conflicts"]?.AsArray(); if (rows is null || rows.Count == 0) return;
        var first = rows[0].AsObject();
        async Task ShowRow(JsonObject row)
        {
            var body = string.Join("\n\n", L10n.T("settings.categorySync.remoteVersion"), CategoryContent(category, row["remote"]), L10n.T("settings.categorySync.localVersion"), CategoryContent(category, row["local"]));
            var dialog = new ContentDialog { RequestedTheme = ElementTheme.Dark, Content = new ScrollViewer { MinHeight = 260, MaxHeight = 480, VerticalScrollMode = ScrollMode.Auto, HorizontalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap } }, PrimaryButtonText = L10n.T("settings.categorySync.useRemote"), SecondaryButtonText = L10n.T("settings.categorySync.useLocal"), CloseButtonText = L10n.T("settings.categorySync.close"), XamlRoot = Content.XamlRoot };
            var result = await dialog.ShowAsync();
            var choice = result == ContentDialogResult.Primary ? "remote" : result == ContentDialogResult.Secondary ? "local" : null;
            if (choice is null) return;
            await CategoryCommand(category, "resolve", row: row, choice: choice);
            if (state?["category_sync"]?[category]?["status"] is null) return;
            var next = state["category_sync"]![category]!["conflicts"]?.AsArray().FirstOrDefault(candidate => Text(candidate, "id") == Text(row, "id"));
            if (next is not null) await ShowRow(next.AsObject());
        }
        await ShowRow(first);
    }
    private string CategoryContent(string category, JsonNode? payload) =>
        string.Join("\n\n", (category switch
        {
            "memory" => new[] { "key", "value", "category", "notes", "manual" },
            "history" => new[] { "result_text", "final_text", "created_at", "kind" },
            "scenes" => new[] { "name", "instructions", "prompt_override" },
            _ => new[] { "name", "is_group", "notes", "salutation", "email", "phone", "organization", "relationship", "contact_notes" }
        }).Select(field =>
        {
            var value = field is "manual" or "is_group" ? L10n.T(Flag(payload, field) ? "settings.categorySync.field.yes" : "settings.categorySync.field.no") : Text(payload, field);
            if (field == "kind" && value is "dictation" or "action_result") value = L10n.T("settings.categorySync.field." + value);
            if (value.Length == 0) value = L10n.T("settings.categorySync.field.empty");
            return L10n.T("settings.categorySync.field." + field) + "\n" + value;
        }));
    private async Task VerifyCategorySyncPreviewAsync(string directory)
    {
        JsonObject? item = null;
        await SendWhenSyncIdleAsync(new JsonObject { ["id"] = Guid.NewGuid().ToString("N"), ["type"] = "control", ["action"] = "dataset_preview", ["scope"] = "category_sync" },
            (response, _) => { item = response.AsObject(); return Task.CompletedTask; });
        if (item is null || Text(item, "id") != "contact-export")
            throw new InvalidOperationException();
        await File.WriteAllTextAsync(Path.Combine(directory, "category_sync-contacts.txt"), item.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }
    private static Brush? ThemeBrush(string key) => Application.Current.Resources.ThemeDictionaries[comfortTheme] is ResourceDictionary d && d.TryGetValue(key, out var value) ? (Brush)value : (Brush?)Application.Current.Resources[key];
    private void UpdateComfortTheme()
    {
        comfortTheme = Gated || RestoringSession || NeedsOnboarding || Root.ActualTheme == ElementTheme.Dark ? "Dark" : "Light";
        TitleBarBackdrop.Visibility = Gated || RestoringSession || NeedsOnboarding ? Visibility.Collapsed : Visibility.Visible;
        var titleBar = AppWindow.TitleBar;
        titleBar.PreferredHeightOption = TitleBarHeightOption.Tall;
        titleBar.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
        titleBar.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
        titleBar.ButtonForegroundColor = ((SolidColorBrush)ThemeBrush("RelayTextBrush")!).Color;
        titleBar.ButtonInactiveForegroundColor = ((SolidColorBrush)ThemeBrush("RelayTertiaryTextBrush")!).Color;
        titleBar.ButtonHoverBackgroundColor = ((SolidColorBrush)ThemeBrush("RelayControlBrush")!).Color;
        titleBar.ButtonHoverForegroundColor = titleBar.ButtonForegroundColor;
    }
    private void BuildSidebar()
    {
        var items = new (string Id, string Title, string Icon)[]
        {
            ("home", L10n.T("home.tab"), "\uE80F"),
            ("memory", L10n.T("MEMORY"), "\uE950"),
            ("scenes", L10n.T("SCENE"), "\uE7B3"),
            ("people", L10n.T("people.title"), "\uE716"),
            ("recorder", L10n.T("settings.bleAccessory.tab"), "\uE702"),
            ("relayQ", "Relay Q", "\uE702"),
            ("lab", L10n.T("settings.lab.tab"), "\uEA8C"),
            ("general", L10n.T("settings.tab"), "\uE713"),
            ("account", L10n.T("ACCOUNT"), "\uE77B"),
            ("about", L10n.T("ABOUT"), "\uE946")
        };
        foreach (var (id, title, icon) in items)
        {
            if (id is "memory" or "general") SidebarItems.Children.Add(new Border { Height = 1, Margin = new Thickness(4, 10, 4, 10), Background = ThemeBrush("RelayDividerBrush") });
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            content.Children.Add(SidebarIcon(id, icon));
            var label = Label(title, size: 14);
            label.VerticalAlignment = VerticalAlignment.Center;
            label.Margin = new Thickness(0, 1, 0, 0);
            content.Children.Add(label);
            if (id == "relayQ") content.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 7, Height = 7, Fill = ThemeBrush("RelayAccentBrush"), Visibility = Visibility.Collapsed });
            var b = new Button { Content = content, Tag = id, Style = (Style)Application.Current.Resources["RelaySidebarButtonStyle"] };
            AutomationProperties.SetName(b, title);
            b.Click += (_, _) => NavigateTo(id);
            sidebarButtons[id] = b;
            SidebarItems.Children.Add(b);
        }
    }
    private void UpdateSidebar()
    {
        var lockup = new SvgImageSource(new Uri($"ms-appx:///Assets/RelayLockup{comfortTheme}.svg"));
        SidebarLockup.Source = lockup;
        SidebarVersion.Text = "v" + Text(state, "version", "0.2.2") + (InternalFeatures ? " · LAB" : "");
        var topLayoutPreview = labTopLayoutPreview && InternalFeatures;
        SidebarBrandFooter.Visibility = Visibility.Visible;
        SidebarGrid.RowDefinitions[0].Height = new GridLength(topLayoutPreview ? 48 : 46);
        SidebarItems.Margin = new Thickness(12, topLayoutPreview ? 8 : 0, 12, 16);
        foreach (var (id, b) in sidebarButtons)
        {
            b.Visibility = id == "lab" && !InternalFeatures || id == "recorder" && !RecorderAvailable || id == "relayQ" && !QRecorderAvailable ? Visibility.Collapsed : Visibility.Visible;
            var selectedItem = selected == id;
            b.Background = selectedItem ? (Brush)Application.Current.Resources["RelayBlueBrush"] : null;
            var brush = selectedItem ? new SolidColorBrush(Microsoft.UI.Colors.White) : ThemeBrush("RelayTextBrush")!;
            foreach (var child in ((StackPanel)b.Content).Children)
            {
                if (id == "relayQ" && child is Microsoft.UI.Xaml.Shapes.Ellipse relayQDot)
                {
                    relayQDot.Visibility = QEntryDot || QFirmwareDot ? Visibility.Visible : Visibility.Collapsed;
                    relayQDot.Fill = selectedItem ? new SolidColorBrush(Microsoft.UI.Colors.White) : ThemeBrush(QFirmwareDot ? "RelayDangerBrush" : "RelayAccentBrush");
                    AutomationProperties.SetName(relayQDot, L10n.T(QFirmwareDot ? "settings.relayQ.tab.firmwareUpdate" : "settings.relayQ.tab.new"));
                }
                if (child is TextBlock text) text.Foreground = brush;
                if (child is FontIcon icon) icon.Foreground = brush;
                if (child is Viewbox { Child: Microsoft.UI.Xaml.Shapes.Path path }) path.Stroke = brush;
            }
            AutomationProperties.SetItemStatus(b, selectedItem ? L10n.T("onboarding.skills.card.selected") : "");
        }
        foreach (var child in SidebarItems.Children.OfType<Border>()) child.Background = ThemeBrush("RelayDividerBrush");
    }
    private static Viewbox StrokeIcon(string data, double height, double strokeThickness = 1.5) => new()
    {
        Child = (Microsoft.UI.Xaml.Shapes.Path)XamlReader.Load($"<Path xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' Width='24' Height='24' Data='{data}' Stroke='Black' StrokeThickness='{strokeThickness.ToString(CultureInfo.InvariantCulture)}' StrokeStartLineCap='Round' StrokeEndLineCap='Round' StrokeLineJoin='Round' />"),
        Width = 24, Height = height, Stretch = Stretch.Uniform
    };
    private static FrameworkElement SidebarIcon(string id, string glyph)
    {
        var data = id switch
        {
            "memory" => BrainPathData,
            "relayQ" => RelayQSidebarPath.Value,
            "scenes" => "M 8,3 L 5,3 Q 3,3 3,5 L 3,8 M 16,3 L 19,3 Q 21,3 21,5 L 21,8 M 3,16 L 3,19 Q 3,21 5,21 L 8,21 M 16,21 L 19,21 Q 21,21 21,19 L 21,16",
            "general" => "M 3,5 L 7,5 M 11,5 L 21,5 M 3,12 L 14,12 M 18,12 L 21,12 M 3,19 L 7,19 M 11,19 L 21,19 M 7,3 L 11,3 L 11,7 L 7,7 Z M 14,10 L 18,10 L 18,14 L 14,14 Z M 7,17 L 11,17 L 11,21 L 7,21 Z",
            "lab" => "M 9,3 L 15,3 M 10,3 L 10,9 L 4,18 Q 2,21 6,21 L 18,21 Q 22,21 20,18 L 14,9 L 14,3 M 7,14 L 17,14",
            _ => ""
        };
        if (data.Length == 0) return new FontIcon { Glyph = glyph, FontSize = 16, Width = 24, Height = 22 };
        var stroke = StrokeIcon(data, 16); stroke.Margin = new Thickness(0, 3, 0, 3); return stroke;
    }
}
