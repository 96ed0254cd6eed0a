namespace Obvitia.Cards.Onboarding;

/// <summary>The first-run guide's screens, in order.</summary>
public enum FirstRunStep { Consent, MainUse, Permissions, Materials, Finished }

/// <summary>Where the guide is shown; this version has the launch guide only.</summary>
public enum FirstRunSurface { Launch }

public static class FirstRunText
{
    private static readonly IReadOnlyList<FirstRunStep> LaunchSteps =
        [FirstRunStep.Consent, FirstRunStep.MainUse, FirstRunStep.Permissions, FirstRunStep.Materials];

    /// <summary>The numbered steps of a surface; the closing screen (Finished) is not among them.</summary>
    public static IReadOnlyList<FirstRunStep> Steps(FirstRunSurface surface) => LaunchSteps;
}

/// <summary>
/// The first-run guide as a value: which screen is up (<see cref="Step"/>, null when nothing is to
/// be shown), how far back it may go (<see cref="Floor"/>), and the two marks that are stored:
/// whether the guide was finished and, for a guide closed half way, where to resume.
/// </summary>
public sealed record FirstRunFlow(FirstRunSurface Surface, bool Completed, FirstRunStep? Pending, FirstRunStep? Step, FirstRunStep? Floor)
{
    private IReadOnlyList<FirstRunStep> Steps => FirstRunText.Steps(Surface);

    private int IndexOf(FirstRunStep step) => Steps.ToList().IndexOf(step);

    /// <summary>(n, total) while the step is a numbered one.</summary>
    public (int, int)? Progress =>
        Step is { } s && IndexOf(s) is var i and >= 0 ? (i + 1, Steps.Count) : null;

    /// <summary>
    /// The flow at start-up from the stored marks: an unfinished guide resumes where it was closed;
    /// a finished one shows nothing while an account is configured, and starts over when none is.
    /// </summary>
    public FirstRunFlow Launch(bool isConfigured)
    {
        if (Completed) return isConfigured ? this with { Step = null, Pending = null } : SignIn();
        return this with { Step = Pending ?? Steps[0], Floor = Steps[0] };
    }

    /// <summary>The next screen; after the last numbered step comes Finished.</summary>
    public FirstRunFlow Next()
    {
        if (Step is not { } s || s == FirstRunStep.Finished) return this;
        var i = IndexOf(s);
        return this with { Step = i + 1 < Steps.Count ? Steps[i + 1] : FirstRunStep.Finished };
    }

    /// <summary>The previous screen, never before the floor.</summary>
    public FirstRunFlow Back()
    {
        if (Step is not { } s) return this;
        var i = s == FirstRunStep.Finished ? Steps.Count : IndexOf(s);
        var floor = Floor is { } f ? IndexOf(f) : 0;
        return i - 1 >= floor ? this with { Step = Steps[i - 1] } : this;
    }

    /// <summary>Closed half way: remember the screen to resume at. Closing the last screen finishes.</summary>
    public FirstRunFlow Close() =>
        Step == FirstRunStep.Finished ? Finish() : this with { Pending = Step, Step = null };

    public FirstRunFlow Finish() => this with { Completed = true, Pending = null, Step = null };

    /// <summary>Back to the start of the guide, as after signing out.</summary>
    public FirstRunFlow SignIn() => this with { Completed = false, Pending = null, Step = Steps[0], Floor = Steps[0] };
}
