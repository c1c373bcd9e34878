using System.Text.Json.Nodes;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Relay.Settings;

public partial class MainWindow
{
    // A sheet's cancel button, also pressed by Escape; the sheet adds what the click does.
    private static Button DirectoryEscapeButton(string title)
    {
        var button = Button(title, () => Task.CompletedTask);
        button.KeyboardAccelerators.Add(new KeyboardAccelerator { Key = Windows.System.VirtualKey.Escape });
        return button;
    }

    // What a send_feedback reply says went wrong: "" when the engine took the feedback.
    private static string FeedbackStatus(JsonNode? reply) =>
        reply is not null && Flag(reply, "ok") ? ""
        : Text(reply!, "error") is { Length: > 0 } error ? error : L10n.T("state.unavailable.body");
}
