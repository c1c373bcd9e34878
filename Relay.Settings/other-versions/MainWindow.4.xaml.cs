// Code moved out of the build from src/MainWindow.4.xaml.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{

  // Session restore runs before the first login render, so a stored credential
  // never flashes the signed-out screen. Once restored it reads as signed-in.
  bool RestoringSession => Flag(state["account"], "restoring_session")
    || !preview && engine != null && state["account"] == null;

  // Before sign-in, navigation is replaced by the sign-in screen.
  bool Gated => state["account"] != null && !Flag(state["account"], "logged_in");

  // While the access token is being restored, show a neutral progress screen
  // instead of flashing the sign-in screen. The command result then renders the
  // real state (signed in, or the sign-in screen on failure).
  void RenderSessionRestore() {
    var panel = new StackPanel { Spacing = 18, MaxWidth = 340, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    panel.Children.Add(new ProgressRing { IsActive = true, Width = 28, Height = 28 });
    panel.Children.Add(new TextBlock { Text = L10n.T("win.settings.gate.restoringSession"), FontSize = 15, Foreground = White(242), HorizontalAlignment = HorizontalAlignment.Center });
    if (!Flag(state, "busy") && state["account"] != null) {
      panel.Children.Add(new TextBlock { Text = Text(state, "status"), FontSize = 12, Foreground = White(158), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
      panel.Children.Add(Button(L10n.T("home.history.icon.retry"), () => CommandAsync("restore_session")));
    }
    GateHost.Background = new SolidColorBrush(Color.FromArgb(255, 0x04, 0x00, 0x10));
    GateHost.Child = panel;
    GateHost.Visibility = Visibility.Visible;
  }
}
