using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Windows.System;
using Relay.Core;
using Relay.Properties;

namespace Relay.Settings
{
public partial class MainWindow : Window
{
    private Func<Task> QFirmwareHistoryLoader(
        StackPanel entries, TextBlock status, Button more, string language, CancellationToken token)
    {
        var catalog = "";
        var offset = 0;

        async Task LoadMoreAsync()
        {
            more.Visibility = Visibility.Collapsed;
            status.Text = L10n.T("win.q.firmware.historyLoading");
            try
            {
                var url = Text(QBle, "firmware_history_url", "");
                if (url != catalog)
                {
                    catalog = url;
                    offset = 0;
                    entries.Children.Clear();
                }
                var (items, hasMore) = await QFirmwareHistoryPageAsync(catalog, language, offset, null, token);
                if (token.IsCancellationRequested) return;
                if (catalog != Text(QBle, "firmware_history_url", "")) throw new InvalidDataException();

                var rows = new List<StackPanel>();
                foreach (var node in items)
                {
                    if (node is not JsonObject item) throw new InvalidDataException();
                    var version = Text(item, "version", "");
                    var mask = Count(item, "included_mask");
                    var publishedAt = Count(item, "published_at");
                    if (version.Length == 0 || mask < 1 || mask > 7 || publishedAt <= 0)
                        throw new InvalidDataException();

                    var title = Label(QFirmwareDisplayVersion(version, Text(item, "build_version", "")), 15, false);
                    title.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
                    var date = DateTimeOffset.FromUnixTimeSeconds(publishedAt).ToLocalTime()
                        .ToString("d", CultureInfo.GetCultureInfo(language));
                    var devices = Enumerable.Range(1, 3)
                        .Where(n => (mask & 1 << n - 1) != 0)
                        .Select(QFirmwareDeviceName);
                    var row = new StackPanel { Spacing = 4 };
                    row.Children.Add(title);
                    row.Children.Add(Label(date + " · " + string.Join(" / ", devices), 12, true));
                    var notes = Text(item, "notes", "");
                    if (!string.IsNullOrWhiteSpace(notes)) row.Children.Add(Label(notes, 14, false));
                    rows.Add(row);
                }
                foreach (var row in rows) entries.Children.Add(row);
                offset += items.Count;
                status.Text = entries.Children.Count != 0 ? "" : QFirmwareCopy("history.empty");
                more.Content = QFirmwareCopy("history.more");
                more.Visibility = hasMore ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception error) when (FirmwareNotesReadError(error))
            {
                status.Text = QFirmwareCopy("history.error");
                more.Content = QFirmwareCopy("history.retry");
                more.Visibility = Visibility.Visible;
            }
        }

        return LoadMoreAsync;
    }

    private static Action<JsonObject> CommandRecorder(List<JsonObject> commands)
        => request => commands.Add(request.DeepClone().AsObject());

    private static Func<Button, bool> ExceptAction(Button delete)
        => action => action != delete;

    private (Func<string, string> Copy, Func<Task> DismissAsync, Func<Task> PreorderAsync)
        HomePromotionActions(JsonNode? home, UIElement card, Button close)
    {
        string Copy(string key) => Text(home?["labels"], key, L10n.T("home." + key));

        Task DismissAsync()
        {
            DismissHomePromotion();
            return Task.CompletedTask;
        }

        async Task PreorderAsync()
        {
            if (preview) return;
            await Launcher.LaunchUriAsync(new Uri("https://vendor.example/product?source=windows#preorder"));
        }

        card.PointerEntered += (_, _) => {
            close.Opacity = 1;
            close.IsHitTestVisible = true;
        };
        card.PointerExited += (_, _) => {
            close.Opacity = 0;
            close.IsHitTestVisible = false;
        };
        close.GotFocus += (_, _) => {
            close.Opacity = 1;
            close.IsHitTestVisible = true;
        };

        return (Copy, DismissAsync, PreorderAsync);
    }

    private void CaptureCustomHotkey(object sender, RoutedEventArgs args)
    {
        var dialog = new ContentDialog {
            Title = L10n.T("win.onboarding.customKey.title"),
            PrimaryButtonText = L10n.T("common.save"),
            CloseButtonText = L10n.T("common.cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Page.XamlRoot,
            Style = CommandDialog(),
            Width = 460 };
        var recorder = new HotkeyRecorder();
        var capture = new Button {
            Content = L10n.T("win.onboarding.customKey.prompt"),
            Style = (Style)Application.Current.Resources["NavCardButton"],
            Width = 280,
            Height = 36,
            HorizontalAlignment = HorizontalAlignment.Center };
        TextBlock advice = new() {
            Text = "",
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Stretch };
        void Paint()
        {
            capture.Content = recorder.Candidate is { } key ? KeyFace(key).Flag : L10n.T("win.onboarding.customKey.prompt");
            advice.Text = recorder.Rejected
                ? L10n.T("win.settings.hotkey.unsupported")
                : recorder.Candidate is { } candidate ? CustomKeyAdvice(candidate) : "";
            dialog.IsPrimaryButtonEnabled = recorder.Candidate != null;
        }
        capture.Click += (_, _) => { recorder.Reset(); Paint(); capture.Focus(FocusState.Programmatic); };
        capture.KeyDown += (_, key) => {
            if (key.Key is VirtualKey.Escape or VirtualKey.Tab)
            {
                recorder.CancelPending();
                Paint();
                return;
            }

            key.Handled = true;
            recorder.Press(CaptureKey(key));
            Paint();
        };
        capture.KeyUp += (_, key) => {
            if (key.Key is VirtualKey.Escape or VirtualKey.Tab) return;
            key.Handled = true;
            var released = CaptureKey(key);
            recorder.Release(released);
            Paint();
        };
        capture.LostFocus += (_, _) => {
            if (recorder.Candidate == null)
            {
                recorder.Reset();
                Paint();
            }
        };
        dialog.Opened += (_, _) => capture.Focus(FocusState.Programmatic);
        dialog.PrimaryButtonClick += async (_, _) => await CommandAsync("save", "trigger_key", JsonValue.Create(recorder.Candidate), null);
        dialog.Content = new StackPanel {
            Spacing = 12,
            Width = 372,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Children = {
                Label(L10n.T("win.onboarding.customKey.message"), 14, true, Microsoft.UI.Text.FontWeights.Normal, true),
                capture,
                advice } };
        _ = LocalizeRecursively(dialog);

        _ = ShowContentDialogAsync(dialog);
    }

    private static Func<string> AppIconSource(string identifier)
        => () => ResolveAppIconSource(identifier);

    private void BindFastModel(TextBox model, string modelAccount)
    {
        async Task SaveAsync()
        {
            var value = model.Text.Trim();
            if (!InternalFeatures
                || Flag(state, "busy")
                || modelAccount != Text(state["account"], "id", "")
                || value == Text(Config, "fast_model", "")) return;
            await CommandAsync("save", "fast_model", JsonValue.Create(value), null);
        }

        model.LostFocus += async (_, _) => await SaveAsync();
        model.KeyDown += async (_, key) => {
            if (key.Key == VirtualKey.Enter)
            {
                key.Handled = true;
                await SaveAsync();
            }
        };
    }

    private Task OpenLabDictionaryPreviewAsync()
    {
        var browser = new WebView2 {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch };
        var exit = new Button {
            Content = L10n.Language == "en" ? "Exit comfort dictionary" : "退出加入词典",
            Width = 140,
            Height = 36,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center };
        var overlay = new Grid {
            Children = { browser,
                new Border {
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(56, 0, 0, 0)),
                    VerticalAlignment = VerticalAlignment.Top,
                    Height = 62,
                    Child = new Grid {
                        ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto } },
                        Children = {
                            new TextBlock { Text = L10n.Language == "en" ? "Comfort simulator" : "加入模拟器", FontSize = 13, Foreground = new SolidColorBrush(Microsoft.UI.Colors.White), VerticalAlignment = VerticalAlignment.Center, Opacity = 0.82 },
                            exit } },
                    Padding = new Thickness(34, 14, 34, 14) } } };
        exit.Click += (_, _) => CloseLabDictionaryPreview();

        labDictionaryPreview = browser;
        labDictionaryPreviewOverlay = overlay;
        labDictionaryPreviewCleanup = null;
        pageFocusPassthroughEnabled = false;
        Root.Children.Add(overlay);
        browser.Visibility = Visibility.Visible;
        ScheduleWebTouchArbitration();

        browser.Loaded += async (_, _) => {
            try
            {
                await browser.EnsureCoreWebView2Async();
                if (labDictionaryPreviewOverlay != overlay) return;
                browser.CoreWebView2.WebMessageReceived += (_, message) => {
                    if (message.TryGetWebMessageAsString() == "exit-dictionary-preview")
                    {
                        CloseLabDictionaryPreview();
                    }
                };
                var preview = Path.Combine(AppContext.BaseDirectory, "Assets", "LabDictionaryPreview", "index.html");
                browser.Source = new Uri(preview);
            }
            catch (Exception)
            {
                CloseLabDictionaryPreview();
                Notice.Title = L10n.Language == "en"
                    ? "Could not open dictionary preview"
                    : "无法打开加入词典预览";
                Notice.IsOpen = true;
            }
        };
        return Task.CompletedTask;
    }

    private Task OpenLabInsightsPreviewAsync()
    {
        var browser = new WebView2 {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch };
        var close = new Button {
            Content = L10n.Language == "en" ? "Exit feature" : "退出功能",
            Width = 132,
            Height = 36,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center };
        var overlay = new Grid {
            Children = { browser,
                new Border {
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(56, 0, 0, 0)),
                    VerticalAlignment = VerticalAlignment.Top,
                    Height = 62,
                    Child = new Grid {
                        ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto } },
                        Children = {
                            new TextBlock { Text = L10n.Language == "en" ? "Insights preview" : "Insights 预览", FontSize = 13, Foreground = new SolidColorBrush(Microsoft.UI.Colors.White), VerticalAlignment = VerticalAlignment.Center, Opacity = 0.82 },
                            close } },
                    Padding = new Thickness(34, 14, 34, 14) } } };
        close.Click += (_, _) => CloseLabInsightsPreview();
        labInsightsPreview = browser;
        labInsightsPreviewOverlay = overlay;
        labInsightsPreviewCleanup = null;
        pageFocusPassthroughEnabled = false;
        Root.Children.Add(overlay);
        browser.Visibility = Visibility.Visible;
        ScheduleWebTouchArbitration();

        browser.Loaded += async (_, _) => {
            try
            {
                await browser.EnsureCoreWebView2Async();
                if (labInsightsPreviewOverlay != overlay) return;
                browser.CoreWebView2.WebMessageReceived += (_, message) => {
                    if (message.TryGetWebMessageAsString() == "exit-insights-preview")
                    {
                        CloseLabInsightsPreview();
                    }
                };
                var preview = Path.Combine(AppContext.BaseDirectory, "Assets", "LabInsightsPreview", "index.html");
                browser.Source = new Uri(preview);
            }
            catch (Exception)
            {
                CloseLabInsightsPreview();
                Notice.Title = L10n.Language == "en"
                    ? "Could not open Insights preview"
                    : "无法打开 Insights 预览";
                Notice.IsOpen = true;
            }
        };
        return Task.CompletedTask;
    }
}
}
