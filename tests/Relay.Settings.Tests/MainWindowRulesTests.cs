/*
 * Tests MainWindow's decision rules without showing a window. Private statics and the nested
 * HotkeyRecorder are reached through reflection, and the public QFinishesOnDoublePress is called
 * directly. Call finds a method by name and invokes it with a null target, so it works only for
 * static methods. The tests fix how key sets become trigger names, when the recorder commits a
 * chord, and the Relay Q rules for double-press timing, signal bars and release-notes lookup.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using Relay.Settings;
using Xunit;

// The window's own static rules, called as the window calls them (they are private members).
public class MainWindowRulesTests
{
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    static object? Call(string name, params object?[] args) =>
        typeof(MainWindow).GetMethod(name, Private)!.Invoke(null, args);

    /// <summary>
    /// The key names go into a HashSet, so their order and any repeats make no difference to
    /// RecordedHotkey.
    /// </summary>
    static string? Hotkey(params string[] keys) => (string?)Call("RecordedHotkey", new HashSet<string>(keys));

    [Fact]
    public void HotkeyChordsMapToTheSupportedTriggers()
    {
        foreach (var single in new[] { "right_alt", "right_ctrl", "caps_lock", "f12" })
            Assert.Equal(single, Hotkey(single));
        Assert.Equal("ctrl_win", Hotkey("left_ctrl", "win"));
        // The side of a modifier is ignored when forming a chord: right ctrl with right shift
        // still gives ctrl_shift.
        Assert.Equal("ctrl_shift", Hotkey("right_ctrl", "right_shift"));
        Assert.Equal("ctrl_f12", Hotkey("left_ctrl", "f12"));
        Assert.Equal("ctrl_a", Hotkey("left_ctrl", "key_a"));
        // right_alt wins over a held ctrl and comes back as the plain single trigger.
        Assert.Equal("right_alt", Hotkey("left_ctrl", "right_alt"));
        Assert.Null(Hotkey("key_a"));
        Assert.Null(Hotkey("left_alt", "key_a"));
        Assert.Null(Hotkey("left_ctrl", "win", "key_a"));
        // A lone letter, alt with a letter, and either three-key set all give null, meaning no
        // supported trigger.
        Assert.Null(Hotkey("left_ctrl", "left_shift", "key_a"));
    }

    [Fact]
    public void HotkeyRecorderCommitsTheChordOnFullRelease()
    {
        var type = typeof(MainWindow).GetNestedType("HotkeyRecorder", BindingFlags.NonPublic)!;
        // Passing true lets Activator call the recorder's non-public constructor.
        var recorder = Activator.CreateInstance(type, true)!;
        void Do(string method, string key) => type.GetMethod(method)!.Invoke(recorder, [key]);
        string? Candidate() => (string?)type.GetProperty("Candidate")!.GetValue(recorder);
        bool Rejected() => (bool)type.GetProperty("Rejected")!.GetValue(recorder)!;

        Do("Press", "left_ctrl"); Do("Press", "key_k");
        Do("Release", "key_k");
        // Releasing the letter while ctrl is still held commits nothing; the chord is taken only
        // once every key is up.
        Assert.Null(Candidate());
        Do("Release", "left_ctrl");
        Assert.Equal("ctrl_k", Candidate());
        Do("Press", "key_a"); Do("Release", "key_a");
        // A lone letter is not a valid chord, so the recorder flags a rejection and also drops the
        // earlier ctrl_k candidate.
        Assert.True(Rejected());
        Assert.Null(Candidate());
    }

    [Fact]
    public void RelayQRules()
    {
        var now = DateTime.UtcNow;
        Assert.True(MainWindow.QFinishesOnDoublePress(true, true, now.AddSeconds(-2), false, false, now));
        // Only the timestamp differs from the passing case: two seconds before now passes and half
        // a second fails, so the rule needs a gap somewhere between these two.
        Assert.False(MainWindow.QFinishesOnDoublePress(true, true, now.AddSeconds(-0.5), false, false, now));
        Assert.False(MainWindow.QFinishesOnDoublePress(true, true, now.AddSeconds(-2), true, false, now));
        Assert.False(MainWindow.QFinishesOnDoublePress(false, true, now.AddSeconds(-2), false, false, now));

        int Signal(int? rssi) => (int)Call("QSignalLevel", rssi is null ? new JsonObject() : new JsonObject { ["rssi"] = rssi })!;
        // A missing rssi and a positive reading both give zero bars. Among negative readings,
        // stronger values give more bars, from 4 at -55 down to 1 at -79.
        Assert.Equal([0, 0, 4, 3, 2, 1], new int?[] { null, 3, -55, -66, -70, -79 }.Select(Signal));

        var notes = JsonNode.Parse("""[{"package_sha256":"ABC","notes":"fixes"},{"package_sha256":"def","notes":"other"}]""")!.AsArray();
        // Hash matching ignores case, since ABC matches abc, but needs the whole hash: the prefix
        // ab matches nothing and gives an empty string.
        Assert.Equal("fixes", Call("QExactPackageNotes", notes, "abc"));
        Assert.Equal("", Call("QExactPackageNotes", notes, "ab"));
    }
}
