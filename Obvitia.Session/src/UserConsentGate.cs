using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obvitia.Session;

/// <summary>
/// The user's recorded consent (<c>%AppData%\Obvitia\consent.json</c>): one grant, stamped with
/// the version of the consent text, covers every service. A grant of another version counts as
/// not given.
/// </summary>
public sealed class UserConsentGate(string? filePath) : IConsentGate
{
    private readonly string _path = filePath ?? Path.Combine(UserFolders.RoamingObvitia, "consent.json");

    public string CurrentVersion => ConsentCorpus.Shared.Version;

    public bool IsConsentGiven(IReadOnlyCollection<CloudService> destinations) => ReadConsentState(destinations) == true;

    /// <summary>True when granted for the current version, false when never granted or for another version, null when the record is unreadable.</summary>
    public bool? ReadConsentState(IReadOnlyCollection<CloudService> destinations)
    {
        if (!File.Exists(_path)) return false;
        try
        {
            var version = JsonNode.Parse(File.ReadAllText(_path))?["version"]?.GetValue<string>();
            return version == CurrentVersion;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Records consent to the current version for all services.</summary>
    public void Grant()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, new JsonObject
        {
            ["version"] = CurrentVersion,
            ["granted_at"] = DateTimeOffset.UtcNow.ToString("O"),
        }.ToJsonString());
    }
}
