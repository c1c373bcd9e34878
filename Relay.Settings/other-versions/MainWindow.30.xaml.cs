/*
 * Builds two settings pages inside the window's partial class: the About page's update data and
 * progress bar, and the Account page. AboutPageData turns the shared state JSON into a string of
 * the version plus the update object with its progress removed, so two states that differ only in
 * progress give the same string. RefreshAboutProgress writes progress into the bar only while
 * About is selected. RenderAccountPage reads state["account"] and shows either a sign-in card or a
 * card of detail rows. It lays that card beside or below an identity card depending on width, and
 * adds plan, support and sign-out cards for signed-in users.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using WinRT.Interop;

namespace Relay.Settings;

public sealed partial class MainWindow : Window
{
    private Microsoft.UI.Xaml.Controls.ProgressBar? aboutUpdateProgress;
    private string AboutPageData()
    {
        // DeepClone lets progress be removed from a copy, leaving the shared state untouched.
        var update = state["update"]?.DeepClone() as JsonObject;
        update?.Remove("progress");
        // With no "update" node this yields just the version followed by "|".
        return Text(state, "version", "") + "|" + update?.ToJsonString();
    }
    private void RefreshAboutProgress()
    {
        // Missing progress becomes 0, and out-of-range values are pinned, so 130 shows as 100 and
        // -5 as 0.
        if (selected == "about" && aboutUpdateProgress is not null) aboutUpdateProgress.Value = Math.Clamp(state["update"]?["progress"]?.GetValue<int>() ?? 0, 0, 100);
    }

    private const double AccountCardSpacing = 24;

    private void RenderAccountPage()
    {
        Page.Spacing = AccountCardSpacing;
        Header(L10n.T("Account"), "");
        var account = state["account"];
        bool signedIn = Flag(account, "logged_in");
        string identity = Text(account, "name", "");
        // Falls back from name to email to a localized default. The second check covers an email
        // field that exists but is blank.
        if (string.IsNullOrWhiteSpace(identity)) identity = Text(account, "email", L10n.T("win.settings.account.defaultName"));
        if (string.IsNullOrWhiteSpace(identity)) identity = L10n.T("win.settings.account.defaultName");
        var identityCard = AccountIdentityCard(
            signedIn ? identity : "Relay",
            signedIn ? Count(account, "member_no") : 0);

        Microsoft.UI.Xaml.Controls.Border details;
        if (!signedIn)
        {
            var stack = Stack(
                Label(L10n.T("win.settings.account.signIn.title"), 20, false),
                Label(Text(state, "status", L10n.T("win.settings.account.signIn.caption")), 13.5, true),
                Button(L10n.T(Flag(state, "busy") ? "win.settings.account.restoring" : "win.settings.account.signIn.title"), SignIn));
            stack.Spacing = 16;
            stack.VerticalAlignment = VerticalAlignment.Center;
            // Index 2 is the third Stack argument, so reordering those arguments breaks this cast.
            var signInButton = (Button)stack.Children[2];
            signInButton.Background = ThemeBrush("RelayBlueBrush"); signInButton.Foreground = new SolidColorBrush(Colors.White);
            // The button stays disabled until an engine exists and while the state reports busy.
            signInButton.HorizontalAlignment = HorizontalAlignment.Left; signInButton.IsEnabled = engine is not null && !Flag(state, "busy");
            details = Card(stack);
        }
        else
        {
            // Starts as null! so the click handler can capture the variable and relabel the button
            // after it is assigned.
            Microsoft.UI.Xaml.Controls.Button copy = null!;
            copy = Button(L10n.T("auth.profile.copyUserId"), async () =>
            {
                var package = new DataPackage(); package.SetText(Text(account, "id", "")); Clipboard.SetContent(package); Clipboard.Flush();
                // The label is not reset here. After one second a refresh is requested, unless
                // there is no engine or a refresh is already running.
                copy.Content = L10n.T("auth.profile.userIdCopied"); await Task.Delay(1_000);
                if (engine is not null && !refreshing) _ = RefreshAsync();
            });
            copy.IsEnabled = !string.IsNullOrWhiteSpace(Text(account, "id", ""));
            var web = Button(L10n.T("account.web.open"), OpenAccountCenter);
            var rows = new Grid();
            FrameworkElement[] detailRows = {
                AccountDetailRow(L10n.T("account.email.label"), Text(account, "email", "—")),
                AccountDetailRow(L10n.T("account.name.label"), Text(account, "name", "—"), AccountNameEditButton()),
                AccountDetailRow(L10n.T("account.userId.label"), null, copy),
                AccountDetailRow(L10n.T("account.web.label"), null, web)
            };
            // Dividers go only between entries, so four entries give seven grid rows: star-height
            // rows 0, 2, 4 and 6 with one-pixel auto rows 1, 3 and 5.
            for (var index = 0; index < detailRows.Length; index++)
            {
                if (index > 0)
                {
                    rows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    var divider = new Border { Height = 1, Background = ThemeBrush("RelayDividerBrush") };
                    Grid.SetRow(divider, rows.RowDefinitions.Count - 1);
                    rows.Children.Add(divider);
                }
                rows.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                Grid.SetRow(detailRows[index], rows.RowDefinitions.Count - 1);
                rows.Children.Add(detailRows[index]);
            }
            details = Card(rows);
            details.Padding = new Thickness(20, 10, 20, 10);
        }

        var columns = new Grid { ColumnSpacing = AccountCardSpacing };
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        columns.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        columns.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        columns.Children.Add(identityCard);
        columns.Children.Add(details);
        Grid.SetColumn(details, 1);
        columns.SizeChanged += (_, args) =>
        {
            // Below 720 pixels the details card moves to column 0, row 1 and the second column
            // collapses. Otherwise row 1 collapses. Until the first SizeChanged, the details card
            // sits in column 1, row 0.
            bool narrow = args.NewSize.Width < 720;
            Grid.SetColumn(details, narrow ? 0 : 1);
            Grid.SetRow(details, narrow ? 1 : 0);
            columns.ColumnDefinitions[1].Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            columns.RowDefinitions[1].Height = narrow ? GridLength.Auto : new GridLength(0);
        };
        Page.Children.Add(columns);

        // Signed-out users get only the two cards above.
        if (!signedIn) return;
        AddAccountPlanAndSupport();
        var exit = Button(L10n.T("auth.signOut.action"), async () =>
        {
            Notify(L10n.T("auth.signOut.progress"), true);
            // Sign-out is abandoned if pending configuration cannot be saved first.
            if (!await EnsureConfigurationSaved()) return;
            state = await engine!.Call("gui.signOut", args: null, trace: TraceAction("signOut", "signOut", account: AccountTrace()));
            // Only the "signed_out" notice counts as success. Any other result shows the state's
            // error text, with a built-in fallback message.
            Notify(state!["notice"]?.GetValue<string>() == "signed_out" ? L10n.T("auth.signOut.done") : Text(state, "error", "Relay 没有完成这项操作。"));
            // Clears the page before Hydrate and Render rebuild it from the new state, so old
            // cards are not left stacked on the page.
            Page.Children.Clear();
            Hydrate(); Render();
        });
        exit.Foreground = ThemeBrush("RelayDangerBrush");
        Page.Children.Add(Card(AccountDetailRow(L10n.T("auth.signOut.title"), null, exit)));
    }

    private static Grid AccountDetailRow(string title, string? value, FrameworkElement? action = null)
    {
        var row = new Grid { ColumnSpacing = 12, MinHeight = 43, Padding = new Thickness(0, 5, 0, 5) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // A null value makes a title-only row with a 15-point title in the primary text brush.
        // With a value, the title becomes a 12-point caption in the tertiary brush.
        var textStack = Stack(Label(title, value is null ? 15 : 12, false));
        textStack.Children.OfType<TextBlock>().Single().FontWeight = value is null ? FontWeights.Medium : FontWeights.Normal;
        textStack.Children.OfType<TextBlock>().Single().Foreground = ThemeBrush(value is null ? "RelayTextBrush" : "RelayTertiaryTextBrush");
        textStack.Spacing = 3; textStack.VerticalAlignment = VerticalAlignment.Center;
        if (value is not null)
        {
            // A blank value displays a dash, while the tooltip still carries the raw value.
            var text = Label(string.IsNullOrWhiteSpace(value) ? "—" : value, 15);
            text.FontWeight = FontWeights.Medium; text.TextWrapping = TextWrapping.Wrap; text.TextTrimming = TextTrimming.CharacterEllipsis;
            ToolTipService.SetToolTip(text, value);
            textStack.Children.Add(text);
        }
        row.Children.Add(textStack);
        if (action is not null)
        {
            // The action sits in the auto-width second column, so the text column takes whatever
            // width remains.
            action.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(action, 1);
            row.Children.Add(action);
        }
        return row;
    }
}
