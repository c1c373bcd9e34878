// Stand-in for the Relay dictation engine, which can't be had here: it serves the named pipe that the
// Settings app's EngineClient talks to (4-byte little-endian length + UTF-8 JSON request, the same
// framing back, then a 1-byte ack), keeps a state object shaped as the Settings code reads it, answers
// every request with a copy of that state, and applies the commands whose effect on the state is plain.
// It has no microphone, Bluetooth, account service or speech pipeline, so lists such as devices and
// Bluetooth candidates stay as they are and commands needing those are answered with the state alone;
// the key test's probe reports the hold the Settings app sends, with a fixed level for the missing microphone.
using System.IO.Compression;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;

namespace Relay.Engine;

public sealed class EngineStandIn
{
    private const int MaxMessage = 4_194_304;
    private static readonly string[] LabKeys = ["lab_relay_q", "lab_relay_q_dev", "lab_ble_accessory", "lab_data_sync",
        "lab_latency_display", "lab_trigger_cue_settings", "asr_reference", "pipeline_mode", "scheduling", "fast_effort", "fast_model"];
    private readonly object gate = new();
    private readonly JsonObject state;
    private DateTimeOffset? heldSince;

    public EngineStandIn()
    {
        state = JsonNode.Parse("""
            {"ok":true,"version":"","busy":false,"status":"",
             "config":{"trigger_key":"right_alt","trigger_mode":"hold","input_device_id":"","appearance":"system",
              "onboarded":true,"onboarding_progress":"","live_transcript_preview":false,"trigger_cue":true,
              "trigger_cue_volume":50,"duck_media":false,"launch_at_login":true,"vision_enabled":false,
              "show_latency":false,"memory_enabled":true,"chat_partner_enabled":true,"message_split":false,
              "message_send_key":"enter","fast_model":"","chord_hotkey":"","chord_hotkey_timeout_ms":0,
              "q_entry_seen":false,"q_entry_dismissed":false,"q_firmware_seen":"","q_send_key":"enter",
              "q_double_click_send":false,"q_button_mode":"toggle","ble_paired_address":"",
              "ble_double_click_send":false,"ble_button_mode":"toggle"},
             "account":{"logged_in":true,"id":"local-user","name":"Relay User","display_name":"Relay User",
              "email":"user@example.invalid","internal":true,"authorizing":false,"login_error":"",
              "restoring_session":false,"loading":false,"member_no":1,"error":"",
              "subscription":{"plan":"free","plan_status":"active","requests_used":0,"requests_limit":100,"requests_reset_at":0}},
             "devices":[{"id":"","name":"Default microphone"}],
             "history":[],
             "history_asr":{"active_id":"","error_id":"","error":""},
             "history_retry":{"active_id":"","error_id":"","error":""},
             "insights":{},
             "home":{"plays":[
               {"id":"selfCorrection","category":"basics","title":"Correct yourself","value":"Change your mind mid-sentence; only the final version is kept.",
                "intro":"Keep talking through a correction and the earlier version is dropped.",
                "demo":[{"spoken":"Send it Thursday, no, Friday afternoon.","result":"Send it Friday afternoon."}],
                "examples":["Make it 30, actually 28"],"examplesTitle":"Try saying"},
               {"id":"contactTone","category":"personal","title":"Contact preferences","value":"Language and tone follow the person you write to.",
                "intro":"Set a contact's language and tone on the People page.",
                "demo":[{"spoken":"Tell Dana the samples ship Thursday.","result":"The samples ship Thursday."}],
                "examples":["Tell Sam I'm ten minutes late"],"examplesTitle":"Try saying","destination":"people"}],
              "categories":[{"id":"basics","title":"Say it clearly"},{"id":"personal","title":"Your way"}],
              "featured":0,"banner":"","labels":{}},
             "memory":{"enabled":true,"upgradeComplete":true,"userName":"","narrative":"","collaborationStyle":"",
              "candidates":[],"questions":[],"facts":[],"workingContext":[],"lexicon":[],"remembered":0,
              "categories":[{"id":"other","label":"Other"}]},
             "fact_sync":{"account_generation":1},
             "people":{"list":[],"observed":[]},
             "scenes":{"list":[]},
             "apps":[],
             "category_sync":{"account_generation":1,
              "history":{"local":{"enabled":false,"paused":false},"status":"idle","conflicts":[]},
              "memory":{"local":{"enabled":false,"paused":false},"status":"idle","conflicts":[]},
              "scenes":{"local":{"enabled":false,"paused":false},"status":"idle","conflicts":[]},
              "contacts":{"local":{"enabled":false,"paused":false},"status":"idle","conflicts":[]}},
             "update":{"phase":"idle","progress":0,"version":"","notes":""},
             "ble":{"paired_address":"","paired_name":"","link":"off","scanning":false,"devices":[],"battery":0,
              "streaming":false,"packets":0,"lost":0,"gaps":0,"log":[]},
             "relayQ":{"entry_visible":false,"whitelisted":false,"paired_address":"","paired_name":"","link":"off",
              "readiness":"","scanning":false,"bluetooth_unavailable":false,"devices":[],"log":[]},
             "developer":{"enabled":false},
             "feedback":{}}
            """)!.AsObject();
        state["version"] = typeof(EngineStandIn).Assembly.GetName().Version?.ToString(3);
        // A few past dictations, an hour apart, so Home and its history card have items to show and delete.
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string[] texts = ["The draft is on the shared drive; can we review it tomorrow?", "Thanks, we'll reply once we've checked the quote.", "The review moved to two o'clock."];
        for (int i = 0; i < texts.Length; i++)
            Items("history").Add(new JsonObject
            {
                ["id"] = $"h{i + 1}", ["success"] = true, ["lane"] = "FAST", ["scene"] = "", ["partner"] = "",
                ["asr_text"] = "", ["has_audio"] = false, ["error"] = "", ["at"] = now - (texts.Length - i) * 3600,
                ["app"] = "Notepad", ["text"] = texts[i],
            });
        Recount();
    }

    public async Task ServeAsync(string pipeName, CancellationToken token)
    {
        // The next server instance is made before the current connection is answered, so a client
        // never finds the pipe missing between two requests.
        var server = Listen(pipeName);
        while (!token.IsCancellationRequested)
        {
            try { await server.WaitForConnectionAsync(token); }
            catch (OperationCanceledException) { break; }
            var connected = server;
            server = Listen(pipeName);
            _ = AnswerAsync(connected, token);
        }
        await server.DisposeAsync();
    }

    private static NamedPipeServerStream Listen(string pipeName) => new(pipeName, PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private async Task AnswerAsync(NamedPipeServerStream server, CancellationToken token)
    {
        await using var _ = server;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            var header = new byte[4];
            while (true)
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                if (await server.ReadAtLeastAsync(header, 4, false, timeout.Token) < 4) return;
                int length = BitConverter.ToInt32(header);
                if (length is < 1 or > MaxMessage) return;
                var body = new byte[length];
                await server.ReadExactlyAsync(body, timeout.Token);
                JsonObject reply;
                try { reply = Apply(JsonNode.Parse(body) as JsonObject ?? throw new FormatException("The request is not a JSON object.")); }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    reply = new JsonObject { ["ok"] = false, ["error"] = e.Message };
                }
                var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
                await server.WriteAsync(BitConverter.GetBytes(bytes.Length), timeout.Token);
                await server.WriteAsync(bytes, timeout.Token);
                await server.FlushAsync(timeout.Token);
                if (await server.ReadAtLeastAsync(header.AsMemory(0, 1), 1, false, timeout.Token) < 1) return;
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException)
        {
            // The client left or went quiet; the next connection is already being awaited.
        }
    }

    public JsonObject Apply(JsonObject request)
    {
        lock (gate)
        {
            string id = Str(request, "id"), value = Str(request, "value");
            JsonObject config = Obj("config"), account = Obj("account"), memory = Obj("memory");
            JsonObject people = Obj("people"), ble = Obj("ble"), q = Obj("relayQ");
            switch (Str(request, "action"))
            {
                case "save" when Str(request, "key").Length > 0:
                    config[Str(request, "key")] = request["value"]?.DeepClone();
                    if (Str(request, "key") == "memory_enabled") memory["enabled"] = request["value"]?.DeepClone();
                    break;
                case "reset_lab":
                    foreach (var key in LabKeys) config.Remove(key);
                    break;
                case "login": account["logged_in"] = true; account["authorizing"] = false; account["login_error"] = ""; break;
                case "logout": account["logged_in"] = false; break;
                case "restore_session": account["restoring_session"] = false; break;
                case "account_name": account["name"] = value.Trim(); account["display_name"] = value.Trim(); break;
                case "history_delete": RemoveById(Items("history"), id.Length > 0 ? id : Str(request, "habit_id")); Recount(); break;
                case "memory_name": memory["userName"] = value.Trim(); break;
                // The page sends "style" and reads it back as "collaborationStyle".
                case "memory_text" when Str(request, "field") is "narrative" or "style" or "collaborationStyle":
                    memory[Str(request, "field") == "narrative" ? "narrative" : "collaborationStyle"] = value.Trim();
                    break;
                // A fact's key is its id: an edit sends it back, an add sends none.
                case "memory_put" when value.Trim().Length > 0:
                    if (Find(List(memory, "facts"), Str(request, "key")) is not JsonObject fact)
                    {
                        var key = NewId();
                        List(memory, "facts").Add(fact = new JsonObject { ["id"] = key, ["key"] = key, ["sources"] = new JsonArray("manual") });
                    }
                    fact["value"] = value.Trim();
                    fact["category"] = Str(request, "category") is { Length: > 0 } category ? category : "other";
                    fact["notes"] = Str(request, "notes").Trim();
                    break;
                case "memory_remove": RemoveById(List(memory, "facts"), id); break;
                case "memory_answer": RemoveById(List(memory, "questions"), id); break;
                case "memory_remove_working" or "memory_delete_working": RemoveById(List(memory, "workingContext"), id); break;
                case "memory_add_working" when value.Trim().Length > 0:
                    long days = request["days"] is JsonValue d && d.TryGetValue(out long n) ? n : 21;
                    List(memory, "workingContext").Add(new JsonObject
                    {
                        ["id"] = NewId(), ["text"] = value.Trim(), ["manuallyEdited"] = true,
                        ["expiresAt"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + days * 86400,
                    });
                    break;
                case "memory_edit_working" when Find(List(memory, "workingContext"), id) is JsonObject entry:
                    entry["text"] = value.Trim(); entry["manuallyEdited"] = true;
                    break;
                case "memory_clear":
                    foreach (var list in new[] { "facts", "workingContext", "questions", "candidates", "lexicon" })
                        List(memory, list).Clear();
                    foreach (var text in new[] { "userName", "narrative", "collaborationStyle" }) memory[text] = "";
                    memory["remembered"] = 0;
                    break;
                case "lexicon_add" when value.Trim().Length > 0 && !List(memory, "lexicon").Any(w => Str(w, "term") == value.Trim()):
                    List(memory, "lexicon").Add(new JsonObject { ["id"] = NewId(), ["term"] = value.Trim() });
                    break;
                case "lexicon_remove": RemoveById(List(memory, "lexicon"), id); break;
                case "people_add" when value.Trim().Length > 0:
                    var app = Str(request, "app");
                    List(people, "list").Add(Person(NewId(), value.Trim(), "", app.Length > 0
                        ? new JsonArray(new JsonObject { ["app"] = app, ["names"] = new JsonArray(value.Trim()) }) : []));
                    break;
                case "people_name" when FindPerson(people, id) is JsonObject person && value.Trim().Length > 0:
                    person["name"] = value.Trim();
                    break;
                case "people_notes" when Find(List(people, "list"), id) is JsonObject person:
                    person["notes"] = value.Trim();
                    break;
                case "people_promote" when Find(List(people, "observed"), id) is JsonObject seen:
                    RemoveById(List(people, "observed"), id);
                    var names = new JsonArray(Str(seen, "name"));
                    List(people, "list").Add(Person(NewId(), Str(seen, "name"), value.Trim(),
                        new JsonArray(new JsonObject { ["app"] = Str(seen, "app"), ["names"] = names })));
                    break;
                case "people_remove": RemoveById(List(people, "list"), id); break;
                case "people_dismiss": RemoveById(List(people, "observed"), id); break;
                case "people_info" when Find(List(people, "list"), id) is JsonObject person:
                    foreach (var field in new[] { "email", "phone", "organization", "relationship" })
                        person[field] = Str(request, field).Trim();
                    person["contact_notes"] = Str(request, "notes").Trim();
                    break;
                case "people_split" when Find(List(people, "list"), id) is JsonObject person:
                    person["split"] = Bool(request, "enabled");
                    break;
                case "scene_add" when value.Trim().Length > 0:
                    List(Obj("scenes"), "list").Add(new JsonObject
                    {
                        ["id"] = NewId(), ["name"] = value.Trim(), ["icon"] = "", ["instructions"] = "", ["apps"] = new JsonArray(),
                        ["urls"] = new JsonArray(), ["visual"] = false, ["prompt"] = Str(request, "prompt").Trim(), ["custom"] = true,
                    });
                    break;
                case "scene_remove": RemoveById(List(Obj("scenes"), "list"), id); break;
                case "scene_instructions" when Scene(id) is JsonObject scene: scene["instructions"] = value; break;
                case "scene_visual" when Scene(id) is JsonObject scene:
                    scene["visual"] = Bool(request, "enabled");
                    break;
                case "scene_add_app" when Scene(id) is JsonObject scene: AddOnce(List(scene, "apps"), value); break;
                case "scene_add_url" when Scene(id) is JsonObject scene: AddOnce(List(scene, "urls"), value); break;
                case "scene_remove_app" when Scene(id) is JsonObject scene: RemoveValue(List(scene, "apps"), value); break;
                case "scene_remove_url" when Scene(id) is JsonObject scene: RemoveValue(List(scene, "urls"), value); break;
                case "category_sync" when SyncLocal(Str(request, "category")) is JsonObject local:
                    switch (Str(request, "op"))
                    {
                        case "enable": local["enabled"] = true; local["paused"] = false; break;
                        case "disable": local["enabled"] = false; break;
                        case "pause": local["paused"] = true; break;
                        case "resume": local["paused"] = false; break;
                    }
                    break;
                case "ble_scan": ble["scanning"] = true; break;
                case "ble_scan_stop": ble["scanning"] = false; break;
                case "ble_unpair": ble["paired_address"] = ""; ble["paired_name"] = ""; ble["link"] = "off"; config["ble_paired_address"] = ""; break;
                case "ble_clear_log": List(ble, "log").Clear(); break;
                case "ble_button_mode": config["ble_button_mode"] = value; break;
                case "q_scan": q["scanning"] = true; break;
                case "q_scan_stop": q["scanning"] = false; break;
                case "q_unpair": q["paired_address"] = ""; q["paired_name"] = ""; q["link"] = "off"; q["readiness"] = ""; break;
                case "q_clear_log": List(q, "log").Clear(); break;
                case "q_button_mode": config["q_button_mode"] = value; break;
                case "list_apps": state["apps"] = Apps(); break;
                case "export_diagnostic_logs":
                    var path = Path.Combine(Path.GetTempPath(), $"relay-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
                    using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
                    using (var entry = new StreamWriter(zip.CreateEntry("state.json").Open()))
                        entry.Write(state.ToJsonString());
                    return Reply(("path", path));
                // Recording runs from a probe with hold true to one with hold false; held_ms is the time since the hold began.
                case "probe":
                    bool? hold = request["hold"] is JsonValue h && h.TryGetValue(out bool down) ? down : null;
                    if (hold == true) heldSince ??= DateTimeOffset.UtcNow;
                    long held = heldSince is DateTimeOffset since ? (long)(DateTimeOffset.UtcNow - since).TotalMilliseconds : 0;
                    if (hold == false) heldSince = null;
                    bool recording = heldSince.HasValue;
                    return Reply(("recording", recording), ("ready", recording), ("level", recording ? 0.05 : 0.0), ("held_ms", held));
            }
            return Reply();
        }
    }

    private JsonObject Reply(params (string Key, JsonNode? Value)[] fields)
    {
        var reply = state.DeepClone().AsObject();
        foreach (var (key, value) in fields) reply[key] = value;
        return reply;
    }

    // This machine's programs as the scene app sheet lists them: the Start menu's shortcuts to an .exe,
    // read through the Windows shell. Elsewhere there are none.
    private static JsonArray Apps()
    {
        var apps = new SortedDictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
        var shell = OperatingSystem.IsWindows() && Type.GetTypeFromProgID("WScript.Shell") is Type type ? Activator.CreateInstance(type) : null;
        foreach (var folder in new[] { Environment.SpecialFolder.CommonStartMenu, Environment.SpecialFolder.StartMenu })
        {
            var root = Environment.GetFolderPath(folder);
            if (shell is null || !Directory.Exists(root)) continue;
            foreach (var link in Directory.EnumerateFiles(root, "*.lnk", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
            {
                try
                {
                    var shortcut = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, [link]);
                    var target = shortcut?.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, shortcut, []) as string ?? "";
                    if (!target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;
                    var name = Path.GetFileNameWithoutExtension(link);
                    var executable = Path.GetFileName(target).ToLowerInvariant();
                    apps.TryAdd(name + "\0" + executable, new JsonObject { ["executable"] = executable, ["name"] = name, ["path"] = target });
                }
                catch (Exception)
                {
                    // One unreadable shortcut should not empty the list.
                }
            }
        }
        return new JsonArray(apps.Values.ToArray<JsonNode>());
    }

    private static JsonObject Person(string id, string name, string notes, JsonArray identities) => new()
    {
        ["id"] = id, ["name"] = name, ["notes"] = notes, ["salutation"] = name, ["email"] = "", ["phone"] = "",
        ["organization"] = "", ["relationship"] = "", ["contact_notes"] = "", ["split"] = false, ["identities"] = identities,
    };

    // Insights follow the history: each successful item is a send, and its words are counted.
    private void Recount()
    {
        var done = Items("history").OfType<JsonObject>().Where(item => Bool(item, "success")).ToList();
        state["insights"] = new JsonObject
        {
            ["direct_sends"] = done.Count, ["confirmed_sends"] = done.Count, ["voice_minutes"] = 0, ["saved_minutes"] = 0,
            ["words"] = done.Sum(item => Str(item, "text").Split(' ', StringSplitOptions.RemoveEmptyEntries).Length),
        };
    }

    private JsonObject Obj(string key) => state[key] as JsonObject ?? (JsonObject)(state[key] = new JsonObject());
    private JsonArray Items(string key) => state[key] as JsonArray ?? (JsonArray)(state[key] = new JsonArray());
    private static JsonArray List(JsonObject owner, string key) => owner[key] as JsonArray ?? (JsonArray)(owner[key] = new JsonArray());
    private JsonObject? SyncLocal(string category) =>
        category.Length > 0 && Obj("category_sync")[category] is JsonObject sync ? sync["local"] as JsonObject : null;
    private JsonObject? Scene(string id) => Find(List(Obj("scenes"), "list"), id);
    private static JsonObject? FindPerson(JsonObject people, string id) => Find(List(people, "list"), id) ?? Find(List(people, "observed"), id);
    private static JsonObject? Find(JsonArray list, string id) => id.Length == 0 ? null : list.OfType<JsonObject>().FirstOrDefault(item => Str(item, "id") == id);
    private static void RemoveById(JsonArray list, string id)
    {
        if (Find(list, id) is JsonObject item) list.Remove(item);
    }
    private static string NewId() => Guid.NewGuid().ToString("N")[..12];

    private static void AddOnce(JsonArray list, string value)
    {
        if (value.Trim().Length > 0 && !list.Any(item => Text(item) == value.Trim())) list.Add(value.Trim());
    }

    private static void RemoveValue(JsonArray list, string value)
    {
        if (list.FirstOrDefault(item => Text(item) == value) is JsonNode item) list.Remove(item);
    }

    private static string Text(JsonNode? node) => node is JsonValue value && value.TryGetValue(out string? text) ? text : "";

    private static bool Bool(JsonObject node, string key) => node[key] is JsonValue value && value.TryGetValue(out bool on) && on;
    private static string Str(JsonNode? node, string key) => node is JsonObject owner ? Text(owner[key]) : "";
}
