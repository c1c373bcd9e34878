// Code moved out of the build from src/MainWindow.xaml.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{

    private const double AccountCardSpacing = 24;

    private static readonly string[] SyncCategories = { "direct", "comfort" };

    /// <summary>
    /// Static and shared by every window. The About page puts this value into the lockup image
    /// path, so "warm-ritual" gives Assets/RelayLockupwarm-ritual.svg.
    /// </summary>
    private static string comfortTheme = "warm-ritual";

    private readonly Dictionary<string, Microsoft.UI.Xaml.Controls.Button> sidebarButtons = new();

    #endregion


    #region Relay-Q pairing dialog

    /// <summary>
    /// This is a set, so adding the same pairing context twice keeps one entry. What counts as the
    /// same context is decided by QCorePairingContext's own equality.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<QCorePairingContext> qCorePairingPresented = new();
    private string? diagnosticExportStatus;

    #endregion


    #region People list

    private string? peopleSelected;
    private string peopleQuery = "";

    #endregion


    #region Provider presets

    /// <summary>
    /// Each tuple is (Label, Value), the reverse of LogoPlacementOptions. The labels are translated
    /// once, when the class is initialized, and keep that language afterwards. The custom entry's
    /// value is an empty string.
    /// </summary>
    private static readonly (string Label, string Value)[] UrlPresets = {
        (L10n.T("win.settings.preset.gateway"), "https://gateway.example/asr/vllm/v1"),
        (L10n.T("win.settings.preset.openai"), "https://api.openai.com/v1"),
        (L10n.T("win.settings.preset.custom"), ""),
    };

    #endregion


    #region History paint cache and home promotion

    /// <summary>
    /// Static and keyed by color, so each color's brush is built once and shared by every
    /// MainWindow for the life of the process.
    /// </summary>
    private static readonly Dictionary<UiColor, ImageBrush> historyFadeCache = new();
    private string? homePromotionScope;

    #endregion


    #region Cached application icons

    /// <summary>
    /// Static, so a logo loaded for one window is reused by any later window in the same process.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> appLogoCache = new();
    private static readonly JsonNode? bundledLabLabels;
    private readonly List<JsonObject> previewOnboardingProbes = new();

    #endregion


    #region Logo placement options

    /// <summary>
    /// Each tuple is (Value, Label), the reverse of UrlPresets. As there, the labels are translated
    /// once, when the class is initialized.
    /// </summary>
    private static readonly (string Value, string Label)[] LogoPlacementOptions = {
        ("both", L10n.T("win.settings.logoPlacement.both")),
        ("titlebarOffset", L10n.T("win.settings.logoPlacement.titlebarOffset")),
        ("domain", L10n.T("win.settings.logoPlacement.background")),
        ("none", L10n.T("win.settings.logoPlacement.none")),
    };
    private string? onboardingReplayAccount;
    private readonly Microsoft.UI.Xaml.DispatcherTimer probeTimer;
    private readonly float[] levels;
    private string? captureHint;
    private readonly Microsoft.UI.Xaml.DispatcherTimer haloTimer;
    private readonly HashSet<VirtualKey> onboardingPressedKeys = new();
    private string? profileDraftName;
    private string? profileDraftOccupation;

    #endregion


    #region Transcript-backed onboarding

    /// <summary>
    /// LoadOnboardingContract runs once, while the class is initialized, and every window then
    /// reads the same object.
    /// </summary>
    private static readonly JsonObject OnboardingContract = LoadOnboardingContract();

    private JsonObject? storyContext;
    private readonly Dictionary<OnboardingStep, JsonObject> storyResults = new();
    private readonly HashSet<OnboardingStep> storyCompleted = new();
    private readonly HashSet<OnboardingStep> storyFocused = new();
    private readonly Dictionary<OnboardingStep, int> storyTurns = new();
    private readonly Dictionary<OnboardingStep, int> storyFailures = new();
    private readonly Dictionary<OnboardingStep, string> storyLines = new();
    private readonly List<string> storyHistory = new();
    private long storyEpoch;
    private readonly System.Collections.Generic.List<float> storyLevelHistory = new();
    private float[]? storyFrozenEnvelope;
    /// <summary>
    /// Nineteen samples, all zero, held in one static array that every instance shares.
    /// </summary>
    private static readonly float[] StoryFallbackEnvelope = new float[19];
    private readonly Microsoft.UI.Xaml.DispatcherTimer storyThinkingTimer;
    private string storyHint = "";
    private string storyError = "";
    private string? storySelection;
    private string storyDraft = "";
    private string? storyEditSource;
    private static readonly SolidColorBrush StoryComposerBusyInk =
        new(UiColor.FromArgb(0xFF, 0x64, 0x74, 0x8B));

    /// <summary>
    /// Lazy defers LoadHomeShareBackgroundPixels until the first Value read. In the default mode it
    /// runs only once even across threads, and that one byte array is then shared.
    /// </summary>
    private static readonly Lazy<byte[]> HomeShareBackgroundPixels = new(LoadHomeShareBackgroundPixels);

    /// <summary>
    /// The settings snapshot that the partial class reads through keys such as "account", "update",
    /// "version" and "busy". It starts as an empty object.
    /// </summary>
    private JsonObject state = new();

    private string? sceneSelected;
}
