using System.Text.Json.Nodes;

namespace Relay.Settings;

public partial class MainWindow
{
    /// <summary>Sends a request to the engine once no category is syncing, and hands the reply
    /// (with the request) to <paramref name="onResponse"/>; without an engine nothing is sent.</summary>
    private async Task SendWhenSyncIdleAsync(JsonObject request, Func<JsonNode, JsonObject, Task> onResponse)
    {
        while (!closed && SyncCategories.Any(category => CategoryStatus(category) == L10n.T("settings.categorySync.syncing")))
            await Task.Delay(250);
        if (engine is null || closed) return;
        await onResponse(await engine.RequestAsync(request), request);
    }
}
