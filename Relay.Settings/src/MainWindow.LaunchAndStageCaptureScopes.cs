/*
 * Holds helpers for scripted preview runs. LaunchPreviewChecks records the label of each passing
 * assertion and throws on the first failing one. It saves named captures through the owning window
 * after a short pause, and keeps detached copies of command objects so they can be counted by
 * action later. StageCaptureScope takes a PNG data URL from the stage browser, writes it into the
 * capture directory, and can check the frame's pixels.
 */
using System.IO;
using System.Text.Json.Nodes;
using Windows.Graphics.Imaging;

namespace Relay.Settings;

public partial class MainWindow
{
    private sealed class LaunchPreviewChecks
    {
        public List<string> checks = null!;
        public MainWindow owner = null!;
        public string directory = null!;
        public List<JsonObject> commands = null!;

        internal void Check(bool value, string label)
        {
            if (!value) throw new InvalidOperationException(label);
            checks.Add(label);
        }

        internal async Task SaveAsync(string name)
        {
            await Task.Delay(150);
            await owner.SaveLaunchPreviewAsync(directory, name);
        }

        internal int CountAction(string action) => commands.Count(c => Text(c, "action", "") == action);

        internal void Record(JsonObject c) => commands.Add(c.DeepClone().AsObject());
    }

	    private sealed partial class StageCaptureScope
	    {
	        public MainWindow owner = null!;
	        public string directory = null!;

	        internal async Task CapturePreviewGeometryAsync(string name, bool checkFloor)
	        {
	            // ExecuteScriptAsync returns its result JSON-encoded, so one deserialization
	            // removes the quoting. A null result becomes empty and then fails the prefix
	            // check.
	            string data = System.Text.Json.JsonSerializer.Deserialize<string>(
	                await owner.qStageBrowser!.CoreWebView2.ExecuteScriptAsync("window.relayStage.snapshot()")) ?? "";
	            if (!data.StartsWith("data:image/png;base64,", StringComparison.Ordinal))
	                throw new InvalidOperationException("Missing stage frame");
	            string path = Path.Combine(directory, name + ".png");
	            await File.WriteAllBytesAsync(path, Convert.FromBase64String(data["data:image/png;base64,".Length..]));
	            if (checkFloor)
	            {
	                using var source = File.OpenRead(path);
	                using var stream = source.AsRandomAccessStream();
	                var decoder = await BitmapDecoder.CreateAsync(stream);
	                var pixels = await decoder.GetPixelDataAsync(
	                    BitmapPixelFormat.Rgba8, BitmapAlphaMode.Straight,
	                    new BitmapTransform(), ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
	                var bytes = pixels.DetachPixelData();
	                // margin is the byte length of the bottom three pixel rows: a 100-pixel-wide
	                // frame gives 3 × 100 × 4 = 1200 bytes. The frame fails if it is shorter than
	                // two margins, has no pixel with alpha above 200, or has any pixel in those
	                // rows with alpha above 4.
	                int margin = 3 * (int)decoder.PixelWidth * 4;
	                if (bytes.Length < 2 * margin ||
	                    !Enumerable.Range(0, bytes.Length / 4).Any(i => bytes[4 * i + 3] > 200) ||
	                    Enumerable.Range(0, margin / 4).Any(i => bytes[bytes.Length - margin + 4 * i + 3] > 4))
	                    throw new InvalidOperationException("Missing device or clipped floor in " + name);
	            }
	        }
	    }
}
