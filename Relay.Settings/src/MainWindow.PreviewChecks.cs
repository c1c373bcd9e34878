/*
 * Gives the preview checks the assertion, button, state-fixture and capture entry points they call
 * by name. Only the plain Assert and Expect have bodies of their own. Both throw
 * InvalidOperationException on a false condition, which Boot's catch reports as a failed run.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml.Controls;

namespace Relay.Settings;

// The --preview self-checks' helpers under the names their callers use; most forward to the
// same-purpose helper kept under another name.
public partial class MainWindow
{
    void Assert(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// The overloads are told apart by the last parameter: ref int goes to CheckPortrait, ref
    /// List&lt;string&gt; goes to CheckStory, and no counter means the plain throw.
    /// </summary>
    static void Assert(bool condition, string message, ref int checks) => CheckPortrait(condition, message, ref checks);

    void Assert(bool condition, string description, ref List<string> checks) => CheckStory(condition, description, checks);

    static void Check(bool condition, string message, ref int checks) => CheckPreview(condition, message, ref checks);

    static void Check(bool condition, string description, List<string> checks) => CheckCompletion(condition, description, checks);

    /// <summary>
    /// The count rises only after the condition holds, so it equals the number of checks passed.
    /// Taking state by ref makes the increment reach the caller even if CheckState is a struct.
    /// </summary>
    static void Expect(bool condition, string description, ref CheckState state)
    {
        if (!condition) throw new InvalidOperationException("Share smoke test: " + description);
        state.checks++;
    }

    /// <summary>
    /// Invoke and ClickButton reach the same helper, as do ClickPreviewButton and PrimaryPointer.
    /// </summary>
    static void Invoke(Button button) => InvokeButton(button);

    static void ClickButton(Button button) => InvokeButton(button);

    static void ActivateButton(Button button) => InvokeFeatureButton(button);

    static void ClickPreviewButton(Button button) => InvokePairingButton(button);

    static void PrimaryPointer(Button button) => InvokePairingButton(button);

    static void ClickPreviewElement(Button button) => InvokeTestButton(button);

    void PreviewClick(string name) => InvokeShareControl(name);

    static string PreviewText(string key, string fallback) => Fallback(key, fallback);

    static Task SavePlaybookPopupAsync(PlaybookSession session, string directory, string name) =>
        SaveSheetPreviewAsync(session.Surface, directory, name);

    /// <summary>
    /// A new StageCaptureScope is made for each call, carrying this window and the output
    /// directory.
    /// </summary>
    Task SaveQStagePreview(string directory, string name, bool checkFloor) =>
        new StageCaptureScope { owner = this, directory = directory }.CapturePreviewGeometryAsync(name, checkFloor);

    static JsonObject CorePairingPreviewState(string phase, string token, bool prompt) => PairingRecoveryState(phase, token, prompt);

    static JsonObject PairingPreviewState(string phase, string token, bool prompt) => PairingRecoveryState(phase, token, prompt);

    static JsonObject QFixtureDevice(string address) => ScannedDevice(address);

    static JsonObject QFixtureProbe(bool passed, long epoch) => TestResult(passed, epoch);

    /// <summary>
    /// FirstWordsProbe builds its state through a fresh LaunchStoryScope, while StoryProbe calls
    /// the two-argument StoryState directly.
    /// </summary>
    JsonObject FirstWordsProbe(bool recording, bool busy, int turn, string output) =>
        new LaunchStoryScope { owner = this }.StoryState(recording, busy, turn, output);

    JsonObject StoryProbe(bool recording, bool busy) => StoryState(recording, busy);

    bool HoldHintShown(string hold) => ComposerShowsHold(hold);

    bool ScenePrimary() => ComposerInkUnset();

    bool ScenePrimaryHidden() => ComposerUsesBusyInk();

    double[] StoryEnvelope() => WaveOpacities();
}
