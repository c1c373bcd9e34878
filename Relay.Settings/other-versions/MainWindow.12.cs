/*
 * Builds the history card of the settings window and fills its list of past requests.
 * BuildHistoryCard creates the header bar, the search control, the optional origin filter and one
 * list panel, and connects them through the shared fields historyQuery, historyOrigin,
 * historyVisible and historySearch. A change to the query or the filter resets paging and rebuilds
 * only that list panel through HistoryList. Opening or closing search calls Render instead, which
 * rebuilds the whole window. HistoryList takes rows from HistoryRows, filters them, and adds day
 * headers from HistoryDay and a load-more button.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Windows.UI;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Relay.Settings;

public partial class MainWindow : Window
{
	private Border BuildHistoryCard(Func<string, string, string> L)
	{
		var title = Label(L("history.title", ""), 20);
		title.VerticalAlignment = VerticalAlignment.Center;
		var lead = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
		lead.Children.Add(title);
		lead.Children.Add(new Border { Width = 1, Height = 18, VerticalAlignment = VerticalAlignment.Center, Background = ThemeBrush("RelayDividerBrush") });
		lead.Children.Add(PrivacyNote(CategoryPrivacyText("history")));
		var bar = new Grid { ColumnSpacing = 8 };
		bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		bar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		bar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		bar.Children.Add(lead);
		var list = new StackPanel { Spacing = 0 };
		FrameworkElement search;
		// The box stays up while search mode is on or a query is still set, so a re-render does
		// not hide a query that is still filtering the list.
		if (historySearch || historyQuery.Length > 0) {
			var box = new TextBox { Text = historyQuery, PlaceholderText = L("history.search", ""), Width = 184, FontSize = 13 };
			box.TextChanged += (_, _) => {
				// Skips events where the text already equals the stored query, such as one raised
				// for the initial Text, so paging is not reset needlessly.
				if (box.Text == historyQuery) {
					return;
				}
				historyQuery = box.Text;
				// Any new query starts again at one page, and only the list is rebuilt so the box
				// keeps its focus.
				historyVisible = HistoryPage;
				HistoryList(list, L);
			};
			search = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = {
				box,
				IconButton("\uE711", L10n.T("win.settings.history.closeSearch"), () => {
					historySearch = false;
					historyQuery = "";
					historyVisible = HistoryPage;
					Render();
					return Task.CompletedTask;
				})
			} };
			box.Loaded += (_, _) => box.Focus(FocusState.Programmatic);
			// Losing focus closes search only when the box is empty and search mode is still on; a
			// typed query keeps the box open.
			box.LostFocus += (_, _) => {
				if (box.Text.Length > 0 || !historySearch) {
					return;
				}
				historySearch = false;
				historyQuery = "";
				historyVisible = HistoryPage;
				Render();
			};
		} else {
			search = IconButton("\uE721", L("history.search", ""), () => {
				historySearch = true;
				Render();
				return Task.CompletedTask;
			});
		}
		var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
		search.VerticalAlignment = VerticalAlignment.Center;
		actions.Children.Add(CategorySwitch("history"));
		actions.Children.Add(search);
		Grid.SetColumn(actions, 1);
		bar.Children.Add(actions);
		bar.SizeChanged += (_, args) => {
			// The bar stacks when it is narrower than both groups plus the column gap; with a
			// width of 300, lead 220 and actions 120, 348 > 300, so the actions move to row 1,
			// spanning both columns, right-aligned and with an 8 top margin.
			var stacked = args.NewSize.Width < lead.DesiredSize.Width + actions.DesiredSize.Width + bar.ColumnSpacing;
			Grid.SetColumnSpan(lead, stacked ? 2 : 1);
			Grid.SetRow(actions, stacked ? 1 : 0);
			Grid.SetColumn(actions, stacked ? 0 : 1);
			Grid.SetColumnSpan(actions, stacked ? 2 : 1);
			actions.HorizontalAlignment = HorizontalAlignment.Right;
			actions.Margin = new Thickness(0, stacked ? 8 : 0, 0, 0);
		};
		var body = new StackPanel { Spacing = 10 };
		body.Children.Add(bar);
		var origin = new ComboBox { Name = "HistoryOriginFilter", Width = 180, ItemsSource = new[]{
			L10n.T("history.origin.all"), L10n.T("history.origin.local"), L10n.T("history.origin.other")
		}, SelectedIndex = historyOrigin };
		ToolTipService.SetToolTip(origin, L10n.T("history.origin.help"));
		origin.SelectionChanged += (_, _) => {
			// Ignores the -1 index raised when the selection is cleared.
			if (origin.SelectedIndex < 0) {
				return;
			}
			historyOrigin = origin.SelectedIndex;
			historyVisible = HistoryPage;
			HistoryList(list, L);
		};
		// The filter is only offered when data sync and local history sync are both on; in every
		// other case HistoryList forces historyOrigin back to 0 (all).
		if (DataSyncEnabled && Flag(state["category_sync"]?["history"]?["local"], "enabled")) {
			body.Children.Add(origin);
		}
		body.Children.Add(list);
		HistoryList(list, L);
		return HomeSurface(body, new Thickness(20, 20, 20, 12));
	}

	private void HistoryList(StackPanel list, Func<string, string, string> L)
	{
		list.Children.Clear();
		var query = historyQuery.Trim();
		if (!DataSyncEnabled || !Flag(state["category_sync"]?["history"]?["local"], "enabled")) {
			historyOrigin = 0;
		}
		var rows = HistoryRows().Where(x => HistoryMatchesOrigin(x, historyOrigin)).ToList();
		if (query.Length > 0) {
			rows = rows.Where(x => HistoryHaystack(x).Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
		}
		if (rows.Count == 0) {
			var empty = Label(query.Length > 0 ? L("history.noResults", "") : L("history.empty", ""), 11.5, true);
			empty.HorizontalAlignment = HorizontalAlignment.Center;
			var emptyView = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Center, Children = {
				new FontIcon { Glyph = "\uE9D9", FontSize = 22, Foreground = ThemeBrush("RelayTertiaryTextBrush"), HorizontalAlignment = HorizontalAlignment.Center },
				empty
			} };
			list.Children.Add(new Grid { MinHeight = 180, Children = { emptyView } });
			return;
		}
		// Shows at least one page even if historyVisible has dropped below HistoryPage; e.g. with
		// two pages of 20 visible and 45 matches, 40 rows are shown and the button offers 5 more.
		var shown = rows.Take(Math.Max(historyVisible, HistoryPage)).ToList();
		// An empty day makes the first row always get a header, which has a 12 top margin; later
		// headers use 20.
		string day = "";
		foreach (var item in shown) {
			var next = HistoryDay(item, L);
			if (next != day) {
				var h = Label(next, 12.5, true);
				h.FontWeight = FontWeights.Medium;
				h.Margin = new Thickness(0, day.Length == 0 ? 12 : 20, 0, 2);
				day = next;
				list.Children.Add(h);
			}
			var rule = new Border {
				Height = 1,
				Margin = new Thickness(64, 0, 0, 0),
				Background = ThemeBrush("RelayDividerBrush"),
				VerticalAlignment = VerticalAlignment.Bottom
			};
			list.Children.Add(HistoryRow(item, list, L, rule));
		}
		// Each click adds one page to historyVisible and rebuilds the list in place.
		if (shown.Count < rows.Count) {
			var more = Button(L10n.F("win.settings.history.loadMore", rows.Count - shown.Count), () => {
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
		// A missing or non-array history counts as empty; entries marked away_hidden, or with no
		// text, error or ble_text, are dropped.
		var items = (state["history"] as JsonArray ?? new JsonArray())
			.Where(x => !Flag(x, "away_hidden") && (
				!string.IsNullOrWhiteSpace(Text(x, "text", "")) ||
				!string.IsNullOrWhiteSpace(Text(x, "error", "")) ||
				!string.IsNullOrWhiteSpace(Text(x, "ble_text", ""))
			))
			.ToList();
		// Reversing before the stable descending sort makes entries with the same "at" list the
		// later array entry first.
		items.Reverse();
		return items.OrderByDescending(x => Count(x, "at")).ToList();
	}

	/// <summary>
	/// Fields are joined with newlines, so a query without a newline cannot match text that spans
	/// two fields.
	/// </summary>
	private static string HistoryHaystack(JsonNode item) => string.Join('\n', [
		Text(item, "text", ""),
		Text(item, "request_text", ""),
		Text(item, "asr_text", ""),
		Text(item, "error", ""),
		Text(item, "partner", ""),
		Text(item, "app", ""),
		Text(item, "scene", ""),
		Text(item, "ble_text", "")
	]);

	private string HistoryDay(JsonNode item, Func<string, string, string> L)
	{
		var at = Count(item, "at");
		// Entries with no positive timestamp are grouped under "earlier".
		if (at <= 0) {
			return L10n.T("win.settings.history.earlier");
		}
		var d = DateTimeOffset.FromUnixTimeSeconds(at).ToLocalTime().Date;
		var today = DateTime.Today;
		if (d == today) {
			return L("today", L10n.T("history.day.today"));
		}
		if (d == today.AddDays(-1)) {
			return L("yesterday", L10n.T("history.day.yesterday"));
		}
		// "en" is formatted with the en-US culture; any other language code is used directly as
		// the culture name.
		return d.ToString(L10n.T("win.settings.history.dayFormat"), CultureInfo.GetCultureInfo(L10n.Language == "en" ? "en-US" : L10n.Language));
	}
}
