using Microsoft.UI.Xaml.Markup;

namespace Relay.Settings;

public partial class MainWindow
{
    // The XAML compiler, which would generate these, is not run: InitializeComponent binds the
    // named elements itself, so no element is connected by id.
    public void Connect(int connectionId, object target) { }

    public IComponentConnector? GetBindingConnector(int connectionId, object target) => null;
}
