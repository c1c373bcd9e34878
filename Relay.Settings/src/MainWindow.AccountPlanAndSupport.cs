/*
 * Builds the account page's plan card and support section from the cached account JSON in state,
 * then places both in a two-column grid that stacks into one column when space is tight.
 * AddAccountPlanAndSupport reads state["account"]["subscription"] through the Text, Flag and Count
 * helpers. From those values it chooses a plan name, a status badge, a quota bar, date rows and
 * action buttons, then appends everything to Page. When the feedback layout applies, a promotion
 * card takes the right column and the support card goes below the grid instead. Website buttons go
 * through OpenAccountWebsiteAsync, which turns a route into a URI with
 * EngineClient.SupportedWebsiteUri and opens it with the system launcher.
 */
#pragma warning disable 1591
#pragma warning disable 9113
#pragma warning disable 8981
#pragma warning disable 8602
#pragma warning disable 699
#pragma warning disable 649
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.System.Display;
using BitmapDecoder = Windows.Graphics.Imaging.BitmapDecoder;
using BitmapEncoder = Windows.Graphics.Imaging.BitmapEncoder;
using BitmapFrame = Windows.Graphics.Imaging.BitmapFrame;
using BitmapRotation = Windows.Graphics.Imaging.BitmapRotation;
using BitmapTransform = Windows.Graphics.Imaging.BitmapTransform;
using BitmapTypedValue = Windows.Graphics.Imaging.BitmapTypedValue;
using ColorManagementMode = Windows.Graphics.Imaging.ColorManagementMode;
using ExifOrientationMode = Windows.Graphics.Imaging.ExifOrientationMode;
using InterpolationMode = Windows.Graphics.Imaging.BitmapInterpolationMode;
using PixelDataProvider = Windows.Graphics.Imaging.PixelDataProvider;
using ImageStream = Windows.Storage.Streams.InMemoryRandomAccessStream;
namespace Relay.Settings
{
    public partial class MainWindow : global::Microsoft.UI.Xaml.Window
    {
        /// <summary>
        /// Opens the site route produced by EngineClient; new Uri throws if that helper returns a
        /// string that is not an absolute URI.
        /// </summary>
        async Task OpenAccountWebsiteAsync(string route)
        {
            await Launcher.LaunchUriAsync(new Uri(EngineClient.SupportedWebsiteUri(route)));
        }
        void AddAccountPlanAndSupport()
        {
            // Wraps a raw epoch in a throwaway object so that the key-based AccountDate formatter
            // can also format values already pulled out by Count.
            string Date(long epoch) => AccountDate(new JsonObject { ["date"] = epoch }, "date");
            var subscription = state["account"]?["subscription"];
            // A subscription counts as a plan only when it is a JSON object with a non-empty plan
            // string; null, a missing key or a non-object all take the placeholder path.
            bool hasPlan = subscription is JsonObject && !string.IsNullOrEmpty(Text(subscription, "plan", ""));
            bool unlimited = hasPlan && Text(subscription, "plan", "") == "unlimited";
            // Name precedence: the plan "free" gets a fixed label, otherwise tier_label, then
            // display_name, then the raw plan string, each fallback used when Text returns its
            // default.
            var name = Label(hasPlan
                ? Text(subscription, "plan", "") == "free" ? "Relay Free"
                    : Text(subscription, "tier_label", Text(subscription, "display_name", Text(subscription, "plan", "")))
                : "—", 30, false);
            name.FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["RelayDisplayFont"];
            // The promotion/feedback layout is only for plan holders with neither preorder nor
            // hardware flags and no hardware_status at all; a JSON null value there also reads as
            // null through the indexer, so it counts as absent.
            bool showFeedback = hasPlan && !Flag(subscription, "is_preorder_customer")
                && !Flag(subscription, "has_hardware") && subscription?["hardware_status"] == null;
            var headline = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            headline.Children.Add(Label(L10n.T("account.plan.current"), 12, true));
            // Badge precedence runs top to bottom, so a welcome entitlement outranks any
            // plan_status, including trialing; any other status, such as active, yields an empty
            // key and no badge.
            var statusKey = Text(subscription, "entitlement_source", "") == "welcome" ? "account.plan.status.welcome"
                : Text(subscription, "plan_status", "") == "trialing" ? "account.plan.status.trial"
                : Text(subscription, "plan_status", "") is "past_due" or "unpaid" ? "account.plan.status.pastDue"
                : Text(subscription, "plan_status", "") == "canceled" ? "account.plan.status.canceled" : "";
            if (hasPlan && statusKey.Length > 0)
            {
                var status = Label(L10n.T(statusKey), 12, true);
                // Only the two payment-problem statuses get the danger colour; the other badges
                // keep the default foreground.
                if (Text(subscription, "plan_status", "") is "past_due" or "unpaid")
                    status.Foreground = ThemeBrush("RelayDangerBrush");
                headline.Children.Add(new Border { Child = status,
                    Padding = new Thickness(6, 2, 6, 2), CornerRadius = new CornerRadius(4),
                    Background = ThemeBrush("RelayDividerBrush") });
            }
            var stack = Stack(headline, name);
            stack.Spacing = 12;
            // With no plan, the account loading flag picks between a loading message and an
            // unavailable message.
            if (!hasPlan)
            {
                var isLoading = Flag(state["account"], "loading");
                stack.Children.Add(Label(L10n.T(isLoading ? "win.settings.account.plan.loading"
                    : "win.settings.account.plan.unavailable"), 12, true));
            }
            // The quota bar needs a finite plan, a limit above zero and a requests_used that is a
            // JSON value; with a limit of zero or less no quota rows appear at all.
            if (hasPlan && !unlimited && Count(subscription, "requests_limit") > 0
                && subscription?["requests_used"] is JsonValue)
            {
                var limit = Count(subscription, "requests_limit");
                // Clamping keeps the bar and the remaining count in range: 120 used of 100 shows a
                // full bar and 0 remaining, and a negative used value shows as 0.
                var used = Math.Clamp(Count(subscription, "requests_used"), 0, limit);
                stack.Children.Add(Label(L10n.T("account.plan.usage"), 12, true));
                // The bar switches to the danger colour once used reaches the limit, for example
                // 100 of 100.
                stack.Children.Add(new ProgressBar
                {
                    Minimum = 0, Maximum = limit, Value = used,
                    Height = 6,
                    Foreground = ThemeBrush(used >= limit ? "RelayDangerBrush" : "RelayBlueBrush")
                });
                // Example: limit 100 with 17 used renders 83 remaining of 100, each number
                // formatted with group separators by N0 in the current culture.
                stack.Children.Add(Label(L10n.F("account.quota.remaining",
                    (limit - used).ToString("N0"), limit.ToString("N0")), 12, true));
                // A result equal to the em dash is treated as "no reset date" and switches to the
                // unavailable text.
                var quotaReset = AccountDate(subscription, "requests_reset_at");
                stack.Children.Add(Label(quotaReset != "—"
                    ? L10n.F("account.quota.resetsOn", quotaReset)
                    : L10n.T("account.quota.resetUnavailable"), 12, true));
            }
            else if (hasPlan && !unlimited && Count(subscription, "requests_limit") > 0)
            {
                // Reached when a quota limit exists but requests_used is missing or not a JSON
                // value, so the limit is known but usage is not.
                stack.Children.Add(Label(L10n.T("win.settings.account.usage.unavailable"), 12, true));
            }
            // Label-key/value pairs laid out two per row in the table below; the order of adding
            // is the display order.
            var details = new List<(string Key, string Value)>();
            if (hasPlan && Flag(subscription, "is_preorder_customer"))
                details.Add(("account.plan.preorder", L10n.T("account.plan.preorder.supporter")));
            // Set only inside the unlimited branch; the gift note further down requires it.
            var planHasDate = false;
            // Date, pass and hardware rows are built only for unlimited plans; other plans can
            // show at most the preorder row.
            if (unlimited)
            {
                // Effective access wins over Stripe sync state, manual changes, and welcome grants.
                var visibleEnd = Count(subscription, "access_expires_at");
                if (visibleEnd <= 0) visibleEnd = Count(subscription, "effective_expires_at");
                // When neither explicit expiry is positive, the latest of the four fallback end
                // fields is used; if all are missing or zero, visibleEnd stays at or below zero
                // and no date rows are added.
                if (visibleEnd <= 0)
                    visibleEnd = new[] { "current_period_end", "unlimited_expires_at",
                        "welcome_unlimited_expires_at", "admin_unlimited_expires_at" }.Max(key => Count(subscription, key));
                // The renewal date prefers billing_period_end and falls back to
                // current_period_end, which may also have fed visibleEnd above.
                var renewalEnd = Count(subscription, "billing_period_end");
                if (renewalEnd <= 0) renewalEnd = Count(subscription, "current_period_end");
                planHasDate = visibleEnd > 0;
                // accessThrough means access outlasts the next renewal, e.g. visibleEnd 2000 with
                // renewalEnd 1000; the first row then says access-through and, unless cancelling
                // at period end, a second row gives the renewal date.
                var accessThrough = renewalEnd > 0 && visibleEnd > renewalEnd;
                var endsAtPeriod = Flag(subscription, "cancel_at_period_end");
                if (visibleEnd > 0)
                {
                    // When access does not outlast renewal, the single row reads ends-on if
                    // cancel_at_period_end is set and renews-on otherwise.
                    details.Add((accessThrough ? "account.plan.accessThrough"
                        : endsAtPeriod ? "account.plan.endsOn" : "account.plan.renewsOn", Date(visibleEnd)));
                    if (accessThrough && !endsAtPeriod)
                        details.Add(("account.plan.renewsOn", Date(renewalEnd)));
                }
                if (Text(subscription, "entitlement_source", "") == "stripe"
                    && Flag(subscription, "has_annual_pass"))
                    details.Add(("account.pass.row", L10n.T("account.pass.monthlyAutoRenews")));
                // The status looks up a localized label by suffix; when TryGet returns null, the
                // raw value is shown with underscores replaced by spaces, e.g. in_transit becomes
                // "in transit".
                var supportState = Text(subscription, "hardware_status", "");
                if (supportState is { Length: > 0 })
                {
                    details.Add(("account.hardware.row",
                                L10n.TryGet("account.hardware.status." + supportState)
                                  ?? supportState.Replace('_', ' ')));
                }
            }
            if (details.Count > 0)
            {
                stack.Children.Add(new Border { Height = 1, Background = ThemeBrush("RelayDividerBrush") });
                var table = new Grid { ColumnSpacing = 20, RowSpacing = 16 };
                table.ColumnDefinitions.Add(new ColumnDefinition());
                table.ColumnDefinitions.Add(new ColumnDefinition());
                // Two cells per row: item i goes to row i/2 and column i%2, and each even index
                // adds an Auto row, so three details make two rows with the last right cell empty.
                for (var i = 0; i < details.Count; i += 1)
                {
                    if (i % 2 == 0)
                        table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    var cell = Stack(Label(L10n.T(details[i].Key), 12, true), Label(details[i].Value, 16, false));
                    cell.Spacing = 5;
                    Grid.SetRow(cell, i / 2); Grid.SetColumn(cell, i % 2);
                    table.Children.Add(cell);
                }
                stack.Children.Add(table);
            }
            // The gift note appears only for a welcome-sourced unlimited plan that has an end date
            // for the note to qualify.
            if (unlimited && Text(subscription, "entitlement_source", "") == "welcome" && planHasDate)
            {
                stack.Children.Add(Label(L10n.T("account.plan.giftNote"), 12, true));
            }
            var accountError = Text(state["account"], "error", "");
            if (accountError is { Length: > 0 })
            {
                var error = Label(accountError, 12, false);
                error.Foreground = ThemeBrush("RelayDangerBrush");
                stack.Children.Add(error);
                // An error while a plan is still shown means the displayed data may be out of
                // date, so a stale-data note follows it.
                if (hasPlan) stack.Children.Add(Label(L10n.T("win.settings.account.plan.stale"), 11.5, true));
            }
            // A refresh button appears whenever there is no plan or an error is set; its label
            // switches while loading.
            if (!hasPlan || Text(state["account"], "error", "").Length > 0)
            {
                var refresh = Button(L10n.T(Flag(state["account"], "loading")
                    ? "win.settings.account.refreshing" : "win.settings.account.refresh"),
                    async () => { accountRefreshedAt = DateTimeOffset.MinValue; await RefreshAccountStatusAsync(force: true); });
                // Enabled only when neither the account nor the whole state is busy, and only in
                // preview mode or with an engine present.
                refresh.IsEnabled = !Flag(state["account"], "loading") && !Flag(state, "busy")
                    && (preview || engine != null);
                stack.Children.Add(refresh);
            }
            // Finite plans, free included, get the upgrade hint and a button that opens the
            // pricing route.
            if (hasPlan && !unlimited)
            {
                stack.Children.Add(Label(L10n.T("account.plan.freeHint"), 12, true));
                stack.Children.Add(BrandFillButton(L10n.T("account.plan.upgrade"), () => OpenAccountWebsiteAsync("pricing/")));
            }
            // The sent confirmation starts collapsed and sits to the left of the contact button in
            // the same horizontal panel.
            var feedbackSent = Label(L10n.T("account.feedback.sent"), 12, false);
            feedbackSent.Foreground = ThemeBrush("RelaySuccessBrush");
            feedbackSent.VerticalAlignment = VerticalAlignment.Center;
            feedbackSent.Visibility = Visibility.Collapsed;
            var feedbackAction = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            feedbackAction.Children.Add(feedbackSent);
            feedbackAction.Children.Add(Button(L10n.T("account.feedback.action"),
                () => OpenAccountWebsiteAsync("contact/")));
            var supportLink = Button(L10n.T("account.feedback.supportLink"), () => OpenSupportPageAsync());
            // Strips the button chrome so the support entry renders as left-aligned text in the
            // secondary colour.
            supportLink.Background = null;
            supportLink.BorderThickness = new Thickness(0);
            supportLink.Padding = new Thickness(0);
            supportLink.MinHeight = 0;
            supportLink.FontSize = 12;
            supportLink.FontWeight = FontWeights.Normal;
            supportLink.Foreground = ThemeBrush("RelaySecondaryTextBrush");
            supportLink.HorizontalAlignment = HorizontalAlignment.Stretch;
            supportLink.HorizontalContentAlignment = HorizontalAlignment.Left;
            // String content is replaced by a wrapping, underlined TextBlock so that long
            // localized text can break across lines within the stretched button.
            if (supportLink.Content is string supportText)
            {
                supportLink.Content = new TextBlock
                {
                    Text = supportText, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                    Foreground = ThemeBrush("RelaySecondaryTextBrush"),
                    TextDecorations = Windows.UI.Text.TextDecorations.Underline
                };
            }
            // The heading uses size 12 and a true style flag only for unlimited plans without the
            // feedback layout; otherwise it is 20 with the flag false.
            var detailStack = Stack(
                Label(L10n.T("account.support.section"), !showFeedback && unlimited ? 12 : 20,
                    !showFeedback && unlimited),
                AccountDetailRow(L10n.T("account.feedback.row"), null, feedbackAction),
                new Border { Height = 1, Background = ThemeBrush("RelayDividerBrush") },
                AccountDetailRow(L10n.T("account.discord.row"), null,
                    Button(L10n.T("account.discord.action"), () =>
                        Launcher.LaunchUriAsync(new Uri("https://discord.gg/example")).AsTask())),
                supportLink);
            detailStack.Spacing = 14;
            // Unlimited plans centre the plan card vertically against its neighbour; other plans
            // align it to the top.
            stack.VerticalAlignment = unlimited ? VerticalAlignment.Center : VerticalAlignment.Top;
            var left = Card(stack);
            var right = Card(detailStack);
            Grid planTable;
            // With feedback shown, the promotion card fills the right column and the support card
            // is appended below the grid at the end.
            var customerRight = showFeedback ? HomePromotionCard(state["home"], out planTable, true) : right;
            var grid = new Grid { ColumnSpacing = AccountCardSpacing };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.Children.Add(left);
            grid.Children.Add(customerRight);
            Grid.SetColumn(customerRight, 1);
            // On each resize the handler recomputes the width available to each card and moves the
            // right card under the left one when that width drops below 420.
            grid.SizeChanged += (_, e) =>
            {
                // Events where either width is zero are skipped, so the first measured size leaves
                // the initial side-by-side placement as it is.
                if (e.NewSize.Width == 0 || e.PreviousSize.Width == 0) return;
                var pair = (e.NewSize.Width - AccountCardSpacing) / 2;
                // Ignores changes under 24 pixels while the new per-card width plus 8 is still at
                // least half the old width; for example, with a spacing of 24, widening from 1000
                // to 1010 gives a pair of 493, and 501 ≥ 500, so nothing moves.
                if (e.PreviousSize.Width is double before && pair + 8 >= before / 2
                    && Math.Abs(e.NewSize.Width - before) < 24)
                    return;
                // Below 420 per card the right card goes to row 1, column 0 with an Auto second
                // row; otherwise it returns to row 0, column 1 and row 1 collapses to zero height.
                Grid.SetRow(customerRight, pair < 420 ? 1 : 0);
                if (pair < 420)
                {
                    grid.RowDefinitions[1].Height = GridLength.Auto;
                    Grid.SetColumn(customerRight, 0);
                }
                else
                {
                    grid.RowDefinitions[1].Height = new GridLength(0);
                    Grid.SetColumn(customerRight, 1);
                }
            };
            Page.Children.Add(grid);
            // The support card is added here only when the promotion card took its grid slot;
            // otherwise it is already inside the grid.
            if (showFeedback) { Page.Children.Add(right); }
        }
    }
}
