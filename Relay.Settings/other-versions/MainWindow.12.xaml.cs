/*
 * Builds the Account page's plan-and-support area from the JSON in `state["account"]` and appends
 * it to `Page`. The left card shows the current plan, a status badge, request usage, a grid of
 * plan details, any account error, and refresh, upgrade and redeem buttons. Which of these appear
 * depends on whether a subscription with a plan exists and whether that plan is "unlimited". The
 * right column holds either a hardware promotion or the support card. With the promotion, the
 * support card is appended to `Page` below the two-column grid. The grid calls
 * `ReflowAccountColumns` on every size change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using System.Net.Http.Headers;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    private void AddAccountPlanAndSupport()
    {
        // Wraps a raw epoch in a one-key object so that `AccountDate`, which reads a keyed value
        // from a node, can also format numbers picked by the fallback chains below.
        string Date(long epoch) =>
            AccountDate(new JsonObject { ["date"] = epoch }, "date");

        var js = state["account"]?["subscription"];
        // `has` is true only when `subscription` is a JSON object with a non-empty `plan`, and
        // nearly every plan-specific element below is gated on it.
        var has = js is JsonObject && !string.IsNullOrEmpty(Text(js, "plan"));
        // An "unlimited" plan hides the usage block, the free hint and the upgrade button, and
        // enables the access-period details.
        var lifetime = has && Text(js, "plan") == "unlimited";
        // "free" shows as "Relay Free"; any other plan prefers `tier_label`, then `display_name`,
        // then the raw plan, through nested `Text` fallbacks. Without a subscription, a dash is
        // shown.
        var plan = Label(
            has ? Text(js, "plan") == "free" ? "Relay Free" : Text(js, "tier_label", Text(js, "display_name", Text(js, "plan"))) : "—",
            30);
        plan.FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["RelayDisplayFont"];
        // The promotion needs a subscription with neither the pre-order nor the hardware flag set,
        // and no `hardware_status` key at all.
        var showHardwarePromo = has & !Flag(js, "is_preorder_customer")
            & !Flag(js, "has_hardware") & js?["hardware_status"] == null;

        var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        heading.Children.Add(Label(L10n.T("account.plan.current"), 12, true));
        // A "welcome" entitlement source takes precedence over `plan_status`. An unmatched status
        // yields an empty key, so no badge is added.
        var entitlementKey = Text(js, "entitlement_source") == "welcome" ? "account.plan.status.welcome" :
            Text(js, "plan_status") switch
            {
                "trialing" => "account.plan.status.trial",
                "past_due" or "unpaid" => "account.plan.status.pastDue",
                "canceled" => "account.plan.status.canceled",
                _ => "",
            };
        if (has && entitlementKey.Length > 0)
        {
            var status = Label(L10n.T(entitlementKey), 12, true);
            if (Text(js, "plan_status") == "past_due" || Text(js, "plan_status") == "unpaid")
                status.Foreground = ThemeBrush("RelayDangerBrush");
            heading.Children.Add(new Border
            {
                Child = status,
                Padding = new Thickness(6, 2, 6, 2),
                CornerRadius = new CornerRadius(4),
                Background = ThemeBrush("RelayDividerBrush"),
            });
        }
        var info = Stack(heading, plan);
        info.Spacing = 12;
        var loading = Flag(state["account"], "loading");
        // Without a subscription, the account's `loading` flag chooses between a loading message
        // and an unavailable message.
        if (!has) info.Children.Add(Label(L10n.T(loading ? "win.settings.account.plan.loading" : "win.settings.account.plan.unavailable"), 12, true));
        // `Count` returns 0 for a missing or non-integer value, so the block needs a positive
        // limit and also a JSON value under `requests_used`.
        if (has && !lifetime && Count(js, "requests_limit") > 0 && js?["requests_used"] is JsonValue)
        {
            var limit = Count(js, "requests_limit");
            // The clamp keeps the bar and the remaining count in range. For example, limit 100 and
            // used 130 give used 100, "0 of 100" remaining and a danger-coloured bar, while a
            // negative used count becomes 0.
            var used = Math.Clamp(Count(js, "requests_used"), 0, limit);
            info.Children.Add(Label(L10n.T("account.plan.usage"), 12, true));
            info.Children.Add(new ProgressBar
            {
                Minimum = 0, Maximum = limit, Value = used, Height = 6,
                Foreground = ThemeBrush(used >= limit ? "RelayDangerBrush" : "RelayBlueBrush")
            });
            info.Children.Add(Label(L10n.F("account.quota.remaining", (limit - used).ToString("N0"), limit.ToString("N0")), 12, true));
            var resetDate = AccountDate(js, "requests_reset_at");
            // A dash from `AccountDate` is treated as having no reset date.
            info.Children.Add(Label(resetDate != "—" ? L10n.F("account.quota.resetsOn", resetDate) : L10n.T("account.quota.resetUnavailable"), 12, true));
        }
        else if (has && !lifetime && Count(js, "requests_limit") > 0)
            info.Children.Add(Label(L10n.T("win.settings.account.usage.unavailable"), 12, true));

        // Key/value pairs collected here are laid out two per row in the details grid further
        // down.
        var details = new List<(string Key, string Value)>();
        if (has && Flag(js, "is_preorder_customer"))
            details.Add(("account.plan.preorder", L10n.T("account.plan.preorder.supporter")));
        var hasAccessPeriod = false;
        if (lifetime)
        {
            // The access expiry falls back from `access_expires_at` to `effective_expires_at` and
            // then to the latest of four period keys. Absent keys count as 0, so the result stays
            // 0 when none is set.
            var accessExpires = Count(js, "access_expires_at");
            if (accessExpires <= 0) accessExpires = Count(js, "effective_expires_at");
            if (accessExpires <= 0) accessExpires = new[]
            {
                "current_period_end", "unlimited_expires_at",
                "welcome_unlimited_expires_at", "admin_unlimited_expires_at",
            }.Select(key => Count(js, key)).Max();
            var renewalEnd = Count(js, "billing_period_end");
            if (renewalEnd <= 0) renewalEnd = Count(js, "current_period_end");
            hasAccessPeriod = accessExpires > 0;
            // For example, renewal 1000 and access 2000 give "access through" 2000, plus "renews
            // on" 1000 unless the plan is canceled at period end. When access does not outlast
            // renewal, a single row reads "ends on" if canceled and "renews on" otherwise.
            var accessLater = renewalEnd > 0 && accessExpires > renewalEnd;
            var canceled = Flag(js, "cancel_at_period_end");
            if (accessExpires > 0)
            {
                details.Add((accessLater ? "account.plan.accessThrough" : canceled ? "account.plan.endsOn" : "account.plan.renewsOn", Date(accessExpires)));
                if (accessLater && !canceled)
                    details.Add(("account.plan.renewsOn", Date(renewalEnd)));
            }
            if (Text(js, "entitlement_source") == "stripe" && Flag(js, "has_annual_pass"))
                details.Add(("account.pass.row", L10n.T("account.pass.monthlyAutoRenews")));
            if (Text(js, "hardware_status") is { Length: > 0 } hw)
                details.Add(("account.hardware.row", L10n.TryGet("account.hardware.status." + hw) ?? hw.Replace('_', ' ')));
        }
        if (details.Count > 0)
        {
            info.Children.Add(new Border { Height = 1, Background = ThemeBrush("RelayDividerBrush") });
            var grid = new Grid { ColumnSpacing = 20, RowSpacing = 16 };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            // A row is added at each even index, so three details land at (row 0, col 0), (row 0,
            // col 1) and (row 1, col 0).
            for (var index = 0; index < details.Count; index++)
            {
                if (index % 2 == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var item = Stack(Label(L10n.T(details[index].Key), 12, true), Label(details[index].Value, 16, false));
                item.Spacing = 5;
                Grid.SetRow(item, index / 2);
                Grid.SetColumn(item, index % 2);
                grid.Children.Add(item);
            }
            info.Children.Add(grid);
        }
        if (lifetime && Text(js, "entitlement_source") == "welcome" && hasAccessPeriod)
            info.Children.Add(Label(L10n.T("account.plan.giftNote"), 12, true));
        var accountError = Text(state["account"], "error");
        if (accountError.Length > 0)
        {
            var problem = Label(accountError, 12);
            problem.Foreground = ThemeBrush("RelayDangerBrush");
            info.Children.Add(problem);
            // When a plan is still displayed next to an error, a note marks that plan as possibly
            // out of date.
            if (has) info.Children.Add(Label(L10n.T("win.settings.account.plan.stale"), 11.5, true));
        }
        if (!has || Text(state["account"], "error").Length > 0)
        {
            var refresh = Button(L10n.T(loading ? "win.settings.account.refreshing" : "win.settings.account.refresh"), RefreshAccount);
            // Refreshing needs no load in progress, a window that is not busy, and either preview
            // mode or an engine client.
            refresh.IsEnabled = !loading && !Flag(state, "busy") && (preview || engine != null);
            info.Children.Add(refresh);
        }
        if (has && !lifetime)
        {
            info.Children.Add(Label(L10n.T("account.plan.freeHint"), 12, true));
            info.Children.Add(BrandFillButton(L10n.T("account.plan.upgrade"), UpgradeAccount));
        }
        if (has)
        {
            if (lifetime) info.Children.Add(new Border { Height = 1, Background = ThemeBrush("RelayDividerBrush") });
            var redeemButton = Button(L10n.T("account.plan.redeemCode"), RedeemGiftCode);
            // In preview the redeem button stays enabled even while busy.
            redeemButton.IsEnabled = preview || !Flag(state, "busy");
            info.Children.Add(redeemButton);
        }
        var feedbackSent = Label(L10n.T("account.feedback.sent"), 12);
        feedbackSent.Foreground = ThemeBrush("RelaySuccessBrush");
        feedbackSent.VerticalAlignment = VerticalAlignment.Center;
        // The confirmation label starts collapsed.
        feedbackSent.Visibility = Visibility.Collapsed;
        var feedbackActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        feedbackActions.Children.Add(feedbackSent);
        feedbackActions.Children.Add(Button(L10n.T("account.feedback.action"), OpenFeedback));
        var supportLink = Button(L10n.T("account.feedback.supportLink"), OpenKnowledgeBase);
        // These settings strip the button's chrome so it reads as a secondary-coloured text link.
        supportLink.Background = null;
        supportLink.BorderThickness = new Thickness(0);
        supportLink.Padding = new Thickness(0);
        supportLink.MinHeight = 0;
        supportLink.FontSize = 12;
        supportLink.FontWeight = FontWeights.Normal;
        supportLink.Foreground = ThemeBrush("RelaySecondaryTextBrush");
        supportLink.HorizontalAlignment = HorizontalAlignment.Stretch;
        supportLink.HorizontalContentAlignment = HorizontalAlignment.Left;
        // A plain string content is swapped for a wrapping, underlined `TextBlock` so that long
        // link text wraps instead of clipping.
        if (supportLink.Content is string supportLinkText)
            supportLink.Content = new TextBlock { Text = supportLinkText, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = ThemeBrush("RelaySecondaryTextBrush"), TextDecorations = global::Windows.UI.Text.TextDecorations.Underline };
        var support = Stack(
            Label(L10n.T("account.support.section"), !showHardwarePromo & lifetime ? 12 : 20, !showHardwarePromo & lifetime),
            AccountDetailRow(L10n.T("account.feedback.row"), null, feedbackActions),
            new Border { Height = 1, Background = ThemeBrush("RelayDividerBrush") },
            AccountDetailRow(L10n.T("account.discord.row"), null, Button(L10n.T("account.discord.action"), OpenDiscord)),
            supportLink);
        support.Spacing = 14;
        info.VerticalAlignment = lifetime ? VerticalAlignment.Center : VerticalAlignment.Top;

        var leftCard = Card(info);
        var supportCard = Card(support);
        // With the promotion in the right column, the support card is not placed in the grid but
        // appended to `Page` after it.
        var rightCard = showHardwarePromo ? HomePromotionCard(state["home"], out _, true) : supportCard;
        var columns = new Grid { ColumnSpacing = AccountCardSpacing };
        columns.ColumnDefinitions.Add(new ColumnDefinition());
        columns.ColumnDefinitions.Add(new ColumnDefinition());
        columns.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        columns.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        columns.Children.Add(leftCard);
        columns.Children.Add(rightCard);
        Grid.SetColumn(rightCard, 1);
        // The handler fires on every size change of the grid, including the first layout pass.
        columns.SizeChanged += (_, _) => ReflowAccountColumns();
        Page.Children.Add(columns);
        if (showHardwarePromo) Page.Children.Add(supportCard);
    }
}
