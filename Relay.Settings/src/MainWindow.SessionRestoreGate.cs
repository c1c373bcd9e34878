/*
 * Decides when the account gate applies and draws the screen shown while a session is being
 * restored. Gated and RestoringSession both read the account object in state. RenderSessionRestore
 * fills GateHost with a spinner and a message, and adds the last status and a retry button once
 * the engine is idle and an account object exists. QFirmwareBytes formats a byte count for
 * display.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Relay.Settings;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Relay.Settings;

public partial class MainWindow : Window {
  /// <summary>
  /// Below 1024 shows bytes, below 1048576 shows whole KiB, otherwise MiB with one decimal: 512
  /// gives "512 B", 2048 gives "2 KiB", 1572864 gives "1.5 MiB".
  /// </summary>
  static string QFirmwareBytes(long bytes) => bytes < 1048576
    ? (bytes < 1024 ? $"{bytes} B" : $"{bytes / 1024.0:0} KiB")
    : $"{bytes / 1048576.0:0.0} MiB";

  /// <summary>
  /// The gate applies only when an account object exists and its logged_in flag is off. A missing
  /// account object does not gate.
  /// </summary>
  bool Gated => state["account"] != null && !Flag(state["account"], "logged_in");

  /// <summary>
  /// &amp;&amp; binds tighter than ||, so the second case reads: not in preview, an engine exists,
  /// and no account object has arrived yet.
  /// </summary>
  bool RestoringSession => Flag(state["account"], "restoring_session")
    || !preview && engine != null && state["account"] == null;

  void RenderSessionRestore() {
    var panel = new StackPanel {
      Spacing = 18, MaxWidth = 340,
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center,
    };
    panel.Children.Add(new ProgressRing { IsActive = true, Width = 28, Height = 28 });
    panel.Children.Add(new TextBlock {
      Text = L10n.T("win.settings.gate.restoringSession"), FontSize = 15,
      Foreground = White(242), HorizontalAlignment = HorizontalAlignment.Center,
    });
    // While busy, or before any account object exists, only the spinner and message show, so retry
    // is not offered during a restore.
    if (!Flag(state, "busy") && state["account"] != null) {
      panel.Children.Add(new TextBlock {
        Text = Text(state, "status", ""), FontSize = 12, Foreground = White(158),
        TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
      });
      // Retry sends the restore_session command again.
      panel.Children.Add(Button(L10n.T("home.history.icon.retry"),
        async () => await CommandAsync("restore_session", null, null)));
    }
    // An opaque, nearly black backdrop covers whatever page lies beneath the gate.
    GateHost.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 4, 0, 16));
    GateHost.Child = panel;
    GateHost.Visibility = Visibility.Visible;
  }
}
