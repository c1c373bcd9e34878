using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Threading.Tasks;

namespace Relay.Settings;

public sealed partial class MainWindow
{
    // One-transaction diagnostics: the snapshot is taken and the ZIP built BEFORE the save picker, so the ZIP is one truthful cut.
    private async Task ExportDiagnosticsAsync()
    {
        if (engine is null || closed || diagnosticExportRunning) return;
        diagnosticExportRunning = true;
        diagnosticExportFailed = false;
        diagnosticExportStatus = L10n.T("diag.collect.progress");
        UpdateDiagnosticExportControls();
        try
        {
            var snapshot = await engine.RequestAsync(new System.Text.Json.Nodes.JsonObject { ["action"] = "diagnostics_snapshot" });
            var zip = await System.Threading.Tasks.Task.Run(() => ExportDiagnosticPackage(snapshot));
            if (closed) return;
            var picker = new Windows.Storage.Pickers.FileSavePicker { SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.Downloads };
            picker.SuggestedFileName = "relay_diag_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            picker.FileTypeChoices.Add("ZIP", new System.Collections.Generic.List<string> { ".zip" });
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
            var file = await picker.PickSaveFileAsync();
            if (file == null) { diagnosticExportStatus = ""; return; }
            await System.Threading.Tasks.Task.Run(() => RelayAtomicFileWriter.WriteAllBytes(file.Path, zip));
            diagnosticExportStatus = L10n.T("diag.export.success");
            // Reveal the file in its folder (Explorer select, the macOS NSWorkspace.activateFileViewerSelecting
            // equivalent). The file write already succeeded, so a refused Launcher leaves
            // the file in place: saved-but-not-revealed (win.settings.diag.savedNoReveal), never a "not executed" error.
            try
            {
                var opts = new Windows.System.FolderLauncherOptions();
                opts.ItemsToSelect.Add(file);
                var folder = await file.GetParentAsync();
                if (!await Windows.System.Launcher.LaunchFolderAsync(folder, opts)) diagnosticExportStatus = L10n.T("win.settings.diag.savedNoReveal");
            }
            catch { diagnosticExportStatus = L10n.T("win.settings.diag.savedNoReveal"); }
        }
        catch (Exception ex)
        {
            // Pivot failure to the humanized Error Library; the message carries the HRESULT for support.
            diagnosticExportFailed = true;
            diagnosticExportStatus = L10n.F("win.settings.diag.failed", ex.HResult.ToString("X8"));
        }
        finally
        {
            diagnosticExportRunning = false;
            if (!closed) UpdateDiagnosticExportControls();
        }
    }
}
