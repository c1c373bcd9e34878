/*
 * Puts the window into fixed states, checks the resulting UI and saves screenshots through
 * SaveLaunchPreviewAsync. Each check helper throws on the first failed condition, and that
 * exception ends the routine. A PASS log is written only after every check has passed. Both
 * routines refuse to run unless `preview` is set and no engine is attached. Each one restores the
 * state it changed in its `finally` block and returns to the home page.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Relay.Settings;

public partial class MainWindow
{
    // --preview-scene-bindings: each sample scene's app and website chips once the installed-app
    // lookup has finished, as scene-bindings-<scene>.png and scene-bindings-checks.log.
    async Task VerifySceneBindingsPreviewAsync(string directory)
    {
        // Throwing here sends the failure to the caller before anything is changed, so nothing
        // needs to be restored.
        if (!preview || engine is not null) throw new InvalidOperationException("Scene binding preview must be isolated.");
        // A deep copy is taken because the loop below edits the live scene list in place;
        // assigning it back in `finally` undoes that edit.
        var original = state.DeepClone().AsObject();
        var originalScene = sceneSelected;
        var checks = 0;
        try
        {
            // The sample scenes bind no website; one gives the website chip a case.
            var scenes = (JsonArray)state["scenes"]!["list"]!;
            // `First` throws if no scene has the id "email", which ends the routine before any
            // screenshot is taken.
            scenes.First(scene => Text(scene, "id") == "email")!["urls"] = new JsonArray("mail.example.invalid");
            selected = "scenes";
            foreach (var scene in scenes.ToArray())
            {
                sceneSelected = Text(scene, "id");
                // Null and empty app ids are dropped here, while URLs are kept as they are, so an
                // empty URL would still be expected as a chip label.
                var apps = (scene?["apps"] as JsonArray ?? []).Select(app => app?.GetValue<string>() ?? "").Where(app => app.Length > 0).ToArray();
                var urls = (scene?["urls"] as JsonArray ?? []).Select(url => url?.GetValue<string>() ?? "").ToArray();
                // The installed-app lookup runs on a worker thread, and only apps it reports as
                // installed are expected to appear as chips.
                var installed = await Task.Run(() => apps.Where(IsSceneAppInstalled).ToArray());
                var bindings = await WaitForSceneBindings();
                // Each chip's label is the first TextBlock inside its Border's Grid. If the chip
                // row has any other shape, a cast throws and the routine fails.
                var chips = ((StackPanel)bindings.Content).Children.OfType<Border>()
                    .Select(chip => ((Grid)chip.Child).Children.OfType<TextBlock>().FirstOrDefault()?.Text ?? "").ToList();
                // Sorting both sides means chip order does not matter but duplicates do. For
                // example, one installed app plus "mail.example.invalid" must give exactly two
                // chips.
                Check(chips.OrderBy(label => label).SequenceEqual(installed.Select(DirectoryAppName).Concat(urls).OrderBy(label => label)),
                    sceneSelected + " shows one chip per installed app and website", ref checks);
                Check(bindings.Visibility == (chips.Count > 0 ? Visibility.Visible : Visibility.Collapsed),
                    sceneSelected + " hides the chip row only when nothing is bound", ref checks);
                await SaveLaunchPreviewAsync(directory, "scene-bindings-" + sceneSelected);
            }
            // This is reached only if every scene passed, because a failing Check throws before
            // the log is written.
            File.WriteAllText(Path.Combine(directory, "scene-bindings-checks.log"), $"PASS {checks} scene binding checks\n");
        }
        finally
        {
            state = original;
            sceneSelected = originalScene;
            // The routine always returns to home, not to the page that was selected before it ran.
            selected = "home";
            Render();
        }
    }

    // --preview-diagnostics: the diagnostic export card on About while idle, running and failed,
    // light and dark, as diagnostic-*.png and diagnostic-checks.log.
    async Task VerifyDiagnosticPreviewAsync(string directory)
    {
        if (!preview || engine is not null) throw new InvalidOperationException("Diagnostic preview must be isolated.");
        var scope = new DiagnosticScope();
        // The theme is saved because each pass overwrites RequestedTheme.
        var theme = Root.RequestedTheme;
        try
        {
            foreach (var dark in new[] { false, true })
            {
                var suffix = dark ? "-dark" : "";
                Root.RequestedTheme = dark ? ElementTheme.Dark : ElementTheme.Light;
                // Resetting the flags at the start of each pass makes the dark pass begin idle,
                // even though the light pass ended in the failed state.
                diagnosticExportRunning = diagnosticExportFailed = false;
                diagnosticExportStatus = "";
                NavigateTo("about");
                await Task.Delay(100);
                DiagnosticCheck(diagnosticExportButton is { IsEnabled: false } && diagnosticExportProgress?.Visibility == Visibility.Collapsed
                    && diagnosticExportLabel?.Visibility == Visibility.Collapsed,
                    "About offers the export, disabled without an engine, with no progress or status", ref scope);
                await SaveLaunchPreviewAsync(directory, "diagnostic-idle" + suffix);

                diagnosticExportRunning = true;
                diagnosticExportStatus = L10n.T("diag.export.running");
                // This updates the controls that already exist without rebuilding the card. The
                // failed step below calls Render instead, so it checks a card that was built from
                // the flags.
                UpdateDiagnosticExportControls();
                DiagnosticCheck(diagnosticExportButton is { IsEnabled: false } && diagnosticExportProgress is { IsActive: true, Visibility: Visibility.Visible }
                    && diagnosticExportLabel?.Text == L10n.T("diag.export.running"),
                    "a running export shows its progress and status and takes no second request", ref scope);
                await SaveLaunchPreviewAsync(directory, "diagnostic-running" + suffix);

                diagnosticExportRunning = false;
                diagnosticExportFailed = true;
                diagnosticExportStatus = L10n.T("diag.export.failed");
                Render();
                await Task.Delay(100);
                DiagnosticCheck(diagnosticExportProgress?.Visibility == Visibility.Collapsed
                    && diagnosticExportLabel is { Visibility: Visibility.Visible } label && label.Text == L10n.T("diag.export.failed"),
                    "a card built after a failed export keeps the failure visible", ref scope);
                await SaveLaunchPreviewAsync(directory, "diagnostic-failed" + suffix);
            }
            // When both passes succeed, the count is 6: three checks in each of the two themes.
            File.WriteAllText(Path.Combine(directory, "diagnostic-checks.log"), $"PASS {scope.checks} diagnostic UI checks\n");
        }
        finally
        {
            diagnosticExportRunning = diagnosticExportFailed = false;
            diagnosticExportStatus = "";
            Root.RequestedTheme = theme;
            selected = "home";
            Render();
        }
    }
}
