/*
 * Runs a first-run guide whose state lives in FirstRunHost.Flow: each button handler asks the flow
 * for its next state, Go stores that state and either closes the window or calls Render, and
 * Render clears StepPanel and rebuilds the current step's controls and button labels. The consent
 * step checks a UserConsentGate for two destinations and opens ConsentWindow when consent is
 * missing. The permissions step polls microphone access every second and advances once access
 * turns allowed. The materials step opens an injected per-scenario window. Static helpers build
 * call-type checkboxes, permission rows and read-only org-policy rows from FirstRunHost state.
 */
using System.Linq;
using System.Windows;
using Obvitia.Cards;
using Obvitia.Cards.Onboarding;
using Obvitia.Session;
using Obvitia.Session.Localization;

namespace Obvitia.Windows;

public partial class OnboardingWindow : Window
{
    // First-run consent destinations: the language relay that sees the mode/domain/audience
    // this install sends and, when a meeting runs, the cloud transcription service.
    private static readonly CloudService[] Destinations =
    [
        CloudService.ObvitiaRelay,
        CloudService.Soniox,
    ];

    /// <summary>
    /// Queried by OnPrimary and RenderConsent, and handed to ConsentWindow, so all three see the
    /// same consent record.
    /// </summary>
    private readonly UserConsentGate _gate;
    /// <summary>
    /// Given a scenario, returns the window the materials step shows modally; Render runs after it
    /// closes so the add/edit labels reflect ProfileStore again.
    /// </summary>
    private readonly Func<PromptScenario, Window> _openMaterials;
    /// <summary>
    /// Runs only while the permissions step is on screen: Render stops it, RenderPermissions
    /// restarts it, and the Closed handler stops it for good.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _permissionPoll =
        new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Null until RenderPermissions first runs, so PollMicrophone cannot advance the flow before a
    /// baseline has been read.
    /// </summary>
    private FirstRunHost.MicrophoneAccess? _lastMic; // last observed microphone access, for allow-detection
    /// <summary>
    /// Holds the panel from the latest RenderMainUse; OnPrimary reads its CanContinue to decide
    /// whether Continue may advance.
    /// </summary>
    private MainUseStepPanel? _mainUse;
    /// <summary>
    /// Survives re-renders, so the note stays visible until a later language click writes
    /// successfully.
    /// </summary>
    private bool _languageSaveFailed; // last language write failed → show a note, keep UI

    public OnboardingWindow(UserConsentGate gate, Func<PromptScenario, Window> openMaterials)
    {
        InitializeComponent();
        _gate = gate;
        _openMaterials = openMaterials;
        // Each tick re-reads microphone access; see PollMicrophone.
        _permissionPoll.Tick += (_, _) => PollMicrophone();
        Closed += (_, _) =>
        {
            // Stopping the timer first keeps a pending tick from calling Render or Go on a closed
            // window.
            _permissionPoll.Stop();
            // Closed without finishing (X / Alt+F4): keep where you have gone, reopen there.
            // A finished guide has no step left, so it is not re-entered.
            if (FirstRunHost.Flow.Step != null)
                FirstRunHost.Set(FirstRunHost.Flow.Close());
        };
        // Shows whatever step the stored flow is on, so a guide closed early reopens at that step.
        Render();
    }

    private static string T(string key) => FirstRunHost.T(key);

    /// Stores the flow's next state and re-renders; a flow with no step left closes the window.
    private void Go(FirstRunFlow next)
    {
        // The state is stored before the window closes, so the Closed handler sees a null step and
        // does not overwrite it with Close().
        FirstRunHost.Set(next);
        if (next.Step is null) { Close(); return; }
        Render();
    }

    private void OnBack(object sender, RoutedEventArgs e) => Go(FirstRunHost.Flow.Back());

    private void OnPrimary(object sender, RoutedEventArgs e)
    {
        var flow = FirstRunHost.Flow;
        switch (flow.Step)
        {
            case FirstRunStep.Finished:
                // Finish() goes through Go, which closes the window when the resulting flow has no
                // step.
                Go(flow.Finish());
                break;
            // Consent: ask for it if not yet given; move on only once it is.
            case FirstRunStep.Consent:
                // Consent already given, for example after going Back to this step: advance
                // without reopening the dialog.
                if (_gate.IsConsentGiven(Destinations))
                {
                    Go(flow.Next());
                    break;
                }
                // ShowDialog blocks until ConsentWindow closes; the gate is checked again because
                // the dialog can close without agreement, in which case the step stays and nothing
                // re-renders.
                new ConsentWindow(_gate) { Owner = this }.ShowDialog();
                if (_gate.IsConsentGiven(Destinations))
                    Go(flow.Next());
                break;
            // Main use: continuing needs a chosen option.
            case FirstRunStep.MainUse when _mainUse is null or { CanContinue: false }:
                // With no panel yet, or no chosen option, the click is ignored. When CanContinue
                // is true the guard fails and the case falls through to default, which advances.
                break;
            default:
                Go(flow.Next());
                break;
        }
    }

    /// <summary>
    /// Advances exactly like Continue but skips the checks, so "Not now" on consent or permissions
    /// and "Skip" on materials move on without consent, access or materials.
    /// </summary>
    private void OnSecondary(object sender, RoutedEventArgs e) =>
        Go(FirstRunHost.Flow.Next()); // a step whose secondary button is hidden never reaches here

    private void Render()
    {
        var flow = FirstRunHost.Flow;
        // Clearing the panel and stopping the poll on every render means only RenderPermissions
        // restarts polling; every other step leaves it stopped.
        StepPanel.Children.Clear();
        _permissionPoll.Stop();
        // Fills the stepProgress template with n and total. For a Progress of (2, 4) the keys
        // become "2" and "4". When Progress is null the previous text stays.
        if (flow.Progress is { } p)
            ProgressText.Text = OnboardingCopy.Fill(T("stepProgress"), new Dictionary<string, string>
            {
                ["n"] = $"{p.Item1}",
                ["total"] = $"{p.Item2}",
            });
        var steps = FirstRunText.Steps(flow.Surface);
        // Back shows only when the current step comes after the floor in this surface's step list.
        // With steps [Consent, MainUse, Permissions], floor Consent and current Permissions, 2 > 0
        // shows it; at the floor itself it stays hidden. A step missing from the list counts as
        // -1.
        var backVisible = flow.Step is { } cur && flow.Floor is { } fl && IndexOf(steps, cur) > IndexOf(steps, fl);
        BackButton.Content = T("actionBack");
        BackButton.Visibility = backVisible ? Visibility.Visible : Visibility.Collapsed;
        // These defaults are reset on every render so one step's labels, hidden buttons or
        // disabled Continue never carry over; each step renderer then overrides them.
        SecondaryButton.Visibility = Visibility.Collapsed; // shown per screen
        PrimaryButton.Content = T("actionContinue");
        PrimaryButton.IsEnabled = true;
        switch (flow.Step)
        {
            case FirstRunStep.Consent:
                RenderConsent();
                break;
            case FirstRunStep.MainUse:
                RenderMainUse();
                break;
            case FirstRunStep.Permissions:
                RenderPermissions();
                break;
            case FirstRunStep.Materials:
                RenderMaterials();
                break;
            case FirstRunStep.Finished:
                // The finished step has no dedicated renderer: a title, body and a relabelled
                // primary button, which OnPrimary routes to Finish().
                AddTitle("doneTitle", "doneBody");
                PrimaryButton.Content = T("doneGoHome");
                break;
        }
    }

    private void AddTitle(string titleKey, string? bodyKey)
    {
        StepPanel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = T(titleKey),
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = ObvitiaTheme.Primary,
            Margin = new Thickness(0, 0, 0, 8),
        });
        // A null body key adds only the title.
        if (bodyKey != null)
            StepPanel.Children.Add(Secondary(T(bodyKey), 13, new Thickness(0, 0, 0, 16)));
    }

    /// <summary>
    /// Shared builder for muted, wrapping text; size and margin vary per use.
    /// </summary>
    private static System.Windows.Controls.TextBlock Secondary(string text, double size, Thickness margin) =>
        new()
        {
            Text = text,
            FontSize = size,
            TextWrapping = TextWrapping.Wrap,
            Foreground = ObvitiaTheme.Secondary,
            Margin = margin,
        };

    /// <summary>
    /// Wraps a step's content in the themed rounded card used by the main-use, permissions and
    /// materials steps.
    /// </summary>
    private System.Windows.Controls.Border Card(UIElement child) =>
        new()
        {
            Background = ObvitiaTheme.Card,
            BorderBrush = ObvitiaTheme.CardBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 8, 14, 8),
            Child = child,
        };

    // --- Consent ---
    private void RenderConsent()
    {
        // Language first: the agreement is the important read. The choice writes the app UI
        // language immediately and the agreement re-renders from the same setting.
        var langRow = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 16),
        };
        langRow.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = T("languageLabel"),
            FontSize = 13,
            Foreground = ObvitiaTheme.Secondary,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 14, 0),
        });
        // Offers the two languages in a fixed order, with the radio matching the current Loc
        // language pre-checked.
        foreach (var lang in new[] { AppLanguage.Zh, AppLanguage.En })
        {
            var rb = new System.Windows.Controls.RadioButton
            {
                Content = FirstRunHost.LanguageName(lang),
                GroupName = "OnboardingLanguage",
                FontSize = 13,
                Margin = new Thickness(0, 0, 16, 0),
                Foreground = ObvitiaTheme.Primary,
                IsChecked = Loc.I.Language == lang,
                VerticalAlignment = VerticalAlignment.Center,
            };
            rb.Click += (_, _) =>
            {
                // Clicking the already active language writes nothing and does not re-render.
                if (Loc.I.Language == lang) return;
                // The preference is written first, and the in-memory language switches only if the
                // write succeeded, so the stored and shown languages do not diverge. The flag then
                // decides whether the failure note appears after re-rendering.
                _languageSaveFailed = !MeetingPrefs.TryUpdate(p => p.UiLanguage = lang.Wire());
                if (!_languageSaveFailed) Loc.I.Language = lang;
                // Rebuilds the whole step, so labels and agreement text pick up the new language.
                Render();
            };
            langRow.Children.Add(rb);
        }
        StepPanel.Children.Add(langRow);
        if (_languageSaveFailed)
            StepPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = T("languageSaveFailed"),
                Foreground = ObvitiaTheme.Primary,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12),
            });

        // Once consent exists, a short confirmation replaces the agreement text; Continue keeps
        // its default label and the secondary button stays hidden.
        if (_gate.IsConsentGiven(Destinations))
        {
            AddTitle("consentGiven", "consentChangeLater");
        }
        else
        {
            StepPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = ConsentCorpus.Shared.Headline[Loc.I.Language],
                FontSize = 22,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Foreground = ObvitiaTheme.Primary,
                Margin = new Thickness(0, 0, 0, 8),
            });
            // The lede's "**" markers are removed because this TextBlock shows plain text.
            StepPanel.Children.Add(Secondary(
                ConsentCorpus.Shared.Lede[Loc.I.Language].Replace("**", ""), 13, new Thickness(0, 0, 0, 12)));
            StepPanel.Children.Add(Secondary(T("consentChangeLater"), 12, new Thickness(0)));
            // The agree label only changes the caption; consent itself is recorded through
            // ConsentWindow, which OnPrimary opens.
            PrimaryButton.Content = Loc.T(Strings.ConsentAgree);
            SecondaryButton.Content = T("actionNotNow");
            SecondaryButton.Visibility = Visibility.Visible;
        }
        // The privacy line appears whether or not consent was given.
        StepPanel.Children.Add(Secondary(T("privacyLine"), 12, new Thickness(0, 8, 0, 0)));
    }

    // --- Main use ---
    private void RenderMainUse()
    {
        AddTitle("mainUseTitle", "mainUseBody");
        // Each render builds a fresh panel and replaces _mainUse; the callback re-reads
        // CanContinue whenever the panel reports a change, so Continue is enabled only while an
        // option is chosen.
        var panel = new MainUseStepPanel(() => PrimaryButton.IsEnabled = _mainUse!.CanContinue);
        _mainUse = panel;
        StepPanel.Children.Add(Card(panel.Root));
        // Sets the starting state before any change callback has fired.
        PrimaryButton.IsEnabled = panel.CanContinue;
    }

    // --- Permissions ---
    // State per permission as read from the OS.
    private void RenderPermissions()
    {
        AddTitle("permissionsTitle", "permissionsBody");
        // Read once per render and stored as the baseline that PollMicrophone compares against.
        var mic = FirstRunHost.ReadMicrophoneAccess();
        _lastMic = mic;
        var panel = new System.Windows.Controls.StackPanel();
        panel.Children.Add(PermissionRows.Row(T("permMicrophone"), T("permMicrophoneReason"), mic));
        // The system-audio row is always built as allowed, so it always shows the allowed text and
        // never a settings button.
        panel.Children.Add(PermissionRows.Row(T("permSystemAudio"), T("permSystemAudioReason"),
            FirstRunHost.MicrophoneAccess.Allowed)); // process loopback needs no app permission
        StepPanel.Children.Add(Card(panel));
        // Continue stays disabled until the microphone is allowed; the visible secondary button
        // still lets the user advance without access.
        PrimaryButton.IsEnabled = mic == FirstRunHost.MicrophoneAccess.Allowed;
        SecondaryButton.Content = T("actionNotNow");
        SecondaryButton.Visibility = Visibility.Visible;
        _permissionPoll.Start(); // the Settings app is external — watch for allow
    }

    /// <summary>
    /// Example: the baseline is a non-allowed state, a tick reads Allowed, and the flow is still on
    /// Permissions, so it advances straight to the next step. Any other change of state re-renders,
    /// which refreshes the baseline and restarts the poll. An unchanged reading does nothing.
    /// </summary>
    private void PollMicrophone()
    {
        var mic = FirstRunHost.ReadMicrophoneAccess();
        if (_lastMic is { } last && last != FirstRunHost.MicrophoneAccess.Allowed
            && mic == FirstRunHost.MicrophoneAccess.Allowed
            && FirstRunHost.Flow.Step == FirstRunStep.Permissions)
        {
            Go(FirstRunHost.Flow.Next()); // access was just allowed: move on
            return;
        }
        if (mic != _lastMic)
            Render();
    }

    // --- Materials ---
    private void RenderMaterials()
    {
        AddTitle("materialsTitle", "materialsBody");
        var list = new System.Windows.Controls.StackPanel();
        // Lists only the scenarios the current call-type selection offers within the org policy's
        // allowed types.
        var offered = FirstRunHost.CallTypes.Offered(FirstRunHost.OrgPolicy.AllowedCallTypes);
        foreach (var scenario in offered)
        {
            // Re-evaluated on every render, so closing the materials window can flip the button
            // between add and edit and the status line between none and added.
            var added = ProfileStore.Exists(scenario);
            var row = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 6, 0, 6) };
            var edit = new System.Windows.Controls.Button
            {
                Content = T(added ? "materialsEdit" : "materialsAdd"),
                Height = 28,
                Padding = new Thickness(12, 0, 12, 0),
            };
            // ShowDialog blocks until the materials window closes; Render then reflects whatever
            // was saved.
            edit.Click += (_, _) => { _openMaterials(scenario).ShowDialog(); Render(); };
            // The button is docked right and added before the text, so the text, as the last
            // child, fills the remaining width.
            System.Windows.Controls.DockPanel.SetDock(edit, System.Windows.Controls.Dock.Right);
            row.Children.Add(edit);
            var text = new System.Windows.Controls.StackPanel();
            text.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = FirstRunHost.ScenarioTitle(scenario),
                FontSize = 14,
                Foreground = ObvitiaTheme.Primary,
            });
            text.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = T(added ? "materialsAdded" : "materialsNone"),
                FontSize = 12,
                Foreground = added ? ObvitiaTheme.Ready : ObvitiaTheme.Secondary,
            });
            row.Children.Add(text);
            list.Children.Add(row);
        }
        StepPanel.Children.Add(Card(list));
        // Skip and Continue both call Next(); the step adds no requirement of its own.
        SecondaryButton.Content = T("actionSkip");
        SecondaryButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Linear search that returns the position of the step, or -1 when it is absent.
    /// </summary>
    private static int IndexOf(IReadOnlyList<FirstRunStep> steps, FirstRunStep s)
    {
        for (var i = 0; i < steps.Count; i++)
            if (steps[i] == s) return i;
        return -1;
    }
}

/// Per-call-type toggles plus the default-call-type choice, limited to the types the org
/// policy allows; the last enabled type cannot be removed.
public static class CallTypeChecklist
{
    public static System.Windows.Controls.StackPanel Build(
        OrgPolicy policy, Action onNeedOne, Action onChanged)
    {
        var panel = new System.Windows.Controls.StackPanel();
        // This snapshot only sets the initial badges and checks; the click handlers read the
        // current FirstRunHost.CallTypes, and the panel never redraws itself, so callers rebuild
        // it through onChanged.
        var selection = FirstRunHost.CallTypes;
        foreach (var scenario in CallTypeSelection.InDisplayOrder(policy.AllowedCallTypes))
        {
            var inner = scenario;
            var row = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            // The default type shows a badge instead of a button, so it cannot be set as default
            // again.
            if (selection.DefaultScenario == inner)
            {
                var badge = new System.Windows.Controls.TextBlock
                {
                    Text = FirstRunHost.T("callTypesDefaultBadge"),
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = ObvitiaTheme.Brand,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                System.Windows.Controls.DockPanel.SetDock(badge, System.Windows.Controls.Dock.Right);
                row.Children.Add(badge);
            }
            else
            {
                var setDefault = new System.Windows.Controls.Button
                {
                    Content = FirstRunHost.T("callTypesSetDefault"),
                    FontSize = 12,
                    Height = 24,
                    Padding = new Thickness(8, 0, 8, 0),
                };
                setDefault.Click += (_, _) =>
                {
                    // SettingDefault returns a new selection that replaces the stored one before
                    // the caller is told to refresh.
                    FirstRunHost.CallTypes = FirstRunHost.CallTypes.SettingDefault(inner);
                    onChanged();
                };
                System.Windows.Controls.DockPanel.SetDock(setDefault, System.Windows.Controls.Dock.Right);
                row.Children.Add(setDefault);
            }

            var box = new System.Windows.Controls.CheckBox
            {
                Content = FirstRunHost.ScenarioTitle(inner),
                FontSize = 14,
                Foreground = ObvitiaTheme.Primary,
                IsChecked = selection.Enabled.Contains(inner),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // IsChecked toggles before Click fires; Toggling() is what enforces the
            // keep-one rule, so a refused uncheck snaps the box back to checked.
            box.Click += (_, _) =>
            {
                var next = FirstRunHost.CallTypes.Toggling(inner);
                // A null result means the toggle was refused; the box is re-checked and the caller
                // is told through onNeedOne, with the selection left unchanged.
                if (next is null) { box.IsChecked = true; onNeedOne(); return; }
                FirstRunHost.CallTypes = next;
                onChanged();
            };
            row.Children.Add(box);
            panel.Children.Add(row);
        }
        return panel;
    }
}

/// One permission row: name + why + state (text always, never color alone), with a button
/// to the Windows settings page when the state needs it.
public static class PermissionRows
{
    /// <summary>
    /// An allowed state shows a green text label; any other state shows a button that opens the
    /// Windows microphone settings.
    /// </summary>
    public static System.Windows.Controls.DockPanel Row(string name, string reason,
        FirstRunHost.MicrophoneAccess state)
    {
        var row = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 6, 0, 6) };
        UIElement action = state == FirstRunHost.MicrophoneAccess.Allowed
            ? new System.Windows.Controls.TextBlock
            {
                Text = FirstRunHost.T("permAllowed"),
                FontSize = 13,
                Foreground = ObvitiaTheme.Ready,
                VerticalAlignment = VerticalAlignment.Center,
            }
            : OpenSettingsButton();
        // Docked right before the text is added, so the name and reason fill the remaining width.
        System.Windows.Controls.DockPanel.SetDock(action, System.Windows.Controls.Dock.Right);
        row.Children.Add(action);
        var text = new System.Windows.Controls.StackPanel();
        text.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = name,
            FontSize = 14,
            Foreground = ObvitiaTheme.Primary,
        });
        text.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = reason,
            FontSize = 12,
            Foreground = ObvitiaTheme.Secondary,
        });
        row.Children.Add(text);
        return row;
    }

    private static System.Windows.Controls.Button OpenSettingsButton()
    {
        var button = new System.Windows.Controls.Button
        {
            Content = FirstRunHost.T("permOpenSettings"),
            Height = 28,
            Padding = new Thickness(12, 0, 12, 0),
        };
        // The button only opens the settings page; on the permissions step the window's one-second
        // poll picks up any change made there.
        button.Click += (_, _) => FirstRunHost.OpenMicrophoneSettings();
        return button;
    }
}

/// What this install is allowed to do — read only, no controls a user can change. An
/// unrestricted policy shows "no limits".
public static class OrgPolicyRows
{
    /// <summary>
    /// An unrestricted policy gets one "no limits" line and returns early; otherwise one name/value
    /// row is added per policy field.
    /// </summary>
    public static System.Windows.Controls.StackPanel Build(OrgPolicy policy)
    {
        var panel = new System.Windows.Controls.StackPanel();
        if (!policy.IsRestricted)
        {
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = T("orgPolicyNone"),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Foreground = ObvitiaTheme.Secondary,
            });
            return panel;
        }
        // Chinese uses the enumeration comma and English a comma and space, so two allowed types
        // show as "A、B" or "A, B".
        Row(T("orgAllowedCallTypes"), string.Join(
            Loc.I.Language == AppLanguage.Zh ? "、" : ", ",
            policy.AllowedCallTypes.Select(FirstRunHost.ScenarioTitle)), panel);
        Row(T("orgSummaryExport"), Allowed(policy.SummaryExport), panel);
        Row(T("orgFollowUpEmail"), Allowed(policy.FollowUpEmail), panel);
        Row(T("orgFollowUpTemplates"), Allowed(policy.FollowUpTemplates), panel);
        // A set retention fills the days template, so 30 gives the template with days = "30"; null
        // shows the no-limit text.
        Row(T("orgArchiveRetention"), policy.ArchiveRetentionDays is { } days
            ? OnboardingCopy.Fill(T("orgRetentionDays"), new Dictionary<string, string> { ["days"] = $"{days}" })
            : T("orgRetentionNoLimit"), panel);
        Row(T("orgScreenSharePrivacy"), Allowed(policy.ScreenSharePrivacy), panel);
        return panel;
    }

    /// <summary>
    /// Routes every lookup through FirstRunHost so these rows follow the current UI language.
    /// </summary>
    internal static string T(string k) => FirstRunHost.T(k);

    /// <summary>
    /// The value is docked right and added first, so the name, added last, fills the remaining
    /// width.
    /// </summary>
    private static void Row(string name, string value, System.Windows.Controls.StackPanel panel)
    {
        var row = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 3, 0, 3) };
        var action = new System.Windows.Controls.TextBlock
        {
            Text = value,
            FontSize = 13,
            Foreground = ObvitiaTheme.Secondary,
        };
        System.Windows.Controls.DockPanel.SetDock(action, System.Windows.Controls.Dock.Right);
        row.Children.Add(action);
        row.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = name,
            FontSize = 13,
            Foreground = ObvitiaTheme.Primary,
        });
        panel.Children.Add(row);
    }

    /// <summary>
    /// Maps each policy flag to the localized allowed or not-allowed text.
    /// </summary>
    internal static string Allowed(bool b) => T(b ? "orgAllowed" : "orgNotAllowed");
}
