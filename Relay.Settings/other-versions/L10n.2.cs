using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Relay.Settings;

internal static class L10n
{
    /// <summary>
    /// Read on the first lookup. If the file is missing or unreadable, or its JSON is invalid, the
    /// catalog stays empty and every lookup returns its key.
    /// </summary>
    private static readonly Lazy<Dictionary<string, Dictionary<string, string>>> Catalog = new(Load);
    /// <summary>
    /// Group 1 is an optional 1-based position such as "2$", group 2 is the precision after the
    /// dot, and group 3 is the conversion character. Flags, width and length modifiers are matched
    /// only so they are dropped.
    /// </summary>
    private static readonly Regex MacSpecifier = new(
        @"%(?:(\d+)\$)?[-+ #0]*\d*(?:\.(\d+))?(?:hh|h|ll|l|q|z|t|j)?([@dDiuUfFeEgGsS%])",
        RegexOptions.CultureInvariant);

    public static string Language { get; private set; } = InitialLanguage();

    /// <summary>
    /// Only the primary subtag counts: "zh_TW" becomes "zh-TW", then "zh", then zh-Hans. Null,
    /// empty and unknown tags give en.
    /// </summary>
    public static string Resolve(string? tag) =>
        (tag ?? "").Trim().Replace('_', '-').Split('-')[0].ToLowerInvariant() switch
        {
            "zh" => "zh-Hans",
            "ja" => "ja",
            _ => "en"
        };

    public static void SetLanguage(string? tag) => Language = Resolve(tag);

    public static string T(string key) => TryGet(key) ?? key;

    /// <summary>
    /// An empty catalog value counts as missing, so lookup falls through to English and then to
    /// null.
    /// </summary>
    public static string? TryGet(string key)
    {
        var catalog = Catalog.Value;
        foreach (var language in new[] { Language, "en" })
        {
            if (catalog.TryGetValue(language, out var values)
                && values.TryGetValue(key, out var value)
                && value.Length > 0)
                return value;
        }
        return null;
    }

    /// <summary>
    /// If the localized pattern fails to format, the English pattern is tried with the same
    /// arguments. If that also fails, the unformatted localized text is returned.
    /// </summary>
    public static string F(string key, params object?[] args)
    {
        var localized = Format(T(key), args);
        if (localized != null) return localized;
        var fallback = Catalog.Value.TryGetValue("en", out var values)
                       && values.TryGetValue(key, out var value)
            ? value
            : null;
        return (fallback == null ? null : Format(fallback, args)) ?? T(key);
    }

    public static string? Format(string pattern, params object?[] args)
    {
        try
        {
            // string.Format throws FormatException when a placeholder index reaches past the
            // supplied arguments, which is turned into null here.
            return string.Format(CultureInfo.CurrentCulture, ToDotNetFormat(pattern), args);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Example: "%2$@ has %d items" becomes "{1} has {2} items". The positional %2$ maps to index 1
    /// and raises the sequential counter to 2, so the following %d takes {2}. "%.1f%%" becomes
    /// "{0:F1}%".
    /// </summary>
    public static string ToDotNetFormat(string pattern)
    {
        var output = new StringBuilder(pattern.Length + 8);
        var sequential = 0;
        var cursor = 0;
        foreach (Match match in MacSpecifier.Matches(pattern))
        {
            // Braces in the literal text are doubled so string.Format does not read them as format
            // items.
            AppendLiteral(output, pattern.AsSpan(cursor, match.Index - cursor));
            cursor = match.Index + match.Length;
            var type = match.Groups[3].Value[0];
            if (type == '%')
            {
                output.Append('%');
                continue;
            }

            // A position of "0$" gives -1, which is clamped to 0 when the item is written.
            var zero = match.Groups[1].Success
                ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) - 1
                : sequential++;
            if (match.Groups[1].Success) sequential = Math.Max(sequential, zero + 1);
            output.Append('{').Append(Math.Max(zero, 0).ToString(CultureInfo.InvariantCulture));
            // Without a precision, f and e default to six digits, as printf does.
            if (type is 'F' or 'f')
                output.Append(":F").Append(match.Groups[2].Success ? match.Groups[2].Value : "6");
            else if (type is 'E' or 'e')
                output.Append(':').Append(type).Append(match.Groups[2].Success ? match.Groups[2].Value : "6");
            output.Append('}');
        }
        AppendLiteral(output, pattern.AsSpan(cursor));
        return output.ToString();
    }

    /// <summary>
    /// Tries l10n of the current language, then l10n.en, then the group at the top level of the
    /// contract.
    /// </summary>
    public static JsonNode? ContractGroup(JsonNode? contract, string group) =>
        contract?["l10n"]?[Language]?[group] ?? contract?["l10n"]?["en"]?[group]
        ?? contract?[group];

    /// <summary>
    /// The variant with a trailing space is replaced first, so that space is consumed and does not
    /// remain before the new word.
    /// </summary>
    public static string Platformize(string text) => text
        .Replace("这台 Mac ", "这台电脑")
        .Replace("这台 Mac", "这台电脑")
        .Replace("this Mac", "this PC")
        .Replace("This Mac", "This PC")
        .Replace("このMac", "このPC")
        .Replace("この Mac", "この PC");

    public static string WithoutScreenRecordingNote(string text) => text
        .Replace("需要屏幕录制权限。", "")
        .Replace("需要屏幕录制权限；", "")
        .Replace("需要屏幕录制权限，", "")
        .Replace("，需要屏幕录制权限", "")
        .Replace(" Requires Screen Recording permission.", "")
        .Replace("Requires Screen Recording permission. ", "")
        .Replace("Needs the Screen Recording permission. ", "")
        .Replace("“画面収録”の許可が必要です。", "");

    private static void AppendLiteral(StringBuilder builder, ReadOnlySpan<char> text)
    {
        foreach (var ch in text)
        {
            if (ch == '{') builder.Append("{{");
            else if (ch == '}') builder.Append("}}");
            else builder.Append(ch);
        }
    }

    /// <summary>
    /// Order of precedence: --language with a value after it, then --preview (forced to zh-Hans),
    /// then the environment variable, then the UI culture. A trailing --language with no value is
    /// ignored.
    /// </summary>
    private static string InitialLanguage()
    {
        var arguments = Environment.GetCommandLineArgs();
        var explicitIndex = Array.IndexOf(arguments, "--language");
        if (explicitIndex >= 0 && explicitIndex + 1 < arguments.Length)
            return Resolve(arguments[explicitIndex + 1]);
        if (arguments.Contains("--preview")) return "zh-Hans";
        var environment = Environment.GetEnvironmentVariable("RELAY_UI_LANGUAGE");
        if (!string.IsNullOrWhiteSpace(environment)) return Resolve(environment);
        return Resolve(System.Globalization.CultureInfo.CurrentUICulture.Name);
    }

    /// <summary>
    /// Non-object language entries and non-string values are skipped. Exceptions other than the
    /// three caught here are not handled in this method.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> Load()
    {
        var result = new Dictionary<string, Dictionary<string, string>>();
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "l10n_strings.json");
            if (JsonNode.Parse(File.ReadAllText(path))?["strings"] is not JsonObject source)
                return result;
            foreach (var (language, node) in source)
            {
                if (node is not JsonObject values) continue;
                var catalog = new Dictionary<string, string>(values.Count, StringComparer.Ordinal);
                foreach (var (key, value) in values)
                    if (value is JsonValue text && text.TryGetValue<string>(out var localized))
                        catalog[key] = localized;
                result[language] = catalog;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { }
        return result;
    }
}
