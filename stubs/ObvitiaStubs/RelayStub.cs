// Replacement for the project's relay server, which is not available here: invite codes from the
// settings, entitlements, ephemeral Soniox keys (remembered for SonioxStub) and the chat
// completions route, whose answers come from LlmStub.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;

namespace Obvitia.Stubs;

public sealed class RelayStub(IOptions<StubSettings> options)
{
    private sealed class Account
    {
        public long KeysIssued;
        public long TokensUsed;
    }

    private readonly StubSettings _settings = options.Value;
    private readonly long _periodStartMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private readonly ConcurrentDictionary<string, Account> _accounts = new();
    private readonly ConcurrentDictionary<string, DateTimeOffset> _sttKeys = new();

    /// <summary>The invite code of a known Bearer token, or null.</summary>
    private string? InviteCode(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        var code = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..].Trim() : "";
        return _settings.InviteCodes.Contains(code) ? code : null;
    }

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { error = new { code, message } }, statusCode: status);

    private static IResult Unknown() => Error(401, "invite_code_invalid", "unknown invite code");

    public IResult Entitlement(HttpRequest request)
    {
        if (InviteCode(request) is not { } code) return Unknown();
        var account = _accounts.GetOrAdd(code, _ => new Account());
        var used = Interlocked.Read(ref account.TokensUsed);
        return Results.Json(new
        {
            subscriptionId = "sub-" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(code)))[..12].ToLowerInvariant(),
            plan = _settings.Plan,
            selectedModel = _settings.SelectedModel,
            chatUpstream = _settings.ChatUpstream,
            workspaceEnabled = false,
            quota = new
            {
                periodStartMs = _periodStartMs,
                tokens = new { limit = _settings.TokenLimit, used, remaining = Math.Max(0, _settings.TokenLimit - used) },
                sttSecondsLimit = _settings.SttSecondsLimit,
                sttKeyIssuancesThisPeriod = Interlocked.Read(ref account.KeysIssued),
            },
        });
    }

    public async Task<IResult> MintSttKey(HttpRequest request)
    {
        if (InviteCode(request) is not { } code) return Unknown();
        var body = await JsonNode.ParseAsync(request.Body);
        var track = body?["track"]?.GetValue<string>();
        if (track is not ("remote" or "local")) return Error(400, "bad_track", "track must be remote or local");
        var key = "stt-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var expires = DateTimeOffset.UtcNow.AddMinutes(_settings.SttKeyLifetimeMinutes);
        _sttKeys[key] = expires;
        Interlocked.Increment(ref _accounts.GetOrAdd(code, _ => new Account()).KeysIssued);
        return Results.Json(new { api_key = key, expires_at = expires.ToString("O"), track });
    }

    /// <summary>True for a key this relay minted that has not expired.</summary>
    public bool IsLiveSttKey(string? key) =>
        key is not null && _sttKeys.TryGetValue(key, out var expires) && expires > DateTimeOffset.UtcNow;

    public async Task<IResult> ChatCompletions(HttpRequest request)
    {
        if (InviteCode(request) is not { } code) return Unknown();
        JsonNode? body;
        try { body = await JsonNode.ParseAsync(request.Body); }
        catch (System.Text.Json.JsonException) { return Error(400, "bad_request", "body is not JSON"); }
        if (body?["messages"] is not JsonArray) return Error(400, "bad_request", "messages missing");
        var completion = LlmStub.Complete(body);
        Interlocked.Add(ref _accounts.GetOrAdd(code, _ => new Account()).TokensUsed, completion["usage"]!["total_tokens"]!.GetValue<int>());
        return Results.Text(completion.ToJsonString(), "application/json");
    }
}
