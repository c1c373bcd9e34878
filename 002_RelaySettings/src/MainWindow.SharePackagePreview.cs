namespace Relay.Settings;

public partial class MainWindow
{
}
