// Code moved out of the build from src/MainWindow.16.xaml.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{

    partial class PlaybookSession
    {
        private readonly ScrollViewer scroll = new()
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        private readonly Grid header = new()
        {
            Padding = new Thickness(18, 0, 18, 0),
            ColumnSpacing = 10
        };
        public Grid Surface { get; } = new() { Name = "PlaybookSurface" };
        public string SelectedPlayId { get; private set; } = "";
        /// <summary>
        /// Defaults to Close, so the session reports Close unless something assigns another result.
        /// </summary>
        public PlaybookResult Result { get; private set; } = new(PlaybookAction.Close);

        public PlaybookSession(MainWindow owner, JsonNode home, JsonNode initial, bool animateDemo)
        {
            this.owner = owner;
            this.home = home;
            this.animateDemo = animateDemo;
            // Labels are looked up under home["labels"] and then passed through
            // PlaybookPlatformText.
            labels = (key, fallback) => PlaybookPlatformText(Text(home?["labels"], key, fallback));

            Surface.Background = ThemeBrush("RelayCanvasBrush");
            // Rows are a 52-pixel header, a 1-pixel divider and the scrolling body, which takes
            // the rest.
            Surface.RowDefinitions.Add(new RowDefinition { Height = new GridLength(52) });
            Surface.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1) });
            Surface.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            BackButton = HeaderButton("PlaybookBack", L10n.T("win.settings.playbook.back"), () => Back());
            BackButton.HorizontalAlignment = HorizontalAlignment.Left;
            CloseButton = HeaderButton("PlaybookClose", L10n.T("win.settings.playbook.close"), () => Close());
            // The caption set by HeaderButton still names the button and shows as its tooltip,
            // since only the icon is visible.
            CloseButton.Content = new FontIcon { Glyph = "\uE711", FontSize = 10.5 };
            header.Children.Add(BackButton);
            Grid.SetColumn(CloseButton, 1);
            header.Children.Add(CloseButton);
            Surface.Children.Add(header);

            var divider = new Border { Height = 1, Background = ThemeBrush("RelayDividerBrush") };
            Grid.SetRow(divider, 1);
            Surface.Children.Add(divider);
            Grid.SetRow(scroll, 2);
            Surface.Children.Add(scroll);

            Dialog = new ContentDialog
            {
                XamlRoot = owner.Root.XamlRoot,
                RequestedTheme = owner.Root.ActualTheme,
                Content = Surface,
                Background = ThemeBrush("RelayCanvasBrush"),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(8),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch
            };
            // Zeroed padding, margins and borders let Surface fill the dialog. The 580 and 660
            // maxima match the caps in Resize.
            Dialog.Resources["ContentDialogPadding"] = new Thickness(0);
            Dialog.Resources["ContentDialogTitleMargin"] = new Thickness(0);
            Dialog.Resources["ContentDialogBorderWidth"] = new Thickness(0);
            Dialog.Resources["ContentDialogSeparatorThickness"] = new Thickness(0);
            Dialog.Resources["ContentDialogMinWidth"] = 0.0;
            Dialog.Resources["ContentDialogMaxWidth"] = 580.0;
            Dialog.Resources["ContentDialogMaxHeight"] = 660.0;
            Dialog.Resources["ContentDialogTopOverlay"] = ThemeBrush("RelayCanvasBrush");
            AutomationProperties.SetName(Dialog, "Playbook");
            // Demo is null until one is created, so the stop is conditional.
            Dialog.Closing += (_, _) => Demo?.Stop();
            // Focus goes to Back when a play is already selected and to Close otherwise.
            Dialog.Opened += (_, _) => (SelectedPlayId.Length > 0 ? BackButton : CloseButton).Focus(FocusState.Programmatic);
            Surface.KeyDown += (_, args) => { if (args.Key == VirtualKey.Escape) { Close(); args.Handled = true; } };
            owner.Root.SizeChanged += OwnerSizeChanged;
            // Surface is sized before its content is built.
            Resize();
            // A given play opens straight into its detail view; otherwise the library is shown.
            if (initial != null)
                OpenDetail(initial);
            else
                ShowLibrary();
        }

        private static Button HeaderButton(string name, string caption, Action action)
        {
            var button = new Button
            {
                Name = name,
                Height = 26,
                MinHeight = 0,
                MinWidth = 0,
                Background = ThemeBrush("RelayCardBrush"),
                Foreground = ThemeBrush("RelaySecondaryTextBrush"),
                Padding = new Thickness(9, 0, 9, 0),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(4),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Hover uses the control brush and full text colour instead of the resting card and
            // secondary brushes.
            button.Resources["ButtonBackgroundPointerOver"] = ThemeBrush("RelayControlBrush");
            button.Resources["ButtonForegroundPointerOver"] = ThemeBrush("RelayTextBrush");
            AutomationProperties.SetName(button, caption);
            ToolTipService.SetToolTip(button, caption);
            button.Click += (_, _) => action();
            return button;
        }

        private void Resize()
        {
            var size = owner.Root.XamlRoot.Size;
            // Each side keeps a margin, with a floor and a cap. A 1000×800 root gives min(580,
            // 968) = 580 by min(660, 760) = 660. A 200×180 root gives max(260, 168) = 260 by
            // max(220, 140) = 220, so the surface can be larger than a very small window.
            Surface.Width = Math.Min(580, Math.Max(260, size.Width - 32));
            Surface.Height = Math.Min(660, Math.Max(220, size.Height - 40));
        }

        private void OwnerSizeChanged(object sender, SizeChangedEventArgs args) => Resize();
    }
}

partial class MainWindow
{

    /// <summary>
    /// A false value throws with the reason after a fixed prefix; each passing check increments
    /// b.checks.
    /// </summary>
    private void StandPairingCheck(bool value, string reason, ref ib b)
    {
        if (!value)
            throw new InvalidOperationException("Stand pairing UI: " + reason);
        b.checks++;
    }

    /// <summary>
    /// Clearing Page first means only the freshly built section is present, so later PreviewElement
    /// lookups find the new elements for this device.
    /// </summary>
    private void RenderStandPairing(JsonObject device, ref ib b)
    {
        state["relayQ"] = device;
        Page.Children.Clear();
        QStandPairingSection();
    }

    private bool StandPairingButtonEnabled(string name, ref ib b)
    {
        // Yields false when the named element is missing or is not a Button.
        return PreviewElement(Page, name) is Button button && button.IsEnabled;
    }

    /// <summary>
    /// Throws if QStandPairingStatus is absent, because the cast gives null and reading Text then
    /// fails.
    /// </summary>
    private string StandPairingStatus(ref ib b) => ((TextBlock)PreviewElement(Page, "QStandPairingStatus")).Text;
}
