/*
 * Packs a redacted diagnostics ZIP from the engine's snapshot JSON and the optional settings
 * exception log, and saves it with a temporary file followed by a rename. Build passes each
 * snapshot section either through an allow-list (Pick, TraceEvent, Token) or through regex
 * scrubbers (ErrorSummary, RedactBle, CrashSummary). Every regex here runs under the same
 * one-second timeout. Device names and addresses are gathered by Identities before the BLE lines
 * are scrubbed, because RedactBle needs them.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Relay.Settings;

internal static class DiagnosticPackage
{
    private static readonly System.Text.Json.JsonSerializerOptions Pretty =
        new() { WriteIndented = true };
    /// <summary>
    /// When a match runs past this limit, Regex throws RegexMatchTimeoutException out of the
    /// calling method.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Fields whose number or boolean value is copied unchanged. A string value under one of these
    /// keys is dropped.
    /// </summary>
    private static readonly HashSet<string> TraceNumbers = new(
        "session pid tick_ms unix_ms elapsed_ms latency_ms ready_ms tail_ms http_status status code samples bytes frames duration_ms voiced_ms windows gain max_probability active recording auth_busy updating history_retry success ok available removed cancelled timed_out retryable committed tail_valid http_ok transport_error readable native_text ai_target scene_matched_by partner_signals runtime_id_parts field_chars selection_start selection_end text_chars chars output_chars input_chars total_ms capture_ms vision_ms asr_ms pipeline_ms injection_ms delivered confirmed eligible current_focus streaming fallback prepared complete matched for_replace clipped count width height".Split(' '));
    /// <summary>
    /// Fields whose string value survives only if Token accepts it.
    /// </summary>
    private static readonly HashSet<string> TraceTokens = new(
        "action key method reason source trigger capture control app lane stage_detail finish_reason".Split(' '));

    // The ZIP the diagnostics export saves, built from the engine's diagnostics_snapshot and this
    // app's own exception log (null when there is none). Only named fields leave the machine:
    // summary.json picks plain settings and states, trace.jsonl keeps the TraceNumbers and
    // TraceTokens fields of each trace event, engine-issues.txt keeps only the error summaries of
    // failing log lines, ble.log carries BLE lines without device identities, addresses, paths or
    // credentials, and settings-exceptions.txt the exception types and stack frames.
    public static byte[] Build(JsonObject snapshot, string? settingsLog)
    {
        // pid and session are stored as strings, and Number gives "unknown" when the value is not
        // an integer.
        var summary = new JsonObject
        {
            ["captured_at"] = Timestamp(snapshot["captured_ms"]),
            ["pid"] = Number(snapshot["pid"]),
            ["session"] = Number(snapshot["session"]),
            ["engine"] = Pick(snapshot, "version ok busy app_state"),
            ["last_error"] = ErrorSummary(Text(snapshot, "error")),
            ["config"] = Pick(snapshot["config"],
                "trigger_key trigger_mode pipeline_mode scheduling fast_effort appearance live_transcript_preview trigger_cue duck_media launch_at_login vision_enabled memory_enabled chat_partner_enabled message_split lab_relay_q lab_ble_accessory lab_data_sync"),
            ["account"] = Pick(snapshot["account"], "logged_in internal authorizing restoring_session"),
            ["relay_q"] = Pick(snapshot["relayQ"],
                "available paired ready connection_state battery firmware_version firmware_phase firmware_state firmware_error"),
            ["ble"] = Pick(snapshot["ble"], "link scanning streaming battery packets lost gaps"),
        };
        var trace = new StringBuilder();
        // A missing or non-array section falls back to an empty collection, so its entry is still
        // written, just empty.
        foreach (var item in snapshot["trace"] as JsonArray ?? [])
            trace.Append(TraceEvent(item).ToJsonString()).Append('\n');
        var issues = new StringBuilder();
        // Only lines that IsIssue flags are kept, each written as a timestamp plus ErrorSummary
        // and never as raw text.
        foreach (var entry in snapshot["log"] as JsonArray ?? [])
            if (IsIssue(Text(entry, "text")))
                issues.Append(Timestamp(entry?["unix_ms"])).Append(' ').Append(ErrorSummary(Text(entry, "text"))).Append('\n');
        var identities = Identities(snapshot);
        var ble = new StringBuilder();
        foreach (var entry in snapshot["ble_log"] as JsonArray ?? [])
            ble.Append(Timestamp(entry?["unix_ms"])).Append(' ').Append(RedactBle(Text(entry, "text"), identities)).Append('\n');
        using var buffer = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. The archive must
        // be disposed, writing its central directory, before ToArray reads the buffer, which is
        // why this block closes first.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            Add(zip, "summary.json", summary.ToJsonString(Pretty));
            Add(zip, "trace.jsonl", trace.ToString());
            Add(zip, "engine-issues.txt", issues.ToString());
            Add(zip, "ble.log", ble.ToString());
            Add(zip, "settings-exceptions.txt", CrashSummary(settingsLog ?? ""));
        }
        return buffer.ToArray();
    }

    private static void Add(ZipArchive zip, string name, string text)
    {
        // UTF-8 without a byte-order mark. Disposing the writer flushes and closes the entry
        // stream.
        using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
        writer.Write(text);
    }

    // A trace event keeps the numbers and yes/no values of its TraceNumbers fields and the tokens
    // of its TraceTokens fields; every other field is dropped.
    private static JsonObject TraceEvent(JsonNode? item)
    {
        var kept = new JsonObject();
        if (item is not JsonObject fields) return kept;
        foreach (var (key, value) in fields)
        {
            if (value is not JsonValue scalar) continue;
            // Token keys are tested first. A TraceTokens key with a non-string value is kept only
            // if TraceNumbers also lists it.
            if (TraceTokens.Contains(key) && scalar.TryGetValue<string>(out var text)) kept[key] = Token(text);
            else if (TraceNumbers.Contains(key) && (scalar.TryGetValue<bool>(out _) || scalar.TryGetValue<double>(out _)))
                kept[key] = scalar.DeepClone();
        }
        return kept;
    }

    // Names and addresses of the paired and listed recorders, which BLE lines must not carry.
    // Shorter than three characters, a name would blank out ordinary words instead.
    private static string[] Identities(JsonObject snapshot)
    {
        var identities = new List<string>();
        foreach (var section in new[] { snapshot["relayQ"], snapshot["ble"] })
        {
            identities.Add(Text(section, "paired_address"));
            identities.Add(Text(section, "paired_name"));
            foreach (var device in section?["devices"] as JsonArray ?? [])
            {
                identities.Add(Text(device, "address"));
                identities.Add(Text(device, "name"));
            }
        }
        // Empty strings from missing fields fall out through the length filter. Duplicates are
        // merged case-insensitively, matching the case-insensitive replacement in RedactBle.
        return identities.Where(identity => identity.Length >= 3).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// The bytes go to a uniquely named file in the destination's own directory, are flushed to
    /// disk, and then moved over the destination. If writing or the move throws, the finally block
    /// deletes the leftover temporary file. After a successful move, no temporary file exists.
    /// </summary>
    public static void SaveAtomically(string destination, byte[] contents)
    {
        var root = Path.GetDirectoryName(Path.GetFullPath(destination)) ??
            throw new IOException("Missing destination directory");
        var temporary = Path.Combine(root, ".relay-diag-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var output = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(contents);
                output.Flush(flushToDisk: true);
            }
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static JsonObject Pick(JsonNode? source, string keys)
    {
        var output = new JsonObject();
        foreach (var key in keys.Split(' '))
        {
            // Missing keys, objects and arrays are skipped. Strings go through Token, and numbers
            // and booleans are cloned because a JsonNode can belong to only one parent.
            if (source?[key] is not JsonValue value) continue;
            if (value.TryGetValue<string>(out var text)) output[key] = Token(text);
            else if (value.TryGetValue<bool>(out _) || value.TryGetValue<double>(out _))
                output[key] = value.DeepClone();
        }
        return output;
    }

    private static string Text(JsonNode? node, string key) =>
        node is JsonObject o && o[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";

    /// <summary>
    /// Accepts up to 96 characters from letters, digits and _ . : + -, including the empty string.
    /// For example "hold" is kept, while any value with a space or a backslash becomes "[omitted]".
    /// </summary>
    private static string Token(string text) =>
        Match(text, "^[A-Za-z0-9_.:+-]{0,96}$").Success ? text : "[omitted]";

    private static string Number(JsonNode? value) =>
        value is JsonValue number && number.TryGetValue<long>(out var n)
            ? n.ToString(CultureInfo.InvariantCulture)
            : "unknown";

    /// <summary>
    /// Values outside the range DateTimeOffset supports make FromUnixTimeMilliseconds throw, and
    /// that is reported the same way as a missing value. Valid values use the round-trip "O" format
    /// with a +00:00 offset.
    /// </summary>
    private static string Timestamp(JsonNode? value)
    {
        try
        {
            if (value is not JsonValue number || !number.TryGetValue<long>(out var millis))
                return "[time unavailable]";
            return DateTimeOffset.FromUnixTimeMilliseconds(millis)
                .ToString("O", CultureInfo.InvariantCulture);
        }
        catch (ArgumentOutOfRangeException)
        {
            return "[time unavailable]";
        }
    }

    private static Match Match(string text, string pattern) =>
        Regex.Match(text, pattern, RegexOptions.CultureInvariant, RegexTimeout);

    private static string Replace(string text, string pattern, string replacement) =>
        Regex.Replace(text, pattern, replacement, RegexOptions.CultureInvariant, RegexTimeout);

    /// <summary>
    /// Whole words only and case-insensitive, so "Error:" matches and "errors" does not.
    /// </summary>
    private static bool IsIssue(string text) =>
        Match(text, @"(?i)\b(failed|error|blocked|unsupported|rejected|timeout|lost|disconnected)\b").Success;

    /// <summary>
    /// Keeps only 0x codes of eight hex digits, HTTP status codes and exception type names: the
    /// first eight distinct ones, after a fixed prefix. Example: "HTTP 503 then HTTP 503,
    /// System.IO.IOException" gives "details omitted, HTTP 503, System.IO.IOException". Blank text
    /// gives "none".
    /// </summary>
    private static string ErrorSummary(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "none";
        var words = Regex.Matches(
                text,
                @"\b(?:0x[0-9A-Fa-f]{8}|HTTP\s*[1-5][0-9]{2}|[A-Za-z.]{1,100}Exception)\b",
                RegexOptions.CultureInvariant,
                RegexTimeout)
            .Select(x => x.Value)
            .Distinct()
            .Take(8);
        return string.Join(", ", words.Prepend("details omitted"));
    }

    /// <summary>
    /// The first line is ErrorSummary over the whole log. Each "at Type.Method(" stack line then
    /// adds only its method name, with arguments, file and line dropped, up to 40 lines in all
    /// including the summary.
    /// </summary>
    private static string CrashSummary(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "No settings exception log available.";
        var lines = new List<string> { ErrorSummary(text) };
        foreach (var line in text.Split('\n'))
        {
            var frame = Match(line, @"^\s*at ([A-Za-z0-9_.+`<>]+)\(");
            if (frame.Success) lines.Add("at " + frame.Groups[1].Value + "(...)");
            if (lines.Count >= 40) break;
        }
        return string.Join('\n', lines);
    }

    private static string RedactBle(string text, string[] identities)
    {
        // Checked before any regex runs, so very long lines never reach the patterns.
        if (text.Length > 8192) return "[oversized BLE event omitted]";
        // Discovery, pairing and reconnection lines name a device, so the whole line is replaced
        // instead of scrubbed.
        if (Match(text, @"(?i)Discovered |Paired:|Pairing with |Reconnecting to |pending connect to ").Success)
            return "[v4] Device discovery/pairing/connection event (identity omitted)";
        // Known names and addresses are replaced before the generic patterns run.
        foreach (var identity in identities)
            text = text.Replace(identity, "[device]", StringComparison.OrdinalIgnoreCase);
        text = Replace(text, @"(?i)\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b", "[email]");
        // Six hex pairs separated by colons or hyphens, or a run of twelve hex digits.
        text = Replace(text, @"(?i)\b(?:[0-9a-f]{2}[:-]){5}[0-9a-f]{2}\b|\b[0-9a-f]{12}\b", "[address]");
        text = Replace(text, @"(?i)binding(?:_id)?\s*[=:]\s*(?:0x)?[0-9a-f]+", "binding=[omitted]");
        // A drive-letter or UNC path is cut from its start to the end of the line.
        text = Replace(text, @"(?i)(?:[a-z]:\\|\\\\)[^\r\n]*", "[path omitted]");
        text = Replace(text, @"(?i)\S+\.(?:wav|m4a|packets|bin)\b", "[audio file]");
        text = Replace(text,
            @"(?i)(?:bearer\s+|(?:token|password|secret|pin|api[_-]?key)\s*[=:]\s*)[^\s,;]+",
            "[credential omitted]");
        // Three dot-separated base64url segments beginning with "eyJ", the shape of a JSON Web
        // Token.
        text = Replace(text, @"\beyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\b", "[token]");
        // Bracketed dumps of three or more hex byte pairs are removed, except on lines containing
        // "→ FLOW_UPDATE", "→ START" or "→ STOP", where the bytes stay.
        if (!Match(text, @"→ (?:FLOW_UPDATE|START|STOP)\b").Success)
            text = Replace(text, @"\[(?:[0-9A-Fa-f]{2}[ ]+){3,}[0-9A-Fa-f .…]*\]", "[packet omitted]");
        return text;
    }
}
