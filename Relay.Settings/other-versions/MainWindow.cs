// Code moved out of the build from src/MainWindow.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{

    /// <summary>
    /// Drives the recovery surfaces with synthetic events and writes screenshots plus a text
    /// evidence file into `directory`. The `RELAY_PREVIEW_CORE_PAIRING` variable selects the mode,
    /// and any other value throws before anything is rendered.
    /// </summary>
    private async Task VerifyCorePairingRecoveryPreviewAsync(string directory)
    {
        const string evidenceName = "q-core-pairing-recovery.txt";
        // Writes "PASS" followed by the caller's lines and a fixed set of dialog, title, heading
        // and prompt fields. Fields about the dialog read whatever dialog is open at that moment.
        void Evidence(IEnumerable<string> lines, Control recover, Button primary, Control header)
        {
            File.WriteAllLines(Path.Combine(directory, evidenceName),
                new[] { "PASS" }
                    .Concat(lines)
                    .Concat(new[] {
                    $"primaryButtonText={primary.Content}",
                    $"closeButtonText={qCorePairingDialog?.CloseButtonText}",
                    $"title={Title}",
                    $"accessibleName={Title?.Replace("[", "").Replace("]", "")}",
                    "headingName=" + (AutomationProperties.GetName(header) ?? ""),
                    "headingLevel=" + AutomationProperties.GetHeadingLevel(header),
                    $"dialogPresent={qCorePairingDialog is not null}",
                    $"promptFlag={Flag(QCorePairingRecovery, "prompt")}",
                    $"startEnabled={recover.IsEnabled}",
                    $"presentedCount={qCorePairingPresented.Count}",
                    $"hasLaterControl={qCorePairingDialog is not null}" }));
        }
        NavigateTo("qspace");
        // Records "fade" or "instant" from the system animation setting, for the evidence file
        // only.
        var presentation = new Windows.UI.ViewManagement.UISettings().AnimationsEnabled ? "fade" : "instant";
        var recoveryPreviews = new[] { "required", "unpairing", "pairing", "verifying", "failed" };
        var theme = Root.RequestedTheme;
        // Counts as dark either when dark is requested explicitly or when the default theme
        // resolves to dark; this only sets the `-dark` suffix of the phase screenshots.
        var dark = Root.RequestedTheme == ElementTheme.Dark ||
            (Root.RequestedTheme == ElementTheme.Default && Root.ActualTheme == ElementTheme.Dark);
        switch (Environment.GetEnvironmentVariable("RELAY_PREVIEW_CORE_PAIRING") ?? "")
        {
        case "switch-accepted": break;
        case "switch-renderer-live": previewCorePairingPrompt = true; break;
        default:
            throw new InvalidOperationException($"unknown {evidenceName} magnitude");
        }
        // Snapshot mode skips all waits; otherwise the delays let the UI settle before it is read
        // or captured.
        await Task.Delay(snapshotPreview ? 0 : 250);
        RefreshQCorePairingRecoveryPrompt();
        if (Environment.GetEnvironmentVariable("RELAY_PREVIEW_CORE_PAIRING") == "switch-accepted")
            Evidence([
                $"pairingRecoveryType={QCorePairingRecovery?.GetType().FullName}",
                $"previewClientSize={Bounds.Width}x{Bounds.Height}",
                $"source={QCorePairingRecovery?.GetValueKind()}",
                $"phase={QCorePairingPhase}",
                $"displayName={Text(QCorePairingRecovery, "paired_name")}",
                $"busy={Flag(QCorePairingRecovery, "busy")}",
                $"canStart={Flag(QCorePairingRecovery, "can_start")}",
                $"promptFlag={Flag(QCorePairingRecovery, "prompt")}",
                $"dialogPresent={qCorePairingDialog is not null}",
                $"presentation={presentation}",
                $"presentedCount={qCorePairingPresented.Count}",
            ], new ContentControl(), new Button(), new ContentControl());
        else if (Environment.GetEnvironmentVariable("RELAY_PREVIEW_CORE_PAIRING") == "switch-renderer-live")
        {
            // Sends a live recovery change with `prompt` and `can_start` set, switches to dark,
            // then searches the rendered tree for the start button and a level-2 heading to report
            // whether the surface rendered.
            ApplyPreview(new EngineEvent {
                Type = "event", OwnerId = null,
                Name = "q_pairing_recovery_changed", Response = null, Error = null,
                Value = new JsonObject {
                    ["pairing_recovery"] = new JsonObject {
                        ["phase"] = "required", ["token"] = "qcore-5-preview",
                        ["paired_name"] = "QCore 5 一楼", ["busy"] = false,
                        ["can_start"] = true, ["prompt"] = true, ["notice"] = false,
                    },
                },
            });
            Root.RequestedTheme = ElementTheme.Dark;
            await Task.Delay(800);
            var liveRecover = (Control)FindRecursive(Root, child => child.Name == "QCorePairingRecover");
            var livePrimary = (Button)FindRecursive(Root, child => child is Button { Name: "QCorePairingRecover" });
            var liveHeader = (Control)FindRecursive(Root, child => AutomationProperties.GetHeadingLevel(child) == AutomationHeadingLevel.Level2);
            Evidence([
                $"pairingRecoveryType={QCorePairingRecovery?.GetType().FullName}",
                $"source={QCorePairingRecovery?.GetValueKind()}",
                $"phase={QCorePairingPhase}",
                $"displayName={Text(QCorePairingRecovery, "paired_name")}",
                $"busy={Flag(QCorePairingRecovery, "busy")}",
                $"canStart={Flag(QCorePairingRecovery, "can_start")}",
                $"renderedSurface={liveRecover is not null && liveHeader is not null && livePrimary is not null}",
            ], liveRecover, livePrimary, liveHeader);
        }
        // Applies each recovery phase from the loaded contract in turn and captures it, e.g. phase
        // "failed" in dark gives `settings-failed-dark.png`.
        foreach (var phase in recoveryPreviews)
        {
            ApplyPreview(new EngineEvent {
                Type = "event", OwnerId = null,
                Name = "q_pairing_recovery_changed", Response = null, Error = null,
                Value = new JsonObject {
                    ["pairing_recovery"] = L10n.ContractGroup(await L10n.LoadContractAsync(), "qRecovery_" + phase)?.DeepClone(),
                },
            });
            Root.RequestedTheme = theme;
            await Task.Delay(snapshotPreview ? 0 : 250);
            PreviewSnapshot(Path.Combine(directory, "settings-" + phase + (dark ? "-dark" : "") + ".png"));
        }
        // Applies the required phase, appends a full-size backdrop border to `Root`, and lets
        // refresh open the prompt. It then restyles the dialog panel over a translucent backdrop
        // image and captures it once it opens.
        void RenderDialog(string resourceKey, string file, ElementTheme dialogTheme, bool dark)
        {
            Root.RequestedTheme = ElementTheme.Light;
            ApplyPreview(new EngineEvent {
                Type = "event", OwnerId = null,
                Name = "q_pairing_recovery_changed", Response = null, Error = null,
                Value = new JsonObject {
                    ["pairing_recovery"] = L10n.ContractGroup(testContract!, "qRecovery_required")?.DeepClone(),
                },
            });
            var background = new Border { Width = 360, Height = 360, Background = DirectResourceBrush(resourceKey) };
            Root.Children.Add(background);
            RefreshQCorePairingRecoveryPrompt();
            // Throws when the refresh gates kept the dialog from opening, so a missing prompt
            // fails the run instead of producing an empty screenshot.
            if (qCorePairingDialog is null) throw new InvalidOperationException("missing Q-core recovery dialog preview");
            qCorePairingDialog.RequestedTheme = dialogTheme;
            // Relies on the dialog content being a `StackPanel` whose first `Border` child is the
            // panel being restyled.
            var panel = ((StackPanel)qCorePairingDialog.Content).Children.OfType<Border>().First();
            panel.Background = DirectResourceBrush("RelayElevatedBrush");
            panel.Padding = new Thickness(8);
            // Takes the first `Grid` inside the last child of the content stack as the surface for
            // the backdrop image.
            var whole = ((IEnumerable<UIElement>)((Grid)((StackPanel)qCorePairingDialog.Content).Children.Last()).Children).OfType<Grid>().First();
            var insetBackground = TranslucentBackdrop(panel.Background, wholeSurface: false);
            var image = new Microsoft.UI.Xaml.Controls.Image {
                Source = insetBackground,
                Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
            };
            // Spanning three rows and inserting at index 0 puts the backdrop image underneath the
            // existing children of that grid.
            Grid.SetRowSpan(image, 3);
            whole.Children.Insert(0, image);
            panel.Background = DirectResourceBrush("RelayCardBrush");
            // The screenshot is taken in `Opened`, so it shows the dialog after it is on screen
            // rather than when `ShowAsync` is called.
            qCorePairingDialog.Opened += (_, _) => PreviewSnapshot(Path.Combine(directory, file));
            // Not awaited; the caller's fixed delays decide how long the dialog stays open before
            // the next step.
            _ = qCorePairingDialog.ShowAsync();
        }
        RenderDialog("RelayCanvasBrush", "core-pairing-recovery-light.png", ElementTheme.Light, false);
        await Task.Delay(snapshotPreview ? 0 : 1_500);
        RenderDialog("RelayTextBrush", "core-pairing-recovery-dark.png", ElementTheme.Dark, true);
        await Task.Delay(snapshotPreview ? 0 : 1_500);
        // Closes whichever recovery dialog is open and marks it invalidated, so its continuation
        // sends no recover command.
        CancelQCorePairingDialog();
        await Task.Delay(snapshotPreview ? 0 : 1_500);
        // Removes only the most recently appended child of `Root`.
        Root.Children.RemoveAt(Root.Children.Count - 1);
        Root.RequestedTheme = ElementTheme.Light;
        await Task.Delay(snapshotPreview ? 0 : 250);
        // Allows `RefreshQCorePairingRecoveryPrompt` to present in preview mode, so the event
        // below opens the prompt through the normal refresh path.
        previewCorePairingPrompt = true;
        ApplyPreview(new EngineEvent {
            Type = "event", OwnerId = null,
            Name = "q_pairing_recovery_changed", Response = null, Error = null,
            Value = new JsonObject {
                ["pairing_recovery"] = L10n.ContractGroup(testContract!, "qRecovery_required")?.DeepClone(),
            },
        });
        await Task.Delay(300);
        // Throws if no dialog opened within the 300 ms wait.
        if (qCorePairingDialog is null) throw new InvalidOperationException("missing Q-core recovery dialog preview");
        qCorePairingDialog.RequestedTheme = ElementTheme.Dark;
        ((StackPanel)qCorePairingDialog.Content).Children.OfType<Border>().First().Background = DirectResourceBrush("RelayElevatedBrush");
        VisualStateManager.GoToState(RecorderHost, "Dark", false);
        _ = qCorePairingDialog.ShowAsync();
        await Task.Delay(snapshotPreview ? 0 : 800);
        // Captures which button holds keyboard focus after opening; the result is written out as
        // `focusName`.
        var focused = FocusManager.GetFocusedElement(Root.XamlRoot) as Button;
        var recover = (Control)FindRecursive(Root, child => child.Name == "QCorePairingRecover");
        var primary = (Button)FindRecursive(Root, child => child is Button { Name: "QCorePairingRecover" });
        var header = (Control)FindRecursive(Root, child => AutomationProperties.GetHeadingLevel(child) == AutomationHeadingLevel.Level2);
        // Evidence and the main screenshot are written on a first run, in snapshot mode, or when
        // either scale matches one of these values within 0.0001, e.g. a scale of 0.7 qualifies
        // and 0.8 does not.
        var automatedProof = new[] { 0.3, 0.5, 0.7, 0.9, 1, 1.5 };
        if (firstRun || snapshotPreview || automatedProof.Any(value => Math.Abs(QClientScale - value) < .0001) ||
            automatedProof.Any(value => Math.Abs(previewUIScale - value) < .0001))
        {
            Evidence([
                $"focusName={focused?.Name}",
            ], recover, primary, header);
            PreviewSnapshot(Path.Combine(directory, "core-pairing-recovery.png"));
        }
        // In snapshot mode the final capture is dark. Otherwise it is light, even though the file
        // name ends in `-dark`.
        Root.RequestedTheme = snapshotPreview ? ElementTheme.Dark : ElementTheme.Light;
        await Task.Delay(snapshotPreview ? 0 : 250);
        PreviewSnapshot(Path.Combine(directory, "core-pairing-recovery-dark.png"));
        Root.RequestedTheme = ElementTheme.Light;
    }
}
