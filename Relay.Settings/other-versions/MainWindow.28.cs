// Code moved out of the build from src/MainWindow.28.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{
    private string peopleQuery = "";
}
