using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obvitia.Session;

/// <summary>
/// The user's configuration in <c>%AppData%\Obvitia\config.json</c>: the invite code the program
/// signs in with (<c>subscription_token</c>) and, as settings, where the relay and Soniox are
/// (<c>relay_base_url</c>, <c>relay_fallback_url</c>, <c>soniox_endpoint</c>), so a run can point
/// them at the local stand-ins.
/// </summary>
public class AppConfig
{
    /// <summary>No invite code is saved yet.</summary>
    public sealed class Missing : AppConfig;

    public static readonly Uri DefaultRelayBaseUrl = new("https://relay.example/");
    public static readonly Uri DefaultSonioxEndpoint = new("wss://stt-rt.soniox.com/transcribe-websocket");
    public static IReadOnlyList<string> DownloadHosts { get; } = ["download.relaynet.example"];
    public static string UpdateManifestUrl => "https://download.relaynet.example/windows/manifest.json";

    public static string FilePath => Path.Combine(UserFolders.RoamingObvitia, "config.json");

    public Uri RelayBaseUrl { get; init; } = DefaultRelayBaseUrl;
    public Uri? RelayFallbackUrl { get; init; }
    public string SubscriptionToken { get; init; } = "";

    /// <summary>The Soniox real-time endpoint: the <c>soniox_endpoint</c> setting, else the provider's.</summary>
    public static Uri SonioxStreamingEndpoint => UriSetting(Read(), "soniox_endpoint") ?? DefaultSonioxEndpoint;

    /// <summary>The saved configuration, or <see cref="Missing"/> (still with the relay settings) when no invite code is saved or the file is unreadable.</summary>
    public static AppConfig Load()
    {
        var json = Read();
        var relay = UriSetting(json, "relay_base_url") ?? DefaultRelayBaseUrl;
        var fallback = UriSetting(json, "relay_fallback_url");
        if (json?["subscription_token"] is not JsonValue value || !value.TryGetValue<string>(out var token)
            || string.IsNullOrWhiteSpace(token)) return new Missing { RelayBaseUrl = relay, RelayFallbackUrl = fallback };
        return new AppConfig { SubscriptionToken = token, RelayBaseUrl = relay, RelayFallbackUrl = fallback };
    }

    /// <summary>Saves the invite code, keeping the other settings. IO errors reach the caller.</summary>
    public static void SaveSubscriptionToken(string code)
    {
        var json = Read() ?? new JsonObject();
        json["subscription_token"] = code;
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, json.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    private static JsonObject? Read()
    {
        try { return JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { return null; }
    }

    private static Uri? UriSetting(JsonObject? json, string key) =>
        json?[key] is JsonValue v && v.TryGetValue<string>(out var s) && Uri.TryCreate(s, UriKind.Absolute, out var uri) ? uri : null;
}
