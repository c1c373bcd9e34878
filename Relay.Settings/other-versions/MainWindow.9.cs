// Code moved out of the build from src/MainWindow.9.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{
    static bool IsSceneAppInstalled(string identifier)
    {
        SceneApp? sceneApp=SceneAppFor(identifier);
        if (sceneApp is null) return ResolveAppIconSource(identifier) is not null;
        return InstalledSceneApp(sceneApp) is not null || RunningExecutable(sceneApp.Executables) is not null;
    }
}
