/*
 * Enumerations of prompt scenarios and the possible trigger decisions.
 */
namespace Obvitia.Cards;

public enum PromptScenario
{
    Interview,
    Sales,
    Support,
    Recruiting,
    General,
}

public enum TriggerOutcome
{
    Fire,
    Waiting,
    FilteredAsNoise,
    RateLimited,
}
