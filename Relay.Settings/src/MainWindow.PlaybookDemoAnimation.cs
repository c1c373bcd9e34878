/*
 * Plays a scripted playbook demo. An outline grows into view, then each turn's spoken text is
 * typed out, any fragment of the previous result that this turn changes is briefly highlighted,
 * and the new result is typed out. RunAsync drives the sequence and updates the shared
 * IsAnimating, VisibleTurnIndex and PlaybackError state. Cancellation ends playback silently,
 * while any other exception is stored and the final state is shown.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using System.Globalization;
using System.Text.Json.Nodes;

namespace Relay.Settings;
public partial class MainWindow : Window
{
    private sealed partial class PlaybookDemo : IDisposable
    {
        private async Task RunAsync(CancellationToken token)
        {
            try
            {
                // With reduced motion the whole sequence is skipped in favour of the final state.
                if (ReducedMotion) { ShowFinal(); return; }
                IsAnimating = true;
                VisibleTurnIndex = 0;
                spoken.Text = "";
                // Clearing the result text and its highlighters lets a rerun start from a blank
                // view.
                SetResult("", false);
                result.TextHighlighters.Clear();
                if (turns.Length > 0) SetContext(turns[0]);
                if (screenOutline != null) screenOutline.Opacity = 0;
                await Task.Delay(320, token);
                if (screenOutline != null && screenScale != null)
                {
                    screenOutline.Opacity = 1;
                    // Twelve 30 ms frames scale the outline linearly up to 1. At frame 6, for
                    // example, ScaleX is 0.14 + 0.43 = 0.57 and ScaleY is 0.35 + 0.325 = 0.675.
                    for (var frame = 1; frame <= 12; frame++)
                    {
                        screenScale.ScaleX = 0.14 + 0.86 * frame / 12.0;
                        screenScale.ScaleY = 0.35 + 0.65 * frame / 12.0;
                        await Task.Delay(30, token);
                    }
                    await Task.Delay(160, token);
                }
                var previous = "";
                for (var i = 0; i < turns.Length; i++)
                {
                    VisibleTurnIndex = i;
                    var turn = turns[i];
                    if (i > 0) await Task.Delay(Text(play, "id", "") == "peopleTone" ? 700 : 420, token);
                    SetContext(turn);
                    spoken.Text = "";
                    Speak(true);
                    await RevealAsync(Text(turn, "spoken", ""), value => spoken.Text = value, 1150, token);
                    Speak(false);
                    await Task.Delay(260, token);
                    var highlight = Text(turn, "highlight", "");
                    // For voiceEdit turns without an explicit highlight, the fragment is derived
                    // by diffing the previous result against this turn's result.
                    if (highlight.Length == 0 && Text(play, "id", "") == "voiceEdit" && i > 0)
                        highlight = ChangedFragment(previous, Text(turn, "result", ""));
                    // The fragment is located in the previous result, which is still on screen. If
                    // it is not found, the index is -1 and the highlight step is skipped.
                    var bridgeStart = highlight.Length == 0 ? -1 : previous.IndexOf(highlight, StringComparison.Ordinal);
                    if (bridgeStart >= 0)
                    {
                        TextHighlighter highlighter = new()
                        {
                            Background = PlaybookBrush(53, 89, 214, 160),
                            Foreground = PlaybookBrush(255, 255, 255, 255)
                        };
                        highlighter.Ranges.Add(new TextRange { StartIndex = bridgeStart, Length = highlight.Length });
                        result.TextHighlighters.Add(highlighter);
                        await Task.Delay(650, token);
                        // Highlighters are removed before the new result is typed, so no range
                        // points into replaced text.
                        result.TextHighlighters.Clear();
                        await Task.Delay(120, token);
                    }
                    await RevealAsync(Text(turn, "result", ""), value => SetResult(value, true), 1250, token);
                    // The previous result is kept so the next turn can locate or derive its
                    // highlight.
                    previous = Text(turn, "result", "");
                    SetResult(previous, false);
                    if (i < turns.Length - 1)
                        await Task.Delay(Text(play, "id", "") == "peopleTone" ? 1300 : 700, token);
                }
                IsAnimating = false;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { PlaybackError = ex; ShowFinal(); }
        }

        private static async Task RevealAsync(string text, Action<string> update, int maximumDuration, CancellationToken token)
        {
            // Revealing by text element never splits a surrogate pair or combining sequence. Each
            // step waits maximumDuration divided by the element count, clamped to 12–38 ms. For
            // example, 1150 ms over 50 elements gives 23 ms, and over 10 elements it gives 38 ms.
            // Empty text only produces update("").
            var starts = StringInfo.ParseCombiningCharacters(text);
            update("");
            for (var i = 0; i < starts.Length; i++)
            {
                token.ThrowIfCancellationRequested();
                // Each step shows text up to the start of the next element, or the whole text on
                // the last step.
                update(text[..(i + 1 < starts.Length ? starts[i + 1] : text.Length)]);
                await Task.Delay(Math.Clamp(maximumDuration / starts.Length, 12, 38), token);
            }
        }

        /// <summary>
        /// Trims the common prefix and suffix and returns what remains of before. For example,
        /// "send at 5" against "send at 6" returns "5". Identical strings return "".
        /// </summary>
        private static string ChangedFragment(string before, string after)
        {
            var prefix = 0;
            while (prefix < Math.Min(before.Length, after.Length) && before[prefix] == after[prefix]) prefix++;
            var suffix = 0;
            // The suffix is bounded by the remaining length so it never overlaps the prefix.
            while (suffix < before.Length - prefix && suffix < after.Length - prefix
                   && before[before.Length - 1 - suffix] == after[after.Length - 1 - suffix])
                suffix++;
            return before[prefix..(before.Length - suffix)];
        }

        public void Dispose() { disposed = true; Stop(); Surface.Loaded -= OnLoaded; }
    }

    internal record Choice(string Id, string Name) { public override string ToString() => Name; }

    /// <summary>
    /// Walks the tree depth-first and lazily yields every descendant of type T, excluding element
    /// itself.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject element) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(element);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(element, i);
            if (child is T match) yield return match;
            foreach (var nested in FindVisualChildren<T>(child)) yield return nested;
        }
    }
}
