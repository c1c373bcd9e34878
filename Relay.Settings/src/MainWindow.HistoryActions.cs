using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Relay.Settings;

public partial class MainWindow
{
    // A history row action (history_retry, history_delete, history_transcribe) with its payload.
    private Task PostAction(string action, JsonObject payload)
    {
        payload["action"] = action;
        return SendAsync(payload);
    }

    // After a copy, the tray button shows a check and "Copied" for 1.8 s, then its own glyph again.
    private static async Task CopyFeedback(Button button, string copied)
    {
        if (copied.Length == 0) return;
        var content = button.Content;
        var tooltip = ToolTipService.GetToolTip(button);
        var name = AutomationProperties.GetName(button);
        button.Content = HistoryGlyph("check");
        ToolTipService.SetToolTip(button, L10n.T("common.copied"));
        AutomationProperties.SetName(button, L10n.T("common.copied"));
        await Task.Delay(1800);
        button.Content = content;
        ToolTipService.SetToolTip(button, tooltip);
        AutomationProperties.SetName(button, name);
    }

    // A row that grows at the same width (its body expanded or gained lines) is scrolled fully
    // into view; a width change is a window resize and moves nothing.
    private static void BoundsReveal(object sender, SizeChangedEventArgs args)
    {
        if (args.PreviousSize.Height > 0 && args.NewSize.Height > args.PreviousSize.Height
            && args.NewSize.Width == args.PreviousSize.Width)
            ((UIElement)sender).StartBringIntoView(new BringIntoViewOptions { AnimationDesired = true });
    }
}
