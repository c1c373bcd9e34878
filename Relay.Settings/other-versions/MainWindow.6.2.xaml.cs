// Code moved out of the build from src/MainWindow.6.2.xaml.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{
    enum OnboardingStep{FirstWords,Reply,Persona,Edit,Partner,Eyes}
}
