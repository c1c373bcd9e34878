/*
 * Builds the history card of the settings home view: a header bar with a title, privacy note,
 * category switch and a search toggle, an optional origin filter, and a paged list of history
 * entries grouped by day. The card's state lives in the window fields historySearch, historyQuery,
 * historyOrigin and historyVisible, which the event handlers share. Opening or closing search
 * calls Render() to rebuild the whole view. Typing, changing the origin and "load more" only
 * refill the list through HistoryList. HistoryList reads entries via HistoryRows, filters them,
 * and labels each group with HistoryDay.
 */
namespace Relay.Settings;

using System.Globalization;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using WinRT.Interop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Assembles the header bar, the origin filter and the list, fills the list once, and wraps
    /// everything in a home surface. The list panel is captured by the handlers so they can refill
    /// it in place.
    /// </summary>
    private Border BuildHistoryCard(Func<string, string, string> L)
    {
        var title = Label(L("history.title", ""), 20, false);
        title.VerticalAlignment = VerticalAlignment.Center;
        var lead = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        lead.Children.Add(title);
        lead.Children.Add(new Border
        {
            Width = 1,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center,
            Background = ThemeBrush("RelayDividerBrush"),
        });
        lead.Children.Add(PrivacyNote(CategoryPrivacyText("history")));
        var bar = new Grid
        {
            ColumnSpacing = 8,
        };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        bar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        bar.Children.Add(lead);
        var list = new StackPanel
        {
            Spacing = 0,
        };
        FrameworkElement actionsControl;
        // The search box also shows whenever a query is still set, so a non-empty query survives a
        // full Render() even after search mode was switched off.
        if (historySearch || historyQuery.Length > 0)
        {
            var box = new TextBox
            {
                Text = historyQuery,
                PlaceholderText = L("history.search", ""),
                Width = 184,
                FontSize = 13,
            };
            box.TextChanged += (_, _) =>
            {
                // Skips events where the text already equals the stored query, so no list rebuild
                // happens unless the text changed. A new query resets paging to the first page.
                if (box.Text == historyQuery)
                    return;
                historyQuery = box.Text;
                historyVisible = HistoryPage;
                HistoryList(list, L);
            };
            actionsControl = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Children =
                {
                    box,
                    IconButton("\uE711", L10n.T("win.settings.history.closeSearch"), () =>
                    {
                        // Closing search clears the query and resets paging before the full
                        // re-render, so the plain search button comes back with an unfiltered
                        // list.
                        historySearch = false;
                        historyQuery = "";
                        historyVisible = HistoryPage;
                        Render();
                        return Task.CompletedTask;
                    }),
                },
            };
            box.Loaded += (_, _) => box.Focus(FocusState.Programmatic);
            // Search collapses on focus loss only when the box is empty and search mode is still
            // on. A typed query keeps the box open.
            box.LostFocus += (_, _) =>
            {
                if (box.Text.Length > 0 || !historySearch)
                    return;
                historySearch = false;
                historyQuery = "";
                historyVisible = HistoryPage;
                Render();
            };
        }
        else
        {
            actionsControl = IconButton("\uE721", L("history.search", ""), () =>
            {
                historySearch = true;
                Render();
                return Task.CompletedTask;
            });
        }

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
        };
        actionsControl.VerticalAlignment = VerticalAlignment.Center;
        actions.Children.Add(CategorySwitch("history"));
        actions.Children.Add(actionsControl);
        Grid.SetColumn(actions, 1);
        bar.Children.Add(actions);
        bar.SizeChanged += (_, e) =>
        {
            // Stacks when the bar is narrower than both parts side by side. For example, a width
            // of 400 with a lead of 300, actions of 120 and spacing of 8 needs 428, so the actions
            // move to row 1 spanning both columns with an 8 px top gap.
            var stacked = e.NewSize.Width < lead.DesiredSize.Width + actions.DesiredSize.Width + bar.ColumnSpacing;
            Grid.SetColumnSpan(lead, stacked ? 2 : 1);
            Grid.SetRow(actions, stacked ? 1 : 0);
            Grid.SetColumn(actions, stacked ? 0 : 1);
            Grid.SetColumnSpan(actions, stacked ? 2 : 1);
            actions.HorizontalAlignment = HorizontalAlignment.Right;
            actions.Margin = new Thickness(0, stacked ? 8 : 0, 0, 0);
        };
        var content = new StackPanel
        {
            Spacing = 10,
        };
        content.Children.Add(bar);
        var origin = new ComboBox
        {
            Name = "HistoryOriginFilter",
            Width = 180,
            ItemsSource = new[] { L10n.T("history.origin.all"), L10n.T("history.origin.local"), L10n.T("history.origin.other") },
            SelectedIndex = historyOrigin,
        };
        ToolTipService.SetToolTip(origin, L10n.T("history.origin.help"));
        origin.SelectionChanged += (_, _) =>
        {
            if (origin.SelectedIndex < 0)
                return;
            historyOrigin = origin.SelectedIndex;
            historyVisible = HistoryPage;
            HistoryList(list, L);
        };
        // The origin filter appears only when data sync is on and local history sync is enabled.
        // HistoryList applies the same test and otherwise forces index 0.
        if (DataSyncEnabled && Flag(state["category_sync"]?["history"]?["local"], "enabled"))
            content.Children.Add(origin);
        content.Children.Add(list);
        HistoryList(list, L);
        return HomeSurface(content, new Thickness(20, 20, 20, 12));
    }

    private void HistoryList(StackPanel list, Func<string, string, string> L)
    {
        list.Children.Clear();
        var query = historyQuery.Trim();
        // Without the filter control, any stale origin choice is dropped, so hidden filtering
        // can't hide rows.
        if (!DataSyncEnabled || !Flag(state["category_sync"]?["history"]?["local"], "enabled"))
            historyOrigin = 0;
        // Filters by origin first, then by the trimmed query, matched case-insensitively anywhere
        // in the joined fields of HistoryHaystack.
        var rows = HistoryRows().Where(x => HistoryMatchesOrigin(x, historyOrigin)).ToList();
        if (query.Length > 0)
            rows = rows.Where(x => HistoryHaystack(x).Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
        if (rows.Count == 0)
        {
            // The empty message tells "no results for this query" apart from "no history at all",
            // based on whether a trimmed query exists.
            var empty = Label(query.Length > 0 ? L("history.noResults", "") : L("history.empty", ""), 11.5, true);
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            var emptyStack = new StackPanel
            {
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
            };
            emptyStack.Children.Add(new FontIcon
            {
                Glyph = "\uE9D9",
                FontSize = 22,
                Foreground = ThemeBrush("RelayTertiaryTextBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            emptyStack.Children.Add(empty);
            list.Children.Add(new Grid
            {
                MinHeight = 180,
                Children = { emptyStack },
            });
            return;
        }
        // Shows at least one page even if historyVisible has fallen below HistoryPage.
        var visible = rows.Take(Math.Max(historyVisible, HistoryPage)).ToList();
        var day = "";
        foreach (var item in visible)
        {
            // Rows are sorted by time descending, so entries of one day sit together, and a header
            // is emitted only when the label changes. The first header gets a smaller top margin
            // (12) than later ones (20).
            var d = HistoryDay(item, L);
            if (d != day)
            {
                var header = Label(d, 12.5, true);
                header.FontWeight = Microsoft.UI.Text.FontWeights.Medium;
                header.Margin = new Thickness(0, day.Length == 0 ? 12 : 20, 0, 2);
                day = d;
                list.Children.Add(header);
            }
            // Each row gets its own divider, indented 64 px from the left.
            var divider = new Border
            {
                Height = 1,
                Margin = new Thickness(64, 0, 0, 0),
                Background = ThemeBrush("RelayDividerBrush"),
                VerticalAlignment = VerticalAlignment.Bottom,
            };
            list.Children.Add(HistoryRow(item, list, L, divider));
        }
        // The button shows the remaining count. For example, with 45 matching rows and 20 visible
        // it shows 25. A click grows historyVisible by one page and rebuilds the list in place.
        if (visible.Count < rows.Count)
        {
            var more = Button(L10n.F("win.settings.history.loadMore", rows.Count - visible.Count), () =>
            {
                historyVisible += HistoryPage;
                HistoryList(list, L);
                return Task.CompletedTask;
            });
            more.HorizontalAlignment = HorizontalAlignment.Right;
            more.Background = null;
            more.BorderThickness = new Thickness(0);
            more.FontSize = 12;
            more.Height = 30;
            more.Padding = new Thickness(4, 0, 4, 0);
            more.Margin = new Thickness(0, 6, 0, 0);
            list.Children.Add(more);
        }
    }

    private List<JsonNode> HistoryRows()
    {
        // A missing or non-array history value yields an empty list. Entries are kept only if
        // their text, error or ble_text is non-blank.
        var values = state["history"] as JsonArray ?? new JsonArray();
        var rows = values.Where(x => !string.IsNullOrWhiteSpace(Text(x, "text", "")) || !string.IsNullOrWhiteSpace(Text(x, "error", "")) || !string.IsNullOrWhiteSpace(Text(x, "ble_text", ""))).ToList();
        // Reversing before the stable descending sort makes entries with equal "at" values appear
        // with the later array entries first. Entries whose "at" is zero or negative sort to the
        // end.
        rows.Reverse();
        return rows.OrderByDescending(x => Count(x, "at")).ToList();
    }

    /// <summary>
    /// Joining with newlines keeps the end of one field and the start of the next from forming a
    /// match that spans both fields.
    /// </summary>
    private static string HistoryHaystack(JsonNode item)
        => string.Join('\n', [
            Text(item, "text", ""),
            Text(item, "request_text", ""),
            Text(item, "asr_text", ""),
            Text(item, "error", ""),
            Text(item, "partner", ""),
            Text(item, "app", ""),
            Text(item, "scene", ""),
            Text(item, "ble_text", ""),
        ]);

    private string HistoryDay(JsonNode item, Func<string, string, string> L)
    {
        // A missing or non-positive timestamp groups the entry under the "earlier" label.
        var seconds = Count(item, "at");
        if (seconds <= 0)
            return L10n.T("win.settings.history.earlier");
        // The Unix seconds are converted to the local date and compared with the local today and
        // yesterday. Any other day is formatted with the localized day format, using the en-US
        // culture when the language is "en" and the language code itself otherwise.
        var day = DateTimeOffset.FromUnixTimeSeconds(seconds).ToLocalTime().Date;
        var today = DateTime.Today;
        if (day == today)
            return L("today", L10n.T("history.day.today"));
        if (day == today.AddDays(-1))
            return L("yesterday", L10n.T("history.day.yesterday"));
        return day.ToString(L10n.T("win.settings.history.dayFormat"), CultureInfo.GetCultureInfo(L10n.Language == "en" ? "en-US" : L10n.Language));
    }
}
