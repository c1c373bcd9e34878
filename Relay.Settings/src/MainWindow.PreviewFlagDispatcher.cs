/*
 * Captures screenshots of the settings window into a folder, driven by command-line flags. Each
 * recognised flag runs one preview routine and stops; with none of them, the launch checks,
 * feature, interaction, sheet, share and portrait routines run first, then a fixed list of page
 * variants is captured. For each variant name the loop sets the selection, history, update, size
 * and theme fields, calls Render, waits for layout, then renders Root to a bitmap and writes it as
 * a PNG. Any exception sets exit code 1 and writes preview-error.log to the same folder, and the
 * window closes in every case.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Timers;
using System.Runtime.CompilerServices;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Media.Core;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.UI.ViewManagement;
using Microsoft.Web.WebView2.Core;
using System.Runtime.InteropServices.WindowsRuntime;
using Path = System.IO.Path;

namespace Relay.Settings;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Reads Root.XamlRoot for the rasterization scale, so Root must already be in the live visual
    /// tree when this runs.
    /// </summary>
    private async Task RunPreviewFlagsAsync(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
            // Each flag is matched as a whole argument, so "--preview-relay-q-smoke" never
            // triggers "--preview-relay-q"; when several flags are given, only the first in this
            // order runs.
            if (Environment.GetCommandLineArgs().Contains("--preview-logo-placement")) { await VerifyLogoPlacementPreviewAsync(directory); return; }
            if (Environment.GetCommandLineArgs().Contains("--preview-core-pairing-recovery")) { await VerifyCorePairingRecoveryPreviewAsync(directory); return; }
            if (Environment.GetCommandLineArgs().Contains("--preview-stand-pairing")) { await VerifyStandPairingPreviewAsync(directory); return; }
            if (Environment.GetCommandLineArgs().Contains("--preview-relay-q-smoke")) { await SmokeQViewsAsync(directory); return; }
            if (Environment.GetCommandLineArgs().Contains("--preview-relay-q")) { await VerifyQParityAsync(directory); return; }
            if (Environment.GetCommandLineArgs().Contains("--preview-firmware")) { await VerifyQFirmwarePreviewAsync(directory); return; }
            if (Environment.GetCommandLineArgs().Contains("--preview-bundled-logos")) { await VerifyBundledLogoPreviewAsync(directory); return; }
            if (Environment.GetCommandLineArgs().Contains("--preview-scene-logos")) { await VerifySceneLogoPreviewAsync(directory); return; }
            if (Environment.GetCommandLineArgs().Contains("--preview-scene-app-picker")) { await VerifySceneAppPickerPreviewAsync(directory); return; }
            if (Environment.GetCommandLineArgs().Contains("--preview-sheets")) { await VerifySheetPreviewAsync(directory); return; }
            if (Environment.GetCommandLineArgs().Contains("--preview-scene-bindings")) { await VerifySceneBindingsPreviewAsync(directory); return; }
            if (Environment.GetCommandLineArgs().Contains("--preview-account")) { await PreviewAccountAsync(directory); return; }
            if (Environment.GetCommandLineArgs().Contains("--preview-home")) { await ExportHomePreviewAsync(directory); return; }
            // This flag captures two sets: the home share preview first, then the portrait
            // preview.
            if (Environment.GetCommandLineArgs().Contains("--preview-portrait"))
            {
                await VerifyHomeSharePreviewAsync(directory);
                await VerifyPortraitPreviewAsync(directory);
                return;
            }
            if (Environment.GetCommandLineArgs().Contains("--preview-memory-scene-language")) { await VerifyMemorySceneLanguagePreviewAsync(directory); return; }
            if (Environment.GetCommandLineArgs().Contains("--preview-diagnostics")) { await VerifyDiagnosticPreviewAsync(directory); return; }
            if (Environment.GetCommandLineArgs().Contains("--preview-category-sync")) { await RunCategorySyncInteractionChecksAsync(directory); return; }
            if (Environment.GetCommandLineArgs().Contains("--preview-history")) { await PreviewHistoryPageAsync(directory); return; }
            if (Environment.GetCommandLineArgs().Contains("--preview-onboarding-completion")) { await VerifyOnboardingCompletionPreviewAsync(directory); return; }
            if (Environment.GetCommandLineArgs().Contains("--preview-hotkeys")) { await VerifyHotkeyPreviewAsync(directory); return; }
            if (Environment.GetCommandLineArgs().Contains("--preview-onboarding-story")) { await VerifyOnboardingStoryPreviewAsync(directory); return; }
            if (Environment.GetCommandLineArgs().Contains("--preview-controls")) { await VerifyControlStatesAsync(directory); return; }
            if (Environment.GetCommandLineArgs().Contains("--preview-scrollbars")) { await VerifyScrollBarPreviewAsync(directory); return; }
            // The default path always runs the launch preview first; "--preview-launch" stops
            // right after it.
            await VerifyLaunchPreviewAsync(directory);
            if (Environment.GetCommandLineArgs().Contains("--preview-launch")) return;
            await VerifyFeaturePreviewAsync(directory);
            await VerifyInteractionPreviewAsync(directory);
            await VerifySheetPreviewAsync(directory);
            await VerifyHomeSharePreviewAsync(directory);
            await VerifyPortraitPreviewAsync(directory);
            // Each name is a page plus suffixes that pick theme, width, scroll position or a
            // sub-view, and it also becomes the PNG file name.
            string[] names = ["home", "home-dark", "home-narrow", "home-history", "home-library", "home-detail", "general", "memory", "people", "people-observed", "scenes", "scenes-app-logos", "scenes-app-logos-dark", "account", "about", "about-ready", "about-downloading", "general-dark", "people-dark", "scenes-dark", "general-narrow", "people-narrow", "scenes-narrow", "home-narrow-bottom", "people-narrow-bottom", "scenes-narrow-bottom", "account-dark", "about-dark", "memory-dark"];
            var defaultScene = sceneSelected;
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                // Strips every suffix to get the page, e.g. "people-narrow-bottom" becomes
                // "people". The app-logo names map straight to "scenes", since stripping would
                // leave "scenes-app-logos".
                selected = name.StartsWith("scenes-app-logos") ? "scenes" :
                    name.Replace("-dark", "").Replace("-narrow", "").Replace("-ready", "").Replace("-downloading", "").Replace("-bottom", "").Replace("-library", "").Replace("-detail", "").Replace("-history", "").Replace("-observed", "");
                // The app-logo variants select the "code" scene; every other name gets the scene
                // that was selected before the captures began.
                sceneSelected = name.StartsWith("scenes-app-logos") ? "code" : defaultScene;
                // The "-observed" variant selects the "observed:lin" entry, and every other people
                // variant selects "daniel".
                if (selected == "people") peopleSelected = name.EndsWith("-observed") ? "observed:lin" : "daniel";
                // Clearing first stops an expanded history row from one variant appearing in the
                // next; the history variant then expands only the first row, if any exist.
                historyExpanded.Clear();
                historySearch = name.EndsWith("-history");
                if (historySearch)
                {
                    var first = HistoryRows().FirstOrDefault();
                    if (first != null) historyExpanded.Add(Text(first, "id"));
                }
                // "about-ready" gets a ready phase with a version and notes. Every other name gets
                // "idle" or "downloading" with progress 42.
                state["update"] = name == "about-ready" ? new JsonObject { ["phase"]="ready", ["version"]="0.2.2", ["notes"]="优化语音输入体验。更新将在重启后生效。" } : new JsonObject { ["phase"]=name=="about-downloading" ? "downloading" : "idle", ["progress"]=42 };
                // ResizeClient takes physical pixels, so logical sizes are scaled: at scale 1.5 a
                // narrow variant becomes 1080 by 1080.
                AppWindow.ResizeClient(new SizeInt32((int)((name.Contains("-narrow") ? 720 : 1000) * Root.XamlRoot.RasterizationScale), (int)(720 * Root.XamlRoot.RasterizationScale)));
                Root.RequestedTheme = name.Contains("-dark") ? ElementTheme.Dark : ElementTheme.Light;
                Render();
                // After the normal render, these variants replace the page contents with one
                // sub-view built from the current home state.
                if (name.EndsWith("-library") || name.EndsWith("-detail") || name.EndsWith("-history"))
                {
                    var home = state["home"];
                    Page.Children.Clear();
                    if (name.EndsWith("-history"))
                    {
                        HistoryCard(HomeLabel);
                        // The history actions are shown and made clickable only when the named
                        // element is found and is a Grid.
                        if (PreviewElement(Page, "HistoryActions_demo14") is Grid actions) { actions.Opacity=1; actions.IsHitTestVisible=true; }
                    }
                    else Page.Children.Add(name.EndsWith("-library") ? LibraryBody(home, HomeLabel, _ => { }) : DetailBody(((JsonArray)home?["plays"])?[1], HomeLabel));
                }
                // Waits for layout to settle before scrolling. ScrollableHeight is only right
                // after layout has finished.
                await Task.Delay(400);
                // Jumps without animation, to the bottom for "-bottom" names and to the top
                // otherwise. The next delay lets the new position render.
                PageScroll.ChangeView(null, name.EndsWith("-bottom") ? PageScroll.ScrollableHeight : 0, null, true);
                await Task.Delay(200);
                var bitmap = new RenderTargetBitmap();
                // Renders Root rather than the page so the window chrome drawn inside Root is
                // captured too, at physical pixel size.
                await bitmap.RenderAsync(Root);
                var pixels = await bitmap.GetPixelsAsync();
                var path = Path.GetFullPath(Path.Combine(directory, name + ".png"));
                // Creates the file or empties it, so GetFileFromPathAsync can find it. Opening for
                // read-write does not truncate, so without this a smaller PNG would leave old
                // bytes at the end.
                File.WriteAllBytes(path, []);
                using (var stream = await (await StorageFile.GetFileFromPathAsync(path)).OpenAsync(FileAccessMode.ReadWrite))
                {
                    var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
                    // RenderTargetBitmap pixels are premultiplied BGRA8, so the encoder is told
                    // that format along with the bitmap's own pixel dimensions.
                    encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, pixels.ToArray());
                    await encoder.FlushAsync();
                }
            }
        }
        catch (Exception error)
        {
            // A failure stops the remaining captures, and files already written stay in the
            // folder.
            Environment.ExitCode = 1;
            File.WriteAllText(Path.Combine(directory, "preview-error.log"), error.ToString());
        }
        finally
        {
            // Runs after success or failure, so the tool always closes the window.
            Close();
        }
    }
}
