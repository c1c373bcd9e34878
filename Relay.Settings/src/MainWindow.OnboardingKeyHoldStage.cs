/*
 * Builds the onboarding pieces of the settings window: the microphone picker under the key test,
 * the recommended-key row, the "Other" prompt with its alternatives and a capture-any-key tile,
 * and the hold-to-test stage. Each builder creates fresh controls, adds them to the panel it is
 * given, and reads shared window fields such as preview, onboardingStep, capturingCustomKey,
 * otherKeyRejected, awaitingOtherKey, keyHeld, keyTestPassed and levels. Clicks change those
 * fields and then call Render. Some controls and callbacks are stored in fields (captureHintLabel,
 * unsupportedKeyLabel, paintHeldKey, waveDots) so that other code can update them after they are
 * built.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Relay.Settings;

public partial class MainWindow : Window
{

    /// <summary>The chosen key, drawn pressed and released as the user holds it,
    /// with the level wave above it.</summary>
    void BuildKeyHold(Grid stage, (string Face, string Name, bool IsPhysical) face)
    {
        var column = new StackPanel { Spacing = 0, HorizontalAlignment = HorizontalAlignment.Center };
        var keycap = Keycap(face.Face, 90, false, face.IsPhysical);
        keycap.Name = "OnboardingHoldKey";
        // Stored so other code can repaint the cap when the key state changes. The pressed scale
        // of 0.913 is centred at 45,45, half of the 90-pixel cap, so a pressed cap is about 82
        // pixels wide.
        paintHeldKey = pressed =>
        {
            keycap.RenderTransform = pressed
                ? new ScaleTransform { ScaleX = 0.913, ScaleY = 0.913, CenterX = 45, CenterY = 45 }
                : null;
            keycap.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
        };
        // Paints the current state straight away, so a rebuild while the key is held still shows
        // it pressed.
        paintHeldKey(keyHeld);
        // Pointer-down and -up over the cap drive the press.
        keycap.PointerPressed += async (_, args) => { if (!keyHeld) await KeycapPressedAsync(keycap, args); };
        keycap.PointerReleased += async (_, args) => { await KeycapReleasedHandledAsync(keycap, args); };
        keycap.PointerCaptureLost += async (_, _) => { await KeycapReleasedAsync(keycap); };
        // Touch can drop the press without releasing or losing capture.
        keycap.PointerCanceled += async (_, _) => { await KeycapReleasedAsync(keycap); };
        column.Children.Add(keycap);
        // The check mark and done text appear only after the key test has passed.
        if (keyTestPassed)
        {
            var done = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 30, 0, 0) };
            done.Children.Add(new FontIcon { Glyph = "\uE73E", FontSize = 13,
                Foreground = ThemeBrush("RelaySuccessBrush"),
                VerticalAlignment = VerticalAlignment.Center });
            done.Children.Add(new TextBlock { Text = L10n.T("onboarding.keyTest.done"),
                FontSize = 12.5, Foreground = White(200), VerticalAlignment = VerticalAlignment.Center });
            column.Children.Add(done);
        }
        stage.Children.Add(column);

        // Off-layout, so the wave never moves the keycap.
        waveDots = new StackPanel { Name = "OnboardingWave", Orientation = Orientation.Horizontal, Spacing = 2, Width = 46, Height = 40,
            Opacity = keyHeld ? 1 : 0, IsHitTestVisible = false };
        // Creates one Path per entry in levels, each starting at 6 by 8 pixels.
        for (int i = 0; i < levels.Length; i++) waveDots.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
        {
            Width = 6, Height = 8, Fill = White(255),
            VerticalAlignment = VerticalAlignment.Center
        });
        // The canvas is not hit-testable, so pointer events fall through to the keycap beneath.
        var lift = new Canvas { IsHitTestVisible = false };

        var dots = waveDots;
        lift.Children.Add(dots);
        // Floats the wave 52 px above the key; SizeChanged moves only its left edge.
        Canvas.SetTop(dots, -52);
        // Onboarding may resize while the probe is live; the wave must
        // stay centred over the key.
        stage.SizeChanged += (_, _) =>
        {
            // Centres the 46 px wide wave across the stage. For a 300 px stage that gives left 127.
            // Math.Max keeps it at 0 or more when the stage is narrower than the wave.
            Canvas.SetLeft(dots, Math.Max(0, (stage.ActualWidth - dots.Width) / 2));
        };
        stage.Children.Add(lift);
        // Runs only after waveDots and its dots exist; the probe is then started.
        DrawWave();
        StartProbe();
    }

}
