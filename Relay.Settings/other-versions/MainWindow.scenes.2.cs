/*
 * Keeps the scene list node, tracks which scene is selected, and gives the order in which scenes
 * are listed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Relay.Settings;

public partial class MainWindow
{
    JsonNode? scenes;

    void SelectScene(string id)
    {
        // Choosing the scene that is already selected returns early and does not re-render.
        if (sceneSelected == id) return;
        sceneSelected = id;
        Render();
    }

    Task AddSceneMenuAsync() => NewSceneAsync((key, fallback) => Text(scenes?["labels"], key, fallback));
    IEnumerable<JsonNode?> Scenes => scenes?["items"] as JsonArray ?? Enumerable.Empty<JsonNode?>();
    /// <summary>
    /// The selected scene is moved to the end, so items A, B, C with B selected come out as A, C,
    /// B.
    /// </summary>
    IEnumerable<JsonNode?> SceneOrder => Scenes.Where(s => Text(s, "id") != sceneSelected).Concat(Scenes.Where(s => Text(s, "id") == sceneSelected));
}
