/*
 * Records that the relay's JSON responses deserialize into. The JsonPropertyName attributes fix
 * the wire names, so renaming a C# property leaves parsing intact, while editing an attribute
 * string changes which JSON field it reads.
 */
using System.Text.Json.Serialization;

namespace Obvitia.Relay;

/// <summary>
/// Chooses the audio track a minted STT key is for; it goes over the wire as a lowercase string,
/// not a number.
/// </summary>
public enum SttTrack { Remote, Local }

public sealed record TokenQuota(
    [property: JsonPropertyName("limit")] long Limit,
    [property: JsonPropertyName("used")] long Used,
    [property: JsonPropertyName("remaining")] long Remaining);

/// <summary>
/// PeriodStartMs is kept as a raw long; nothing here converts it to a date.
/// </summary>
public sealed record QuotaInfo(
    [property: JsonPropertyName("periodStartMs")] long PeriodStartMs,
    [property: JsonPropertyName("tokens")] TokenQuota Tokens,
    [property: JsonPropertyName("sttSecondsLimit")] long SttSecondsLimit,
    [property: JsonPropertyName("sttKeyIssuancesThisPeriod")] long SttKeyIssuancesThisPeriod);

/// <summary>
/// InviteCodeExpiresAt is the only parameter with a default, which is null.
/// </summary>
public sealed record Entitlement(
    [property: JsonPropertyName("subscriptionId")] string SubscriptionId,
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("selectedModel")] string SelectedModel,
    [property: JsonPropertyName("chatUpstream")] string ChatUpstream,
    [property: JsonPropertyName("workspaceEnabled")] bool WorkspaceEnabled,
    [property: JsonPropertyName("quota")] QuotaInfo Quota,
    [property: JsonPropertyName("inviteCodeExpiresAt")] string? InviteCodeExpiresAt = null);

/// <summary>
/// Unlike the other records, this one uses snake_case wire names, and ExpiresAt stays a string.
/// </summary>
public sealed record EphemeralSttKey(
    [property: JsonPropertyName("api_key")] string ApiKey,
    [property: JsonPropertyName("expires_at")] string ExpiresAt,
    [property: JsonPropertyName("track")] string Track);
