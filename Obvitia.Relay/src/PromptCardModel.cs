namespace Obvitia.Relay;

/// <summary>
/// Deterministic server-owned Prompt-card primary model controls.
///
/// • chatUpstream == "openai"     → "gpt-5.6-luna"
/// • chatUpstream == "deepseek"   → "deepseek-v4-flash"
/// • chatUpstream == "anthropic"  → "claude-haiku-4-5"
/// • otherwise                    → the model the user selected, if any.
///
/// When the selected upstream is OpenAI, request token ceilings use
/// `max_completion_tokens` instead of the legacy `max_tokens` name.
/// </summary>
public static class PromptCardModel
{
    /// <summary>
    /// Matching ignores case and surrounding whitespace, so " OpenAI " maps like "openai". A null
    /// upstream, or any unlisted name, yields null, which Resolve treats as "use the selected
    /// model".
    /// </summary>
    public static string? For(string? chatUpstream) => chatUpstream?.Trim().ToLowerInvariant() switch
    {
        "openai"    => "gpt-5.6-luna",
        "deepseek"  => "deepseek-v4-flash",
        "anthropic" => "claude-haiku-4-5",
        _            => null,
    };

    /// <summary>
    /// Token-limit field name. OpenAI uses the modern
    /// `max_completion_tokens`; other upstreams use legacy max_tokens.
    /// </summary>
    public static string TokenLimitKey(string? chatUpstream)
        => chatUpstream?.Trim().ToLowerInvariant() == "openai"
            ? "max_completion_tokens"
            : "max_tokens";

    /// <summary>
    /// Resolve the model id sent upstream. For the three concrete cards the
    /// deterministic id wins; otherwise the selected model is used, or null
    /// when none is selected.
    /// </summary>
    public static string? Resolve(string? chatUpstream, string? selectedModel)
    {
        // Order matters: a known upstream overrides whatever the user selected.
        var deterministic = For(chatUpstream);
        if (deterministic is not null) return deterministic;
        // A blank or whitespace-only selection is returned as null rather than passed through; a
        // non-blank selection is returned untrimmed.
        return string.IsNullOrWhiteSpace(selectedModel) ? null : selectedModel;
    }

    /// <summary>Where card requests go: the upstream, the model id sent to it and its token-limit field.</summary>
    public sealed record ChatRouting(string? ChatUpstream, string Model, string TokenLimitKey);

    /// <summary><see cref="Routing"/> is null when no model resolves.</summary>
    public sealed record Resolution(ChatRouting? Routing);

    public static Resolution Resolve(Entitlement entitlement) =>
        new(Resolve(entitlement.ChatUpstream, entitlement.SelectedModel) is { } model
            ? new ChatRouting(entitlement.ChatUpstream, model, TokenLimitKey(entitlement.ChatUpstream))
            : null);
}
