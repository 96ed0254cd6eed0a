using Obvitia.Relay;

namespace Obvitia.Session;

/// <summary>
/// PromptCardModel.CardFailureReason 的共享编码契约。
/// </summary>
public static class PromptCardFailureCode
{
    /// <summary>5xx 且带失败范围时为 <c>http-{status}-{scope}</c>，否则 <c>http-{status}</c>。</summary>
    public static string Http(int status, string? failureScope) =>
        failureScope is { } scope && status is >= 500 and <= 599
            ? $"http-{status}-{scope}"
            : $"http-{status}";

    /// <summary>从一个 <see cref="RelayException"/> 编码。</summary>
    public static string Of(RelayException error) => Http((int)error.StatusCode, error.FailureScope);
}
