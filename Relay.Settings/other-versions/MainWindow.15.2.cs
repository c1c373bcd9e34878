/*
 * Builds one row of the history list from a JSON item. A row shows the time, the text or error, an
 * optional label tag, and an action chip that appears on hover, holding source and contact marks
 * and retry, transcribe, copy and delete buttons. Rows share window state: historyExpanded records
 * expanded ids, and tapping toggles it and re-renders the list through RenderHistoryItems.
 * historyAsrPopupId, historyAsrFlyoutId and historyTranscriptFlyout track the open transcript
 * flyout, so a re-rendered row can reopen it. Chip visibility combines pointer position, keyboard
 * focus inside the chip, text selection, and a short pause after presses in the action area.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Media.Animation;
using System.Text.Json.Nodes;
using System.Runtime.InteropServices;
using WinRT;
using WinRT.Interop;
using Windows.UI.ViewManagement;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using System.Collections.Generic;
using Microsoft.UI.Xaml.Input;
using System.Threading.Tasks;
using System.Linq;
using System;
using System.IO;
using System.Text.Json;

namespace Relay.Settings;

public partial class MainWindow : Window, IComponentConnector
{
    /// <summary>
    /// Builds the row as a grid of layers: a hover background, the time-and-body layout, the
    /// optional divider, and the action layer on top.
    /// </summary>
    private UIElement HistoryRow(JsonNode item, StackPanel list, Func<string, string, string> L, Border? divider)
    {
        var id = Text(item, "id");
        var rawText = Text(item, "ble_text");
        // transcribed is true when ble_text is present and the ble_transcribed flag is not set.
        // Such rows are drawn in secondary colour and lose the copy button.
        var transcribed = rawText.Length > 0 && !Flag(item, "ble_transcribed");
        var text = rawText.Length > 0 ? rawText : Text(item, "text");
        var error = Text(item, "error");
        // A retry is in progress for this row when history_retry.active_id equals its id. An item
        // without an id never matches.
        var retrying = id.Length > 0 && Text(state["history_retry"], "active_id") == id;
        // An item counts as failed when its status is "failed", or when it has no text but has an
        // error. The error text is then shown in the critical brush.
        var unsuccessful = Text(item, "status") == "failed" || (text.Length == 0 && error.Length > 0);
        var expanded = id.Length > 0 && historyExpanded.Contains(id);
        var at = Count(item, "at");
        var timeText = at <= 0 ? "" : DateTimeOffset.FromUnixTimeSeconds(at).ToLocalTime().ToString("HH:mm");
        var time = Label(timeText, 11.5, true);
        time.Width = 52;
        time.VerticalAlignment = VerticalAlignment.Center;
        var body = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        var selectableText = new List<TextBlock>();
        TextBlock content = Label(unsuccessful ? error : text, 13.5, false);
        // Items with the ids demo14, demo4 or short give their elements fixed names, so they can
        // be found by name.
        if (id == "demo14") content.Name = "HistoryBody_demo14";
        content.IsTextSelectionEnabled = true;
        selectableText.Add(content);
        if (unsuccessful) content.Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"];
        // A collapsed row is clipped to three lines with an ellipsis. Tapping the row adds its id
        // to historyExpanded and lifts the clip.
        if (!expanded) { content.MaxLines = 3; content.TextTrimming = TextTrimming.CharacterEllipsis; }
        // This assignment runs after the critical-brush one, so a transcribed row stays in
        // secondary colour even when it is failed.
        if (transcribed) content.Foreground = ThemeBrush("RelaySecondaryTextBrush");
        body.Children.Add(content);
        if (rawText.Length > 0)
        {
            var label = Text(item, "ble_label");
            if (label?.Length > 0) body.Children.Add(new Border { Child = Label(label, 11, true), Padding = new Thickness(6, 1, 6, 1), CornerRadius = new CornerRadius(8), Background = ThemeBrush("RelayControlBrush"), HorizontalAlignment = HorizontalAlignment.Left });
        }
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        var app = Text(item, "app");
        var partner = Text(item, "partner");
        var markers = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
        if (app.Length > 0)
        {
            var source = HistorySourceMark(app, Text(item, "app_process"), L);
            if (id == "demo14") source.Name = "HistorySource_demo14";
            markers.Children.Add(source);
        }
        if (partner.Length > 0)
        {
            var contact = HistoryContactMark(partner, L);
            if (id == "demo14") contact.Name = "HistoryContact_demo14";
            markers.Children.Add(contact);
        }
        // When at least one mark exists, a 1-pixel vertical rule ends the marks panel, and the
        // panel joins the chip as a single child.
        if (markers.Children.Count > 0) { markers.Children.Add(new Border { Width = 1, Height = 14, Background = ThemeBrush("RelayDividerBrush"), VerticalAlignment = VerticalAlignment.Center }); actions.Children.Add(markers); }
        // A running retry shows a disabled spinner button. Otherwise, retry is offered only for a
        // failed item that has audio and an id.
        if (retrying)
        {
            var retryingButton = HistoryActionButton(new ProgressRing { Width = 13, Height = 13, IsActive = true }, L10n.T("home.history.icon.retrying"), () => Task.CompletedTask);
            retryingButton.IsEnabled = false;
            actions.Children.Add(retryingButton);
        }
        else if (unsuccessful && Flag(item, "has_audio") && id.Length > 0)
        {
            var retry = HistoryActionButton(HistoryGlyph("retry"), L10n.T("home.history.icon.retry"), () => RetryFromHistory(id));
            if (id == "demo4") retry.Name = "HistoryRetry_demo4";
            actions.Children.Add(retry);
        }
        var cachedTranscript = Text(item, "asr_text");
        var asrActive = Text(state["history_asr"], "active_id") == id;
        Button? asrButton = null;
        if (Flag(item, "has_audio") && id.Length > 0)
        {
            // The transcribe button shows a spinner while transcription for this id is active. Its
            // tooltip reads "view transcript" once a cached transcript exists. The callback
            // captures asrButton, which is assigned before any click can occur.
            asrButton = HistoryActionButton(asrActive ? new ProgressRing { Width = 13, Height = 13, IsActive = true } : HistoryWaveformIcon(), asrActive ? L10n.T("win.settings.history.transcribing") : cachedTranscript.Length > 0 ? L("history.icon.viewTranscript", "") : L("history.icon.transcribe", ""), () => StartHistoryTranscription(id, asrButton));
            asrButton.IsEnabled = !asrActive;
            if (id == "demo14") asrButton.Name = "HistoryAsr_demo14";
            actions.Children.Add(asrButton);
        }
        var copy = text.Length > 0 ? text : error;
        Button? copyButton = null;
        // copyButton is declared first so the click lambda can pass the button itself to
        // HistoryCopy.
        copyButton = HistoryActionButton(HistoryGlyph("copy"), L("history.icon.copy", ""), () => HistoryCopy(copyButton!));
        if (id == "demo14") copyButton.Name = "HistoryCopy_demo14";
        if (!transcribed) actions.Children.Add(copyButton);
        if (id.Length > 0)
        {
            var delete = HistoryActionButton(HistoryGlyph("trash", true), L("history.icon.delete", ""), () => DeleteHistoryItem(id), true);
            if (id == "demo14") delete.Name = "HistoryDelete_demo14";
            actions.Children.Add(delete);
        }
        // Normalizes every action button to 28 by 28 pixels with 12-point icons. The marks panel
        // is not a Button and keeps its own size.
        foreach (var button in actions.Children.OfType<Button>())
        {
            button.MinWidth = 0;
            button.MinHeight = 0;
            button.Width = 28; button.Height = 28; button.Padding = new Thickness(5); button.CornerRadius = new CornerRadius(4);
            if (button.Content is FontIcon icon) icon.FontSize = 12;
        }
        var chip = new Border { Child = actions, Height = 30, Padding = new Thickness(5, 1, 5, 1), CornerRadius = new CornerRadius(15), BorderBrush = HistoryChromeBrush("RelayDividerBrush", 0.9), BorderThickness = new Thickness(0) };
        // Estimates the chip width: 10, plus 28 per button, plus 24 for the marks, plus 27 more
        // when both app and partner are shown, plus 4. For example, three buttons with both marks
        // give 10 + 84 + 24 + 27 + 4 = 149, and the layer is then 185 wide.
        var actionWidth = 10 + actions.Children.OfType<Button>().Count() * 28 + (markers.Children.Count > 0 ? 24 + (app.Length > 0 && partner.Length > 0 ? 27 : 0) + 4 : 0);
        // The action layer starts invisible and ignores hits. ApplyHoverState reveals it.
        var actionLayer = new Grid { Width = actionWidth + 36, Height = 36, Margin = new Thickness(0, 0, 8, 0), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Opacity = 0, IsHitTestVisible = false };
        if (id == "demo14") actionLayer.Name = "HistoryActions_demo14";
        if (id == "demo14") chip.Name = "HistoryChip_demo14";
        var fade = new Border { Background = HistoryFadeBrush(ThemeBrush("RelayCardBrush")), Margin = HistoryFadeMargin, IsHitTestVisible = false };
        if (id == "demo14") fade.Name = "HistoryFade_demo14";
        actionLayer.Children.Add(fade);
        actionLayer.Children.Add(HistoryChipChrome(chip));
        // A transparent background, unlike a null one, makes the whole row hit-testable, so
        // pointer events fire over its empty space.
        var row = new Grid { MinHeight = 46, Background = new SolidColorBrush(Colors.Transparent) };
        if (id is "demo14" or "short") row.Name = $"HistoryRow_{id}";
        var layout = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 10, 0, 10) };
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var hover = new Border { CornerRadius = new CornerRadius(4), Margin = new Thickness(-8, -1, -8, -1), Background = new SolidColorBrush(Colors.Transparent) };
        if (id == "demo14") hover.Name = "HistoryHover_demo14";
        row.Children.Add(hover);
        layout.Children.Add(time); Grid.SetColumn(body, 1); layout.Children.Add(body);
        row.Children.Add(layout);
        if (divider is not null) row.Children.Add(divider);
        row.Children.Add(actionLayer);
        // Per-row hover state captured by the handlers below. suppressHoverUntil is a TickCount64
        // deadline in milliseconds.
        var suppressHoverUntil = 0L;
        var pointerInside = false;
        var keyboardActions = false;
        var selecting = false;
        // The highlight needs the pointer inside or keyboard focus in the chip, and no text
        // selection. The divider hides whenever either holds. The chip additionally waits for the
        // suppression deadline, and it takes hits only while visible.
        void ApplyHoverState()
        {
            hover.Background = new SolidColorBrush((pointerInside || keyboardActions) && !selecting ? ThemeColor("RelayControlColor") : Colors.Transparent);
            if (divider is not null) divider.Opacity = pointerInside || keyboardActions ? 0 : 1;
            actionLayer.Opacity = (pointerInside || keyboardActions) && !selecting && Environment.TickCount64 >= suppressHoverUntil ? 1 : 0;
            actionLayer.IsHitTestVisible = actionLayer.Opacity > 0;
        }
        row.PointerEntered += (_, __) => { pointerInside = true; ApplyHoverState(); };
        row.PointerExited += (_, __) => { pointerInside = false; ApplyHoverState(); };
        row.PointerMoved += (_, e) =>
        {
            // The pointer counts as inside only left of the action zone. For example, with a width
            // of 600 and actionWidth 149, inside means X below 600 − 149 − 20 = 431.
            var inside = e.GetCurrentPoint(row).Position.X < row.ActualWidth - actionWidth - 20;
            if (inside != pointerInside) { pointerInside = inside; ApplyHoverState(); }
        };
        // A press at or right of that same boundary hides the chip for 900 ms. An X of exactly 0
        // is excluded from the check.
        row.PointerPressed += (_, e) => { if (!e.GetCurrentPoint(row).Position.X.Equals(0) && e.GetCurrentPoint(row).Position.X >= row.ActualWidth - actionWidth - 20) suppressHoverUntil = Environment.TickCount64 + 900; ApplyHoverState(); };
        row.PointerReleased += (_, __) => ApplyHoverState();
        actions.GotFocus += (_, __) => { keyboardActions = true; ApplyHoverState(); };
        actions.LostFocus += (_, __) => { keyboardActions = false; ApplyHoverState(); };
        foreach (var selectable in selectableText)
            selectable.SelectionChanged += (sender, __) => { selecting = sender is TextBlock block && block.SelectedText.Length > 0; ApplyHoverState(); };
        // The scroll fade is wired when the row loads and released when it unloads, so fades are
        // not kept for rows that are gone.
        row.Loaded += (_, __) => WireHistoryScrollFade(list, row);
        row.Unloaded += (_, __) => ClearHistoryScrollFade(row);
        // After a re-render, the row whose transcript popup was open reopens it 120 ms after
        // loading. The id is checked again after the delay, in case the popup was closed
        // meanwhile.
        if (asrButton is not null && cachedTranscript.Length > 0 && historyAsrPopupId == id)
            row.Loaded += async (_, __) => { await Task.Delay(120); if (historyAsrPopupId == id) ShowHistoryTranscript(asrButton, id, cachedTranscript, L); };
        // The handler is registered with handledEventsToo, so it also runs for taps that child
        // controls have already handled. While text is selected, a tap only updates the hover
        // state. Otherwise it toggles expansion and re-renders with the current filter, loading
        // everything when the toggle is checked or any row is expanded.
        if (id.Length > 0)
            row.AddHandler(UIElement.TappedEvent, new TappedEventHandler((_, __) => { if (selecting || content.SelectionLength > 0) { selecting = true; ApplyHoverState(); return; } if (historyExpanded.Contains(id)) historyExpanded.Remove(id); else historyExpanded.Add(id); RenderHistoryItems(list, L, (HistoryFilterPanel as ComboBox)?.SelectedItem as FrameworkElement, HistoryLoadAllToggle?.IsChecked == true || historyExpanded.Count > 0); }), true);
        return row;
    }

    /// <summary>
    /// Shows the app logo, read from the process path when that file exists and otherwise from the
    /// app name. The same formatted text serves as tooltip and accessible name.
    /// </summary>
    private static Border HistorySourceMark(string app, string processPath, Func<string, string, string> L)
    {
        var source = new Border { Width = AccountCardSpacing, Height = 28 };
        source.Child = AppLogo(File.Exists(processPath) ? processPath : app, 20); source.HorizontalAlignment = HorizontalAlignment.Center; source.VerticalAlignment = VerticalAlignment.Center;
        var help = Format2(L("history.icon.source",""), app); ToolTipService.SetToolTip(source, help); AutomationProperties.SetName(source, help); return source;
    }

    /// <summary>
    /// Builds up to two initials. "red fox" gives "RF". A single ASCII word such as "relay" gives
    /// "RE". A non-ASCII single word keeps its first character as is, and an empty name gives "?".
    /// RemoveEmptyEntries guarantees each split word has a first character.
    /// </summary>
    private static string HistoryInitials(string name)
    {
        var words = name.Split([' ', '\t', '-', '_'], StringSplitOptions.RemoveEmptyEntries);
        if (words.Length >= 2) return $"{char.ToUpperInvariant(words[0][0])}{char.ToUpperInvariant(words[1][0])}";
        return name.All(character => character < 128) && name.Length >= 2 ? name[..2].ToUpperInvariant() : name.Length > 0 ? name[..1] : "?";
    }

    /// <summary>
    /// Uses the accent colour when the theme brush is a SolidColorBrush, and a fixed colour
    /// otherwise. The avatar fill is that colour at alpha 30, behind initials in the full colour.
    /// </summary>
    private static Border HistoryContactMark(string partner, Func<string, string, string> L)
    {
        var accentBrush = ThemeBrush("RelayAccentBrush") as SolidColorBrush;
        var accent = accentBrush?.Color ?? Color.FromArgb(255, 8, 45, 177);
        var initials = new TextBlock
        {
            Text = HistoryInitials(partner),
            FontSize = 7.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(accent),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var avatar = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(8), Background = new SolidColorBrush(Color.FromArgb(30, accent.R, accent.G, accent.B)), Child = initials };
        var container = new Border { Width = AccountCardSpacing, Height = 28, Child = avatar };
        var help = Format2(L("history.icon.contact",""), partner); ToolTipService.SetToolTip(container, help); AutomationProperties.SetName(container, help); return container;
    }

    private static UIElement HistoryWaveformIcon()
    {
        return HistoryGlyph("waveform");
    }

    /// <summary>
    /// Creates an icon button with idle and active glyph brushes stored in its resources.
    /// ApplyHistoryGlyphState reapplies them on load and whenever the content changes. The tooltip
    /// doubles as the accessible name, and Click awaits the callback.
    /// </summary>
    private static Button HistoryActionButton(UIElement content, string tooltip, Func<Task> click, bool destructive = false)
    { var button = new Button { Style = (Style)Application.Current.Resources["HistoryActionButtonStyle"], Foreground = HistoryActionHighlightBrush(destructive), Content = content, Background = null, BorderThickness = new Thickness(0), Padding = new Thickness(5), MinWidth = 0, MinHeight = 0 }; button.Resources["HistoryGlyphIdleBrush"] = destructive ? HistoryDestructiveBrush() : ThemeBrush("RelayTextBrush"); button.Resources["HistoryGlyphActiveBrush"] = HistoryActionHighlightBrush(destructive); button.Loaded += (_, __) => ApplyHistoryGlyphState(button); button.RegisterPropertyChangedCallback(ContentControl.ContentProperty, (_, __) => ApplyHistoryGlyphState(button)); ToolTipService.SetToolTip(button, tooltip); AutomationProperties.SetName(button, tooltip); button.Click += async (_, __) => await click(); return button; }

    /// <summary>
    /// Opens the transcript flyout above the anchor. It returns early if this id's flyout is
    /// already open, and hides any other flyout first. Both popup ids are set, so a re-render can
    /// reopen the flyout.
    /// </summary>
    private void ShowHistoryTranscript(Button anchor, string id, string transcript, Func<string, string, string> L)
    {
        if (historyTranscriptFlyout is not null && historyAsrFlyoutId == id) return;
        historyTranscriptFlyout?.Hide();
        historyAsrPopupId = id;
        historyAsrFlyoutId = id;
        var title = Label(L("asrText.title", L10n.T("settings.history.asrText.title")), 13, false);
        title.Name = "HistoryAsrTitle";
        title.FontWeight = FontWeights.Medium;
        var header = new Grid { ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(title);
        // Copy places the transcript on the clipboard and flushes it, so the text stays available
        // after the app exits. Any exception opens the notice bar instead.
        var copy = IconButton("\uE8C8", L("copyTranscript.help", L10n.T("settings.history.copyTranscript.help")), async () =>
        {
            try
            {
                var package = new Windows.ApplicationModel.DataTransfer.DataPackage(); package.SetText(transcript);
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
                Windows.ApplicationModel.DataTransfer.Clipboard.Flush();
                await Task.CompletedTask;
            }
            catch (Exception) { Notice.Title = L10n.T("win.settings.notice.copyTranscriptFailed"); Notice.IsOpen = true; }
        });
        copy.Width = copy.Height = 28; copy.Padding = new Thickness(5); Grid.SetColumn(copy, 1); header.Children.Add(copy);
        var text = Label(transcript, 13, true);
        text.IsTextSelectionEnabled = true;
        // The width grows with length: under 48 characters gives 260, under 140 gives 320,
        // otherwise 390. For example, 100 characters gives 320. The height stays capped at 220
        // with vertical scrolling.
        var properWidth = transcript.Length < 48 ? 260 : transcript.Length < 140 ? 320 : 390;
        var scroll = new ScrollViewer { Content = text, Width = properWidth, MaxHeight = 220, HorizontalScrollMode = ScrollMode.Disabled, VerticalScrollMode = ScrollMode.Auto, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var panel = new StackPanel { Spacing = 10, Padding = new Thickness(14) };
        panel.Children.Add(header); panel.Children.Add(scroll);
        var flyout = new Flyout { Content = panel, Placement = FlyoutPlacementMode.Top };
        historyTranscriptFlyout = flyout;
        // State is reset only if this flyout's id is still the current one, so the close of a
        // replaced flyout cannot clear the state of the one that replaced it.
        flyout.Closed += (_, _) =>
        {
            if (historyAsrFlyoutId != id) return;
            historyAsrFlyoutId = "";
            historyAsrPopupId = "";
            historyTranscriptFlyout = null;
        };
        flyout.ShowAt(anchor);
    }
}
