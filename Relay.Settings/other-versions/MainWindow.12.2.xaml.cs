// Code moved out of the build from src/MainWindow.12.2.xaml.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{
        /// <summary>
        /// Self-check for the stand pairing section, allowed only in preview with no engine, so no
        /// request can leave the window. For three languages it applies state variants built by
        /// Base, asserts on the named controls that QStandPairingSection creates, then saves a
        /// screenshot and a log. The original state is restored in finally whatever happens.
        /// </summary>
        async Task VerifyStandPairingPreviewAsync(string directory)
        {
            if (!preview || engine != null) throw new InvalidOperationException("Pairing preview must be isolated.");
            var original = state.DeepClone().AsObject();
            int checks = 0;
            try
            {
                // busy is cleared so the window's own flag does not disable the buttons being
                // checked.
                state["busy"] = false;
                foreach (var language in new[] { "zh-Hans", "en", "ja" })
                {
                    L10n.SetLanguage(language);
                    Apply(Base());
                    Assert(IsEnabled(Q("QStandPairingOpen")), "ready can add " + language);
                    Assert(!Text(Q("QStandPairingStatus")).StartsWith("win.q."), "status localized " + language);
                    Apply(Base(offline: true));
                    Assert(IsEnabled(Q("QStandPairingReconnect")), "offline bound stand can reconnect");
                    Assert(((Button)PreviewElement(Page, "QStandPairingOpen")).Content.ToString() == L10n.T("win.q.stand.replace"), "bound stand uses replace label");
                    var status = Base(); var pairing = (JsonObject)status["stand_pairing"];
                    pairing["support"] = "unsupported"; pairing["can_start"] = false; Apply(status);
                    // A support value of "unsupported" selects the unsupported state key before
                    // phase is considered.
                    Assert(!IsEnabled(Q("QStandPairingOpen")) && Text(Q("QStandPairingStatus")) == L10n.T("win.q.stand.unsupported"), "older firmware needs update");
                    status = Base(); status["link"] = "off"; Apply(status); Assert(!IsEnabled(Q("QStandPairingOpen")), "offline cannot mutate");
                    status = Base(); status["firmware_busy"] = true; Apply(status); Assert(!IsEnabled(Q("QStandPairingOpen")), "OTA disables pairing");
                    Apply(Base(2));
                    Assert(IsEnabled(Q("QStandPairingCandidate1")) && IsEnabled(Q("QStandPairingCandidate2")), "multiple candidates are selectable");
                    Assert(!IsEnabled(Q("QStandPairingOpen")) && IsEnabled(Q("QStandPairingCancel")), "active window can cancel");
                    status = Base(2); ((JsonObject)status["stand_pairing"]["candidates"][0])["pairable"] = false; Apply(status);
                    Assert(!IsEnabled(Q("QStandPairingCandidate1")), "unauthorized candidate stays disabled");
                    status = Base(3); ((JsonObject)status["stand_pairing"])["unknown"] = true; Apply(status);
                    // Setting unknown makes the status key "unknown" regardless of phase.
                    Assert(Text(Q("QStandPairingStatus")) == L10n.T("win.q.stand.unknown"), "lost result never shows success");
                    status = Base(9, true); pairing = (JsonObject)status["stand_pairing"]; pairing["recovering"] = true; pairing["can_start"] = false; Apply(status);
                    Assert(!IsEnabled(Q("QStandPairingOpen")) && IsEnabled(Q("QStandPairingReconnect")), "unknown commit only offers recovery");
                    Apply(Base(6, true, true)); Assert(Text(Q("QStandPairingStatus")) == L10n.T("win.q.stand.completed"), "confirmed pairing shows completed");
                    status = Base(6, true, true); ((JsonObject)status["stand_pairing"])["error"] = 3; Apply(status);
                    // Phase 6 with a nonzero error maps to "failed", never "completed".
                    Assert(Text(Q("QStandPairingStatus")) != L10n.T("win.q.stand.completed"), "rejected action cannot show completion");
                }
                await SaveLaunchPreviewAsync(directory, "stand-pairing-completed");
                File.WriteAllText(Path.Combine(directory, "stand-pairing-checks.log"), $"PASS {checks} stand pairing UI checks\n");
            }
            finally { state = original; }
        }
        /// <summary>
        /// Requests account_refresh only outside preview, with an engine, on the account page or
        /// the final onboarding step, while not busy, logged in and not loading. Calls for the same
        /// account within one minute are skipped unless force is set. The identity and time are
        /// recorded before awaiting, so a second call in that minute is skipped too.
        /// </summary>
        async Task RefreshAccountStatusAsync(bool force = false)
        {
            if (preview || engine == null || ((selected != "account" &&
                    (!onboardingActive || onboardingStep != OnboardingStep.Ending)) || Flag(state, "busy") ||
                    !Flag(state["account"], "logged_in") || Flag(state["account"], "loading"))) return;
            var identity = Text(state["account"], "id", "");
            if (!force && identity == accountRefreshIdentity &&
                DateTimeOffset.UtcNow - accountRefreshedAt < TimeSpan.FromMinutes(1)) return;
            accountRefreshIdentity = identity; accountRefreshedAt = DateTimeOffset.UtcNow;
            await CommandAsync("account_refresh");
        }
        Button AccountNameEditButton()
        {
            var button = IconButton("\uE70F", L10n.T("auth.profile.editName"),
                EditAccountNameAsync);
            button.IsEnabled = (engine != null || preview) && !Flag(state, "busy")
                && !Flag(state["account"], "loading");
            return button;
        }
        /// <summary>
        /// Opens a sheet pre-filled with the current name, limited to 200 characters. Save is
        /// enabled only when the text is not blank, and the button's own action does nothing: the
        /// sheet's result decides. A dismissed sheet or preview mode returns without sending;
        /// otherwise the trimmed name is saved.
        /// </summary>
        async Task EditAccountNameAsync()
        {
            var field = Field(new TextBox
            {
                Text = Text(state["account"], "name", ""),
                PlaceholderText = L10n.T("auth.profile.nameField"),
                MaxLength = 200
            });
            var primary = DirectoryPrimaryButton(L10n.T("common.save"), () => { return Task.CompletedTask; });
            primary.IsEnabled = !string.IsNullOrWhiteSpace(field.Text);
            field.TextChanged += (_, __) => { primary.IsEnabled = !string.IsNullOrWhiteSpace(field.Text); };
            field.Loaded += (_, __) => field.Focus(FocusState.Programmatic);
            if (!await ComfortSheetAsync(L10n.T("auth.profile.editName"), "", field,
                    L10n.T("common.save"), primary, width: 420) || preview) return;
            await CommandAsync("account_name", "name", JsonValue.Create(field.Text.Trim()));
        }
        /// <summary>
        /// Uses the largest value among the given keys, so keys holding 0 and a positive time use
        /// the positive one. With no keys or no positive value, and for epochs outside
        /// DateTimeOffset's range, it returns "—". The localized pattern is applied with the
        /// invariant culture to the local time.
        /// </summary>
        static string AccountDate(JsonNode status, params string[] keys)
        {
            var epoch = keys.Select(key => Count(status, key)).DefaultIfEmpty(0).Max();
            if (epoch <= 0) return "—";
            try
            {
                return DateTimeOffset.FromUnixTimeSeconds(epoch).ToLocalTime()
                    .ToString(L10n.T("win.settings.account.dateFormat"),
                        System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (ArgumentOutOfRangeException) { return "—"; }
        }
}
