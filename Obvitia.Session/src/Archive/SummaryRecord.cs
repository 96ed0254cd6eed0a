/*
 * Writes and reads the small JSON sidecar kept beside a saved summary. Encoded builds the JSON
 * text by hand, emitting only the fields that are set, in a fixed order, and always ending with
 * schemaVersion. Decode parses that text leniently. Read loads the file from a session folder and
 * passes it to Decode, turning any failure into null so callers see only "record or no record".
 */
namespace Obvitia.Session.Archive;

using System.Text.Json;
using Obvitia.Session.Localization;

/// <summary>
/// Small JSON sidecar describing a saved summary. Every field is nullable and
/// unknown keys are ignored.
/// </summary>
public sealed record SummaryRecord(
    SummaryFormat? Format,
    AppLanguage? Language,
    long? GeneratedAtEpochMs)
{
    public const string FileName = "summary.json";

    public const int CurrentSchemaVersion = 1;

    public string Encoded()
    {
        List<string> fields = [];
        if (this.Format is { } format) fields.Add($"\"format\":\"{SummaryFormatExtensions.Wire(format)}\"");
        if (this.GeneratedAtEpochMs is { } generatedAtEpochMs)
        {
            fields.Add($"\"generatedAtEpochMs\":{generatedAtEpochMs}");
        }

        if (this.Language is { } language)
        {
            fields.Add($"\"language\":\"{AppLanguageExtensions.Wire(language)}\"");
        }

        // schemaVersion is written on every record because Decode rejects any object that lacks
        // it.
        fields.Add($"\"schemaVersion\":{CurrentSchemaVersion}");
        return "{" + string.Join(",", fields) + "}";
    }

    /// <summary>Lenient by design: malformed JSON, a non-object root or an unsupported schema yields null.</summary>
    public static SummaryRecord? Decode(string json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // A missing, non-numeric or non-integer version (such as 1.5, which fails TryGetInt32)
            // rejects the record, as does any integer outside 1..CurrentSchemaVersion, such as 2.
            if (!root.TryGetProperty("schemaVersion", out JsonElement schema)
                || schema.ValueKind != JsonValueKind.Number
                || !schema.TryGetInt32(out int version)
                || version is < 1 or > CurrentSchemaVersion)
            {
                return null; // an unsupported schema reads as a miss
            }

            // A timestamp that is missing or not an integer leaves only this field null, and the
            // rest of the record still decodes.
            long? generated = root.TryGetProperty("generatedAtEpochMs", out JsonElement ts)
                              && ts.ValueKind == JsonValueKind.Number
                              && ts.TryGetInt64(out long value)
                                  ? value
                                  : null;
            // Only the exact lowercase codes "zh" and "en" are recognised, so "EN" or a number
            // decodes as no language.
            AppLanguage? language = StringProperty("language", root) switch
            {
                "zh" => AppLanguage.Zh,
                "en" => AppLanguage.En,
                _ => null,
            };
            return new SummaryRecord(SummaryFormatExtensions.FromWire(StringProperty("format", root)), language, generated);
        }
        catch (JsonException)
        {
            // Only parse errors are caught here; Read catches I/O failures around this call.
            return null;
        }
    }

    /// <summary>Reads <c>summary.json</c> inside a completed session folder; null on miss.</summary>
    public static SummaryRecord? Read(string folder)
    {
        try
        {
            string path = Path.Combine(folder, FileName);
            // A missing file returns null without attempting a read.
            return File.Exists(path) ? Decode(File.ReadAllText(path, System.Text.Encoding.UTF8)) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Gives null when the key is absent or holds a non-string value, so a number is never coerced
    /// to text.
    /// </summary>
    private static string? StringProperty(string key, JsonElement root)
    {
        return root.TryGetProperty(key, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }
}
