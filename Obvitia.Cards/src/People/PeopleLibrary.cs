using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obvitia.Cards;

/// <summary>A person in the library, and whether their profile goes into the prompt cards.</summary>
public sealed record PersonRecord(CounterpartProfile Profile, bool IncludeInCards = true)
{
    /// <summary>The person's name, normalized; empty when none was given.</summary>
    [JsonIgnore]
    public string Name => CounterpartRenderer.Normalized((Profile.Header.Name?.Effective as CounterpartValue.Text)?.Value ?? "");

    [JsonIgnore]
    public string DisplayName => Name.Length > 0 ? Name : "未命名";
}

public enum PeopleFailure { NameMissing, NameTooLong, MaterialTooLong, Unreadable }

public sealed class PeopleLibraryException(PeopleFailure kind, string message) : Exception(message)
{
    public PeopleFailure Kind { get; } = kind;
}

/// <summary>
/// The people library: a folder with one <c>&lt;id&gt;.json</c> per person, written through a
/// temporary file so a failed write keeps the previous record.
/// </summary>
public sealed class PeopleLibrary(string folder)
{
    public const int MaxNameCharacters = 80;
    public const int MaxMaterialCharacters = 24000;
    public const long MaxDocumentBytes = 10 * 1024 * 1024;

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() },
    };

    public string Folder { get; } = folder;

    /// <summary>Unicode scalar values, so a character outside the basic plane counts once.</summary>
    public static int CodePoints(string s) => s.EnumerateRunes().Count();

    public static bool DocumentFits(long fileBytes) => fileBytes <= MaxDocumentBytes;

    public static int MaterialCharacters(IEnumerable<CounterpartSource> sources) => sources.Sum(s => CodePoints(s.Text));

    private string PathOf(string id) => Path.Combine(Folder, id + ".json");

    /// <summary>Checks the name and the material, then writes. IO errors reach the caller.</summary>
    public void Save(PersonRecord record)
    {
        var name = record.Name;
        if (name.Length == 0) throw new PeopleLibraryException(PeopleFailure.NameMissing, "the person has no name");
        if (CodePoints(name) > MaxNameCharacters) throw new PeopleLibraryException(PeopleFailure.NameTooLong, "the name is too long");
        if (MaterialCharacters(record.Profile.Sources) > MaxMaterialCharacters)
            throw new PeopleLibraryException(PeopleFailure.MaterialTooLong, "the material is too long");
        Directory.CreateDirectory(Folder);
        var temp = PathOf(record.Profile.Id) + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(record, Options), new UTF8Encoding(false));
        File.Move(temp, PathOf(record.Profile.Id), overwrite: true);
    }

    public PersonRecord Load(string id)
    {
        try
        {
            return JsonSerializer.Deserialize<PersonRecord>(File.ReadAllText(PathOf(id), Encoding.UTF8), Options)
                ?? throw new JsonException("null record");
        }
        catch (JsonException ex)
        {
            throw new PeopleLibraryException(PeopleFailure.Unreadable, ex.Message);
        }
    }

    /// <summary>Everyone whose record reads, by name; unreadable files are passed over.</summary>
    public IReadOnlyList<PersonRecord> List()
    {
        if (!Directory.Exists(Folder)) return [];
        var people = new List<PersonRecord>();
        foreach (var file in Directory.GetFiles(Folder, "*.json"))
        {
            try { people.Add(Load(Path.GetFileNameWithoutExtension(file))); }
            catch (Exception e) when (e is PeopleLibraryException or IOException) { }
        }
        return people.OrderBy(p => p.DisplayName, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>True when the person was there.</summary>
    public bool Delete(string id)
    {
        var path = PathOf(id);
        if (!File.Exists(path)) return false;
        File.Delete(path);
        return true;
    }
}
