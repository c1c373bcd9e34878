// Member copies from src/MainWindow.9.cs that lose to their twins in the build; kept here unchanged, outside the build.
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
