/*
 * Produces a short meeting title. RequestBody renders the archive transcript without time or
 * speaker, trims it to the corpus character limit with Excerpt, and sends it as a nonce-fenced
 * user message beside a system prompt that carries the output schema. Parse checks the reply from
 * outer JSON to the first choice, then reads the title string from the inner JSON. It passes that
 * string through Clean, which flattens line breaks, strips wrapping quotes and final full stops,
 * and caps the length. Failures surface as TitleException with a FailureKind.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Obvitia.Relay;

namespace Obvitia.Session.Archive;

/// <summary>
/// 会议记录标题生成。
///
/// 提示词与输出 schema 在 <see cref="MeetingSummaryPromptCorpus"/>，这里只管拼请求、分类解析。
/// </summary>
public static partial class MeetingTitleGenerator
{
    /// <summary>
    /// Clean strips these repeatedly from either end of a title; quotes inside the title are kept.
    /// </summary>
    private static readonly HashSet<char> Quotes = new()
    {
        '"', '\'', '“', '”', '‘', '’', '「', '」', '《', '》',
    };

    /// <summary>
    /// Includes vertical tab, form feed, NEL and the Unicode line and paragraph separators, so none
    /// of them survive into a one-line title.
    /// </summary>
    private static readonly char[] Newlines = ['\n', '\v', '\f', '\r', '\u0085', '\u2028', '\u2029'];

    public sealed partial class TitleException(FailureKind kind, string message) : Exception(message)
    {
        public FailureKind Kind { get; } = kind;
    }

    public enum FailureKind
    {
        EmptyTranscript,
        TransportFailed,
        Refused,
        MalformedResponse,
        Truncated,
    }

    /// <summary>
    /// 一次请求的体。围栏随机，防止转写里的文字伪造闭合围栏做提示注入。
    /// </summary>
    /// <param name="outputLanguage">标题语言。</param>
    /// <param name="tokenLimitKey">上限参数名；缺省按 <paramref name="chatUpstream"/> 选。</param>
    public static string RequestBody(
        MeetingArchive archive,
        string model,
        string uiLanguage,
        string outputLanguage,
        string? nonce = null,
        string? chatUpstream = null,
        string? tokenLimitKey = null)
    {
        var corpus = MeetingSummaryPromptCorpus.Shared.Title;
        // Excerpting comes before the empty check, so a whitespace-only transcript fails as
        // EmptyTranscript instead of being sent.
        var transcript = Excerpt(
            MeetingSummaryTranscript.Render(archive, uiLanguage, showTimeAndSpeaker: false),
            corpus.TranscriptCharacterLimit);
        if (string.IsNullOrWhiteSpace(transcript))
        {
            throw new TitleException(FailureKind.EmptyTranscript, "转写为空");
        }

        nonce ??= Guid.NewGuid().ToString();
        var system = MeetingSummaryLanguage.TitleSystemPrompt(uiLanguage, outputLanguage)
                     + "\n\nReturn ONLY a json object conforming EXACTLY to this JSON Schema. Every required field must be present; do not add, rename, flatten or omit any field:\n"
                     + corpus.OutputSchema.GetRawText();
        return JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["model"] = model,
            [string.IsNullOrWhiteSpace(tokenLimitKey) ? PromptCardModel.TokenLimitKey(chatUpstream) : tokenLimitKey] = corpus.MaxTokens,
            ["messages"] = new object[]
            {
                new { role = "system", content = system },
                new { role = "user", content = MeetingSummarizer.TranscriptUserText(transcript, nonce, outputLanguage) },
            },
            ["response_format"] = new { type = "json_object" },
            ["reasoning_effort"] = "none",
        });
    }

    /// <summary>正文头尾各取一段，中间用省略号连接；整段不超过 <paramref name="limit"/> 就原样返回。</summary>
    public static string Excerpt(string transcript, int limit)
    {
        if (transcript.Length <= limit)
        {
            return transcript;
        }
        // Sixty percent goes to the head by integer arithmetic: limit 100 on a 250-character
        // transcript gives head 60 and tail 40. The head is cut back to its last newline and the
        // tail moved past its first newline, so neither end keeps a partial line. With no newline
        // a part is kept whole, and the joined result can then run three characters past limit
        // because of the separator.
        var head = limit * 6 / 10;
        var tail = limit - head;
        var headText = transcript[..head];
        var newline = headText.LastIndexOf('\n');
        if (newline >= 0)
        {
            headText = headText[..newline];
        }
        var tailText = transcript[^tail..];
        var lineStart = tailText.IndexOf('\n');
        if (lineStart >= 0)
        {
            tailText = tailText[(lineStart + 1)..];
        }
        return headText + "\n…\n" + tailText;
    }

    /// <summary>从响应里取标题 —— 结果形如 <c>{"title":"…"}</c>。</summary>
    public static string Parse(string responseJson)
    {
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(responseJson);
        }
        catch (JsonException ex)
        {
            throw new TitleException(FailureKind.MalformedResponse, ex.Message);
        }
        using var _ = doc;

        var root = doc.RootElement;
        if (root.TryGetProperty("error", out var error) && error.ValueKind != JsonValueKind.Null)
        {
            throw new TitleException(FailureKind.TransportFailed, error.GetRawText());
        }
        if (!root.TryGetProperty("choices", out var choices)
            || choices.ValueKind != JsonValueKind.Array
            || choices.GetArrayLength() == 0)
        {
            throw new TitleException(FailureKind.MalformedResponse, "响应里没有 choices");
        }
        var choice = choices[0];
        // A missing or non-string finish_reason is ignored and parsing goes on.
        if (choice.TryGetProperty("finish_reason", out var reason) && reason.ValueKind == JsonValueKind.String)
        {
            if (reason.GetString() == "length")
            {
                throw new TitleException(FailureKind.Truncated, "finish_reason=length");
            }
            if (reason.GetString() == "content_filter")
            {
                throw new TitleException(FailureKind.Refused, "finish_reason=content_filter");
            }
        }
        string? content = null;
        // message must be an object and content a string; anything else leaves content null, which
        // fails as MalformedResponse.
        if (choice.TryGetProperty("message", out var msg)
            && msg.ValueKind == JsonValueKind.Object
            && msg.TryGetProperty("content", out var body)
            && body.ValueKind == JsonValueKind.String)
        {
            content = body.GetString();
        }
        if (string.IsNullOrWhiteSpace(content))
        {
            throw new TitleException(FailureKind.MalformedResponse, "empty content");
        }
        // content 里形状上可能带围栏，取不出就当整段是 JSON。
        var json = MeetingSummarizer.ExtractJsonObject(content) ?? content;
        // Invalid inner JSON, a non-object root, a missing or non-string title, and a title that
        // Clean empties all end in the same MalformedResponse below.
        try
        {
            using var inner = JsonDocument.Parse(json);
            if (inner.RootElement.ValueKind == JsonValueKind.Object
                && inner.RootElement.TryGetProperty("title", out var title)
                && title.ValueKind == JsonValueKind.String)
            {
                var cleaned = Clean(title.GetString() ?? "");
                if (cleaned.Length > 0)
                {
                    return cleaned;
                }
            }
        }
        catch (JsonException)
        {
            // 落到下面的统一错误。
        }
        throw new TitleException(FailureKind.MalformedResponse, "结果里没有可用的 title");
    }

    /// <summary>收掉换行、包裹引号和句末标点，再按长度上限截断。</summary>
    public static string Clean(string raw)
    {
        // Every line-break character becomes a space first. The next line then collapses runs of
        // spaces and tabs into one space, which also drops them from both ends.
        var title = string.Join(" ", raw.Split(Newlines));
        title = string.Join(" ", title.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries));
        // Example: 「 Q3 预算 」。 loses the leading 「 here, then the 。 and 」 in the next loop, and the
        // trim removes the leftover spaces, giving Q3 预算.
        while (title.Length > 0 && Quotes.Contains(title[0]))
        {
            title = title[1..];
        }
        // Only ASCII and ideographic full stops are stripped; a trailing ? or ! stays.
        while (title.Length > 0
               && (Quotes.Contains(title[^1]) || title[^1] is '.' or '。'))
        {
            title = title[..^1];
        }
        title = title.Trim([' ', '\t']);
        var max = MeetingSummaryPromptCorpus.Shared.Title.MaxTitleCharacters;
        // Length is counted in UTF-16 chars, and the cut text is trimmed again so the cap cannot
        // leave a trailing space.
        if (title.Length > max)
        {
            title = title[..max].Trim([' ', '\t']);
        }
        return title;
    }
}
