// Code moved out of the build from src/MainWindow.23.xaml.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{

    Task OpenAccountPageAsync() => OpenAccountWebsiteAsync("account");
}
