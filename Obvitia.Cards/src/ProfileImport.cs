/*
 * Turns pasted text, possibly wrapped in a Markdown code fence, into a bounded AnalystProfile, and
 * also serves a prompt text read from an embedded resource. Parse strips the fence and checks that
 * the body is a JSON object. If the root has a "person" or "session" key it deserializes the
 * nested shape directly; otherwise it maps the flat v1 keys by hand. It then normalizes nulls,
 * rejects profiles with no usable content, and returns ProfileBounds.Bounded of the result.
 * Failures surface as ProfileImportException tagged NotJson, WrongShape or Empty.
 */
using System.Reflection;
using System.Text.Json;

namespace Obvitia.Cards;

public static class ProfileImport
{
    private const string NotJsonMessage = "这段不是 JSON —— 检查是不是复制少了或多了";

    /// <summary>
    /// The resource is read once, on first access, and then cached. Single throws if no resource
    /// name, or more than one, ends with that suffix.
    /// </summary>
    private static readonly Lazy<string> _generationPrompt = new(() =>
    {
        var asm = Assembly.GetExecutingAssembly();
        var name = asm.GetManifestResourceNames()
            .Single(n => n.EndsWith("profile-builder-prompt.txt", StringComparison.Ordinal));
        using var stream = asm.GetManifestResourceStream(name)!;
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    });

    public static string GenerationPrompt => _generationPrompt.Value;

    public static string StripCodeFence(string raw)
    {
        // Trimming first keeps a trailing newline from leaving an empty last line that would hide
        // a closing fence. For "```json\n{...}\n```" the first and last lines are dropped and
        // "{...}" remains; a fence line in the middle is kept.
        var lines = raw.Trim().Split('\n').ToList();
        if (lines.Count > 0 && lines[0].TrimStart().StartsWith("```", StringComparison.Ordinal))
            lines.RemoveAt(0);
        if (lines.Count > 0 && lines[^1].TrimStart().StartsWith("```", StringComparison.Ordinal))
            lines.RemoveAt(lines.Count - 1);
        return string.Join('\n', lines).Trim();
    }

    public static AnalystProfile Parse(string raw)
    {
        var body = StripCodeFence(raw);
        if (body.Length == 0)
            throw new ProfileImportException(ProfileImportErrorKind.NotJson, NotJsonMessage);

        JsonDocument document;
        try { document = JsonDocument.Parse(body); }
        catch (JsonException) { throw new ProfileImportException(ProfileImportErrorKind.NotJson, NotJsonMessage); }

        AnalystProfile profile;
        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw new ProfileImportException(ProfileImportErrorKind.NotJson, NotJsonMessage);

            // Either key alone selects the nested path, even when the other v1 keys are also
            // present.
            bool isNestedV2 = document.RootElement.TryGetProperty("person", out _) || document.RootElement.TryGetProperty("session", out _);
            try
            {
                // The nested path deserializes the original body text again instead of reusing the
                // parsed document.
                profile = isNestedV2
                    ? JsonSerializer.Deserialize<AnalystProfile>(body)!
                    : ParseFlatV1(document.RootElement);
            }
            catch (JsonException ex)
            {
                // Turns a serializer path such as "$.person.stories[0].title" into
                // "person.stories[0].title". In the flat path, stories are deserialized from their
                // own array text, so the path reads like "[0].title".
                var path = ex.Path?.Replace("$.", "").Replace("$", "") ?? "";
                throw new ProfileImportException(ProfileImportErrorKind.WrongShape,
                    "JSON 的形状不对：字段 " + path + " 类型不对 —— 把「复制生成 prompt」那段重发给 AI 再试");
            }
        }

        profile.NormalizeNulls();

        bool hasPerson = profile.Person.Stories.Count > 0
            || !string.IsNullOrWhiteSpace(profile.Person.Background);
        // Stories, background or JD must be non-blank; roles, domains or goals alone still count
        // as empty.
        if (!(hasPerson || !string.IsNullOrWhiteSpace(profile.Session.Jd)))
            throw new ProfileImportException(ProfileImportErrorKind.Empty, "解析出来是空的 —— 至少要有自我介绍、故事或 JD 其中一项");

        return ProfileBounds.Bounded(profile);
    }

    /// <summary>
    /// 兼容 v1 扁平形状:roles/domains/background/goals/answer_bias/stories/
    /// prepared_answers 放到对应嵌套位置;其余字段一律不读。
    /// </summary>
    private static AnalystProfile ParseFlatV1(JsonElement root)
    {
        var profile = new AnalystProfile();
        profile.Person.Roles = FlatList(root, "roles");
        profile.Person.Domains = FlatList(root, "domains");
        profile.Person.Background = FlatString(root, "background");
        profile.Person.Goals = FlatList(root, "goals");
        profile.Person.AnswerStyle = FlatString(root, "answer_bias");

        // A missing or non-array "stories" value leaves the list a new AnalystProfile starts with.
        if (root.TryGetProperty("stories", out var storiesEl) && storiesEl.ValueKind == JsonValueKind.Array)
            profile.Person.Stories = JsonSerializer.Deserialize<List<AnalystProfile.Story>>(storiesEl.GetRawText()) ?? new List<AnalystProfile.Story>();
        if (root.TryGetProperty("prepared_answers", out var answersEl) && answersEl.ValueKind == JsonValueKind.Array)
            profile.Person.PreparedAnswers = JsonSerializer.Deserialize<List<AnalystProfile.PreparedAnswer>>(answersEl.GetRawText()) ?? new List<AnalystProfile.PreparedAnswer>();
        return profile;
    }

    /// <summary>
    /// Elements that are not strings are silently dropped, so ["a", 1, "b"] yields ["a", "b"].
    /// </summary>
    private static List<string> FlatList(JsonElement root, string key) =>
        root.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.Array
            ? el.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToList()
            : new List<string>();

    /// <summary>
    /// A missing key or a non-string value yields "".
    /// </summary>
    private static string FlatString(JsonElement root, string key) =>
        root.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()!
            : "";
}
