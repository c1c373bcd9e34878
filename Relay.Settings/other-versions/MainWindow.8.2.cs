// Code moved out of the build from src/MainWindow.8.2.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{

    /// The try-it step: the chosen key as a keycap you physically hold.
    private void BuildKeyHold(Grid stage, (string, string, bool) face)
    {
        // Builds the try-it step: a large keycap whose pointer events toggle the held state, an
        // optional success line once the key test has passed, and a row of wave dots floating
        // above the stage. The local `Paint` closure recolors the dots from `levels` and is stored
        // in `paintHeldKey` so other code can repaint on hold changes. The `waveDots` field is
        // shared by `Paint`, the dot construction below and `DrawWave`. After layout, `DrawWave`
        // and `StartProbe` are started.
        var block = new StackPanel { Spacing = 0, HorizontalAlignment = HorizontalAlignment.Center };
        Border keycap;
        block.Children.Add(keycap = Keycap(face.Item1, 90, false, face.Item3));
        keycap.Name = "OnboardingHoldKey";
        void Paint(bool held)
        {
            // Ten peaks meter what you are saying: full white at rest, the
            // accent fading toward the edges while you hold.
            var d = waveDots!.Children;
            for (int i = 0; i < d.Count; i++)
            {
                // A dot takes the brand color only while the key is held and its level is above
                // 0.05. Its alpha is then the level: a level of 0.5 gives `(byte)127.5`, which is
                // 127.
                bool brand = held && levels[i] > 0.05f;
                var color = brand ? RelayTheme.Brand : Windows.UI.Color.FromArgb(255, 255, 255, 255);
                ((Shape)d[i]).Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(
                    (byte)(255 * (brand ? levels[i] : 1f)), color.R, color.G, color.B));
            }
        }
        // Stored so code outside this method can repaint the dots with the same rules when the
        // held state changes.
        paintHeldKey = Paint;
        Paint(keyHeld);
        keycap.PointerPressed += (_, _) => SetHeld(true);
        keycap.PointerReleased += (_, _) => SetHeld(false);
        // Capture loss and cancel also release, so the held state cannot stay on after the pointer
        // leaves without a release.
        keycap.PointerCaptureLost += (_, _) => SetHeld(false);
        keycap.PointerCanceled += (_, _) => SetHeld(false);
        // The success row is added only when the key test has already passed.
        if (keyTestPassed)
        {
            var testToast = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 30, 0, 0) };
            testToast.Children.Add(new FontIcon { Glyph = "\uE73E", FontSize = 13,
                Foreground = ThemeBrush("RelaySuccessBrush"), VerticalAlignment = VerticalAlignment.Center });
            testToast.Children.Add(new TextBlock { Text = L10n.T("onboarding.keyTest.done"),
                FontSize = 12.5, Foreground = White(200), VerticalAlignment = VerticalAlignment.Center });
            block.Children.Add(testToast);
        }
        stage.Children.Add(block);

        // The panel is visible only while the key is held. It ignores hit testing so it never
        // takes pointer input from the keycap.
        waveDots = new StackPanel { Name = "OnboardingWave", Orientation = Orientation.Horizontal,
            Spacing = 2, Width = 46, Height = 40, Opacity = keyHeld ? 1 : 0,
            IsHitTestVisible = false };
        // One dot is created for each entry in `levels`, which keeps `Paint`'s index into `levels`
        // in range.
        for (int i = 0; i < levels.Length; i++)
            waveDots.Children.Add(new Path { Width = 6, Height = 8, Fill = White(0xFF),
                VerticalAlignment = VerticalAlignment.Center });
        var wave = new Canvas { IsHitTestVisible = false };
        // The local copy is what the resize handler captures, so it keeps positioning this panel
        // even if the `waveDots` field is later reassigned.
        var dots = waveDots;
        wave.Children.Add(dots);
        // A Canvas allows the negative top, which places the dots 52 px above the canvas origin.
        Canvas.SetTop(dots, -52);
        stage.SizeChanged += (_, e) =>
        {
            // Re-centers the dots on every stage resize. A 300-wide stage gives a left of (300 −
            // 46) / 2 = 127. A stage narrower than 46 clamps the left to 0.
            Canvas.SetLeft(dots, Math.Max(0, (e.NewSize.Width - dots.Width) / 2));
        };
        stage.Children.Add(wave);
        DrawWave();
        StartProbe();
    }
}
