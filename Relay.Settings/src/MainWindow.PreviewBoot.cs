/*
 * Drives the preview runs. It creates the output directory, runs the check chosen by the first
 * matching command-line flag, or otherwise a default suite, and then closes the window. The
 * default suite runs the launch check and, unless --preview-launch is given, several feature
 * checks followed by a loop that renders each named screen and saves it as a PNG. Each screen name
 * encodes a page and its variant, and the loop turns it into shared fields such as selected,
 * sceneSelected, peopleSelected and the update state before rendering. Any exception ends the run
 * with exit code 1 and an error log.
 */
using System.Net.WebSockets;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.IO.Pipes;
using Windows.Storage;
using Windows.Storage.Streams;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.UI;
using WinRT;
using WebViewControl = Microsoft.UI.Xaml.Controls.WebView2;
using WebViewVisibility = Microsoft.UI.Xaml.Visibility;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    /// <summary>
    /// The method is async void, so nothing awaits it. The catch and finally blocks here are the
    /// only places its failures are handled.
    /// </summary>
    private async void Boot(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
            // Flags are tested in this order, so when several are given only the first one listed
            // runs.
            if (Environment.GetCommandLineArgs().Contains("--preview-logo-placement"))
            {
                await VerifyLogoPlacementPreviewAsync(directory);
            }
            else if (Environment.GetCommandLineArgs().Contains("--preview-core-pairing-recovery"))
            {
                await VerifyCorePairingRecoveryPreviewAsync(directory);
            }
            else if (Environment.GetCommandLineArgs().Contains("--preview-stand-pairing"))
            {
                await VerifyStandPairingPreviewAsync(directory);
            }
            else if (Environment.GetCommandLineArgs().Contains("--preview-firmware"))
            {
                await VerifyQFirmwarePreviewAsync(directory);
            }
            else if (Environment.GetCommandLineArgs().Contains("--preview-sheets"))
            {
                await VerifySheetPreviewAsync(directory);
            }
            else if (Environment.GetCommandLineArgs().Contains("--preview-scene-bindings"))
            {
                await VerifySceneBindingsPreviewAsync(directory);
            }
            else if (Environment.GetCommandLineArgs().Contains("--preview-account"))
            {
                await ExportAccountPreviewAsync(directory);
            }
            else if (Environment.GetCommandLineArgs().Contains("--preview-home"))
            {
                await ExportHomePreviewAsync(directory);
            }
            else if (Environment.GetCommandLineArgs().Contains("--preview-portrait"))
            {
                // The portrait flag runs the home share check before the portrait check, the same
                // pair that ends the default suite's checks.
                await VerifyHomeSharePreviewAsync(directory);
                await VerifyPortraitPreviewAsync(directory);
            }
            else if (Environment.GetCommandLineArgs().Contains("--preview-memory-scene-language"))
            {
                await VerifyMemorySceneLanguagePreviewAsync(directory);
            }
            else if (Environment.GetCommandLineArgs().Contains("--preview-diagnostics"))
            {
                await VerifyDiagnosticPreviewAsync(directory);
            }
            else if (Environment.GetCommandLineArgs().Contains("--preview-category-sync"))
            {
                await VerifyCategorySyncPreviewAsync(directory);
            }
            else if (Environment.GetCommandLineArgs().Contains("--preview-history"))
            {
                await ExportHistoryPreviewAsync(directory);
            }
            else if (Environment.GetCommandLineArgs().Contains("--preview-onboarding-completion"))
            {
                await VerifyOnboardingCompletionPreviewAsync(directory);
            }
            else if (Environment.GetCommandLineArgs().Contains("--preview-hotkeys"))
            {
                await VerifyHotkeyPreviewAsync(directory);
            }
            else if (Environment.GetCommandLineArgs().Contains("--preview-onboarding-story"))
            {
                await VerifyOnboardingStoryPreviewAsync(directory);
            }
            else if (Environment.GetCommandLineArgs().Contains("--preview-controls"))
            {
                await VerifyControlStatesAsync(directory);
            }
            else if (Environment.GetCommandLineArgs().Contains("--preview-scrollbars"))
            {
                await VerifyScrollBarPreviewAsync(directory);
            }
            else
            {
                await VerifyLaunchPreviewAsync(directory);
                if (!Environment.GetCommandLineArgs().Contains("--preview-launch"))
                {
                    await VerifyFeaturePreviewAsync(directory);
                    await VerifyInteractionPreviewAsync(directory);
                    await VerifySheetPreviewAsync(directory);
                    await VerifyHomeSharePreviewAsync(directory);
                    await VerifyPortraitPreviewAsync(directory);

                    // Captured before the loop so that every shot except the app-logo ones renders
                    // with the scene that was selected on entry.
                    var defaultScene = sceneSelected;
                    foreach (var shot in new[] { "home", "home-dark", "home-narrow", "home-history", "home-library", "home-detail", "general", "memory", "people", "people-observed", "scenes", "scenes-app-logos", "scenes-app-logos-dark", "account", "about", "about-ready", "about-downloading", "general-dark", "people-dark", "scenes-dark", "general-narrow", "people-narrow", "scenes-narrow", "home-narrow-bottom", "people-narrow-bottom", "scenes-narrow-bottom", "account-dark", "about-dark", "memory-dark" })
                    {
                        // Strips the variant suffixes to get the page: people-narrow-bottom gives
                        // people and home-library gives home. Shots starting with scenes-app-logos
                        // are mapped to scenes directly.
                        selected = shot.StartsWith("scenes-app-logos") ? "scenes" : shot.Replace("-dark", "").Replace("-narrow", "").Replace("-ready", "").Replace("-downloading", "").Replace("-bottom", "").Replace("-library", "").Replace("-detail", "").Replace("-history", "").Replace("-observed", "");
                        sceneSelected = shot.StartsWith("scenes-app-logos") ? "code" : defaultScene;
                        // The observed shot shows the observed:sam entry, and every other people
                        // shot shows jordan.
                        if (selected == "people")
                            peopleSelected = shot.EndsWith("-observed") ? "observed:sam" : "jordan";
                        // Cleared on each pass so that an expansion made for the history shot does
                        // not carry into later shots. The history shot expands its first row, if
                        // there is one.
                        historyExpanded.Clear();
                        historySearch = shot.EndsWith("-history");
                        if (historySearch && HistoryRows().FirstOrDefault() is { } row)
                            historyExpanded.Add(Text(row, "id"));
                        // The about-ready shot gets a ready update with a version and notes. The
                        // about-downloading shot gets the downloading phase, and every other shot
                        // the idle phase, both with progress 42.
                        state["update"] = shot == "about-ready"
                            ? new JsonObject { ["phase"] = "ready", ["version"] = "0.2.2", ["notes"] = "优化语音输入体验。更新将在重启后生效。" }
                            : new JsonObject { ["phase"] = shot == "about-downloading" ? "downloading" : "idle", ["progress"] = 42 };
                        // Client size is in physical pixels, hence the scale. At 1.25 a narrow
                        // shot is 900 by 900 and a wide one 1250 by 900.
                        AppWindow.ResizeClient(new SizeInt32((int)((shot.Contains("-narrow") ? 720 : 1000) * Root.XamlRoot.RasterizationScale),
                            (int)(720 * Root.XamlRoot.RasterizationScale)));
                        Root.RequestedTheme = shot.Contains("-dark") ? ElementTheme.Dark : ElementTheme.Light;
                        Render();
                        // After the normal render, these shots replace the page contents with a
                        // body built directly from the home JSON, so the library, detail or
                        // history view is what gets captured.
                        if (shot.EndsWith("-library") || shot.EndsWith("-detail") || shot.EndsWith("-history"))
                        {
                            var home = state["home"];
                            var current = home;
                            string T(string key, string fallback = "") => Text(current, key, fallback);
                            Page.Children.Clear();
                            if (shot.EndsWith("-history"))
                            {
                                HistoryCard(T);
                                // Forces the demo row's action group fully opaque and clickable so
                                // that the capture shows it.
                                if (PreviewElement(Page, "HistoryActions_demo14") is Grid group)
                                {
                                    group.Opacity = 1;
                                    group.IsHitTestVisible = true;
                                }
                            }
                            else
                                Page.Children.Add(shot.EndsWith("-library") ? LibraryBody(home, T, _ => { }) : DetailBody((home?["plays"] as JsonArray)?[1], T));
                        }
                        // The waits give layout time before and after the scroll. Bottom shots
                        // jump to the end without animation, and the rest jump to the top.
                        await Task.Delay(400);
                        PageScroll.ChangeView(null, shot.EndsWith("-bottom") ? PageScroll.ScrollableHeight : 0, null, true);
                        await Task.Delay(200);
                        var bitmap = new RenderTargetBitmap();
                        await bitmap.RenderAsync(Root);
                        var pixels = await bitmap.GetPixelsAsync();
                        var path = Path.GetFullPath(Path.Combine(directory, shot + ".png"));
                        // Writing an empty file first gives GetFileFromPathAsync an existing file
                        // to open and drops any older image, since opening for read-write does not
                        // truncate.
                        File.WriteAllBytes(path, []);
                        var file = await StorageFile.GetFileFromPathAsync(path);
                        using var stream = await file.OpenAsync(FileAccessMode.ReadWrite);
                        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
                        // RenderTargetBitmap pixels are premultiplied BGRA8, and they are encoded
                        // at 96 DPI whatever the display scale.
                        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                            (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, pixels.ToArray());
                        await encoder.FlushAsync();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The nonzero exit code and preview-error.log are how a failure is reported, since the
            // window is closed either way.
            Environment.ExitCode = 1;
            File.WriteAllText(Path.Combine(directory, "preview-error.log"), ex.ToString());
        }
        finally
        {
            Close();
        }
    }
}
