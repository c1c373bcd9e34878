using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace Relay.Settings;

// Helpers the account card reads through `using static`.
static class Ui
{
    public static bool Bool(JsonNode? node, string key) => node?[key]?.GetValue<bool>() == true;

    public static Brush NamedCardBrush(string key) => (Brush)Application.Current.Resources[key];
}
