namespace Obvitia.Session;

/// <summary>Thrown before anything opens when the current consent text has not been accepted.</summary>
public sealed class ConsentNotGivenException(string consentVersion)
    : InvalidOperationException($"consent {consentVersion} has not been given")
{
    /// <summary>The version of the consent text that is still to be accepted.</summary>
    public string ConsentVersion { get; } = consentVersion;
}
