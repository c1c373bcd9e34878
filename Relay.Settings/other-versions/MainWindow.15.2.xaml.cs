// Code moved out of the build from src/MainWindow.15.2.xaml.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{

    string HomeLabel(string key, string fallback) => Text(state["home"]?["labels"], key, fallback);

    /// <summary>
    /// Activates the button through its automation peer's Invoke pattern, which raises Click
    /// without any pointer or keyboard input.
    /// </summary>
    internal static void InvokeStoryButton(Button button) 
        => ((Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider)new Microsoft.UI.Xaml.Automation.Peers.ButtonAutomationPeer(button).GetPattern(Microsoft.UI.Xaml.Automation.Peers.PatternInterface.Invoke)).Invoke();

    internal static void InvokePortraitButton(Button button)
        => ((Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider)new Microsoft.UI.Xaml.Automation.Peers.ButtonAutomationPeer(button).GetPattern(Microsoft.UI.Xaml.Automation.Peers.PatternInterface.Invoke)).Invoke();

    /// <summary>
    /// Builds a new portrait state object on each call; stage defaults to blank and
    /// account_generation is stored as a long.
    /// </summary>
    internal static System.Text.Json.Nodes.JsonObject PortraitState(string stage = "blank") => new()
    {
        ["stage"] = stage,
        ["stage_word"] = "其实",
        ["unlocked"] = false,
        ["generating"] = false,
        ["failure"] = "",
        ["account_generation"] = 1L
    };

    async Task ExportPreviewAsync(string directory)
    {
        var account = state["account"];
        var email = Text(account, "email", "");
        var preview = await PTApi.ExportAsync(email, Text(account, "prompt_template", null), Text(account, "apply_template", null), directory, false);
        // The saved path is read from the path field of the export result; a blank path selects
        // the error toast built by TextError, and any other path shows only its file name.
        var path = Text(PObject(preview)?["path"], "path");
        Toast(string.IsNullOrWhiteSpace(path) ? TextError(preview, L10n.T("backup.export.failed")) : string.Format(L10n.T("backup.export.savedOne"), Path.GetFileName(path)));
    }
}
