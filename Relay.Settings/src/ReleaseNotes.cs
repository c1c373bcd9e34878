using System.Globalization;
using System.Text.RegularExpressions;

namespace Relay.Settings;

/// One highlight in the What's New sheet and its bundled copies.
internal sealed record ReleaseNote(string Icon, string Title, string Body);

/// Bundled release notes in a paragraph format: a leading glyph,
/// whitespace and the title, the following lines the body, a blank
/// line between highlights.
internal static class ReleaseNotes
{
    /// Paragraphs become highlights; the glyph and title come off the
    /// front of the first line only. A paragraph whose first line does
    /// not open with a glyph and whitespace stays whole as the body.
    internal static IReadOnlyList<ReleaseNote> Parse(string text)
    {
        var notes = new List<ReleaseNote>();
        foreach (var paragraph in Regex.Split(text.Replace("\r\n", "\n").Trim(), @"\n\s*\n"))
        {
            if (string.IsNullOrWhiteSpace(paragraph))
            {
                continue;
            }
            var newline = paragraph.IndexOf('\n');
            var head = (newline < 0 ? paragraph : paragraph[..newline]).Trim();
            var glyph = head.Length > 0 ? StringInfo.GetNextTextElement(head) : "";
            if (newline > 0 && head.Length > 0 && !char.IsLetterOrDigit(head[0]) &&
                head.Length > glyph.Length && char.IsWhiteSpace(head[glyph.Length]))
            {
                notes.Add(new ReleaseNote(
                    glyph,
                    head[glyph.Length..].Trim(),
                    paragraph[(newline + 1)..].Trim()));
            }
            else
            {
                notes.Add(new ReleaseNote("", "", paragraph.Trim()));
            }
        }
        return notes;
    }

    /// The version this build was stamped with, so the bundled copy
    /// shown is always the one this binary shipped with.
    internal static string BundledVersion =>
        typeof(ReleaseNotes).Assembly.GetName().Version?.ToString(3) ?? "";

    /// This build's own notes for a language - the caller's first,
    /// then English, then Chinese. A missing or unreadable copy drops
    /// to the next; when none is found the result is empty.
    internal static string LoadBundled(string language)
    {
        var region = language == "zh-Hans" ? "zh" : language;
        foreach (var lang in new[] { region, "en", "zh" }.Distinct())
        {
            try
            {
                var file = Path.Combine(AppContext.BaseDirectory, "Assets", "ReleaseNotes", $"{BundledVersion}.{lang}.txt");
                if (File.Exists(file))
                {
                    var body = File.ReadAllText(file).Trim();
                    if (body is { Length: > 0 })
                    {
                        return body;
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        return "";
    }
}
