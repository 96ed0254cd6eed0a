using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obvitia.Cards.Onboarding;

/// <summary>
/// The call types the user has (a non-empty set) and the one a new meeting starts with. Stored as
/// wire names, e.g. <c>interview,sales;default=sales</c>.
/// </summary>
public sealed record CallTypeSelection
{
    public static readonly IReadOnlyList<PromptScenario> DisplayOrder =
        [PromptScenario.Interview, PromptScenario.Recruiting, PromptScenario.Sales, PromptScenario.Support, PromptScenario.General];

    private CallTypeSelection(IEnumerable<PromptScenario> enabled, PromptScenario defaultScenario)
    {
        Enabled = InDisplayOrder(enabled.Append(defaultScenario).Distinct()).ToList();
        DefaultScenario = defaultScenario;
    }

    public IReadOnlyList<PromptScenario> Enabled { get; }
    public PromptScenario DefaultScenario { get; }

    public static IEnumerable<PromptScenario> InDisplayOrder(IEnumerable<PromptScenario> types)
    {
        var set = types.ToHashSet();
        return DisplayOrder.Where(set.Contains);
    }

    /// <summary>The stored selection; nothing stored, or something unreadable, gives the default (interview only).</summary>
    public static CallTypeSelection Decode(string? encoded)
    {
        var fallback = new CallTypeSelection([PromptScenarioText.Default], PromptScenarioText.Default);
        if (string.IsNullOrWhiteSpace(encoded)) return fallback;
        var parts = encoded.Split(';');
        var names = parts[0].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var enabled = DisplayOrder.Where(s => names.Contains(s.Wire())).ToList();
        var defaultWire = parts.Length > 1 && parts[1].StartsWith("default=", StringComparison.Ordinal) ? parts[1]["default=".Length..] : null;
        var defaultScenario = enabled.FirstOrDefault(s => s.Wire() == defaultWire, enabled.FirstOrDefault());
        return enabled.Count == 0 ? fallback : new CallTypeSelection(enabled, defaultScenario);
    }

    public bool Equals(CallTypeSelection? other) =>
        other is not null && DefaultScenario == other.DefaultScenario && Enabled.SequenceEqual(other.Enabled);

    public override int GetHashCode() => HashCode.Combine(DefaultScenario, Enabled.Count);

    public string Encoded() => string.Join(",", Enabled.Select(s => s.Wire())) + ";default=" + DefaultScenario.Wire();

    /// <summary>The enabled types the organization allows, in display order.</summary>
    public IReadOnlyList<PromptScenario> Offered(IReadOnlyList<PromptScenario> allowed) =>
        Enabled.Where(allowed.Contains).ToList();

    /// <summary>Makes the type the default, enabling it if it was not.</summary>
    public CallTypeSelection SettingDefault(PromptScenario scenario) => new(Enabled, scenario);

    /// <summary>Turns a type on or off; null when that would leave no type. Turning off the default moves it to the first type left.</summary>
    public CallTypeSelection? Toggling(PromptScenario scenario)
    {
        if (!Enabled.Contains(scenario)) return new CallTypeSelection(Enabled.Append(scenario), DefaultScenario);
        var left = Enabled.Where(s => s != scenario).ToList();
        if (left.Count == 0) return null;
        return new CallTypeSelection(left, DefaultScenario == scenario ? left[0] : DefaultScenario);
    }
}

/// <summary>
/// What the organization allows this install to do, stored as JSON. Nothing stored, or something
/// unreadable, is the unrestricted policy: every call type, every feature, no retention limit.
/// </summary>
public sealed record OrgPolicy
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    [JsonIgnore]
    public IReadOnlyList<PromptScenario> AllowedCallTypes =>
        AllowedCallTypeWires is null ? CallTypeSelection.DisplayOrder
            : CallTypeSelection.DisplayOrder.Where(s => AllowedCallTypeWires.Contains(s.Wire())).ToList();

    /// <summary>Null allows every call type.</summary>
    [JsonPropertyName("allowedCallTypes")]
    public IReadOnlyList<string>? AllowedCallTypeWires { get; init; }

    public bool SummaryExport { get; init; } = true;
    public bool FollowUpEmail { get; init; } = true;
    public bool FollowUpTemplates { get; init; } = true;
    public bool ScreenSharePrivacy { get; init; } = true;
    /// <summary>Null keeps meetings without a limit.</summary>
    public int? ArchiveRetentionDays { get; init; }

    [JsonIgnore]
    public bool IsRestricted =>
        AllowedCallTypes.Count < CallTypeSelection.DisplayOrder.Count
        || !SummaryExport || !FollowUpEmail || !FollowUpTemplates || !ScreenSharePrivacy
        || ArchiveRetentionDays is not null;

    public static OrgPolicy FromStored(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new OrgPolicy();
        try
        {
            var policy = JsonSerializer.Deserialize<OrgPolicy>(json, Options) ?? new OrgPolicy();
            // A policy that allows no known call type is unusable; it reads as unrestricted types.
            return policy.AllowedCallTypes.Count == 0 ? policy with { AllowedCallTypeWires = null } : policy;
        }
        catch (JsonException)
        {
            return new OrgPolicy();
        }
    }

    public string ToJson() => JsonSerializer.Serialize(this, Options);
}
