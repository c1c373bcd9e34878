// Member copies from src/MainWindow.28.cs that lose to their twins in the build; kept here unchanged, outside the build.
namespace Relay.Settings;

partial class MainWindow
{
    private string peopleQuery = "";
}
