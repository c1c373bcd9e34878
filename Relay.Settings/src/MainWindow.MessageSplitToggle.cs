/*
 * Saves the "message_split" config flag when its toggle changes and then re-renders the window.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Input;
using Microsoft.Win32;
using Windows.Storage.Pickers;
using Windows.ApplicationModel.Resources;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    async void Split(object? sender, RoutedEventArgs e)
    {
        // The handler skips changes during hydration and changes where the switch already equals
        // the stored config value, so nothing is sent for them.
        if (hydrating || splitToggle.IsOn == Flag(Config, "message_split")) return;
        await CommandAsync("save", "message_split", JsonValue.Create(splitToggle.IsOn));
        Render();
    }
}
