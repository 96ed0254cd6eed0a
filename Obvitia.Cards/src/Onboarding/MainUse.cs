namespace Obvitia.Cards.Onboarding;

/// <summary>The role the user mainly uses the program for; each goes with one call type.</summary>
public enum MainUse { JobInterviews, Hiring, Sales, CustomerSupport, TeamMeetings }

public static class MainUseText
{
    private static readonly IReadOnlyList<(MainUse Use, string Wire, PromptScenario Scenario)> Table =
    [
        (MainUse.JobInterviews, "job_interviews", PromptScenario.Interview),
        (MainUse.Hiring, "hiring", PromptScenario.Recruiting),
        (MainUse.Sales, "sales", PromptScenario.Sales),
        (MainUse.CustomerSupport, "customer_support", PromptScenario.Support),
        (MainUse.TeamMeetings, "team_meetings", PromptScenario.General),
    ];

    public static string Wire(MainUse use) => Table.Single(t => t.Use == use).Wire;

    public static MainUse? Decode(string? wire) =>
        Table.Where(t => t.Wire == wire).Select(t => (MainUse?)t.Use).FirstOrDefault();

    public static PromptScenario Scenario(MainUse use) => Table.Single(t => t.Use == use).Scenario;

    /// <summary>The OnboardingCopy key of the role's name, e.g. <c>mainUseHiring</c>.</summary>
    public static string CopyKey(MainUse use) => "mainUse" + use;

    public static bool CanContinue(MainUse? selected) => selected is not null;

    /// <summary>
    /// The call types once the role is chosen: its call type is enabled and becomes the default.
    /// Null, leaving the call types as they are, when the organization does not allow that type.
    /// </summary>
    public static CallTypeSelection? ApplyingMainUse(CallTypeSelection? current, MainUse use, IReadOnlyList<PromptScenario> allowed)
    {
        var scenario = Scenario(use);
        return allowed.Contains(scenario) ? (current ?? CallTypeSelection.Decode(null)).SettingDefault(scenario) : null;
    }

    /// <summary>The roles whose call type the organization allows, in order.</summary>
    public static IReadOnlyList<MainUse> Allowed(IReadOnlyList<PromptScenario> allowed) =>
        Table.Where(t => allowed.Contains(t.Scenario)).Select(t => t.Use).ToList();
}

/// <summary>The guide's role screen.</summary>
public static class MainUsePage
{
    public sealed record State(IReadOnlyList<MainUse> Options, MainUse? Selected);

    public static State Read(MainUse? current, IReadOnlyList<PromptScenario> allowed)
    {
        var options = MainUseText.Allowed(allowed);
        return new State(options, current is { } c && options.Contains(c) ? c : null);
    }

    public static bool ShouldApply(MainUse? current, MainUse chosen) => current != chosen;
}

/// <summary>The settings row for the role.</summary>
public static class MainUseRow
{
    public static IReadOnlyList<MainUse> Options(IReadOnlyList<PromptScenario> allowed) => MainUseText.Allowed(allowed);

    public static string Label(string lang) => OnboardingCopy.Get("settingsMainUse", lang);

    public static string OptionText(MainUse use, string lang) => OnboardingCopy.Get(MainUseText.CopyKey(use), lang);

    public static string ValueText(MainUse? current, string lang) =>
        current is { } use ? OptionText(use, lang) : OnboardingCopy.Get("mainUseNotChosen", lang);

    public static bool ShouldApply(MainUse? current, MainUse chosen) => MainUsePage.ShouldApply(current, chosen);

    /// <summary>The stored role when it is one of the options; otherwise none is selected.</summary>
    public static MainUse? SelectedOption(MainUse? current, IReadOnlyList<MainUse> options) =>
        current is { } c && options.Contains(c) ? c : null;
}
