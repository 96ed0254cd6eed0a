using System.Diagnostics;
using Microsoft.Win32;
using Obvitia.Cards;
using Obvitia.Cards.Onboarding;
using Obvitia.Session;
using Obvitia.Session.Localization;

namespace Obvitia.Windows;

/// <summary>
/// The first-launch questions' host seam.
/// </summary>
/// <remarks>
/// Every answer persists <b>at once</b> — there is no Save. The flow is built
/// once, from the stored first-run state, the first time it is read
/// (<see cref="Flow"/>), and every question re-sets the same slot through
/// <see cref="Set"/>.
/// </remarks>
public static class FirstRunHost
{
    static FirstRunFlow? _flow;

    /// <summary>What mounts next. Built only when first read, from the stored
    /// completed and pending marks, revalidated against whether a view account
    /// is on disk, and adopted through <see cref="Set"/>.</summary>
    public static FirstRunFlow Flow
    {
        get
        {
            // Built lazily and adopted through Set, so the first read also persists the
            // revalidated marks.
            if (_flow is null)
                Set(RevalidatedLaunch(isConfigured: IsConfigured));
            // Set has just assigned _flow, so it is non-null here.
            return _flow!;
        }
    }

    /// <summary>Whether the config on disk holds an invite code.</summary>
    static bool IsConfigured => AppConfig.Load() is not AppConfig.Missing;

    static FirstRunFlow RevalidatedLaunch(bool isConfigured)
    {
        var prefs = MeetingPrefs.Load();
        return new FirstRunFlow(default, prefs.FirstRunCompleted, prefs.FirstRunPending, null, null)
            .Launch(isConfigured);
    }

    /// <summary>Adopt a flow. Its completed and pending marks are persisted
    /// only when they differ from the flow it replaces (or when there was
    /// none).</summary>
    public static void Set(FirstRunFlow flow)
    {
        var before = _flow;
        _flow = flow;
        // Skipping unchanged marks avoids a preferences write on every navigation step.
        if (before is null || before.Completed != flow.Completed || before.Pending != flow.Pending)
            MeetingPrefs.Update(p =>
            {
                p.FirstRunCompleted = flow.Completed;
                p.FirstRunPending = flow.Pending;
            });
    }

    /// <summary>Returning to the sign-in question after signing out.
    /// <see cref="FirstRunFlow.SignIn"/> rewinds the cursor; this makes sure a
    /// flow exists to do it.</summary>
    public static void SignIn()
    {
        // A fresh flow is built as unconfigured, since signing out leaves no account to count as
        // configured.
        if (_flow is null)
            Set(RevalidatedLaunch(isConfigured: false));
        Set(Flow.SignIn());
    }

    /// <summary>The call-types screen's answer. Setting it also writes the
    /// conversation scenario when the answer's default scenario changed.</summary>
    public static CallTypeSelection? CallTypes
    {
        get
        {
            var stored = MeetingPrefs.Load().CallTypes;
            // An empty stored string is decoded as absent rather than as an empty selection.
            return CallTypeSelection.Decode(string.IsNullOrEmpty(stored) ? null : stored);
        }
        set
        {
            // The scenario migrates only on an actual CHANGE of the default — a
            // review that re-enters with the picks it offered must not rewrite
            // a scenario the user had since chosen by hand.
            var before = CallTypes;
            MeetingPrefs.Update(p =>
            {
                p.CallTypes = value!.Encoded();
                // Only a change of the default scenario rewrites Scenario; an unchanged default
                // keeps a scenario picked by hand.
                if (before!.DefaultScenario != value!.DefaultScenario)
                    p.Scenario = PromptScenarioText.Wire(value.DefaultScenario);
            });
        }
    }

    /// <summary>The organization's policy, as stored.</summary>
    public static OrgPolicy OrgPolicy
    {
        get => OrgPolicy.FromStored(MeetingPrefs.Load().OrgPolicy);
        set => MeetingPrefs.Update(p => p.OrgPolicy = value.ToJson());
    }

    /// <summary>The role answered on the main-use screen, if any.</summary>
    public static MainUse? MainUse => MainUseText.Decode(MeetingPrefs.Load().MainUse);

    /// <summary>
    /// Answer the role screen: the call types follow it, limited to the values
    /// the organization permits. Role and types persist together in one commit.
    /// </summary>
    public static bool ChooseMainUse(MainUse use)
    {
        // The organization's permitted list is the ceiling — read once,
        // captured by the transaction.
        var allowed = OrgPolicy.AllowedCallTypes;
        // Role, types and scenario are written in one update; the result reports whether that
        // commit succeeded.
        return MeetingPrefs.TryUpdate(p =>
        {
            p.MainUse = MainUseText.Wire(use);
            var types = MainUseText.ApplyingMainUse(
                CallTypeSelection.Decode(string.IsNullOrEmpty(p.CallTypes) ? null : p.CallTypes),
                use, allowed);
            // A null result leaves the stored call types and scenario untouched while still saving
            // the role.
            if (types is not null)
            {
                p.CallTypes = types.Encoded();
                p.Scenario = PromptScenarioText.Wire(types.DefaultScenario);
            }
        });
    }

    /// <summary>Microphone consent from the two places it is written: the
    /// general grant (machine-wide, falling back to the per-user one) and the
    /// per-user non-packaged grant. A deny in either wins; otherwise an allow in
    /// either means the capture works; with neither it reads as "still to be
    /// given".</summary>
    public static MicrophoneAccess ReadMicrophoneAccess()
    {
        try
        {
            // The machine-wide value takes precedence; the per-user one is read only when the
            // machine key or value is absent.
            var machine = ValueAt(Registry.LocalMachine, ConsentStore) ?? ValueAt(Registry.CurrentUser, ConsentStore);
            var nonPackaged = ValueAt(Registry.CurrentUser, ConsentStore + @"\NonPackaged");
            // Deny is checked before Allow, so a deny in either place wins over an allow in the
            // other.
            if (machine == "Deny" || nonPackaged == "Deny") return MicrophoneAccess.Denied;
            return nonPackaged == "Allow" || machine == "Allow"
                ? MicrophoneAccess.Allowed : MicrophoneAccess.Unknown;
        }
        catch (Exception) { return MicrophoneAccess.Unknown; }
    }

    const string ConsentStore =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";

    internal static string? ValueAt(RegistryKey hive, string path)
    {
        using var key = hive.OpenSubKey(path);
        return key?.GetValue("Value") as string;
    }

    public static void OpenMicrophoneSettings() =>
        Process.Start(new ProcessStartInfo("ms-settings:privacy-microphone") { UseShellExecute = true });

    public enum MicrophoneAccess { Allowed, Denied, Unknown }

    public static string ScenarioTitle(PromptScenario s) => Loc.T(s switch
    {
        PromptScenario.Interview => Strings.ScenarioInterview,
        PromptScenario.Recruiting => Strings.ScenarioRecruiting,
        PromptScenario.Sales => Strings.ScenarioSales,
        PromptScenario.Support => Strings.ScenarioSupport,
        PromptScenario.General => Strings.ScenarioGeneral,
        _ => Strings.ScenarioInterview,
    });
    public static string LanguageName(AppLanguage l) => T(l == AppLanguage.Zh ? "languageNameZh" : "languageNameEn");
    public static string T(string key) => OnboardingCopy.Get(key, Loc.I.Language.Wire());
}
