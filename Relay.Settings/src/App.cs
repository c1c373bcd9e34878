using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace Relay.Settings;

/// <summary>
/// The Settings app: started by the engine as `--pipe NAME --engine PID`, or as `--preview DIR`.
/// The XAML compiler is not run, so App.xaml is read from beside the exe and the WinUI control
/// types it and MainWindow.xaml name are resolved through the controls' own metadata provider.
/// </summary>
public partial class App : Application, IXamlMetadataProvider
{
    private readonly XamlControlsXamlMetaDataProvider controls = new();
    private MainWindow? window;

    [STAThread]
    private static void Main()
    {
        // Unpackaged: the Windows App SDK runtime (the 1.8 release) is found and loaded before any WinUI call.
        Microsoft.Windows.ApplicationModel.DynamicDependency.Bootstrap.Initialize(0x00010008);
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Start(_ =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }

    public App()
    {
        XamlControlsXamlMetaDataProvider.Initialize();
        Resources = (ResourceDictionary)XamlReader.Load(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "App.xaml")));
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        window = new MainWindow();
        window.Activate();
    }

    public IXamlType GetXamlType(Type type) => controls.GetXamlType(type);

    public IXamlType GetXamlType(string fullName) => controls.GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => controls.GetXmlnsDefinitions();
}
