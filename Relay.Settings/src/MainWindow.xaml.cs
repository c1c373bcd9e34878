/*
 * Holds the settings window's per-page state as fields of one partial class, declares four user32
 * imports for cursor, mouse input and DPI work, and builds the About and Account views from the
 * shared JSON `state` object. AboutPageData and RefreshAboutProgress split the About update data
 * between them. The first yields a text signature of the version and the update object with the
 * progress value left out. The second writes that progress value straight into the progress bar.
 * RenderAccountPage picks a signed-out or signed-in layout from account.logged_in and uses
 * AccountDetailRow for each labelled line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using Windows.Storage.Streams;
using Microsoft.Web.WebView2.Core;
using Windows.System;
using Windows.UI.Input;
using IOPath = System.IO.Path;
using UiColor = Windows.UI.Color;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    #region Sidebar, About and Account

    /// <summary>
    /// RefreshAboutProgress writes here only when this is non-null and the selected page is
    /// "about".
    /// </summary>
    private Microsoft.UI.Xaml.Controls.ProgressBar? aboutUpdateProgress;

    private const string BrainPathData =
        "M 12,4 C 10,0 5,2 5,5 C 1,5 1,11 4,12 C 1,15 4,19 7,18 C 7,22 12,22 12,18 L 12,4 M 12,4 C 14,0 19,2 19,5 C 23,5 23,11 20,12 C 23,15 20,19 17,18 C 17,22 12,22 12,18 M 5,5 C 5,8 8,7 8,10 M 4,12 C 7,11 8,13 7,15 M 19,5 C 19,8 16,7 16,10 M 20,12 C 17,11 16,13 17,15";

    private static readonly Lazy<string> RelayQSidebarPath;
    private ContentDialog? qCorePairingDialog;
    private QCorePairingContext? qCorePairingDialogContext;
    private bool qCorePairingDialogInvalidated;
    private Action<JsonObject>? previewCommandCapture;
    private bool previewCorePairingPrompt;

    #endregion


    #region Diagnostic export

    private bool diagnosticExportRunning;
    private bool diagnosticExportFailed;
    private Microsoft.UI.Xaml.Controls.Button? diagnosticExportButton;
    private Microsoft.UI.Xaml.Controls.TextBlock? diagnosticExportLabel;
    private Microsoft.UI.Xaml.Controls.ProgressRing? diagnosticExportProgress;

    #endregion


    #region People preference drafts

    private (string Person, string Value)? peoplePreferenceSaveReceipt;
    private (string Person, string Value)? peopleNotesDraft;

    #endregion


    #region Relay-Q device controls

    private bool qFirmwareOptionsExpanded;
    private bool qFirmwareCommitted;
    /// <summary>
    /// One static client is reused for every firmware history request from every window; HttpClient
    /// is built for reuse, and making a new one per request can exhaust sockets.
    /// </summary>
    private static readonly HttpClient FirmwareHistoryClient = new();

    #endregion


    #region Relay-Q manual notes

    private (string Device, string Person, string Draft) qManualNotesContext;
    private string qManualNotes = "";
    private bool qManualNotesExpanded;

    private bool homePromotionDismissed;

    #endregion


    #region Lab: custom keyboard (hotkey recorder)

    private ContentDialog? customHotkeyDialog;
    private HotkeyRecorder? customHotkeyRecorder;
    private Action? paintCustomHotkey;
    private bool customHotkeyOpen;
    /// <summary>
    /// Static like the two fields below, so what one window records here is also seen by every
    /// other window in the process.
    /// </summary>
    private static readonly Dictionary<string, string> appLogoFailures = new();
    private static bool appLogoBundledOnly;
    /// <summary>
    /// Initial and maximum count of one, so at most one caller holds it at a time; being static, it
    /// serializes callers across all windows.
    /// </summary>
    private static readonly SemaphoreSlim executableIconGate = new(1, 1);

    #endregion


    #region Lab custom label preview state

    private bool labTopLayoutPreview;
    private Grid? labDictionaryPreviewOverlay;
    private Grid? labInsightsPreviewOverlay;
    private Grid? labPreviewOverlay;

    #endregion


    #region Lab custom label editor state

    private bool editingLexicon;

    #endregion


    #region Device log state

    private bool preparingDeviceLog;
    private string? deviceLogFeedback;
    private string? deviceLogFeedbackFile;

    #endregion


    #region Onboarding

    private OnboardingStep onboardingStep;
    private bool onboardingActive;
    private bool onboardingDemo;
    private bool keyboardOnlyPreview;
    private bool keyChosen;
    private bool awaitingOtherKey;
    private bool capturingCustomKey;
    private bool otherKeyRejected;
    private Microsoft.UI.Xaml.Controls.TextBlock? unsupportedKeyLabel;
    private bool keyTestPassed;
    private bool probeWired;
    private bool keyHeld;
    private Microsoft.UI.Xaml.Controls.StackPanel? waveDots;
    private bool captureListening;
    private bool microphoneCaptured;
    private bool pointerHeld;
    private bool pointerReleasePending;
    private bool probeInFlight;
    private long captureStartedAt;
    private long lastWaveFrame;
    private Microsoft.UI.Xaml.Controls.TextBlock? captureHintLabel;
    private Microsoft.UI.Xaml.Controls.TextBlock? qReplyHintLabel;
    private ScaleTransform? haloTransform;
    private FrameworkElement? halo;
    private Microsoft.UI.Xaml.Shapes.Ellipse? haloCore;
    private Action<bool>? paintHeldKey;
    private bool haloWired;
    private float liveLevel;
    private const string DefaultTriggerKey = "right_alt";
    private string? pendingSingleKey;
    private bool refreshingOnboardingMicrophones;

    #endregion


    #region Account profile

    private bool profileEditing;

    #endregion


    #region Relay-Q welcome state

    private QWelcome qWelcome;
    private bool qOnboarding;
    private bool qAsked;
    private bool qReplySent;
    private OnboardingStep? qKeyboardReturn;

    private string qEligibilityAccount = "";
    private long qEligibilityUntil;

    #endregion


    #region Relay-Q page state

    private readonly Microsoft.UI.Xaml.DispatcherTimer qBatteryTimer;
    private readonly string[] qBatteryDisplay = new[] { "", "", "" };
    private string qBatteryDisplayIdentity = "";
    private ScrollViewer? qSessionsScroll;
    private double qSessionsOffset;
    private string qSessionsDevice = "";
    private QDevTab qDevTab = QDevTab.Customize;
    private string? qDevDiagnostic;
    private bool qFirmwareSubmitted;
    private bool qFirmwareFollowed;
    private string qFirmwareExpected = "";
    private string qFirmwareTarget = "";
    private Microsoft.UI.Xaml.Controls.ProgressBar? qFirmwareBar;
    private Microsoft.UI.Xaml.Controls.TextBlock? qFirmwarePercentage;
    private bool storyCarryPending;
    private long storyCarrySeenTurn;
    private long storySeenTurn;
    private bool storyBusy;
    private bool storyThinkingWired;
    private bool storyStillWorking;
    private long storyThinkingSince;
    private const double StoryStillWorkingAfter = 8.0;
    private Microsoft.UI.Xaml.Controls.TextBlock? storyStatusLabel;
    private Microsoft.UI.Xaml.Controls.TextBox? storyEditor;
    private Microsoft.UI.Xaml.Controls.TextBox? storyComposer;
    private int storySelectionStart;
    private int storySelectionLength;
    private bool storyEditAutoSelectPending;
    private MainWindow.PlaybookSession? activePlaybook;
    private MainWindow.QView qView = MainWindow.QView.Live;

    private bool qWindowActive;
    private bool qGuideLanding;
    private string? qFirmwareSeenSent;
    private bool qFirmwareDismissed;
    private bool qReferenceExpanded;
    private bool qTrouble;
    private bool qPracticeSent;
    private bool qPracticeBusy;
    private bool qPracticeListening;
    private long qPracticeLastTurn;
    private long qPracticeLastGesture;
    private bool qPracticeSendPending;
    private DateTime qPracticeSentAt;
    internal static readonly TimeSpan QFinishCooldown;
    private readonly List<string> qPracticeMessages = new();
    private string? qPracticeText = "";
    private string? qPracticeError = "";
    private CancellationTokenSource? qPairRun;
    private CancellationTokenSource? qPracticeRun;
    private readonly HashSet<string> qPairTried = new();
    private readonly Dictionary<string, BitmapImage> qPosters = new();
    private Microsoft.UI.Xaml.Controls.WebView2? qStageBrowser;
    private Task<CoreWebView2Environment>? qStageEnvironment;
    private bool qStageConfigured;
    private string? qStageCue;
    private Grid? qStageHost;
    private string? qStagePose;
    private bool qStageDark;
    private bool qStageReady;
    private bool qStageBreathing;
    private bool qStageFillHeight;
    private QPower qStagePower;
    private Windows.Foundation.Rect qStageBounds;
    private Windows.Foundation.Rect qStageVisible;
    private string? qStageBackdrop;
    private int qStageIdleVisit;

    private static readonly Lazy<SceneApp[]> sceneApps;
    private static readonly Lazy<Dictionary<string, SceneApp>> sceneAppByIdentity;
    private static readonly Lazy<HashSet<string>> claimedPackages;

    private static readonly Dictionary<string, string> componentPaths = new();
    private Microsoft.UI.Xaml.Controls.Grid? homeShareOverlay;
    private Microsoft.UI.Xaml.Controls.Control? homeSharePreviousFocus;
    private InMemoryRandomAccessStream? homeShareClipboardStream;
    private string homeShareXPost = "";
    private const double HomeShareWidth = 540;
    private const double HomeShareHeight = 675;
    /// <summary>
    /// The background bitmap is exactly twice the card's layout size on each side (1080 = 2 × 540,
    /// 1350 = 2 × 675), so both keep the same 4:5 shape.
    /// </summary>
    private const int HomeShareBackgroundWidth = 1080;
    private const int HomeShareBackgroundHeight = 1350;

    #endregion


    #region Relay-Q color, location, language, and sessions

    private ContentDialog? activeComfortSheet;

    private DateTimeOffset accountRefreshedAt;
    private string? accountRefreshIdentity;
    #endregion

    private readonly EngineClient engine;
    private readonly DispatcherTimer timer;
    private readonly Dictionary<string, RelayPicker> pickers = new();
    private readonly Dictionary<string, ToggleSwitch> toggles = new();
    /// <summary>
    /// Key of the page being shown; it starts at "general", and RefreshAboutProgress acts only
    /// while it is "about".
    /// </summary>
    private string selected = "general";
    private string lastPageData = "";

    private string? historyAsrPopupId;
    private string? historyAsrFlyoutId;

    private string? lastHistoryAsrError;

    private string? lastHistoryRetryError;
    private Microsoft.UI.Xaml.Controls.Flyout? historyTranscriptFlyout;
    private bool hydrating;
    private bool refreshing;
    private bool closed;
    private int enginePid;
    private bool preview;

    private WindowSurface? windowSurface;

    /// <summary>
    /// Product and onboarding sizes are the same, 1100 by 760.
    /// </summary>
    private const double ProductWidth = 1100;
    private const double ProductHeight = 760;
    private const double OnboardingWidth = 1100;
    private const double OnboardingHeight = 760;
    private bool refreshingDevices;
    private int historyOrigin;
    private string? historyQuery = "";
    private int historyVisible;
    private bool historySearch;
    private readonly HashSet<string> historyExpanded = new();
    private const int HistoryPage = 12;


    #region Layout elements

    private Microsoft.UI.Xaml.Controls.Grid Root;
    private Microsoft.UI.Xaml.Controls.Grid SidebarGrid;
    private Microsoft.UI.Xaml.Controls.Border GateHost;
    private Microsoft.UI.Xaml.Controls.Canvas QStageLayer;
    private Microsoft.UI.Xaml.Controls.Grid WindowDragRegion;
    private Microsoft.UI.Xaml.Controls.Border LabLayoutPreviewHint;
    private Microsoft.UI.Xaml.Controls.TextBlock LabLayoutPreviewHintText;
    private Microsoft.UI.Xaml.Controls.Border TitleBarBackdrop;
    private Microsoft.UI.Xaml.Controls.ScrollViewer PageScroll;
    private Microsoft.UI.Xaml.Controls.Border PageFooterHost;
    private Microsoft.UI.Xaml.Controls.InfoBar Notice;
    private Microsoft.UI.Xaml.Controls.ContentPresenter PageFooter;
    private Microsoft.UI.Xaml.Controls.StackPanel Page;
    private Microsoft.UI.Xaml.Controls.StackPanel SidebarBrandFooter;
    private Microsoft.UI.Xaml.Controls.Image SidebarLockup;
    private Microsoft.UI.Xaml.Controls.TextBlock SidebarVersion;
    private Microsoft.UI.Xaml.Controls.StackPanel SidebarItems;

    #endregion


    #region Native methods

    /// <summary>
    /// Win32 call that rewrites the point in place from coordinates relative to the window's client
    /// area into screen coordinates, hence the ref parameter; it returns false when the conversion
    /// fails.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "ClientToScreen")]
    private static extern bool ClientToScreen(nint window, ref ScreenPoint point);

    /// <summary>
    /// Win32 call that moves the system cursor to absolute screen pixel coordinates, the space
    /// ClientToScreen produces.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetCursorPos")]
    private static extern bool SetCursorPos(int x, int y);

    /// <summary>
    /// Legacy Win32 input call: flags selects the action (move, button down or up, wheel), dx and
    /// dy carry the movement, data carries the wheel delta or X-button, and extra is handed to the
    /// receiver as its extra-info value.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "mouse_event")]
    private static extern void mouse_event(uint flags, int dx, int dy, int data, nuint extra);

    /// <summary>
    /// Returns the DPI the window is shown at, where 96 means 100% scaling and 144 means 150%; an
    /// invalid handle gives 0.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")]
    private static extern uint GetDpiForWindow(nint window);

    #endregion


    #region About page

    /// <summary>
    /// Builds a signature of the version text and the update object with its progress removed.
    /// Example: update {"phase":"download","progress":40} gives the suffix |{"phase":"download"},
    /// and progress 41 gives the same suffix, so only the version or other update fields change the
    /// result. With no update object, or one that is not a JSON object, the part after | is empty.
    /// </summary>
    private string AboutPageData()
    {
        // DeepClone gives a detached copy, so removing progress below leaves the live state
        // untouched.
        JsonObject? update = state["update"]?.DeepClone() as JsonObject;
        update?.Remove("progress");
        return Text(state, "version", "") + "|" + update?.ToJsonString();
    }

    private void RefreshAboutProgress()
    {
        if (selected == "about" && aboutUpdateProgress != null)
        {
            // A missing progress field gives null and so 0. The clamp keeps the bar in 0..100, so
            // 130 shows as 100 and -5 as 0.
            int? progress = state["update"]?["progress"]?.GetValue<int>();
            aboutUpdateProgress.Value = Math.Clamp(progress.GetValueOrDefault(), 0, 100);
        }
    }

    #endregion


    #region Account page

    /// <summary>
    /// Rebuilds the Account page into Page. Signed out, it shows the identity card named Relay with
    /// member number 0 beside a sign-in card, and stops there. Signed in, the second card lists
    /// email, name, user id and web account rows, and plan, support and sign-out cards follow
    /// below.
    /// </summary>
    private void RenderAccountPage()
    {
        Page.Spacing = AccountCardSpacing;
        Header(L10n.T("Account"), "", null);
        JsonNode? account = state["account"];
        bool loggedIn = Flag(account, "logged_in");
        string name = Text(account, "name", "");
        if (string.IsNullOrWhiteSpace(name))
        {
            // Falls back to the email, then to the localized default name; the second check below
            // also covers an email lookup that comes back blank.
            name = Text(account, "email", L10n.T("win.settings.account.defaultName"));
        }
        if (string.IsNullOrWhiteSpace(name))
        {
            name = L10n.T("win.settings.account.defaultName");
        }
        Border identity = AccountIdentityCard(loggedIn ? name : "Relay", loggedIn ? Count(account, "member_no") : 0L);
        Border details;
        if (!loggedIn)
        {
            Microsoft.UI.Xaml.Controls.TextBlock title = Label(L10n.T("win.settings.account.signIn.title"), 20, false);
            // While state.busy is set, the button reads as restoring and is disabled; it is also
            // disabled when there is no engine client.
            Microsoft.UI.Xaml.Controls.Button signIn = Button(
                L10n.T(Flag(state, "busy") ? "win.settings.account.restoring" : "win.settings.account.signIn.title"),
                () => SignInAsync());
            signIn.Background = ThemeBrush("RelayBlueBrush");
            signIn.Foreground = new SolidColorBrush(Colors.White);
            signIn.HorizontalAlignment = HorizontalAlignment.Left;
            signIn.IsEnabled = engine != null && !Flag(state, "busy");
            Microsoft.UI.Xaml.Controls.StackPanel content = Stack(new UIElement[]
            {
                title,
                Label(Text(state, "status", L10n.T("win.settings.account.signIn.caption")), 13.5, true),
                signIn,
            });
            content.Spacing = 16;
            content.VerticalAlignment = VerticalAlignment.Center;
            details = Card(content);
        }
        else
        {
            // Declared as null first because the click lambda captures the button itself, and C#
            // rejects capturing a local that is not yet definitely assigned; by the time a click
            // runs, copy holds the button.
            Microsoft.UI.Xaml.Controls.Button? copy = null;
            copy = Button(L10n.T("auth.profile.copyUserId"), () => CopyUserIdAsync(account, copy!));
            // Copying is offered only when the account's id text is non-blank.
            copy.IsEnabled = !string.IsNullOrWhiteSpace(Text(account, "id", ""));
            Microsoft.UI.Xaml.Controls.Button openWeb = Button(L10n.T("account.web.open"), () => OpenAccountPageAsync());
            Grid rows = new Grid();
            FrameworkElement[] entries =
            {
                AccountDetailRow(L10n.T("account.email.label"), Text(account, "email", "—"), null),
                AccountDetailRow(L10n.T("account.name.label"), Text(account, "name", "—"), AccountNameEditButton()),
                AccountDetailRow(L10n.T("account.userId.label"), null, copy),
                AccountDetailRow(L10n.T("account.web.label"), null, openWeb),
            };
            // Interleaves entries with one-pixel dividers: each entry after the first is preceded
            // by an auto-height divider row. The four entries take rows 0, 2, 4 and 6, and the
            // dividers take rows 1, 3 and 5, with none above the first entry or below the last.
            for (int i = 0; i < entries.Length; i++)
            {
                if (i > 0)
                {
                    rows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    Border divider = new Border { Height = 1, Background = ThemeBrush("RelayDividerBrush") };
                    Grid.SetRow(divider, rows.RowDefinitions.Count - 1);
                    rows.Children.Add(divider);
                }
                // Entry rows are star-sized, so any height beyond the content is shared equally
                // among them, while divider rows stay at their one-pixel height.
                rows.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                Grid.SetRow(entries[i], rows.RowDefinitions.Count - 1);
                rows.Children.Add(entries[i]);
            }
            details = Card(rows);
            details.Padding = new Thickness(20, 10, 20, 10);
        }

        // Two equal star columns put the identity card on the left and the details card on the
        // right in the first row. The second auto row starts empty, and ArrangeAccountColumns
        // receives the grid and the details card on every size change.
        Grid columns = new Grid { ColumnSpacing = AccountCardSpacing };
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        columns.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        columns.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        columns.Children.Add(identity);
        columns.Children.Add(details);
        Grid.SetColumn(details, 1);
        columns.SizeChanged += (_, args) => ArrangeAccountColumns(columns, details, args);
        Page.Children.Add(columns);
        // Signed-out users get only the two cards; plan, support and sign-out need a signed-in
        // account.
        if (!loggedIn)
        {
            return;
        }

        AddAccountPlanAndSupport();
        Microsoft.UI.Xaml.Controls.Button signOut = Button(L10n.T("auth.signOut.action"), () => ConfirmSignOutAsync());
        signOut.Foreground = ThemeBrush("RelayDangerBrush");
        Page.Children.Add(Card(AccountDetailRow(L10n.T("auth.signOut.title"), null, signOut)));
    }

    /// <summary>
    /// Lays out one account line, with the text in a star column and an optional action in an auto
    /// column at the right. When value is null, the title is the main 15-point medium text. When a
    /// value is given, the title becomes a 12-point tertiary caption above the value.
    /// </summary>
    private static Grid AccountDetailRow(string title, string? value, FrameworkElement? action = null)
    {
        Grid row = new Grid { ColumnSpacing = 12, MinHeight = 43, Padding = new Thickness(0, 5, 0, 5) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Microsoft.UI.Xaml.Controls.TextBlock caption = Label(title, value == null ? 15 : 12, false);
        caption.FontWeight = value == null ? FontWeights.Medium : FontWeights.Normal;
        caption.Foreground = ThemeBrush(value == null ? "RelayTextBrush" : "RelayTertiaryTextBrush");
        Microsoft.UI.Xaml.Controls.StackPanel text = Stack(new UIElement[] { caption });
        text.Spacing = 3;
        text.VerticalAlignment = VerticalAlignment.Center;
        if (value != null)
        {
            // A blank value shows as a dash. The line never wraps and is cut with an ellipsis,
            // while the tooltip carries the value as passed, so a cut-off email can still be read
            // in full.
            Microsoft.UI.Xaml.Controls.TextBlock content = Label(string.IsNullOrWhiteSpace(value) ? "—" : value, 15, false);
            content.FontWeight = FontWeights.Medium;
            content.TextWrapping = TextWrapping.NoWrap;
            content.TextTrimming = TextTrimming.CharacterEllipsis;
            ToolTipService.SetToolTip(content, value);
            text.Children.Add(content);
        }
        row.Children.Add(text);
        if (action != null)
        {
            action.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(action, 1);
            row.Children.Add(action);
        }
        return row;
    }

    #endregion
}
