using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Relay.Settings;

static class L10n
{
    static readonly Lazy<Dictionary<string, Dictionary<string, string>>> Catalog = new(Load);

    static readonly Regex MacSpecifier = new(
        @"%(?:(\d+)\$)?[-+ #0]*\d*(?:\.(\d+))?(?:hh|h|ll|l|q|z|t|j)?([@dDiuUfFeEgGsS%])",
        RegexOptions.CultureInvariant);

    public static string Language { get; private set; } = InitialLanguage();

    // Maps any language tag onto one of the shipped catalogs: zh-Hans, ja or en.
    public static string Resolve(string? tag)
    {
        var primary = (tag ?? "").Trim().Replace('_', '-').Split('-')[0].ToLowerInvariant();
        return primary switch
        {
            "zh" => "zh-Hans",
            "ja" => "ja",
            _ => "en",
        };
    }

    public static void SetLanguage(string? tag) => Language = Resolve(tag);

    public static string T(string key) => TryGet(key) ?? key;

    public static string? TryGet(string key)
    {
        var catalog = Catalog.Value;
        if (catalog.TryGetValue(Language, out var strings) && strings.TryGetValue(key, out var value)
            && value.Length > 0) return value;
        if (!string.Equals(Language, "en", StringComparison.Ordinal)
            && catalog.TryGetValue("en", out var english)
            && english.TryGetValue(key, out value)
            && value.Length > 0) return value;
        return null;
    }

    public static string F(string key, params object[] args)
    {
        var formatted = Format(T(key), args);
        if (formatted is not null) return formatted;
        // The English pattern formatted against these (possibly fewer) arguments,
        // then the key itself — never a missing/excess-argument raw exception.
        var english = Catalog.Value.TryGetValue("en", out var catalog)
            && catalog.TryGetValue(key, out var pattern) ? pattern : null;
        return (english is null ? null : Format(english, args)) ?? T(key);
    }

    // Formats a printf-style pattern. Positionals are 1-based (anything below 1 is
    // clamped to the first argument); a pattern that does not fit the arguments
    // yields null.
    public static string? Format(string pattern, params object[] args)
    {
        try
        {
            return string.Format(CultureInfo.CurrentCulture, ToDotNetFormat(pattern), args);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    // Rewrite Foundation/C specifiers (%@, %d, %s, %1$@, …) into .NET composite
    // items. %f and %e keep their precision (default 6 decimals), %% becomes a
    // literal percent sign, and literal braces are escaped.
    public static string ToDotNetFormat(string pattern)
    {
        var builder = new StringBuilder(pattern.Length + 8);
        var sequential = 0;
        var index = 0;
        foreach (Match match in MacSpecifier.Matches(pattern))
        {
            AppendLiteral(builder, pattern.AsSpan(index, match.Index - index));
            index = match.Index + match.Length;

            var conversion = match.Groups[3].Value[0];
            if (conversion == '%')
            {
                builder.Append('%');
                continue;
            }

            var argument = match.Groups[1].Success
                ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) - 1
                : sequential++;
            if (match.Groups[1].Success) sequential = Math.Max(sequential, argument + 1);

            builder.Append('{').Append(Math.Max(argument, 0).ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (conversion is 'F' or 'f')
            {
                builder.Append(":F")
                    .Append(match.Groups[2].Success ? match.Groups[2].Value : "6");
            }
            else if (conversion is 'E' or 'e')
            {
                builder.Append(':').Append(conversion)
                    .Append(match.Groups[2].Success ? match.Groups[2].Value : "6");
            }
            builder.Append('}');
        }
        AppendLiteral(builder, pattern.AsSpan(index));
        return builder.ToString();
    }

    // A contract group in the UI language, then in English, then the contract's
    // top-level group of that name.
    public static JsonNode? ContractGroup(JsonNode? contract, string group) =>
        contract?["l10n"]?[Language]?[group]
        ?? contract?["l10n"]?["en"]?[group]
        ?? contract?[group];

    // Rewords the catalog's Mac-specific phrasing for a PC.
    public static string Platformize(string text) =>
        text.Replace("这台 Mac ", "这台电脑")
            .Replace("这台 Mac", "这台电脑")
            .Replace("this Mac", "this PC")
            .Replace("This Mac", "This PC")
            .Replace("このMac", "このPC")
            .Replace("この Mac", "この PC");

    // Strips the Screen Recording permission note, which has no counterpart here.
    public static string WithoutScreenRecordingNote(string text) =>
        text.Replace("需要屏幕录制权限。", "")
            .Replace("需要屏幕录制权限；", "")
            .Replace("需要屏幕录制权限，", "")
            .Replace("，需要屏幕录制权限", "")
            .Replace(" Requires Screen Recording permission.", "")
            .Replace("Requires Screen Recording permission. ", "")
            .Replace("Needs the Screen Recording permission. ", "")
            .Replace("“画面収録”の許可が必要です。", "");

    static void AppendLiteral(StringBuilder builder, ReadOnlySpan<char> text)
    {
        foreach (var character in text)
        {
            if (character == '{') builder.Append("{{");
            else if (character == '}') builder.Append("}}");
            else builder.Append(character);
        }
    }

    // `--language` → `--preview` (zh-Hans) → `$RELAY_UI_LANGUAGE` → the OS UI
    // language.
    static string InitialLanguage()
    {
        var args = Environment.GetCommandLineArgs();
        var argIndex = Array.IndexOf(args, "--language");
        if (argIndex >= 0 && argIndex + 1 < args.Length) return Resolve(args[argIndex + 1]);
        if (args.Contains("--preview")) return "zh-Hans";
        var env = Environment.GetEnvironmentVariable("RELAY_UI_LANGUAGE");
        if (!string.IsNullOrWhiteSpace(env)) return Resolve(env);
        return Resolve(CultureInfo.CurrentUICulture.Name);
    }

    // The shipped catalog, read at runtime from `Assets\l10n_strings.json` beside
    // the executable. A missing/corrupt file leaves the catalog empty and `T`'s
    // raw-key fallback keeps the form rendering.
    static Dictionary<string, Dictionary<string, string>> Load()
    {
        var catalog = new Dictionary<string, Dictionary<string, string>>();
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "l10n_strings.json");
            if (JsonNode.Parse(File.ReadAllText(path))?["strings"] is not JsonObject strings) return catalog;
            foreach (var (language, value) in strings)
            {
                if (value is not JsonObject table) continue;
                var inner = new Dictionary<string, string>(table.Count, StringComparer.Ordinal);
                foreach (var (key, text) in table)
                    if (text is JsonValue raw && raw.TryGetValue<string>(out var message)) inner[key] = message;
                catalog[language] = inner;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        return catalog;
    }
}
