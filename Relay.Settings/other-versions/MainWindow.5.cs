// Code moved out of the build from src/MainWindow.5.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{
    /// <summary>Onboarding's microphone picker and capture hint. A choice is
    /// saved at once, or kept in the config while previewing.</summary>
    void BuildMicRescue(StackPanel left)
    {
        // Looks the key up in the Dark theme dictionary first and falls back to the
        // application-level resource, so the picker gets dark-theme brushes whatever the app's
        // current theme is.
        Brush DarkBrush(string key) =>
            ((ResourceDictionary)Application.Current.Resources.ThemeDictionaries["Dark"])
                .TryGetValue(key, out var brush)
                ? (Brush)brush
                : (Brush)Application.Current.Resources[key];

        var rescue = new StackPanel { Spacing = 8, Margin = new Thickness(0, 16, 0, 0) };
        rescue.Children.Add(new TextBlock
        {
            Text = L10n.T("win.onboarding.keyTest.micRefreshAdvice"),
            FontSize = 12.5,
            Foreground = White(158),
            TextWrapping = TextWrapping.Wrap
        });
        var devicePicker = new RelayPicker(DarkBrush) {
            Name = "OnboardingMicPicker",
            RequestedTheme = ElementTheme.Dark,
            HorizontalAlignment = HorizontalAlignment.Left,
            MaxWidth = 300,
        };
        // The same options list backs both the picker and the initial selection below, so an id
        // found here is always one of the picker's choices.
        var choices = MicrophoneChoices();
        devicePicker.SetOptions(choices);
        ToolTipService.SetToolTip(devicePicker, L10n.T("win.onboarding.keyTest.deviceTooltip"));
        var currentDevice = Text(Config, "input_device_id", "");
        // When input_device_id is empty or no longer listed, the first choice is shown instead.
        devicePicker.Selected = choices.FirstOrDefault(d => d.Id == currentDevice) ?? choices[0];
        // The refresh registered here also returns early if the picker is already open, so it only
        // acts before the list is shown.
        devicePicker.RefreshBeforeOpen(() => RefreshOnboardingMicrophonePickerAsync(devicePicker));
        devicePicker.SelectionChanged += async (_, _) =>
        {
            // A null selection, which the refresh sets when the saved device has disappeared, is
            // ignored rather than saved.
            if (devicePicker.Selected is not { } d) return;
            // Zeroes every entry in levels so that readings from the previous device are not
            // carried over after the switch.
            Array.Clear(levels);
            // While previewing, the choice only goes into the in-memory Config; otherwise it is
            // sent at once as a save command for input_device_id.
            if (preview) Config["input_device_id"] = d.Id;
            else await CommandAsync("save", "input_device_id", JsonValue.Create(d.Id));
        };
        rescue.Children.Add(devicePicker);
        // Kept in a field so its text can be changed after the panel is built; it starts from the
        // current captureHint.
        captureHintLabel = new TextBlock
        {
            Name = "OnboardingCaptureHint",
            Text = captureHint,
            FontSize = 12,
            Foreground = StoryWarning,
            TextWrapping = TextWrapping.Wrap,
        };
        rescue.Children.Add(captureHintLabel);
        left.Children.Add(rescue);
    }

    // Guard before asking the engine so only the visible microphone picker
    // settles; preview and a missing engine are skipped.
    async Task RefreshOnboardingMicrophonePickerAsync(RelayPicker picker)
    {
        // The refreshingOnboardingMicrophones flag stops a second request from starting while one
        // is still awaiting the engine.
        if (preview || engine == null || closed || refreshingOnboardingMicrophones ||
            !onboardingActive || onboardingStep != OnboardingStep.Input || picker.IsOpen) return;
        // Set before the await; the finally block clears it on every exit, including the early
        // returns and exceptions.
        refreshingOnboardingMicrophones = true;
        try
        {
            var response = await engine.RequestAsync(new JsonObject { ["action"] = "refresh_devices" });
            // Drop the result if the window closed, the page changed or the
            // picker opened while this was in flight.
            if (closed || !onboardingActive || onboardingStep != OnboardingStep.Input ||
                !picker.IsLoaded || picker.IsOpen) return;
            // A reply without ok shows the reply's own error text, or the localized fallback, and
            // leaves state and the picker untouched.
            if (!Flag(response, "ok"))
            {
                Notice.Title = Text(response, "error",
                    L10n.T("win.settings.notice.refreshDevicesFailed"));
                Notice.IsOpen = true;
                return;
            }
            // state is replaced by the whole reply before the options are rebuilt.
            state = response;
            var choices = MicrophoneChoices();
            picker.SetOptions(choices);
            var selectedDevice = Text(Config, "input_device_id", "");
            // Unlike the first build, this has no fallback: if the saved device is gone, Selected
            // becomes null, and the selection handler ignores that.
            picker.Selected = choices.FirstOrDefault(device => device.Id == selectedDevice);
        }
        catch (Exception)
        {
            // A thrown request gets only the generic message, because no reply text is available.
            Notice.Title = L10n.T("win.settings.notice.refreshDevicesFailed");
            Notice.IsOpen = true;
        }
        finally
        {
            refreshingOnboardingMicrophones = false;
        }
    }

    /// <summary>
    /// Centering the origin makes the 1.05 hover scale grow evenly from the middle. For a 72-pixel
    /// cap it adds about 3.6 pixels, or 1.8 per side, which fits inside the 8-pixel padding, so
    /// neighbouring tiles never shift.
    /// </summary>
    static Border KeycapHoverSpace(FrameworkElement cap)
    {
        cap.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
        // Keep hover scaling inside the hit target while the row layout stays still.
        return new() { Padding = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Center, Child = cap };
    }

    /// <summary>The designed path: two recognizable choices.</summary>
    void BuildKeyChoice(Grid stage)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 22,
            HorizontalAlignment = HorizontalAlignment.Center };
        foreach (var option in RecommendedKeys)
        {
            var choice = option;
            var cell = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center,
                Opacity = 0.78 };
            // The last Keycap argument is true only for faces longer than five characters.
            var cap = Keycap(choice.Face, 72, false, choice.Face.Length > 5);
            cell.Children.Add(KeycapHoverSpace(cap));
            var labels = new StackPanel { Spacing = 5, HorizontalAlignment = HorizontalAlignment.Center };
            labels.Children.Add(new TextBlock
            {
                Text = choice.Name, FontSize = 11.5, Foreground = White(140),
                FontWeight = FontWeights.Medium, HorizontalAlignment = HorizontalAlignment.Center
            });
            labels.Children.Add(new TextBlock
            {
                Text = L10n.T("win.onboarding.keyTest.recommendedCaption"),
                FontSize = 10.5,
                Foreground = White(110),
                HorizontalAlignment = HorizontalAlignment.Center
            });
            cell.Children.Add(labels);
            // The tile's automation name and its element Name both come from the key, so each
            // recommended tile can be found by its id.
            var tile = Button(choice.Name, () => ChooseKeyAsync(choice.Id));
            tile.Name = "OnboardingKey_" + choice.Id;
            tile.Content = cell;
            // Overriding Background and the pointer-over and pressed resources keeps the button's
            // own visual states from painting behind the cell, so the only feedback is the opacity
            // and scale changes below.
            tile.Background = White(0);
            tile.BorderThickness = new Thickness(0);
            tile.Padding = new Thickness(0);
            tile.MinHeight = 0;
            tile.Resources["ButtonBackgroundPointerOver"] = White(0);
            tile.Resources["ButtonBackgroundPressed"] = White(0);
            var hover = new ScaleTransform();
            cap.RenderTransform = hover;
            // Entering raises the cell from 0.78 to full opacity and scales the cap to 1.05;
            // leaving restores both.
            tile.PointerEntered += (_, _) => { cell.Opacity = 1; hover.ScaleX = hover.ScaleY = 1.05; };
            tile.PointerExited += (_, _) => { cell.Opacity = 0.78; hover.ScaleX = hover.ScaleY = 1; };
            row.Children.Add(tile);
        }
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Spacing = 0 };
        stack.Children.Add(row);
        // Clears any earlier rejection and capture mode before switching to the Other prompt, so
        // it always opens on the alternatives row.
        var other = TextLink(L10n.T("onboarding.key.title.other"), () =>
        {
            otherKeyRejected = capturingCustomKey = false;
            awaitingOtherKey = true;
            Render();
        }, new Thickness(0, 18, 0, 0), White(97), true);
        other.Name = "OnboardingOtherKey";
        stack.Children.Add(other);
        stage.Children.Add(stack);
    }

    /// <summary>
    /// Maps a key id to its localized advice text. Any id not listed here, including an empty one,
    /// gets the generic advice.
    /// </summary>
    static string CustomKeyAdvice(string id) => id switch
    {
        "right_ctrl" => L10n.T("win.onboarding.keyConflict.rightCtrl"),
        DefaultTriggerKey => L10n.T("win.onboarding.keyConflict.rightAlt"),
        "ctrl_f12" => L10n.T("win.onboarding.keyConflict.ctrlF12"),
        "ctrl_win" => L10n.T("win.onboarding.keyConflict.ctrlWin"),
        "scroll_lock" => L10n.T("win.onboarding.keyConflict.scrollLock"),
        "f12" => L10n.T("win.onboarding.keyConflict.f12"),
        "caps_lock" => L10n.T("win.onboarding.customKey.capsAdvice"),
        "ctrl_shift" => L10n.T("win.onboarding.customKey.layoutAdvice"),
        "left_ctrl" => L10n.T("win.onboarding.keyConflict.leftCtrl"),
        "left_alt" => L10n.T("win.onboarding.keyConflict.leftAlt"),
        "right_shift" => L10n.T("win.onboarding.keyConflict.rightShift"),
        _ => L10n.T("win.onboarding.customKey.genericAdvice"),
    };

    /// <summary>Arrived at "Other": the alternatives row plus a tile that
    /// captures any key, its prompt, the rejection line and Cancel.</summary>
    void BuildOtherKeyPrompt(Grid stage)
    {
        var stack = new StackPanel { Spacing = 0, HorizontalAlignment = HorizontalAlignment.Center };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18,
            HorizontalAlignment = HorizontalAlignment.Center };
        foreach (var option in AlternativeKeys)
        {
            var choice = option;
            // Every alternative passes true as the last Keycap argument, whatever the length of
            // its face.
            var cap = Keycap(choice.Face, 72, false, true);
            var cell = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center,
                Opacity = 0.78 };
            cell.Children.Add(KeycapHoverSpace(cap));
            cell.Children.Add(new TextBlock
            {
                Text = choice.Name, FontSize = 11.5, Foreground = White(140),
                FontWeight = FontWeights.Medium, HorizontalAlignment = HorizontalAlignment.Center
            });
            var tile = Button(choice.Name, () => ChooseKeyAsync(choice.Id));
            tile.Name = "OnboardingAlternative_" + choice.Id;
            tile.Content = cell;
            tile.Background = White(0);
            tile.BorderThickness = new Thickness(0);
            tile.Padding = new Thickness(0);
            tile.MinHeight = 0;
            tile.Resources["ButtonBackgroundPointerOver"] = White(0);
            tile.Resources["ButtonBackgroundPressed"] = White(0);
            var hover = new ScaleTransform();
            cap.RenderTransform = hover;
            tile.PointerEntered += (_, _) => { cell.Opacity = 1; hover.ScaleX = hover.ScaleY = 1.05; };
            tile.PointerExited += (_, _) => { cell.Opacity = 0.78; hover.ScaleX = hover.ScaleY = 1; };
            row.Children.Add(tile);
        }
        // A distinct "?" alternative, not another named key: capture any key.
        var customCap = Keycap("?", 72, false, false);
        var customCell = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center,
            Opacity = capturingCustomKey ? 1 : 0.78 };
        customCell.Children.Add(KeycapHoverSpace(customCap));
        customCell.Children.Add(new TextBlock
        {
            Text = L10n.T("win.onboarding.customKey.title"), FontSize = 11.5, Foreground = White(140),
            FontWeight = FontWeights.Medium, HorizontalAlignment = HorizontalAlignment.Center
        });
        // Enters capture mode and hides the rejection line. The action returns a completed Task
        // because Button takes a Task-returning callback.
        var customTile = Button(L10n.T("win.onboarding.customKey.title"), () =>
        {
            capturingCustomKey = true;
            otherKeyRejected = false;
            Render();
            return Task.CompletedTask;
        });
        customTile.Name = "OnboardingCustomKey";
        customTile.Content = customCell;
        customTile.Background = White(0);
        customTile.BorderThickness = new Thickness(0);
        customTile.Padding = new Thickness(0);
        customTile.MinHeight = 0;
        customTile.Resources["ButtonBackgroundPointerOver"] = White(0);
        customTile.Resources["ButtonBackgroundPressed"] = White(0);
        var customHover = new ScaleTransform();
        customCap.RenderTransform = customHover;
        customTile.PointerEntered += (_, _) =>
        {
            customCell.Opacity = 1;
            customHover.ScaleX = customHover.ScaleY = 1.05;
        };
        customTile.PointerExited += (_, _) =>
        {
            // Leaving the tile drops it back to 0.78 only when it is not capturing.
            customCell.Opacity = capturingCustomKey ? 1 : 0.78;
            customHover.ScaleX = customHover.ScaleY = 1;
        };
        row.Children.Add(customTile);
        stack.Children.Add(row);
        // The capture prompt only appears after the "?" tile has been clicked.
        if (capturingCustomKey)
        {
            stack.Children.Add(new TextBlock
            {
                Name = "OnboardingCustomPrompt",
                Text = L10n.T("win.onboarding.customKey.prompt"),
                FontSize = 12,
                Foreground = White(170),
                TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 22, 0, 0)
            });
        }
        // Always added, but visible only when a capture is in progress and the last key was
        // rejected. It is held in a field so other code can show or hide it without a rebuild.
        unsupportedKeyLabel = new TextBlock
        {
            Name = "OnboardingUnsupportedKey",
            Text = L10n.T("win.onboarding.customKey.unsupported"),
            FontSize = 11.5,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xff, 0xff, 0xbb, 0x55)),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center,
            Visibility = capturingCustomKey && otherKeyRejected ? Visibility.Visible : Visibility.Collapsed
        };
        stack.Children.Add(unsupportedKeyLabel);
        var cancelOther = TextLink(L10n.T("common.cancel"), () =>
        {
            // Clears all three flags together, so the next Render returns to the recommended-key
            // choice.
            awaitingOtherKey = capturingCustomKey = otherKeyRejected = false;
            Render();
        }, new Thickness(0, 18, 0, 0), White(140), false);
        cancelOther.Name = "OnboardingCancelOtherKey";
        stack.Children.Add(cancelOther);
        stage.Children.Add(stack);
    }
}
