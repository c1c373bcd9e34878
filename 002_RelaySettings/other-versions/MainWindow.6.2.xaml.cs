// Member copies from src/MainWindow.6.2.xaml.cs that lose to their twins in the build; kept here unchanged, outside the build.
namespace Relay.Settings;

partial class MainWindow
{
    enum OnboardingStep{FirstWords,Reply,Persona,Edit,Partner,Eyes}
}
