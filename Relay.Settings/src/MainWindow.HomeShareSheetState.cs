/*
 * Holds the share sheet's shared state (the owner window, the drop-shadow composition objects, the
 * busy flag, the registered buttons and the copy-feedback counter) and closes the sheet when the
 * overlay is tapped.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Dispatching;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Composition;
using Microsoft.Web.WebView2.Core;
using Windows.Graphics;
using Windows.System;
using Windows.UI;
using Windows.ApplicationModel.DataTransfer;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    private sealed partial class HomeShareSheetScope
    {
        public MainWindow owner = null!;
        /// <summary>
        /// Null before the host loads and after it unloads; OnShadowHostLoaded builds a shadow only
        /// while this is null.
        /// </summary>
        public SpriteVisual? shadowVisual;
        public Grid? shadowHost;
        public DropShadow? shadow;
        public Rectangle? shadowMask;
        public bool busy;
        /// <summary>
        /// AddActionButton fills this list, and its order is the order Tab focus cycles through.
        /// </summary>
        public List<Button> buttons = null!;
        public TextBlock status = null!;
        public Border card = null!;
        public Button copy = null!;
        public int feedbackVersion;
        /// <summary>
        /// ResetCopyFeedbackAsync compares this with owner.homeShareOverlay before restoring the
        /// copy button.
        /// </summary>
        public Grid overlay = null!;
        public StackPanel controls = null!;
        public Viewbox previewBox = null!;
        public Grid previewChrome = null!;

        internal void OnOverlayTapped(object sender, TappedRoutedEventArgs args) => owner.CloseHomeShare();
    }
}
