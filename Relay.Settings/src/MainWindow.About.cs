using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Relay.Settings;

public partial class MainWindow
{
    // The version, the engine's update status (the engine downloads and installs updates itself),
    // the release notes and the diagnostics export.
    private void RenderAboutPage()
    {
        Header(L10n.T("About"), "");
        var update = state["update"];
        var phase = Text(update, "phase", "idle");
        var lockup = new Image
        {
            Source = new SvgImageSource(new Uri($"ms-appx:///Assets/RelayLockup{comfortTheme}.svg")),
            Height = 34,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        var status = Stack(lockup, Label(L10n.F("win.settings.about.version", Text(state, "version", ReleaseNotes.BundledVersion)), 13.5, true));
        status.Spacing = 12;
        if (phase == "downloading")
        {
            status.Children.Add(Label(L10n.T("win.settings.about.update.downloading"), 13.5, false));
            // Hydrate keeps the bar at update.progress (RefreshAboutProgress).
            aboutUpdateProgress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 6 };
            status.Children.Add(aboutUpdateProgress);
        }
        else
        {
            status.Children.Add(Label(phase == "ready"
                ? L10n.F("win.settings.about.update.ready", Text(update, "version"))
                : L10n.T("win.settings.about.update.current"), 13.5, false));
        }
        Page.Children.Add(Card(status));
        // A downloaded update shows its own notes; otherwise this build's bundled notes, if any.
        if (phase == "ready" && Text(update, "notes").Length > 0)
            Page.Children.Add(ReleaseNotesCard(Text(update, "version"), Text(update, "notes")));
        else if (ReleaseNotes.LoadBundled(L10n.Language) is { Length: > 0 } bundled)
            Page.Children.Add(ReleaseNotesCard(ReleaseNotes.BundledVersion, bundled));
        Page.Children.Add(DiagnosticSupportCard());
    }
}
