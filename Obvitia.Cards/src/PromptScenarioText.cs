/*
 * Maps each PromptScenario to the scenario string sent on the card request, a settings title, a
 * one-line hint and a directive text. Wire and FromWire roundtrip for the five named values, and
 * both fall back to interview for anything else. Directive loads its text from an embedded
 * resource named after the wire string and keeps it in a per-scenario cache guarded by one lock.
 */
using System.Reflection;
using System.Text;

namespace Obvitia.Cards;

// Wire values are the exact scenario strings of the card request, so they have
// to roundtrip.
public static class PromptScenarioText
{
    public const PromptScenario Default = PromptScenario.Interview;

    public static string Wire(this PromptScenario s) => s switch
    {
        PromptScenario.Interview => "interview",
        PromptScenario.Sales => "sales",
        PromptScenario.Support => "support",
        PromptScenario.Recruiting => "recruiting",
        PromptScenario.General => "general",
        _ => "interview",
    };

    /// <summary>
    /// Matching is exact and case-sensitive, so "Sales" or " sales" matches no value and yields
    /// Interview, the same as an unknown string.
    /// </summary>
    public static PromptScenario FromWire(string wire) =>
        Enum.GetValues<PromptScenario>().FirstOrDefault(s => s.Wire() == wire, PromptScenario.Interview);

    /// <summary>Display title for the settings popup.</summary>
    public static string Title(this PromptScenario s) => s switch
    {
        PromptScenario.Interview => "求职面试",
        PromptScenario.Sales => "销售通话",
        PromptScenario.Support => "客服",
        PromptScenario.Recruiting => "招聘面试",
        PromptScenario.General => "通用会议",
        _ => "求职面试",
    };

    /// <summary>One-line explanation of what the scenario does.</summary>
    public static string Hint(this PromptScenario s) => s switch
    {
        PromptScenario.Interview => "对方是面试官。按面试题型分类，行为题走 STAR，选材来自你的故事库。",
        PromptScenario.Sales => "对方是客户。按价格/异议/竞品/能力分类，只用你上传的产品材料里的事实 —— 材料里没有的，它会说没有，不会替你编一个数字。",
        PromptScenario.Support => "对方是客户。按故障/操作/情绪/账单分类，只用你上传的知识库里的事实 —— 一句自信的错误指引比承认查不到代价大得多。",
        PromptScenario.Recruiting => "对方是候选人。对照你上传的 JD 听他的回答，提示还没答到的要点和可以追问的问题。",
        PromptScenario.General => "对方是同事或合作方。归纳刚提出的问题和提议，给出可以直接说的回应，只用会议里和你材料里的事实。",
        _ => "",
    };

    /// <summary>The scenario's directive text, read once from the embedded
    /// resource and cached.</summary>
    public static string Directive(this PromptScenario s)
    {
        // Lookup, load and store all run under one lock, so concurrent first reads of a scenario
        // read the resource once; if loading throws, nothing is cached and the next call tries
        // again.
        lock (CacheLock)
        {
            if (Cache.TryGetValue(s, out var cached))
            {
                return cached;
            }

            var text = LoadResource("prompt-card-directive-" + s.Wire() + ".txt");
            Cache[s] = text;
            return text;
        }
    }

    private static string LoadResource(string name)
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Single throws unless exactly one manifest name ends with the file name, so a missing
        // directive file or two matching resources fail here rather than yielding empty text.
        var resourceName = assembly.GetManifestResourceNames()
            .Single(n => n.EndsWith(name, StringComparison.Ordinal));
        using var stream = assembly.GetManifestResourceStream(resourceName)!;
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private static readonly Dictionary<PromptScenario, string> Cache = new();
    private static readonly Lock CacheLock = new();
}
