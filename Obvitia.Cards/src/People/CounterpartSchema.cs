namespace Obvitia.Cards;

/// <summary>
/// The fields of a person on the other side of a call: the header (who they are) and the
/// sections an analysis fills for the call type. The one source of the field list.
/// </summary>
public static class CounterpartSchema
{
    public enum Kind { Text, List, QaList, Requirement }

    /// <summary>Who writes a header field: the analysis, the user, or the program.</summary>
    public enum Writer { Analyst, User, App }

    public sealed record Label(string Zh, string En);
    public sealed record HeaderField(string Key, Kind Kind, Label Label, Writer Writer);
    public sealed record SectionField(string Key, Kind Kind, Label Label);

    public const string NameKey = "name";

    public static IReadOnlyList<HeaderField> Header { get; } =
    [
        new(NameKey, Kind.Text, new("姓名", "Name"), Writer.User),
        new("role", Kind.Text, new("职位", "Role"), Writer.Analyst),
        new("organisation", Kind.Text, new("单位", "Organisation"), Writer.Analyst),
    ];

    private static readonly SectionField Summary = new("summary", Kind.Text, new("概要", "Summary"));

    public static IReadOnlyList<SectionField> Sections(PromptScenario callType) => callType switch
    {
        PromptScenario.Recruiting =>
        [
            Summary,
            new("strengths", Kind.List, new("亮点", "Strengths")),
            new("questions_to_ask", Kind.QaList, new("可以追问的问题", "Questions to ask")),
            new("requirements", Kind.Requirement, new("岗位要求对照", "Against the requirements")),
        ],
        PromptScenario.Sales =>
        [
            Summary,
            new("needs", Kind.List, new("需求", "Needs")),
            new("objections", Kind.QaList, new("可能的异议", "Likely objections")),
            new("requirements", Kind.Requirement, new("采购条件", "Buying conditions")),
        ],
        PromptScenario.Support =>
        [
            Summary,
            new("issues", Kind.List, new("问题", "Issues")),
            new("faq", Kind.QaList, new("常见问答", "Questions and answers")),
        ],
        PromptScenario.General =>
        [
            Summary,
            new("topics", Kind.List, new("议题", "Topics")),
            new("open_questions", Kind.QaList, new("待定问题", "Open questions")),
        ],
        _ =>
        [
            Summary,
            new("focus", Kind.List, new("关注点", "Focus")),
            new("likely_questions", Kind.QaList, new("可能问的问题", "Likely questions")),
            new("requirements", Kind.Requirement, new("岗位要求", "Requirements")),
        ],
    };
}
