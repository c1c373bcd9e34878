/*
 * Exports the device's offline log. The native layer first prepares an archive for the reported
 * file. Then the file name goes to the upload command, or the archive is saved as a ZIP through a
 * save picker. The preparingDeviceLog flag allows one export at a time, and clearing lastPageData
 * before each Render rebuilds the page to show progress and the feedback text.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using WinRT.Interop;

namespace Relay.Settings;

public sealed partial class MainWindow : Window
{
    private async Task QDeliverDeviceLog(JsonNode? log, string address, bool upload = false)
    {
        // A call made while another export is running is ignored.
        if (preparingDeviceLog)
            return;
        preparingDeviceLog = true;
        deviceLogFeedback = "";
        var raw = Text(log, "file");
        deviceLogFeedbackFile = raw;
        lastPageData = "";
        Render();
        try
        {
            var p = await Task.Run(() =>
                NativeQ.Call("{\"op\":\"q_ble_offline_export\",\"file\":" +
                             JsonSerializer.Serialize(raw) + "}"));
            // The native export runs off the UI thread. Its result is dropped if the window closed
            // or the paired address or offline log file changed meanwhile, since it would then
            // belong to another device or log.
            if (closed || address != Text(QBle, "paired_address") ||
                raw != Text(QBle?["offline_log"], "file"))
                return;
            if (upload)
            {
                await CommandAsync("q_offline_log_upload", null,
                                   JsonValue.Create(raw), address);
            }
            else
            {
                var picker = new Windows.Storage.Pickers.FileSavePicker {
                    SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.Downloads,
                    SuggestedFileName = "relay-q-device-log-" +
                                        DateTime.Now.ToString("yyyyMMdd-HHmmss")
                };
                picker.FileTypeChoices.Add("ZIP",
                    new System.Collections.Generic.List<string> { ".zip" });
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
                var file = await picker.PickSaveFileAsync();
                // The same check repeats after the picker, which can stay open for any length of
                // time.
                if (file is null || closed || raw != Text(QBle?["offline_log"], "file"))
                    return;
                using var input = File.OpenRead(p);
                // Writes through a transacted stream, truncated first, so the target file is
                // replaced only when CommitAsync runs.
                using var txn = await file.OpenTransactedWriteAsync();
                using var output = txn.Stream.AsStreamForWrite();
                output.SetLength(0);
                await input.CopyToAsync(output);
                await output.FlushAsync();
                await txn.CommitAsync();
                deviceLogFeedback = QT("win.q.offlineLog.saved");
            }
        }
        catch (Exception)
        {
            // Any failure, whether in the native export, the upload or the write, shows the same
            // archive error text.
            deviceLogFeedback = QT("win.q.offlineLog.archiveError");
        }
        finally
        {
            preparingDeviceLog = false;
            if (!closed)
            {
                // Cleared again as at the start, so this Render rebuilds the page with the final
                // feedback and the busy flag off.
                lastPageData = "";
                Render();
            }
        }
    }
}
