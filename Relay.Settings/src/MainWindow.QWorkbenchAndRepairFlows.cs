/*
 * Helpers for the Q device pages: a responsive workbench layout, repair actions sent as
 * q_repair_action commands, a hook that records which core pairing context a dialog showed, and a
 * check that the 3D stage stays inside the resident card's rounded corners. The repair steps
 * capture device_context once, when the flow starts. The file-pick and close steps read it again
 * before they act, so a choice made after the device changed is dropped. Commands go out through
 * CommandAsync, and view changes go through ShowQView.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml.Hosting;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.Web.WebView2.Core;
using global::Windows.System;
using global::Windows.UI.Notifications;
using global::Windows.Foundation;
using global::Windows.Storage.Streams;
using Windows.Gaming.Input;
using Windows.Media.Control;
using Windows.Web.Http;
using global::Windows.ApplicationModel.DataTransfer;
using Windows.Media.Capture;
using Windows.Security.Authentication.Web;
using WinRT.Interop;
using ColorHelper = Microsoft.UI.ColorHelper;
using IOPath = System.IO.Path;
using File = System.IO.File;
using FileMode = System.IO.FileMode;

namespace Relay.Settings;

public sealed partial class MainWindow : Window
{
    private async Task ForgetAfterCodexPurgeAsync(string consentId)
    {
        // The consent id travels as the command's id argument, so the backend confirms the purge
        // for that consent only.
        Task ConfirmPurgeAsync() => CommandAsync("q_purge_confirm", id: consentId);
    }
    private void ApplyWorkbenchLayout(Grid grid, StackPanel body, Grid stage)
    {
        void Apply()
        {
            // The usable width is the scroll viewer's width less the page's side margins; zero
            // means the page has not been laid out yet.
            double width = Math.Max(0, PageScroll.ActualWidth - Page.Margin.Left - Page.Margin.Right);
            if (width <= 0) return;
            // The stage is never given less than 220 of height, even in a very short window.
            double viewport = Math.Max(220, PageScroll.ActualHeight - Page.Margin.Top - Page.Margin.Bottom);
            // Below 600 the layout collapses to one column, with the stage stacked under the body
            // in row 1.
            bool narrow = width < 600;
            // The sidebar is 46% of the width left after the 32 gap, kept between 240 and 372. For
            // example, 800 gives 768 × 0.46 = 353.28, while 1000 gives 445.28, which is clamped to
            // 372.
            double sidebar = narrow ? 0 : Math.Clamp((width - 32) * 0.46, 240, 372);
            grid.MinHeight = viewport;
            grid.ColumnSpacing = narrow ? 0 : 32;
            grid.RowSpacing = narrow ? 16 : 0;
            // The grid must already define at least two columns; in narrow mode the second column
            // gets zero width.
            grid.ColumnDefinitions[1].Width = new(sidebar);
            body.Margin = new(0, narrow ? 20 : 84, 0, 16);
            Grid.SetColumn(stage, narrow ? 0 : 1);
            Grid.SetRow(stage, narrow ? 1 : 0);
            // In wide mode the stage fills the viewport height; in narrow mode it becomes a fixed
            // 180 strip.
            stage.Height = narrow ? 180 : viewport;
        }
        void PageSizeChanged(object sender, SizeChangedEventArgs args) => Apply();
        // The handler is attached on Loaded and detached on Unloaded, so a grid that leaves the
        // tree stops reacting to PageScroll resizes. Apply also runs once on load, because the
        // scroll viewer may not resize afterwards.
        grid.Loaded += (_, _) => { PageScroll.SizeChanged += PageSizeChanged; Apply(); };
        grid.Unloaded += (_, _) => PageScroll.SizeChanged -= PageSizeChanged;
    }
    private async Task RunRepairAsync()
    {
        // This snapshot of the device context goes with every repair command and is compared
        // against the live value before picking or closing.
        string context = Text(QBle, "device_context", "");
        // Preserve and discard differ only in their numeric operation code, and unlike the two
        // steps below they do not recheck the context.
        async Task PreserveAsync() => await CommandAsync("q_repair_action", "operation", JsonValue.Create(0), context);
        async Task DiscardAsync() => await CommandAsync("q_repair_action", "operation", JsonValue.Create(4), context);
        async Task ChooseAsync()
        {
            FileOpenPicker picker = new() { FileTypeFilter = { ".rlyfw", ".rlysys" } };
            // A WinUI 3 desktop picker must be bound to the owning window handle before it is
            // shown.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            StorageFile file = await picker.PickSingleFileAsync();
            // The file is null when the picker is cancelled. If the device context changed while
            // the picker was open, the file is dropped.
            if (file is not null && context == Text(QBle, "device_context", ""))
            {
                // Operation 5 passes the chosen firmware path in place of a field name.
                await CommandAsync("q_repair_action", file.Path, JsonValue.Create(5), context);
            }
        }
        // The expander's state is stored in a field that outlives this method.
        void OptionsExpanding(Expander sender, ExpanderExpandingEventArgs args) => qFirmwareOptionsExpanded = true;
        void OptionsCollapsed(Expander sender, ExpanderCollapsedEventArgs args) => qFirmwareOptionsExpanded = false;
        async Task CloseWindowAsync()
        {
            // Scanning stops and the view returns Home only if the same device is still in
            // context.
            if (context == Text(QBle, "device_context", ""))
            {
                await CommandAsync("q_scan_stop");
                ShowQView(QView.Home);
            }
        }
    }
    private async void QCorePairingOpening(
        ContentDialog sender, ContentDialogOpenedEventArgs args,
        QCorePairingContext expected)
    {
        bool opened = false;
        // Each time the dialog opens, the expected context is added to qCorePairingPresented.
        sender.Opened += (_, _) =>
        {
            opened = true;
            qCorePairingPresented.Add(expected);
        };
    }
    private async Task ResidentPixelOverlapAsync(string directory)
    {
        void CheckCardCorners()
        {
            // The cast throws if the element named QResidentCard is not a Border.
            Border card = (Border)PreviewElement(Page, "QResidentCard");
            Grid host = qStageHost;
            // The host's full rectangle is mapped into the card's coordinate space so its edges
            // can be compared with the card's corner radii.
            Rect bounds = host.TransformToVisual(card).TransformBounds(new Rect(0, 0, host.ActualWidth, host.ActualHeight));
            // One unit of slack is allowed on each side. With a top-left radius of 12, a left edge
            // at 10 fails (10 < 11), while 11 passes.
            if (bounds.Left < card.CornerRadius.TopLeft - 1 || bounds.Right > card.ActualWidth - card.CornerRadius.TopRight + 1)
                throw new InvalidOperationException("The rectangular 3D surface overlaps the card corners");
        }
    }
}
