/*
 * Shows a feedback form once an engine exists and EnsureAccount("feedback") succeeds, then hands
 * the panel, send button and Submit callback to FormDialogAsync. Submit posts the trimmed title
 * and message as a "feedback" request and returns true only when the reply's "ok" flag is set;
 * otherwise it fills the inline error line and returns false.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
namespace Relay.Settings;

public sealed partial class MainWindow
{
    private async void Feedback(object _, RoutedEventArgs e)
    {
        if (engine == null) return;
        if (!await EnsureAccount("feedback")) return;
        var title = new TextBox { PlaceholderText = L10n.T("win.settings.account.feedback.titlePlaceholder"), MinWidth = 420 };
        var detail = new TextBox { PlaceholderText = L10n.T("win.settings.account.feedback.messagePlaceholder"),
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 260, MinWidth = 420,
            IsSpellCheckEnabled = true };
        var error = Muted(); error.Visibility = Visibility.Collapsed;
        var panel = Separated(220);
        panel.Children.Add(Label(L10n.T("win.settings.account.feedback.title")));
        panel.Children.Add(title);
        panel.Children.Add(Label(L10n.T("win.settings.account.feedback.message")));
        panel.Children.Add(detail);
        panel.Children.Add(error);
        var primary = PrimaryButton(L10n.T("win.settings.account.feedback.send"));
        // Same rule as UpdateSend: both title and message must have non-blank text; this copy is
        // what FormDialogAsync receives.
        var canSend = () => !string.IsNullOrWhiteSpace(title.Text) && !string.IsNullOrWhiteSpace(detail.Text);
        void UpdateSend() => primary.IsEnabled = !string.IsNullOrWhiteSpace(title.Text) && !string.IsNullOrWhiteSpace(detail.Text);
        // Both boxes start empty, so sending starts disabled until typing re-evaluates it.
        primary.IsEnabled = false;
        title.TextChanging += (_, _) => UpdateSend();
        detail.TextChanging += (_, _) => UpdateSend();
        title.Loaded += (_, _) => title.Focus(FocusState.Programmatic);
        async Task<bool> Submit()
        {
            if (engine == null) return false;
            // Hides the error left by an earlier failed attempt before retrying.
            error.Visibility = Visibility.Collapsed;
            try
            {
                var result = await engine.RequestAsync(new JsonObject { ["action"] = "feedback",
                    ["title"] = title.Text.Trim(), ["message"] = detail.Text.Trim() });
                if (Flag(result, "ok")) return true;
                // Prefers the error text from the reply and falls back to the localized failure
                // message when the reply has none.
                error.Text = Text(result, "error", L10n.T("win.settings.account.feedback.failed"));
            }
            catch (Exception) { error.Text = L10n.T("win.settings.account.feedback.failed"); }
            error.Visibility = Visibility.Visible;
            return false;
        }
        await FormDialogAsync(panel, primary, Submit, canSend);
    }
}
