/*
 * Builds a borderless WPF installer window entirely in code: a branded sidebar, plus a content
 * grid whose row 1 switches between three pages (options, progress, completion) under one heading
 * and one primary button. The primary button acts as a two-step state machine. The first click
 * normalizes and validates the folder through Program, shows the progress page, runs
 * Program.Install on a thread-pool task and then shows completion. A later click optionally
 * launches Relay.exe and closes. The busy, complete and target fields are shared between that
 * click handler, ShowInstalling and ShowComplete. CapturePreview checks layout rules and renders
 * the window to a PNG.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Shell;
using System.Xml.Linq;

/// <summary>
/// Pages are switched by toggling Visibility, not by replacing elements, so every control is
/// created once in Build and reused for the life of the window.
/// </summary>
sealed class InstallerWindow : Window
{
    Grid content;
    TextBlock heading, description, notice, locationLabel;
    TextBox directory;
    Button browse, primary, close;
    CheckBox desktop, launch;
    FrameworkElement options, progressPage, completePage;
    /// <summary>
    /// busy blocks Escape, window closing and the close button while an install runs; complete
    /// switches the primary button to its launch-and-close role; existing marks a prior install
    /// that locks the location.
    /// </summary>
    bool busy, complete, existing;
    /// <summary>
    /// Normalized folder from the last install attempt; it stays null until a click gets past
    /// NormalizeTarget, and ShowComplete and the launch step read it.
    /// </summary>
    string target;
    /// <summary>
    /// Either the folder of a found install or LocalApplicationData\Relay; it seeds both the text
    /// box and the completion page's path text.
    /// </summary>
    readonly string initialTarget;
    readonly bool preview;
    static string T(string key) { return Localizer.Translate(key); }

    internal InstallerWindow(bool previewMode)
    {
        preview = previewMode;
        Title = T("win.installer.title");
        Width = 820; Height = 530; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowStyle = WindowStyle.None;
        Background = Brushes.White;
        FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI");
        FontSize = 13; UseLayoutRounding = true; SnapsToDevicePixels = true;
        // With WindowStyle None, this chrome makes the top 42 pixels act as a draggable caption
        // and rounds the corners; the zero resize border matches NoResize.
        var chrome = new WindowChrome { CaptionHeight = 42, CornerRadius = new CornerRadius(12), ResizeBorderThickness = new Thickness(0), GlassFrameThickness = new Thickness(0) };
        WindowChrome.SetWindowChrome(this, chrome);
        // OnLoad caching makes EndInit read the whole stream, so the icon stays valid after the
        // using block disposes the stream.
        using (var icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("Relay.Brand"))
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = icon;
            bitmap.EndInit();
            Icon = bitmap;
        }
        // Preview mode never looks up an existing install, so previews start on the default folder
        // unless PreviewExisting is called.
        var fixedPath = preview ? null : Program.ExistingInstall();
        existing = fixedPath != null;
        initialTarget = fixedPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Relay");
        // Must run after existing and initialTarget are set, because Build reads both for the text
        // box, the browse button and the notice.
        Build();
        KeyDown += (sender, e) => { if (e.Key == Key.Escape && !busy) Close(); };
        // Cancels every close request while busy, whether it comes from Alt+F4, Escape or the
        // close button.
        Closing += (sender, e) => { if (busy) e.Cancel = true; };
        Loaded += (sender, e) => Focus();
    }

    /// <summary>
    /// Parses strings like "#1639C6" into a new brush on each call; a malformed string makes the
    /// converter throw.
    /// </summary>
    static Brush Color(string hex) { return (Brush)new BrushConverter().ConvertFromString(hex); }

    static TextBlock Text(string value, double size, string color)
    {
        return new TextBlock { Text = value, FontSize = size, Foreground = Color(color), TextWrapping = TextWrapping.Wrap };
    }

    /// <summary>
    /// ShowComplete relies on this layout: the Border's Child is the panel passed in here.
    /// </summary>
    static Border Card(UIElement child)
    {
        return new Border { Background = Color("#F6F7FA"), BorderBrush = Color("#E8EBF0"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(16), Child = child };
    }

    void Build()
    {
        // These styles are keyed only by TargetType, so they apply implicitly to every Button and
        // CheckBox in the window. They give hover and disabled opacity, a thicker border on
        // keyboard focus, and a tick path that appears only when a checkbox is checked.
        Resources = (ResourceDictionary)XamlReader.Parse(@"<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
<Style TargetType='Button'><Setter Property='Cursor' Value='Hand'/><Setter Property='Foreground' Value='#323746'/><Setter Property='Background' Value='#FFFFFF'/><Setter Property='BorderBrush' Value='#DFE3EC'/><Setter Property='Padding' Value='14,8'/><Setter Property='FontSize' Value='13'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'><Border x:Name='b' CornerRadius='8' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Opacity' Value='0.82'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='#8EA5FA'/><Setter TargetName='b' Property='BorderThickness' Value='2'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter TargetName='b' Property='Opacity' Value='0.48'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>
<Style TargetType='CheckBox'><Setter Property='Cursor' Value='Hand'/><Setter Property='Foreground' Value='#323746'/><Setter Property='VerticalContentAlignment' Value='Center'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='CheckBox'><Grid><Grid.ColumnDefinitions><ColumnDefinition Width='20'/><ColumnDefinition Width='*'/></Grid.ColumnDefinitions><Border x:Name='box' Width='18' Height='18' CornerRadius='5' BorderBrush='#CDD3DE' BorderThickness='1' Background='White' VerticalAlignment='Center'><Path x:Name='tick' Data='M 4,8 L 7,11 L 13,5' Stroke='White' StrokeThickness='1.7' Visibility='Collapsed'/></Border><ContentPresenter Grid.Column='1' Margin='10,0,0,0' VerticalAlignment='Center'/></Grid><ControlTemplate.Triggers><Trigger Property='IsChecked' Value='True'><Setter TargetName='box' Property='Background' Value='#1639C6'/><Setter TargetName='box' Property='BorderBrush' Value='#1639C6'/><Setter TargetName='tick' Property='Visibility' Value='Visible'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='box' Property='BorderBrush' Value='#537AFF'/><Setter TargetName='box' Property='BorderThickness' Value='2'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>
</ResourceDictionary>");
        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(292) });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        Content = root;
        var side = new Grid { Background = Color("#102FB2") };
        root.Children.Add(side);
        var brand = new StackPanel { Margin = new Thickness(34, 0, 28, 0), VerticalAlignment = VerticalAlignment.Center };
        var logo = new Image { Source = Logo(), Width = 190, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 34) };
        brand.Children.Add(logo);
        var slogan = Text(T("auth.login.tagline"), 28, "#FFFFFF"); slogan.FontWeight = FontWeights.Light; slogan.LineHeight = 37;
        brand.Children.Add(slogan);
        side.Children.Add(brand);
        // Shares the sidebar cell with the vertically centered brand stack; bottom alignment keeps
        // the version line below it.
        side.Children.Add(new TextBlock { Text = "WINDOWS · " + BuildInfo.Version, FontSize = 10, Foreground = Color("#B0BEF5"), Margin = new Thickness(34, 0, 0, 28), VerticalAlignment = VerticalAlignment.Bottom });

        var main = new Grid { Background = Color("#FDFDFE") };
        Grid.SetColumn(main, 1);
        root.Children.Add(main);
        close = new Button { Content = "×", FontSize = 22, Width = 34, Height = 32, Padding = new Thickness(0), BorderBrush = Brushes.Transparent, Background = Brushes.Transparent, Foreground = Color("#89909F"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 10, 12, 0), ToolTip = T("win.installer.close") };
        close.Click += (sender, e) => Close();
        // The button sits inside the 42-pixel caption area, so without this flag its clicks would
        // start a window drag instead of reaching the button.
        WindowChrome.SetIsHitTestVisibleInChrome(close, true);
        main.Children.Add(close);
        content = new Grid { Margin = new Thickness(36, 56, 36, 28) };
        main.Children.Add(content);
        // Row 0 holds the header, row 1 the current page, row 3 a star-sized spacer that pushes
        // the footer in row 4 to the bottom.
        for (var i = 0; i < 5; i++) content.RowDefinitions.Add(new RowDefinition { Height = i == 3 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });

        var header = new StackPanel();
        heading = Text(T("auth.welcome"), 27, "#202534"); heading.FontWeight = FontWeights.SemiBold; heading.Margin = new Thickness(0, 0, 0, 26);
        header.Children.Add(heading);
        // Starts collapsed; it becomes visible only for the retry hint or a non-empty install
        // warning.
        description = Text("", 13, "#7A8292"); description.Visibility = Visibility.Collapsed; description.Margin = new Thickness(0, 0, 0, 26);
        header.Children.Add(description);
        content.Children.Add(header);

        var optionsPanel = new StackPanel();
        var locationPanel = new StackPanel();
        locationLabel = Text(T("win.installer.location"), 12, "#747E91");
        locationPanel.Children.Add(locationLabel);
        var locationInput = new Grid { Margin = new Thickness(0, 9, 0, 0) };
        locationInput.ColumnDefinitions.Add(new ColumnDefinition());
        locationInput.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // For an existing install the field is read-only and Browse is disabled, so the install
        // goes to the folder that was found.
        directory = new TextBox { Text = initialTarget, IsReadOnly = existing, FontSize = 12, VerticalContentAlignment = VerticalAlignment.Center, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = Color("#313A4C"), Padding = new Thickness(0, 5, 8, 5), ToolTip = initialTarget };
        // The tooltip follows the text, so a long path that is cut off in the field can still be
        // read in full.
        directory.TextChanged += (sender, e) => directory.ToolTip = directory.Text;
        locationInput.Children.Add(directory);
        AutomationProperties.SetName(directory, T("win.installer.location"));
        browse = new Button { Content = T("win.installer.change"), Padding = new Thickness(10, 5, 10, 5), IsEnabled = !existing };
        Grid.SetColumn(browse, 1); locationInput.Children.Add(browse);
        locationPanel.Children.Add(locationInput);
        optionsPanel.Children.Add(Card(locationPanel));
        desktop = new CheckBox { Content = T("win.installer.desktopShortcut"), IsChecked = true, Margin = new Thickness(2, 18, 0, 0) };
        optionsPanel.Children.Add(desktop);
        notice = Text(T("win.installer.existing"), 11, "#9198A5"); notice.Margin = new Thickness(0, 16, 0, 0); notice.Visibility = existing ? Visibility.Visible : Visibility.Collapsed;
        optionsPanel.Children.Add(notice);
        options = optionsPanel; Grid.SetRow(options, 1); content.Children.Add(options);

        var progressPanel = new StackPanel();
        progressPanel.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Foreground = Color("#1639C6"), Background = Color("#E8EDF9"), BorderThickness = new Thickness(0), Margin = new Thickness(0, 12, 0, 20) });
        progressPanel.Children.Add(Text(T("win.installer.preparing"), 13, "#7A8292"));
        // The options, progress and completion pages all sit in row 1; the handlers below keep
        // exactly one of them visible.
        progressPage = progressPanel; progressPage.Visibility = Visibility.Collapsed; Grid.SetRow(progressPage, 1); content.Children.Add(progressPage);

        var completeLayout = new StackPanel();
        var completePanel = new StackPanel();
        completePanel.Children.Add(Text(T("win.installer.location"), 12, "#747E91"));
        // ShowComplete finds this TextBlock by position, as child 1 of the card's inner panel, not
        // by its Name; inserting an element before it would break that lookup.
        var path = Text(initialTarget, 12, "#7A8292"); path.Margin = new Thickness(0, 10, 0, 0);
        completePanel.Children.Add(path);
        path.Name = "DonePath";
        completeLayout.Children.Add(Card(completePanel));
        launch = new CheckBox { Content = T("win.installer.launch"), IsChecked = true, Margin = new Thickness(2, 20, 0, 0) };
        completeLayout.Children.Add(launch);
        completePage = completeLayout; completePage.Visibility = Visibility.Collapsed; Grid.SetRow(completePage, 1); content.Children.Add(completePage);

        var footer = new StackPanel();
        // IsDefault lets Enter trigger whichever role the button currently has.
        primary = new Button { Content = T("win.installer.install"), Background = Color("#1639C6"), BorderBrush = Color("#1639C6"), Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, Height = 44, IsDefault = true };
        footer.Children.Add(primary);
        Grid.SetRow(footer, 4); content.Children.Add(footer);

        browse.Click += (sender, e) =>
        {
            // Opens at the current text; a cancelled dialog leaves the field unchanged.
            using (var picker = new System.Windows.Forms.FolderBrowserDialog { Description = T("win.installer.chooseFolder"), SelectedPath = directory.Text, ShowNewFolderButton = true })
            if (picker.ShowDialog() == System.Windows.Forms.DialogResult.OK) directory.Text = picker.SelectedPath;
        };
        primary.Click += async (sender, e) =>
        {
            // Second role: after a successful install the click only launches and closes.
            if (complete)
            {
                if (launch.IsChecked == true)
                {
                    // Starts Relay.exe from the install folder with that folder as the working
                    // directory. If starting fails, the error is shown and the window stays open,
                    // so the user can clear Launch and finish.
                    try { Process.Start(new ProcessStartInfo(Path.Combine(target, "Relay.exe"))
                        { UseShellExecute = true, WorkingDirectory = target }); }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, ex.Message, T("win.installer.launchFailed"));
                        return;
                    }
                }
                Close();
                return;
            }
            try
            {
                // Normalizing and validating happen before ShowInstalling, so a rejected path
                // throws into the catch while the options page is still showing.
                target = Program.NormalizeTarget(directory.Text);
                Program.ValidateTarget(target);
                // The checkbox is read on the UI thread before Task.Run, because WPF controls
                // cannot be accessed from the pool thread.
                var shortcut = desktop.IsChecked == true;
                ShowInstalling();
                // Install runs off the UI thread so the indeterminate bar keeps animating. The
                // await resumes on the UI thread, where ShowComplete can touch controls. The
                // returned warning is shown in the description when it is non-empty.
                var warning = await Task.Run(() => Program.Install(target, shortcut));
                ShowComplete(warning);
            }
            catch (Exception error)
            {
                // busy must be cleared here, or Escape, the close button and window closing would
                // stay blocked after a failure; the field keeps the user's text for the retry.
                busy = false;
                close.IsEnabled = true;
                progressPage.Visibility = Visibility.Collapsed;
                options.Visibility = Visibility.Visible;
                heading.Text = T("win.installer.incomplete");
                description.Visibility = Visibility.Visible;
                description.Text = T("win.installer.retryHint");
                primary.IsEnabled = true;
                primary.Content = T("win.installer.retry");
                MessageBox.Show(this, error.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        };
    }

    /// <summary>
    /// Reads the embedded XML resource and turns every element whose local name is path, in any
    /// namespace, into a white fill of the geometry in its d attribute; no other attributes or
    /// elements are applied.
    /// </summary>
    static DrawingImage Logo()
    {
        var drawing = new DrawingGroup();
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Relay.Lockup"))
        {
            var document = System.Xml.Linq.XDocument.Load(stream);
            foreach (var path in document.Descendants().Where(x => x.Name.LocalName == "path"))
                drawing.Children.Add(new GeometryDrawing(Brushes.White, null, Geometry.Parse((string)path.Attribute("d"))));
        }
        return new DrawingImage(drawing);
    }

    internal void ShowInstalling()
    {
        // Sets busy and disables both close and primary together; CapturePreview treats that
        // pairing as a rule.
        busy = true; close.IsEnabled = false;
        options.Visibility = Visibility.Collapsed; completePage.Visibility = Visibility.Collapsed; progressPage.Visibility = Visibility.Visible;
        heading.Text = T("win.installer.installing");
        description.Visibility = Visibility.Collapsed;
        primary.Content = T("win.installer.progress");
        primary.IsEnabled = false;
    }

    internal void ShowComplete(string warning)
    {
        // Clearing busy and setting complete makes the next primary click take the
        // launch-and-close branch.
        busy = false; complete = true; close.IsEnabled = true;
        options.Visibility = Visibility.Collapsed; progressPage.Visibility = Visibility.Collapsed; completePage.Visibility = Visibility.Visible;
        heading.Text = T("win.installer.installed");
        // warning must be non-null, since its Length is read.
        description.Text = warning; description.Visibility = warning.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Walks completePage to its first child Border, then to that Border's StackPanel, then to
        // child 1, which is the path TextBlock. target ?? directory.Text covers previews, where no
        // install ran and target is null.
        var text = (StackPanel)((Border)((StackPanel)completePage).Children[0]).Child;
        ((TextBlock)text.Children[1]).Text = target ?? directory.Text;
        primary.IsEnabled = true;
        primary.Content = T("win.installer.finish");
    }

    /// <summary>
    /// Recreates the existing-install look for previews without asking Program; the folder text
    /// itself is left unchanged.
    /// </summary>
    internal void PreviewExisting() {
        directory.IsReadOnly = true; browse.IsEnabled = false; notice.Visibility = Visibility.Visible;
    }

    internal void CapturePreview(string path, double scale) {
        // UpdateLayout, followed by a dispatcher round at ApplicationIdle, lets pending layout and
        // render work finish so ActualHeight and the transforms are current.
        UpdateLayout();
        Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() => {}));
        // While busy, both buttons must be disabled, or the running install could be interrupted.
        if (busy && (primary.IsEnabled || close.IsEnabled))
            throw new Exception("Installer can be interrupted while busy");
        // Works in content's coordinates: the options page must end at least 8 px above the
        // primary button. For example, options ending at y=300 with the button at y=305 fail,
        // since 300 > 297.
        if (options.Visibility == Visibility.Visible) {
            var optionsBottom = options.TransformToAncestor(content)
                .Transform(new Point(0, options.ActualHeight)).Y;
            var footerTop = primary.TransformToAncestor(content).Transform(new Point()).Y;
            if (optionsBottom > footerTop - 8) throw new Exception("Install options overlap footer");
        }
        if (completePage.Visibility == Visibility.Visible) {
            var contentBottom = completePage.TransformToAncestor(content)
                .Transform(new Point(0, completePage.ActualHeight)).Y;
            var footerTop = primary.TransformToAncestor(content).Transform(new Point()).Y;
            // A launch checkbox shorter than 16 px is treated as clipped, even when the page ends
            // above the footer.
            if (contentBottom > footerTop - 8 || launch.ActualHeight < 16)
                throw new Exception("Completion layout overlaps or clips");
        }
        // Pixel size and DPI scale together: scale 2 on the 820×530 window gives a 1640×1060
        // bitmap at 192 DPI, so the same layout is rendered at double resolution.
        var bitmap = new RenderTargetBitmap((int)(ActualWidth * scale), (int)(ActualHeight * scale), 96 * scale, 96 * scale, PixelFormats.Pbgra32);
        bitmap.Render(this);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create overwrites any existing file at path.
        using (var file = File.Create(path)) encoder.Save(file);
    }
}
