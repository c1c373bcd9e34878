// Member copies from src/MainWindow.23.xaml.cs that lose to their twins in the build; kept here unchanged, outside the build.
namespace Relay.Settings;

partial class MainWindow
{

    Task OpenAccountPageAsync() => OpenAccountWebsiteAsync("account");
}
