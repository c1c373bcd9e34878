/*
 * Builds a small harness for the firmware preview. Check throws on a failed condition and counts
 * each one that passes. CaptureAsync renders only the firmware section for a given device state
 * and saves a screenshot. Status reads the status text, and the last delegate returns the running
 * count.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Relay.Settings;

public partial class MainWindow
{
    // Moved unchanged from MainWindow.16.cs, which stays out of the build: the firmware preview's
    // check counter and page capture.
    private (Action<bool, string> Check, Func<JsonObject, string, Task> CaptureAsync, Func<string> Status, Func<int> Checks)
        QFirmwareUiHarness(string directory)
    {
        var checks = 0;

        void Check(bool condition, string description)
        {
            if (!condition) throw new InvalidOperationException("Firmware UI: " + description);
            checks++;
        }

        async Task CaptureAsync(JsonObject device, string name)
        {
            // Overwrites the relayQ entry in the shared state, so each capture shows exactly the
            // device object passed in.
            state["relayQ"] = device;
            selected = "relayQ";
            UpdateComfortTheme();
            UpdateSidebar();
            Page.Margin = new Thickness(36, 24, 36, 16);
            Page.Children.Clear();
            Header("Relay Q", "", null);
            QFirmwareSection(false);
            PageScroll.ChangeView(null, 0, null, true);
            await Task.Delay(140);
            await SaveLaunchPreviewAsync(directory, name);
        }

        string Status() => ((TextBlock)PreviewElement(Page, "QFirmwareStatus")).Text;

        // The count is returned as a lambda, so callers read the total as it grows after the
        // harness is built.
        return (Check, CaptureAsync, Status, () => checks);
    }
}
