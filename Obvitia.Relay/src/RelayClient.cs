/*
 * Wraps the relay HTTP API. Each public call sends one request carrying the bearer subscription
 * token and passes the response through ThrowIfFailed. It then deserializes JSON or returns the
 * raw body text. Failures become RelayException, which carries the status plus the envelope's
 * code, message and scope. Chat completions may switch to a second HttpClient with a longer
 * timeout. That client is created lazily and reused while its timeout is at least the one
 * requested.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Serialization;

namespace Obvitia.Relay;

/// <summary>relay 非 2xx 响应。<see cref="Code"/> 取自 relay 信封
/// {error:{code,message}}。</summary>
public sealed class RelayException(HttpStatusCode status, string? code, string message, string? failureScope = null)
    : Exception($"relay {(int)status} {code}: {message}")
{
    /// <summary>
    /// The exception message reads "relay 404 code: message"; with a null code, the code slot is
    /// left blank.
    /// </summary>
    public HttpStatusCode StatusCode { get; } = status;
    public string? Code { get; } = code;
    /// <summary>For a 5xx, which side failed (the relay or its upstream), from the envelope's <c>scope</c>.</summary>
    public string? FailureScope { get; } = failureScope;
}

/// <summary>中转 API 的强类型客户端。</summary>
public sealed class RelayClient
{
    /// <summary>
    /// Default client. Its base address, bearer token and 15-second timeout are set once in the
    /// constructor, and a test handler, if given, is attached only to this client.
    /// </summary>
    private readonly HttpClient _http;
    // 聊天补全：默认 15 秒客户端超时对生成型任务不够（可超 1 分钟），
    // 长请求走一个按所需超时创建的独立 HttpClient——服务器端上游超时
    // 才是真实兜底，客户端只防流程永久挂死。
    private HttpClient? _httpLong;

    /// <summary>baseUrl 形如 https://api.relay.example/ 或 http://localhost:8787/;
    /// subscriptionToken 为订阅 URL 第二段。传 handler 仅供测试注入。</summary>
    public RelayClient(Uri baseUrl, string subscriptionToken, HttpMessageHandler? handler = null)
    {
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.BaseAddress = baseUrl;
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", subscriptionToken);
        _http.Timeout = TimeSpan.FromSeconds(15);
    }

    public async Task<Entitlement> GetEntitlementAsync(CancellationToken ct = default)
    {
        // A leading slash resolves against the host root, so any path segment in baseUrl is
        // dropped from the request URL.
        using var r = await _http.GetAsync("/v1/entitlement", ct);
        await ThrowIfFailed(r, ct);
        // A body that deserializes to JSON null is reported as a RelayException carrying the
        // success status code.
        return await r.Content.ReadFromJsonAsync<Entitlement>(cancellationToken: ct)
            ?? throw new RelayException(r.StatusCode, null, "entitlement 响应解析成 null");
    }

    public async Task<EphemeralSttKey> MintSttKeyAsync(SttTrack track, CancellationToken ct = default)
    {
        // Any value other than Remote is sent as "local".
        var body = new { track = track == SttTrack.Remote ? "remote" : "local" };
        using var r = await _http.PostAsJsonAsync("/v1/stt/ephemeral", body, ct);
        await ThrowIfFailed(r, ct);
        return await r.Content.ReadFromJsonAsync<EphemeralSttKey>(cancellationToken: ct)
            ?? throw new RelayException(r.StatusCode, null, "ephemeral 响应解析成 null");
    }

    /// <summary>透传 OpenAI 聊天补全请求体（body 已含 model 族 id），返回上游响应体原文。
    /// timeout 为 null 用默认 15 秒；翻译/分屏等
    /// 生成型、可能长时间无输出的调用应传长超时，避免客户端先超时丢掉
    /// 已经成功计费的响应。</summary>
    public Task<string> ChatCompletionsAsync(string openAiBodyJson, CancellationToken ct = default)
        => ChatCompletionsAsync(openAiBodyJson, null, ct);

    public async Task<string> ChatCompletionsAsync(
        string openAiBodyJson, TimeSpan? timeout, CancellationToken ct = default)
    {
        // A null timeout compares false and stays on the default client. For example, 90 s exceeds
        // 15 s and uses the long client, while 10 s keeps the 15 s default.
        var client = timeout > _http.Timeout ? LongCallClient(timeout.Value) : _http;
        using var content = new StringContent(openAiBodyJson, Encoding.UTF8, "application/json");
        using var r = await client.PostAsync("/v1/chat/completions", content, ct);
        await ThrowIfFailed(r, ct);
        return await r.Content.ReadAsStringAsync(ct);
    }

    private HttpClient LongCallClient(TimeSpan timeout)
    {
        // The long client is rebuilt only when none exists or its timeout is shorter than
        // requested. After a 90 s call, a 60 s call reuses it and a 120 s call replaces it.
        if (_httpLong is null || _httpLong.Timeout < timeout)
        {
            _httpLong = new HttpClient
            {
                BaseAddress = _http.BaseAddress,
                Timeout = timeout,
            };
            // Both clients share the same Authorization header value, so they send the same token.
            _httpLong.DefaultRequestHeaders.Authorization = _http.DefaultRequestHeaders.Authorization;
        }
        return _httpLong;
    }

    private static async Task ThrowIfFailed(HttpResponseMessage r, CancellationToken ct)
    {
        if (r.IsSuccessStatusCode) return;
        string? code = null, message = null, scope = null;
        try
        {
            // Each envelope field stays null if the body lacks it. Only JSON parse and HTTP read
            // errors are swallowed; other exceptions, cancellation included, propagate.
            var env = await r.Content.ReadFromJsonAsync<ErrorEnvelope>(cancellationToken: ct);
            code = env?.Error?.Code;
            message = env?.Error?.Message;
            scope = env?.Error?.Scope;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or HttpRequestException)
        {
            // 错误体解析失败就退化为文本消息
        }
        // The message falls back from the envelope message to the HTTP reason phrase, then to a
        // fixed text.
        throw new RelayException(r.StatusCode, code, message ?? r.ReasonPhrase ?? "无错误正文", scope);
    }

    /// <summary>
    /// Error shape read by ThrowIfFailed: {error:{code,message,scope}}, with scope optional.
    /// </summary>
    private sealed record ErrorEnvelope([property: JsonPropertyName("error")] ErrorBody? Error);
    private sealed record ErrorBody(
        [property: JsonPropertyName("code")] string? Code,
        [property: JsonPropertyName("message")] string? Message,
        [property: JsonPropertyName("scope")] string? Scope = null);
}
