// Plain stand-in for the LLM behind the relay's /v1/chat/completions: no served package can be a
// language model, so it answers in the OpenAI completion shape with content computed from the
// request. When the system message carries a JSON Schema, the content is a JSON object built from
// that schema, every string filled from the user turn; otherwise a short text drawn from it.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Obvitia.Stubs;

public static partial class LlmStub
{
    public static JsonObject Complete(JsonNode request)
    {
        var messages = request["messages"]!.AsArray();
        string Content(string role) => string.Join("\n", messages
            .Where(m => m?["role"]?.GetValue<string>() == role)
            .Select(m => m?["content"]?.GetValue<string>() ?? ""));
        var system = Content("system");
        var user = Content("user");
        var source = SourceText(user);
        var schema = SchemaIn(system);
        var content = schema is null ? FirstSentence(source) : FromSchema(schema.Value, source, "")!.ToJsonString();
        int Tokens(string s) => Math.Max(1, s.Length / 4);
        return new JsonObject
        {
            ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N")[..12],
            ["object"] = "chat.completion",
            ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["model"] = request["model"]?.GetValue<string>() ?? "",
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0,
                ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = content },
                ["finish_reason"] = "stop",
            }),
            ["usage"] = new JsonObject
            {
                ["prompt_tokens"] = Tokens(system + user),
                ["completion_tokens"] = Tokens(content),
                ["total_tokens"] = Tokens(system + user) + Tokens(content),
            },
        };
    }

    /// <summary>The JSON value that follows the words "JSON Schema" in the system message, if any.</summary>
    private static JsonElement? SchemaIn(string system)
    {
        var at = system.IndexOf("JSON Schema", StringComparison.Ordinal);
        if (at < 0) return null;
        var start = system.IndexOf('{', at);
        if (start < 0) return null;
        var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(system[start..]));
        return JsonElement.TryParseValue(ref reader, out var schema) ? schema : null;
    }

    /// <summary>A card's CURRENT_QUESTION block when there is one, else the user turn without fence tag lines.</summary>
    private static string SourceText(string user)
    {
        var question = CurrentQuestion().Match(user);
        var text = question.Success
            ? question.Groups[1].Value
            : string.Join(" ", user.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !(l.StartsWith('<') && l.EndsWith('>'))));
        text = Regex.Replace(text, @"\s+", " ").Trim();
        return text.Length == 0 ? "(nothing heard)" : text[..Math.Min(text.Length, 240)];
    }

    private static string FirstSentence(string source)
    {
        var end = source.IndexOfAny(['.', '?', '!', '。', '？', '！']);
        return end > 0 ? source[..(end + 1)] : source;
    }

    private static JsonNode? FromSchema(JsonElement schema, string source, string name)
    {
        if (schema.TryGetProperty("const", out var constant)) return JsonNode.Parse(constant.GetRawText());
        if (schema.TryGetProperty("enum", out var options) && options.GetArrayLength() > 0) return JsonNode.Parse(options[0].GetRawText());
        var type = schema.TryGetProperty("type", out var t)
            ? t.ValueKind == JsonValueKind.Array ? t[0].GetString() : t.GetString()
            : schema.TryGetProperty("properties", out _) ? "object" : "string";
        switch (type)
        {
            case "object":
                var obj = new JsonObject();
                if (schema.TryGetProperty("properties", out var props))
                {
                    foreach (var p in props.EnumerateObject()) obj[p.Name] = FromSchema(p.Value, source, p.Name);
                }
                return obj;
            case "array":
                var count = schema.TryGetProperty("minItems", out var min) ? Math.Max(1, min.GetInt32()) : 1;
                var items = new JsonArray();
                for (var i = 0; i < count; i++)
                {
                    items.Add(schema.TryGetProperty("items", out var item) ? FromSchema(item, source, name) : source);
                }
                return items;
            case "boolean": return false;
            case "integer" or "number": return 0;
            case "null": return null;
            default: return name is "lang" or "language" ? (source.Any(c => c >= 0x4e00 && c <= 0x9fff) ? "zh" : "en") : source;
        }
    }

    [GeneratedRegex(@"<CURRENT_QUESTION[^>]*>\n?(.*?)\n?</CURRENT_QUESTION", RegexOptions.Singleline)]
    private static partial Regex CurrentQuestion();
}
