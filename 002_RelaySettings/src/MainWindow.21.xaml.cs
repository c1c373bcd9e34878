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
    private async Task CleanForgetEvidenceAsync(string address)
    {
        Task ConfirmForgetAsync() => ConfirmAsync(L10n.T("settings.relayQ.unpair.confirm.title"),
            ((QBle?["sync_local_pending"]?.GetValue<int>() ?? -1) > 0
                ? L10n.Platformize(L10n.T("win.q.v4.unpair.confirm.message")) + "\n"
                : ((QBle?["sync_local_pending"]?.GetValue<int>() ?? -1) < 0 && Count(QBle, "pending") > 0 ? L10n.T("win.q.repair.confirm.pending") + "\n" : "")) + L10n.T("win.q.platform.v4.bondNote"),
            L10n.T("settings.relayQ.unpair.confirm.action"), () => address == Text(QBle, "paired_address", "") ? CommandAsync("q_unpair", id: address) : Task.CompletedTask);
        Task OpenDeveloperAsync()
        {
            ShowQView(QView.Developer);
            return Task.CompletedTask;
        }
    }
    private async Task ForgetAfterCodexPurgeAsync(string consentId)
    {
        Task ConfirmPurgeAsync() => CommandAsync("q_purge_confirm", id: consentId);
    }
    private async Task RunFirmwareUpdateAsync(string offer, StackPanel body, QUpdateScreen screen, string target)
    {
        Task Dismiss()
        {
            qFirmwareDismissed = QFirmwareOngoing;
            ShowQView(QView.Home);
            return Task.CompletedTask;
        }
        void Action(Button main, Button secondary = null)
        {
            StackPanel actions = new()
            {
                Orientation = Orientation.Horizontal, Spacing = 16,
                Margin = new(0, 8, 0, 0)
            };
            actions.Children.Add(main);
            if (secondary is not null) actions.Children.Add(secondary);
            body.Children.Add(actions);
        }
        void Header(string text, string lead)
        {
            TextBlock title = Label(text, 26);
            title.Name = "QFirmwareTitle";
            title.FontWeight = FontWeights.SemiBold;
            if (screen == QUpdateScreen.Done)
            {
                Grid row = new() { ColumnSpacing = 10 };
                row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new());
                row.Children.Add(new FontIcon
                {
                    Glyph = "\uE930", FontSize = 20,
                    Foreground = ThemeBrush("RelaySuccessBrush")
                });
                Grid.SetColumn(title, 1); row.Children.Add(title); body.Children.Add(row);
            }
            else body.Children.Add(title);
            if (!string.IsNullOrWhiteSpace(lead)) body.Children.Add(Label(lead, 15, true));
        }
        string Title(string key) => target.Length == 0 ? Fw("header")
            : L10n.F("settings.relayQ.fw." + key, target);
        async Task Resume() => await CommandAsync("q_firmware_resume");
        async Task CheckAsync()
        {
            await Dismiss();
            await CommandAsync("q_firmware_check");
        }
        async Task DownloadAsync()
        {
            qFirmwareExpected = offer;
            qFirmwareSubmitted = true;
            qFirmwareFollowed = false;
            await CommandAsync("q_firmware_download");
        }
        void Status(string text)
        {
            Grid grid = new()
            {
                ColumnSpacing = 8, Margin = new(0, 4, 0, 0)
            };
            grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new());
            ProgressRing spinner = new()
                { IsActive = true, Width = 16, Height = 16,
                  Foreground = ThemeBrush("RelayAccentBrush") };
            grid.Children.Add(spinner);
            TextBlock note = Label(text, 13, true);
            note.Name = "QFirmwareStatus";
            Grid.SetColumn(note, 1); grid.Children.Add(note);
            body.Children.Add(grid);
        }
        async Task PauseAsync() => await CommandAsync("q_firmware_pause");
        async Task AbortAsync() => await CommandAsync("q_firmware_abort");
        async Task UserResumeAsync() => await CommandAsync("q_firmware_resume");
    }
    private void ApplyWorkbenchLayout(Grid grid, StackPanel body, Grid stage)
    {
        void Apply()
        {
            double width = Math.Max(0, PageScroll.ActualWidth - Page.Margin.Left - Page.Margin.Right);
            if (width <= 0) return;
            double viewport = Math.Max(220, PageScroll.ActualHeight - Page.Margin.Top - Page.Margin.Bottom);
            bool narrow = width < 600;
            double sidebar = narrow ? 0 : Math.Clamp((width - 32) * 0.46, 240, 372);
            grid.MinHeight = viewport;
            grid.ColumnSpacing = narrow ? 0 : 32;
            grid.RowSpacing = narrow ? 16 : 0;
            grid.ColumnDefinitions[1].Width = new(sidebar);
            body.Margin = new(0, narrow ? 20 : 84, 0, 16);
            Grid.SetColumn(stage, narrow ? 0 : 1);
            Grid.SetRow(stage, narrow ? 1 : 0);
            stage.Height = narrow ? 180 : viewport;
        }
        void PageSizeChanged(object sender, SizeChangedEventArgs args) => Apply();
        grid.Loaded += (_, _) => { PageScroll.SizeChanged += PageSizeChanged; Apply(); };
        grid.Unloaded += (_, _) => PageScroll.SizeChanged -= PageSizeChanged;
    }
    private async Task RunRepairAsync()
    {
        string context = Text(QBle, "device_context", "");
        async Task PreserveAsync() => await CommandAsync("q_repair_action", "operation", JsonValue.Create(0), context);
        async Task DiscardAsync() => await CommandAsync("q_repair_action", "operation", JsonValue.Create(4), context);
        async Task ChooseAsync()
        {
            FileOpenPicker picker = new() { FileTypeFilter = { ".rlyfw", ".rlysys" } };
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            StorageFile file = await picker.PickSingleFileAsync();
            if (file is not null && context == Text(QBle, "device_context", ""))
            {
                await CommandAsync("q_repair_action", file.Path, JsonValue.Create(5), context);
            }
        }
        void OptionsExpanding(Expander sender, ExpanderExpandingEventArgs args) => qFirmwareOptionsExpanded = true;
        void OptionsCollapsed(Expander sender, ExpanderCollapsedEventArgs args) => qFirmwareOptionsExpanded = false;
        async Task CloseWindowAsync()
        {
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
            Border card = (Border)PreviewElement(Page, "QResidentCard");
            Grid host = qStageHost;
            Rect bounds = host.TransformToVisual(card).TransformBounds(new Rect(0, 0, host.ActualWidth, host.ActualHeight));
            if (bounds.Left < card.CornerRadius.TopLeft - 1 || bounds.Right > card.ActualWidth - card.CornerRadius.TopRight + 1)
                throw new InvalidOperationException("The rectangular 3D surface overlaps the card corners");
        }
    }
}
