/*
 * Declares the window's navigation, onboarding and story fields, and the constructor that sets the
 * window up from command-line arguments. The constructor extends content into the title bar,
 * parses --preview, --pipe and --engine, builds the sidebar and installs an Escape handler and a
 * theme hook. It then starts a one-second refresh timer and a one-minute battery timer before the
 * first Render. In preview mode it swaps live state for a fixed JSON snapshot and normalizes the
 * snapshot's history entries. Depending on the preview flags, it then either logs key presses for
 * onboarding previews or schedules an export to the directory named after --preview. An engine
 * client is created only outside preview mode.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using WinRT.Interop;

namespace Relay.Settings;

/// <summary>
/// Relay 设置.
/// </summary>
public sealed partial class MainWindow : Window
{
    private readonly Dictionary<string, Button> sidebarButtons = new();
    private readonly HashSet<QCorePairingContext> qCorePairingPresented = [];
    private string diagnosticExportStatus = "";
    private string peopleQuery = "";
    private string homePromotionScope = "";
    private List<JsonObject> previewOnboardingProbes = [];
    private string onboardingReplayAccount = "";
    /// <summary>
    /// 33 ms gives roughly 30 ticks per second.
    /// </summary>
    private readonly DispatcherTimer probeTimer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    /// <summary>
    /// A fixed six-slot buffer whose length never changes after construction.
    /// </summary>
    private readonly float[] levels = new float[6];
    private string captureHint = "";
    private readonly DispatcherTimer haloTimer =
        new() { Interval = TimeSpan.FromMilliseconds(1000.0 / 15.0) };
    private readonly HashSet<Windows.System.VirtualKey> onboardingPressedKeys = [];
    private string profileDraftName = "";
    private string profileDraftOccupation = "";
    private JsonObject storyContext = new();
    /// <summary>
    /// These story collections are keyed by OnboardingStep, so each step has at most one entry in
    /// each dictionary and set.
    /// </summary>
    private readonly Dictionary<OnboardingStep, JsonObject> storyResults = [];
    private readonly HashSet<OnboardingStep> storyCompleted = [];
    private readonly HashSet<OnboardingStep> storyFocused = [];
    private readonly Dictionary<OnboardingStep, int> storyTurns = [];
    private readonly Dictionary<OnboardingStep, int> storyFailures = [];
    private readonly Dictionary<OnboardingStep, string> storyLines = [];
    private readonly List<string> storyHistory = [];
    /// <summary>
    /// Set once, when the window is created, to the current Unix time in milliseconds.
    /// </summary>
    private long storyEpoch = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private readonly List<float> storyLevelHistory = [];
    private float[] storyFrozenEnvelope = [];
    /// <summary>
    /// Uses the same ~30 Hz interval as probeTimer.
    /// </summary>
    private readonly DispatcherTimer storyThinkingTimer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    private string storyHint = "";
    private string storyError = "";
    private string storySelection = "";
    private string storyDraft = "";
    private string storyEditSource = "";

    public MainWindow()
    {
        InitializeComponent();
        Title = "Relay";
        // macOS's titled window has no visible titlebar; hide the default
        // WinUI chrome and use the client area as a dragging surface.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(WindowDragRegion);
        ResizeForSurface(WindowSurface.Product);
        // The window DPI divided by 96 gives the scale factor; for example, 144 DPI gives 1.5.
        double dpi = GetDpiForWindow(WindowNative.GetWindowHandle(this)) / 96.0;
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Relay.ico"));
        string[] args = Environment.GetCommandLineArgs();
        int previewIndex = Array.IndexOf(args, "--preview");
        // Preview mode needs a value after the flag, so a trailing --preview with nothing after it
        // leaves preview off.
        preview = previewIndex >= 0 && previewIndex + 1 < args.Length;
        if (!preview)
        {
            DesktopLaunch.ConfigureWindow(WindowNative.GetWindowHandle(this), null);
        }
        int pipeIndex = Array.IndexOf(args, "--pipe");
        // The pipe client is built only outside preview, and only when a pipe name follows the
        // flag; otherwise engine is left unchanged.
        if (!preview && pipeIndex >= 0 && pipeIndex + 1 < args.Length)
        {
            engine = new EngineClient(args[pipeIndex + 1]);
        }
        int pidIndex = Array.IndexOf(args, "--engine");
        if (pidIndex >= 0 && pidIndex + 1 < args.Length)
        {
            // TryParse sets enginePid to 0 when the value is not a number.
            int.TryParse(args[pidIndex + 1], out enginePid);
        }

        BuildSidebar();
        // Registered with handledEventsToo set to true, so it sees Escape even after a child has
        // handled it. It acts only while the lab top-layout preview is on and lab is not the
        // selected page. It then turns the preview off and returns to lab.
        Root.AddHandler(
            UIElement.PreviewKeyDownEvent,
            new Microsoft.UI.Xaml.Input.KeyEventHandler((_, key) =>
            {
                if (key.Key != Windows.System.VirtualKey.Escape || !labTopLayoutPreview || selected == "lab")
                {
                    return;
                }
                key.Handled = true;
                labTopLayoutPreview = false;
                NavigateTo("lab");
            }),
            true);
        // The app follows the OS theme; reissue colors on switches.
        Root.ActualThemeChanged += (_, _) => Render();
        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // The async lambda awaits RefreshAsync on each tick, but the timer itself does not wait
        // for it.
        timer.Tick += async (_, _) => await RefreshAsync();
        timer.Start();
        // The displayed battery levels are resampled once a minute, not on every state refresh.
        qBatteryTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        qBatteryTimer.Tick += OnQBatteryTimerTick;
        qBatteryTimer.Start();
        Activated += OnActivated;
        Closed += OnClosed;
        // This first Render runs before any preview state is loaded; the preview branches below
        // either render again or export later.
        Render();
        if (preview)
        {
            // Fixed sample state that replaces live engine data when previewing.
            state = JsonNode.Parse("{\"ok\":true,\"version\":\"0.2.1\",\"busy\":false,\n\"config\":{\"onboarded\":true,\"trigger_key\":\"right_alt\",\"trigger_mode\":\"hold\",\"input_device_id\":\"\",\"appearance\":\"system\",\"pipeline_mode\":\"auto\",\"preserve_clipboard\":true},\n\"account\":{\"logged_in\":true,\"name\":\"Relay 用户\",\"email\":\"demo@example.invalid\",\"id\":\"preview\"},\n\"devices\":[{\"id\":\"demo\",\"name\":\"麦克风阵列\"}],\n\"history_asr\":{\"active_id\":\"\",\"error_id\":\"\",\"error\":\"\"},\n\"history_retry\":{\"active_id\":\"\",\"error_id\":\"\",\"error\":\"\"},\n\"history\":[{\"id\":\"demo0\",\"success\":true,\"lane\":\"FAST\",\"scene\":\"\",\"partner\":\"\",\"asr_text\":\"\",\"has_audio\":true,\"error\":\"\",\"at\":1788144471,\"app\":\"Google Chrome\",\"text\":\"季度复盘的初稿我放在共享盘里了，明天上午能过一遍吗？\"},{\"id\":\"demo1\",\"success\":true,\"lane\":\"FAST\",\"scene\":\"\",\"partner\":\"\",\"asr_text\":\"\",\"has_audio\":true,\"error\":\"\",\"at\":1788648471,\"app\":\"Microsoft Outlook\",\"text\":\"您好，报价单已收到，我们核对后会尽快回复。\"},{\"id\":\"demo2\",\"success\":true,\"lane\":\"FAST\",\"scene\":\"\",\"partner\":\"刊刊\",\"asr_text\":\"\",\"has_audio\":true,\"error\":\"\",\"at\":1788738471,\"app\":\"微信\",\"text\":\"方案我看完了，整体没问题。两个细节明天上午改完发你。\"},{\"id\":\"demo3\",\"success\":true,\"lane\":\"FAST\",\"scene\":\"\",\"partner\":\"Cookie\",\"asr_text\":\"\",\"has_audio\":true,\"error\":\"\",\"at\":1788810471,\"app\":\"飞书\",\"text\":\"周四的评审提前到两点了，demo 记得提前准备好。\"},{\"id\":\"demo4\",\"success\":false,\"lane\":\"FAST\",\"scene\":\"\",\"partner\":\"\",\"asr_text\":\"\",\"has_audio\":true,\"error\":\"网络不稳定，这次没能识别成功\",\"at\":1788814071,\"app\":\"微信\",\"text\":\"\"},{\"id\":\"demo5\",\"success\":true,\"lane\":\"THINK\",\"scene\":\"\",\"partner\":\"\",\"asr_text\":\"\",\"has_audio\":true,\"error\":\"\",\"at\":1788832071,\"app\":\"Visual Studio Code\",\"text\":\"把复杂的事说清楚，让每一个想法自然地变成文字。\"},{\"id\":\"demo6\",\"success\":true,\"lane\":\"FAST\",\"scene\":\"\",\"partner\":\"\",\"asr_text\":\"\",\"has_audio\":true,\"error\":\"\",\"at\":1788835671,\"app\":\"Google Chrome\",\"text\":\"静安嘉里中心：上海市静安区南京西路 1515 号\"},{\"id\":\"demo7\",\"success\":true,\"lane\":\"FAST\",\"scene\":\"\",\"partner\":\"张总\",\"request_text\":\"跟张总说，样品周四寄出，到了告诉我\",\"asr_text\":\"跟张总说，样品周四寄出，到了告诉我\",\"has_audio\":true,\"error\":\"\",\"at\":1788907671,\"app\":\"微信\",\"text\":\"张总您好，样品将于周四寄出。到货后烦请告知。\"},{\"id\":\"demo8\",\"success\":true,\"lane\":\"FAST\",\"scene\":\"\",\"partner\":\"\",\"asr_text\":\"\",\"has_audio\":true,\"error\":\"\",\"at\":1788911271,\"app\":\"飞书\",\"text\":\"这周排不开，下周三下午可以。\"},{\"id\":\"demo9\",\"success\":true,\"lane\":\"FAST\",\"scene\":\"\",\"partner\":\"\",\"asr_text\":\"\",\"has_audio\":true,\"error\":\"\",\"at\":1788914871,\"app\":\"Slack\",\"text\":\"The samples ship Thursday. Let me know when they arrive.\"},{\"id\":\"demo10\",\"success\":true,\"lane\":\"THINK\",\"scene\":\"\",\"partner\":\"\",\"asr_text\":\"\",\"has_audio\":true,\"error\":\"\",\"at\":1788918471,\"app\":\"Notion\",\"text\":\"报价可以继续往下讨论，交期还需要再确认。\"},{\"id\":\"demo11\",\"success\":true,\"lane\":\"FAST\",\"scene\":\"\",\"partner\":\"\",\"asr_text\":\"\",\"has_audio\":true,\"error\":\"\",\"at\":1788922071,\"app\":\"Microsoft Word\",\"text\":\"周四下午三点，我们一起讨论新版本的设计。\"},{\"id\":\"demo12\",\"success\":true,\"lane\":\"FAST\",\"scene\":\"\",\"partner\":\"老陈\",\"asr_text\":\"\",\"has_audio\":true,\"error\":\"\",\"at\":1788923871,\"app\":\"微信\",\"text\":\"这周六我已经有安排了，去不了。谢谢你叫我，替我跟老王问声好。\"},{\"id\":\"demo13\",\"success\":true,\"lane\":\"FAST\",\"scene\":\"\",\"partner\":\"\",\"asr_text\":\"\",\"has_audio\":true,\"error\":\"\",\"at\":1788926871,\"app\":\"Google Chrome\",\"text\":\"供应商说定金到账后才能锁模具排期，最早的 T1 窗口是 9 月 12 日。\"},{\"id\":\"demo14\",\"success\":true,\"lane\":\"FAST\",\"scene\":\"\",\"partner\":\"Cookie\",\"request_text\":\"收到，我下午三点前给你回复\",\"asr_text\":\"收到，我下午三点前给你回复\",\"gemini_text\":\"收到，我下午三点前给你回复。\",\"has_audio\":true,\"error\":\"\",\"at\":1788928551,\"app\":\"飞书\",\"text\":\"收到，我下午three点前给你回复。\"}],\n\"insights\":{\"direct_sends\":23,\"confirmed_sends\":31,\"voice_minutes\":41,\"words\":6820,\"saved_minutes\":110},\n\"home\":{\"plays\":[{\"id\":\"intentCorrection\",\"category\":\"fundamentals\",\"title\":\"口误修正\",\"value\":\"说错了直接改口，Relay 只保留你最后确认的意思。\",\"intro\":\"不用停下来重说，也不用回头删「嗯」「那个」。把改口接着说完，Relay 会去掉犹豫和作废的版本，只留下最终意思。\",\"demo\":[{\"spoken\":\"跟他说周四下午给他……不对，周五。就周五下午之前给他。\",\"result\":\"周五下午之前给你。\"}],\"examples\":[\"回他说下周再约……算了，还是这周五吧\",\"价格写 3000……等一下，写 2800\"],\"examplesTitle\":\"还可以这样说\"},{\"id\":\"regionCapture\",\"category\":\"context\",\"title\":\"框选屏幕\",\"value\":\"框住哪一块，Relay 就只拿那一块做上下文。\",\"intro\":\"按住说话键时，用鼠标拖出一个框。框里的外文、消息或 PDF 片段会成为这次请求的上下文，框外内容不会带入。\",\"demo\":[{\"spoken\":\"框里这段，翻成中文发给李工。\",\"result\":\"供应商说定金到账后才能锁模具排期，最早的 T1 窗口是 9 月 12 日。\"}],\"examples\":[\"框里这段翻成中文\",\"就按框里这块回他\"],\"examplesTitle\":\"还可以这样说\",\"screen\":{\"focus\":\"We can only confirm the tooling slot after the deposit clears — the earliest T1 window is Sep 12.\",\"framed\":true,\"before\":\"供应商更新\\n批量订单的包装规范已确认，外箱尺寸不变。\",\"after\":\"附件\\n新版 BOM 将在周五补发。\"},\"where\":\"需要屏幕录制权限。录音中左键长按再拖动即框选；普通点击和拖拽不受影响。\",\"action\":\"设置屏幕参考\",\"destination\":\"general\"},{\"id\":\"peopleTone\",\"category\":\"personal\",\"title\":\"联系人偏好\",\"value\":\"认出聊天对象后，自动切换语言、称呼和语气，不用次次交代。\",\"intro\":\"在 People 页为联系人设置常用语言和简单语气偏好。聊天对象被识别后，这些偏好会自动加入本次表达；你只需要说内容。\",\"demo\":[{\"spoken\":\"跟 Daniel 说，样品周四寄出，到了告诉我。\",\"result\":\"The samples ship Thursday. Let me know when they arrive.\",\"context\":\"Daniel · 英文 · 简短自然\"},{\"spoken\":\"跟张总说，样品周四寄出，到了告诉我。\",\"result\":\"张总您好，样品将于周四寄出。到货后烦请告知。\",\"context\":\"张总 · 中文 · 正式，称呼「您」\"}],\"examples\":[\"跟 Emma 说我会晚十分钟\",\"回王姐：我到楼下了\"],\"examplesTitle\":\"还可以这样说\",\"where\":\"先在 People 页添加联系人，并设置语言、称呼或语气；识别出聊天对象后自动生效。\",\"action\":\"设置联系人\",\"destination\":\"people\"},{\"id\":\"customSkill\",\"category\":\"actions\",\"title\":\"自建技能\",\"value\":\"把重复操作描述一遍，保存成随时能说的 Relay Skill。\",\"intro\":\"在「技能」页描述想自动完成的操作，Relay 会生成步骤供你预览。确认并保存后，说出触发语就能在目标 App 中执行。\",\"demo\":[{\"spoken\":\"加评论：这一段的数据口径要再核一遍。\",\"result\":\"已准备在 Google Docs 当前选中段落添加评论：\\n「这一段的数据口径要再核一遍。」\",\"context\":\"Relay Skill · 加评论\"}],\"examples\":[\"创建一个「加评论」技能：把我说的内容作为评论加到 Google Docs 选中处\",\"创建一个「记工作日志」技能：把我说的内容追加到备忘录，每条带当前时间\",\"创建一个「开始工作」技能：一次打开我的三个工作 App\"],\"examplesTitle\":\"可以做成\",\"where\":\"在「技能」页创建：描述 → 生成 → 逐步预览 → 保存。演示是「加评论」技能建好之后的用法。\",\"action\":\"打开技能\",\"destination\":\"skills\"}],\"categories\":[{\"id\":\"fundamentals\",\"title\":\"把话说清楚\"},{\"id\":\"context\",\"title\":\"借助当下内容\"},{\"id\":\"personal\",\"title\":\"按你的习惯\"},{\"id\":\"actions\",\"title\":\"接着去做\"}],\"featured\":1,\"banner\":\"新的一天，从一句清楚的表达开始。\",\"labels\":{\"greeting.holdKey.before\":\"在任意输入框内，按住\",\"greeting.holdKey.after\":\"说话\",\"greeting.toggleBefore\":\"在任意输入框内，按一下\",\"greeting.toggleAfter\":\"开始或结束\",\"say.label\":\"Playbook\",\"say.title\":\"Playbook\",\"say.all\":\"全部\",\"say.library.subtitle\":\"从整理表达，到借助屏幕和执行动作。每一种玩法都对应一项真实能力。\",\"say.quoted\":\"「%@」\",\"say.section.where\":\"使用前提\",\"say.demo.you\":\"你说的\",\"say.demo.screen\":\"屏幕上\",\"say.demo.result\":\"结果\",\"insights.title\":\"最近 7 天\",\"history.title\":\"历史\",\"week.title\":\"最近 7 天\",\"week.unit.items\":\"条\",\"week.unit.minutes\":\"分钟\",\"insights.direct\":\"一次成稿\",\"insights.directCaption\":\"%2$d 条发送中，%1$d 条无需修改\",\"insights.saved\":\"节省打字时间\",\"insights.savedCaption\":\"语音 %@ 分钟 · 输出 %@ 字\"}}}")!.AsObject();
            // The pattern variable preview shadows the field of the same name inside this block. A
            // missing or non-array history gives an empty array, so the loop does nothing.
            if (state["history"] is not JsonArray preview)
            {
                preview = [];
            }
            foreach (JsonNode? node in preview)
            {
                if (node is JsonObject item)
                {
                    // A non-empty gemini_text replaces asr_text; otherwise asr_text is blanked
                    // when it equals request_text, and gemini_text is always removed. So an entry
                    // whose request_text and asr_text match, with no gemini_text, ends with an
                    // empty asr_text. The last sample entry takes its gemini_text as asr_text.
                    var output = Text(item, "request_text");
                    var input = Text(item, "asr_text");
                    var transformed = Text(item, "gemini_text");
                    if (transformed.Length > 0)
                    {
                        item["asr_text"] = transformed;
                    }
                    else if (output.Length > 0 && output == input)
                    {
                        item["asr_text"] = "";
                    }
                    item.Remove("gemini_text");
                }
            }
            PopulatePreviewState(args);
            // Onboarding previews turn on keyboard-only mode, mark the config as not onboarded,
            // and set onboardingDemo only for the demo flag.
            if (args.Contains("--preview-onboarding")
                || args.Contains("--preview-onboarding-demo"))
            {
                keyboardOnlyPreview = true;
                onboardingDemo = args.Contains("--preview-onboarding-demo");
                Config["onboarded"] = false;
                // GetFullPath resolves a relative preview directory against the current directory,
                // and CreateDirectory makes it if it is missing.
                string keyboardLog = Path.Combine(Path.GetFullPath(args[previewIndex + 1]), "keyboard-events.log");
                Directory.CreateDirectory(Path.GetDirectoryName(keyboardLog)!);
                Root.AddHandler(UIElement.PreviewKeyDownEvent, new Microsoft.UI.Xaml.Input.KeyEventHandler((_, key) =>
                {
                    // Appends one line per key-down with the key, the original key, the hex scan
                    // code, the extended and repeat flags, and whether Right Shift is down.
                    var rightShift = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.RightShift);
                    File.AppendAllText(
                        keyboardLog,
                        $"key={key.Key} original={key.OriginalKey} scan={key.KeyStatus.ScanCode:X} extended={key.KeyStatus.IsExtendedKey} repeat={key.KeyStatus.WasKeyDown} rightShift={rightShift}\n");
                }), true);
                // Renders again once Root has loaded.
                Root.Loaded += (_, _) => Render();
            }
            else if (args.Contains("--preview-onboarding-completion")
                || args.Contains("--preview-onboarding-story"))
            {
                // Completion and story previews export through the dispatcher queue instead of
                // waiting for Root.Loaded.
                DispatcherQueue.TryEnqueue(async () => await ExportPreviewAsync(args[previewIndex + 1]));
            }
            else
            {
                // All other previews export once Root has loaded.
                Root.Loaded += async (_, _) => await ExportPreviewAsync(args[previewIndex + 1]);
            }
        }
    }
}
