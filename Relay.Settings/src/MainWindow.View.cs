using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace Relay.Settings;

public partial class MainWindow
{
    // The XAML compiler, which would generate these, is not run: InitializeComponent binds the
    // named elements itself, so no element is connected by id.
    public void Connect(int connectionId, object target) { }

    public IComponentConnector? GetBindingConnector(int connectionId, object target) => null;

    /// <summary>Loads the view shipped beside the exe (MainWindow.xaml), makes it the window's
    /// content and binds the named elements of the "Layout elements" region.</summary>
    public void InitializeComponent()
    {
        Root = (Grid)XamlReader.Load(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "MainWindow.xaml")));
        Content = Root;
        T Named<T>(string name) => (T)Root.FindName(name);
        SidebarGrid = Named<Grid>(nameof(SidebarGrid));
        GateHost = Named<Border>(nameof(GateHost));
        QStageLayer = Named<Canvas>(nameof(QStageLayer));
        WindowDragRegion = Named<Grid>(nameof(WindowDragRegion));
        LabLayoutPreviewHint = Named<Border>(nameof(LabLayoutPreviewHint));
        LabLayoutPreviewHintText = Named<TextBlock>(nameof(LabLayoutPreviewHintText));
        TitleBarBackdrop = Named<Border>(nameof(TitleBarBackdrop));
        PageScroll = Named<ScrollViewer>(nameof(PageScroll));
        PageFooterHost = Named<Border>(nameof(PageFooterHost));
        Notice = Named<InfoBar>(nameof(Notice));
        PageFooter = Named<ContentPresenter>(nameof(PageFooter));
        Page = Named<StackPanel>(nameof(Page));
        SidebarBrandFooter = Named<StackPanel>(nameof(SidebarBrandFooter));
        SidebarLockup = Named<Image>(nameof(SidebarLockup));
        SidebarVersion = Named<TextBlock>(nameof(SidebarVersion));
        SidebarItems = Named<StackPanel>(nameof(SidebarItems));
        // An attached property the view would set, were its own types known to the XAML reader.
        ScrollBarAutoHide.SetIsEnabled(PageScroll, true);
    }
}
