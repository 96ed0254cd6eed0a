using System.Reflection;
using System.Text.Json;

namespace Obvitia.Cards.Onboarding;

/// <summary>
/// The first-run and settings copy, per key in "zh" and "en", from the embedded
/// <c>onboarding-copy.json</c> (<c>{ "key": { "zh": "…", "en": "…" } }</c>).
/// </summary>
public static class OnboardingCopy
{
    private static readonly Lazy<Dictionary<string, Dictionary<string, string>>> Table = new(() =>
    {
        var asm = Assembly.GetExecutingAssembly();
        var name = asm.GetManifestResourceNames().Single(n => n.EndsWith("onboarding-copy.json", StringComparison.Ordinal));
        using var stream = asm.GetManifestResourceStream(name)!;
        return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream)
            ?? throw new InvalidOperationException("onboarding-copy.json 解不出来");
    });

    /// <summary>The text in the language asked for, else in Chinese, else the key itself.</summary>
    public static string Get(string key, string lang) =>
        Table.Value.TryGetValue(key, out var texts)
            ? texts.TryGetValue(lang, out var text) ? text : texts.GetValueOrDefault("zh", key)
            : key;

    /// <summary>Replaces each <c>{name}</c> with its value; unknown placeholders stay as they are.</summary>
    public static string Fill(string template, IReadOnlyDictionary<string, string> values) =>
        values.Aggregate(template, (text, v) => text.Replace("{" + v.Key + "}", v.Value, StringComparison.Ordinal));
}
