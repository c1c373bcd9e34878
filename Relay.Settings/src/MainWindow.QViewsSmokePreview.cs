/*
 * Runs a scripted smoke test of the Relay Q views, which must be an isolated preview with no
 * engine. It fills the state and Config with sample data and steps through the pairing, talk,
 * home, send and developer views. Between steps it waits and asserts, throwing
 * InvalidOperationException at the first broken rule. It writes PNG captures, a JSON file of the
 * stage's bounds and a summary text file into the given directory. The steps share one renderer,
 * whose identity and readiness are checked across navigation.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Diagnostics;
using Windows.Graphics;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using Microsoft.UI.Xaml.Shapes;
using System.IO.Pipes;
using WinRT.Interop;
using Path = System.IO.Path;

namespace Relay.Settings;

public partial class MainWindow
{
    async Task SmokeQViewsAsync(string directory)
    {
        // The sample account and config below would change live settings, so a running engine is
        // refused.
        if (!preview || engine != null)
            throw new InvalidOperationException("Isolated preview required");
        L10n.SetLanguage("zh-Hans");
        state["account"] = new JsonObject
        {
            ["id"] = "q-preview",
            ["logged_in"] = true,
            ["internal"] = true
        };
        Config["onboarded"] = true;
        Config["lab_relay_q"] = true;
        Config["lab_relay_q_dev"] = true;
        Config["q_double_click_send"] = true;
        var relayQ = new JsonObject { ["entry_visible"] = true, ["link"] = "off", ["scanning"] = true };
        state["relayQ"] = relayQ;
        selected = "relayQ";
        qView = QView.Pair;
        Render();
        await Task.Delay(150);
        // The pairing artwork must not take input, and this view must not open a stage renderer.
        if (PreviewElement(Page, "QPairingIllustration") is not Grid pairingIllustration ||
            pairingIllustration.IsHitTestVisible || qStageBrowser != null)
            throw new InvalidOperationException(
                "Pairing artwork must leave input with the page");
        await SaveLaunchPreviewAsync(directory, "pairing");
        relayQ["paired_address"] = "112233445566";
        relayQ["link"] = "connected";
        relayQ["readiness"] = "ready";
        var practiceLoad = Stopwatch.StartNew();
        qView = QView.Talk;
        Render();
        // The test polls every 25 ms for up to 15 s, waiting for the stage to report ready.
        while (!qStageReady && practiceLoad.Elapsed < TimeSpan.FromSeconds(15))
            await Task.Delay(25);
        if (!qStageReady)
            throw new InvalidOperationException("Packaged stage did not render its first frame");
        // The time from entering the talk view to stage readiness is recorded for the summary.
        var firstInteractiveFrame = practiceLoad.ElapsedMilliseconds;
        // Checks the four fallback posters, one for each combination of upright or standing and
        // light or dark.
        foreach (var pose in new[] { "upright", "standing" })
        foreach (var appearance in new[] { "light", "dark" })
            if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "Assets", "RelayQ",
                pose + "-" + appearance + ".png")))
                throw new InvalidOperationException("Missing fallback poster: " + pose + "-" + appearance);
        // The home view's resident card must set the standing pose.
        ShowQView(QView.Home);
        if (qStagePose != "standing")
            throw new InvalidOperationException("Resident card must use its landing pose");
        // The two delays give captures at different times after landing.
        await Task.Delay(700);
        await SaveQStagePreview(directory, "resident-landing", false);
        await Task.Delay(2050);
        await SaveQStagePreview(directory, "resident-standing", true);
        // Power is cleared before the capture, so the charging image differs from the idle one
        // only by the state set below.
        ResidentPowerOff();
        relayQ["has_status"] = true;
        relayQ["physical_grip_attached"] = true;
        relayQ["battery"] = 82;
        // Flags 1 | 4 give 5.
        relayQ["grip_power_flags"] = 1 | 4;
        relayQ["accessories"] = new JsonArray(new JsonObject
        {
            ["remote_type"] = 1, ["bound"] = true, ["connected"] = true, ["battery"] = 60
        });
        Render();
        // Rendering must derive exactly this power value from the sample status set above.
        if (qStagePower != new QPower(true, true, false, false, true, false))
            throw new InvalidOperationException("USB power must reach the resident 3D stage");
        await Task.Delay(750);
        await SaveQStagePreview(directory, "resident-charging", false);
        // A byte-for-byte match of the PNGs means charging changed nothing on screen, which fails
        // the test.
        if (File.ReadAllBytes(Path.Combine(directory, "resident-standing.png"))
                .SequenceEqual(File.ReadAllBytes(Path.Combine(directory, "resident-charging.png"))))
            throw new InvalidOperationException("Charging produced the same stage pixels as idle");
        relayQ["grip_power_flags"] = 0;
        Render();
        // The stage's bounds, relative to Root, are saved with the rasterization scale so its
        // pixel area can be located in the captures.
        var stageBounds = qStageHost.TransformToVisual(Root).TransformBounds(
            new Windows.Foundation.Rect(0, 0, qStageHost.ActualWidth, qStageHost.ActualHeight));
        File.WriteAllText(Path.Combine(directory, "resident-bounds.json"),
            JsonSerializer.Serialize(new
            {
                x = stageBounds.X,
                y = stageBounds.Y,
                width = stageBounds.Width,
                height = stageBounds.Height,
                scale = Root.XamlRoot.RasterizationScale
            }));
        await SaveLaunchPreviewAsync(directory, "resident");
        var originalSize = AppWindow.Size;
        // A 650×900 window in dark theme exercises the compact layout.
        AppWindow.Resize(new SizeInt32(650, 900));
        Root.RequestedTheme = ElementTheme.Dark;
        await Task.Delay(200);
        Render();
        await Task.Delay(700);
        // A synthetic wheel event with deltaY −1200 is sent to the page's first canvas.
        await qStageBrowser!.CoreWebView2.ExecuteScriptAsync(
            "document.querySelector('canvas').dispatchEvent(new WheelEvent('wheel',{deltaY:-1200}))");
        await Task.Delay(150);
        await SaveQStagePreview(directory, "resident-dark-compact-zoom", true);
        ResidentPowerOff();
        // The page's relayStage handler receives a drag of 12% of the width by 8% of the height,
        // which turns the model before the capture.
        await qStageBrowser.CoreWebView2.ExecuteScriptAsync(
            @"(() => { const stage = window.webkit.messageHandlers.relayStage;
    stage.postMessage({type:'begin', point:[0,0]});
    stage.postMessage({type:'drag', point:[innerWidth*.12,innerHeight*.08], size:[innerWidth,innerHeight]});
    stage.postMessage({type:'end'});
})()");
        await Task.Delay(150);
        await SaveQStagePreview(directory, "resident-dark-compact-turned", true);
        Root.RequestedTheme = ElementTheme.Light;
        AppWindow.Resize(originalSize);
        await Task.Delay(150);
        Render();
        await Task.Delay(250);
        // The renderer is kept so it can be compared by reference after leaving and returning to
        // the page.
        var browserBeforeSettings = qStageBrowser;
        NavigateTo("general");
        await Task.Delay(60);
        NavigateTo("relayQ");
        // Leaving the device card is a visibility handoff, not a renderer
        // rebuild.
        await Task.Yield();
        if (!qStageReady || qStageBrowser == null || qStageBrowser != browserBeforeSettings)
            throw new InvalidOperationException("Returning to the device card recreated the renderer");
        // The guide moves to the send step, and the stage must stay ready.
        qView = QView.Send;
        qPracticeText = "明天上午十点开会。";
        Render();
        await Task.Delay(160);
        if (!qStageReady)
            throw new InvalidOperationException("Model was recreated between guide steps");
        // The renderer is closed so the practice capture shows the native view alone.
        CloseQStage();
        await Task.Delay(80);
        await SaveLaunchPreviewAsync(directory, "practice");
        qView = QView.Developer;
        qDevTab = QDevTab.Diagnostics;
        Render();
        // The diagnostics tab must not build the sessions list while it is hidden.
        if (PreviewElement(Page, "QSessionsScroll") != null)
            throw new InvalidOperationException("Hidden diagnostics were built");
        await Task.Delay(160);
        await SaveLaunchPreviewAsync(directory, "developer");
        // The summary file holds the measured time to the first interactive frame.
        File.WriteAllText(Path.Combine(directory, "smoke.txt"),
            $"Pair, practice and developer views rendered. Practice entry to first interactive frame: {firstInteractiveFrame} ms.");
    }
}
