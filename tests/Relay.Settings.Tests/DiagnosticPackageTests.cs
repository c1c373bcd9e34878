/*
 * Checks that DiagnosticPackage.Build turns a captured JSON snapshot and an optional settings
 * exception log into a zip whose entries keep only chosen fields and replace identifying text with
 * placeholders. Each test unzips the returned bytes through Entries, then parses or searches one
 * named entry at a time. The snapshot mixes harmless values with names, emails, hardware
 * addresses, a token and a file path, so each redaction rule has something to act on.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Relay.Settings;
using Xunit;

public class DiagnosticPackageTests
{
    static Dictionary<string, string> Entries(byte[] zip)
    {
        using var archive = new ZipArchive(new MemoryStream(zip));
        // Entries are keyed by their bare name, without any folder, and each is read to the end as
        // text; two entries with the same name would make ToDictionary throw.
        return archive.Entries.ToDictionary(entry => entry.Name, entry => new StreamReader(entry.Open()).ReadToEnd());
    }

    [Fact]
    public void BuildKeepsOnlyPickedFieldsAndRedactsIdentities()
    {
        var snapshot = JsonNode.Parse("""
            {"captured_ms": 1700000000000, "pid": 42, "version": "0.5.4", "error": "socket lost: HTTP 503 from server",
             "config": {"trigger_key": "right_alt", "user_name": "Dana Smith"},
             "account": {"logged_in": true, "email": "dana@example.com"},
             "relayQ": {"paired_address": "AA:BB:CC:DD:EE:FF", "paired_name": "Dana's Q"},
             "trace": [{"action": "send", "app": "Google Chrome", "pid": "oops", "latency_ms": 120, "text": "hello there"}],
             "log": [{"unix_ms": 1700000000000, "text": "asr failed: System.TimeoutException for Dana"},
                     {"unix_ms": 1700000000001, "text": "all fine"}],
             "ble_log": [{"unix_ms": 1700000000000, "text": "Dana's Q battery 80 token=abc123 C:\\Users\\dana\\q.bin"},
                         {"unix_ms": 1700000000000, "text": "Discovered Dana's Q"},
                         {"unix_ms": 1700000000000, "text": "link 11:22:33:44:55:66 up, mail dana@example.com"}]}
            """)!.AsObject();
        // The null exception log is why settings-exceptions.txt falls back to its fixed notice,
        // which is checked at the end of the test.
        var files = Entries(DiagnosticPackage.Build(snapshot, null));

        var summary = JsonNode.Parse(files["summary.json"])!;
        Assert.Equal("right_alt", (string?)summary["config"]!["trigger_key"]);
        Assert.Null(summary["config"]!["user_name"]);
        Assert.Null(summary["account"]!["email"]);
        // Only the HTTP status survives from the error text: the description in front of it is
        // dropped and replaced by the omission marker.
        Assert.Equal("details omitted, HTTP 503", (string?)summary["last_error"]);

        var trace = JsonNode.Parse(files["trace.jsonl"].Trim())!;
        Assert.Equal("send", (string?)trace["action"]);
        Assert.Equal("[omitted]", (string?)trace["app"]);
        Assert.Equal(120, (int)trace["latency_ms"]!);
        // The trace pid here is the string oops rather than a number, and it is removed entirely,
        // while the numeric latency stays as 120.
        Assert.Null(trace["pid"]);
        Assert.Null(trace["text"]);

        var issues = files["engine-issues.txt"].Trim().Split('\n');
        // Two log lines go in but one comes out: the harmless line is dropped, and the failing
        // line keeps only its exception type name.
        Assert.Single(issues);
        Assert.EndsWith("details omitted, System.TimeoutException", issues[0]);

        var ble = files["ble.log"];
        Assert.DoesNotContain("Dana", ble);
        Assert.DoesNotContain("abc123", ble);
        Assert.DoesNotContain("dana@", ble);
        // One line checks three rules at once: the device name becomes a placeholder, the token
        // value is treated as a credential, and the Windows path is replaced.
        Assert.Contains("[device] battery 80 [credential omitted] [path omitted]", ble);
        Assert.Contains("identity omitted", ble);
        // A hardware address and an email inside free text are each swapped for their own
        // placeholder, while the surrounding words stay as they were.
        Assert.Contains("link [address] up, mail [email]", ble);
        Assert.Equal("No settings exception log available.", files["settings-exceptions.txt"]);
    }

    [Fact]
    public void BuildSummarisesTheSettingsExceptionLog()
    {
        var log = "System.InvalidOperationException: bad state for Dana\n   at Relay.Settings.MainWindow.Render() in C:\\src\\x.cs:line 3\n";
        var files = Entries(DiagnosticPackage.Build(new JsonObject(), log));
        // The message after the exception type is cut, and the stack frame loses its arguments,
        // file path and line number, ending as the method name followed by (...).
        Assert.Equal("details omitted, System.InvalidOperationException\nat Relay.Settings.MainWindow.Render(...)",
            files["settings-exceptions.txt"]);
    }
}
