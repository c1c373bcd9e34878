/*
 * Picks a firmware file and, if one is chosen, sends a start command with its path and the policy
 * value.
 */
using System.Threading.Tasks;

namespace Relay.Settings;

public partial class MainWindow : Microsoft.UI.Xaml.Window
{
private async Task InstallFirmwareAsync()
{
var policy = Text(Runtime, "policy_url", "");
var picker = new Windows.Storage.Pickers.FileOpenPicker { FileTypeFilter = { ".rlysys" } };
// Desktop WinUI pickers must get the window handle before they open.
WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
var file = await picker.PickSingleFileAsync();
// A cancelled picker returns null, so nothing is sent.
if (file is not null) await CommandAsync("q_firmware_start", ("path", System.Text.Json.Nodes.JsonValue.Create(file.Path)), ("policy_url", policy));
}
}
