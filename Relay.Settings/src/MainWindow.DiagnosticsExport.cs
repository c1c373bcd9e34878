/*
 * Exports a diagnostics package: the engine returns a snapshot, ZIP bytes are built on a pool
 * thread, the user picks a save path, the file is written, and the containing folder opens with it
 * selected. The fields diagnosticExportRunning, diagnosticExportFailed and diagnosticExportStatus
 * hold the state that UpdateDiagnosticExportControls shows, and it is called before the work and
 * again in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Display;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Provider;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using WinRT;
using WinRT.Interop;

namespace Relay.Settings
{
    public sealed partial class MainWindow : Window
    {
        private async Task ExportDiagnosticsAsync()
        {
            // Returning here changes no state, so a second click during an export does nothing.
            if (engine is null || closed || diagnosticExportRunning) return;
            diagnosticExportRunning = true;
            diagnosticExportFailed = false;
            diagnosticExportStatus = L10n.T("diag.collect.progress");
            UpdateDiagnosticExportControls();
            try
            {
                JsonObject snapshot = await engine.RequestAsync(new JsonObject { ["action"] = "diagnostics_snapshot" });
                byte[] zip = await Task.Run(() => BuildDiagnosticPackage(snapshot));
                // The window may have closed during the awaits, so the picker is skipped; finally
                // still clears the running flag.
                if (closed) return;
                FileSavePicker picker = new()
                {
                    SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
                    SuggestedFileName = "relay_diag_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"),
                };
                picker.FileTypeChoices.Add("ZIP", new List<string> { ".zip" });
                // A desktop WinUI picker has no owner window unless it is given this window's
                // handle before PickSaveFileAsync is called.
                nint handle = WindowNative.GetWindowHandle(this);
                InitializeWithWindow.Initialize(picker, handle);
                StorageFile? file = await picker.PickSaveFileAsync();
                // A null file means the dialog was cancelled, so the status is cleared and no
                // failure is flagged.
                if (file is null)
                {
                    diagnosticExportStatus = "";
                    return;
                }
                await Task.Run(() => SaveDiagnosticPackage(file, zip));
                diagnosticExportStatus = L10n.T("diag.export.success");
                // Reveal errors are caught here so a file already written is reported as saved,
                // not as failed.
                try
                {
                    FolderLauncherOptions launcher = new();
                    launcher.ItemsToSelect.Add(file);
                    StorageFolder parent = await file.GetParentAsync();
                    bool revealed = await Launcher.LaunchFolderAsync(parent, launcher);
                    if (!revealed) diagnosticExportStatus = L10n.T("win.settings.diag.savedNoReveal");
                }
                catch
                {
                    diagnosticExportStatus = L10n.T("win.settings.diag.savedNoReveal");
                }
            }
            catch (Exception ex)
            {
                diagnosticExportFailed = true;
                // X8 gives eight uppercase hex digits, so an HResult of -1 shows as FFFFFFFF.
                diagnosticExportStatus = L10n.F("win.settings.diag.failed", ex.HResult.ToString("X8"));
            }
            finally
            {
                diagnosticExportRunning = false;
                // finally runs on every exit, including the early returns, so the running flag is
                // always reset.
                if (!closed) UpdateDiagnosticExportControls();
            }
        }
    }
}
