/*
 * Builds the account page inside the given grid: a centered profile card and a details panel
 * holding a copy-user-ID button. The card shows the account's display name, or the account value
 * when no display name is given. When the account is logged out the card offers a login button,
 * and otherwise it offers a website button and a sign-out button. A SizeChanged handler lays the
 * card and panel out side by side on wide grids and stacks them on narrow ones.
 */
using System;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;
using static Relay.Settings.Ui;

namespace Relay.Settings;

public partial class MainWindow
{
    void SetAccountInfo(Grid content, JsonNode account)
    {
        // Two columns and two auto rows; the second row stays empty until the narrow layout moves
        // the details panel into it.
        var columns = new Grid
        {
            ColumnDefinitions = { new() { Width = GridLength.Auto }, new() },
            RowDefinitions = { new() { Height = GridLength.Auto }, new() { Height = GridLength.Auto } },
        };
        var profile = new StackPanel { Spacing = 13, HorizontalAlignment = HorizontalAlignment.Center };
        profile.Children.Add(new TextBlock
        {
            Text = Text(account, "display_name", Text(account, "account", "")),
            FontSize = 19,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        // A logged-out account gets only the login button, while a signed-in one gets the website
        // and sign-out buttons instead.
        if (Bool(account, "logged_out"))
        {
            var login = new Button { Content = L10n.T("auth.action.login") };
            // The command's task is discarded, so the click handler returns at once and does not
            // wait for the login to finish.
            login.Click += (_, _) => _ = CommandAsync("login");
            profile.Children.Add(login);
        }
        else
        {
            var website = new Button { Content = L10n.T("auth.profile.website") };
            website.Click += (_, _) => _ = OpenAccountWebsiteAsync("account");
            profile.Children.Add(website);
            var logout = new Button { Content = L10n.T("auth.signOut.action") };
            logout.Click += async (_, _) =>
            {
                // ContentDialog needs a XamlRoot before it can be shown, and copying the root's
                // actual theme keeps the dialog in the same light or dark mode as the window.
                var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, RequestedTheme = Root.ActualTheme,
                    Title = L10n.T("auth.signOut.title"), Content = L10n.T("win.settings.account.signOut.message"),
                    PrimaryButtonText = L10n.T("auth.signOut.action"), CloseButtonText = L10n.T("common.cancel"),
                    DefaultButton = ContentDialogButton.Close };
                // Logout runs only when the primary button is chosen; Close is the default button,
                // so dismissing the dialog leaves the account signed in.
                if (await dialog.ShowAsync() == ContentDialogResult.Primary) await CommandAsync("logout");
            };
            profile.Children.Add(logout);
        }
        var card = new Border
        {
            Width = 326,
            CornerRadius = new CornerRadius(28),
            Padding = new Thickness(34, 40, 34, 42),
            Background = NamedCardBrush("LiquidGlassBackgroundBrush"),
            BorderBrush = NamedCardBrush("SettingsControlBackground"),
            BorderThickness = new Thickness(1),
            Child = profile,
        };
        var info = new StackPanel { Spacing = 8 };
        // The copy button is added only when the account has a non-empty id; otherwise the details
        // panel stays empty.
        if (Text(account, "id", "").Length > 0)
        {
            var copy = new Button { Content = L10n.T("auth.profile.copyUserId") };
            copy.Click += async (_, _) =>
            {
                var package = new DataPackage();
                package.SetText(Text(account, "id", ""));
                Clipboard.SetContent(package);
                // The label changes to a copied confirmation for two seconds and then returns to
                // its normal text.
                copy.Content = L10n.T("common.copied");
                await Task.Delay(2000);
                copy.Content = L10n.T("auth.profile.copyUserId");
            };
            info.Children.Add(copy);
        }
        var details = new Border
        {
            CornerRadius = new CornerRadius(28),
            BorderBrush = NamedCardBrush("SettingsControlBackground"),
            BorderThickness = new Thickness(1),
            Child = info,
        };
        Grid.SetColumn(card, 0);
        columns.Children.Add(card);
        Grid.SetColumn(details, 1);
        columns.Children.Add(details);
        columns.SizeChanged += (_, args) =>
        {
            // Below 650 pixels the second column collapses to zero width, the details panel moves
            // under the card, and the spacing switches from columns to rows.
            var narrow = args.NewSize.Width < 650;
            columns.ColumnDefinitions[1].Width = narrow ? new GridLength(0)
                : new GridLength(1, GridUnitType.Star);
            columns.ColumnSpacing = narrow ? 0 : AccountCardSpacing;
            columns.RowSpacing = narrow ? AccountCardSpacing : 0;
            Grid.SetColumn(details, narrow ? 0 : 1);
            Grid.SetRow(details, narrow ? 1 : 0);
            details.MinHeight = narrow ? 228 : 0;
            // In the wide layout the panel's height follows the grid width; with a spacing of 20,
            // a 1000-pixel grid gives (1000 - 20) / 2 * 0.625 = 306.25. In the narrow layout NaN
            // lets the height size to content, with a floor of 228.
            details.Height = narrow ? double.NaN
                : Math.Max(0, (args.NewSize.Width - AccountCardSpacing) / 2 * 0.625);
        };
        content.Children.Add(columns);
    }
}
