using System.IO;
using System.Text;
using System.Text.Json;
using Obvitia.Cards;
using Obvitia.Session;

namespace Obvitia.Windows;

/// <summary>
/// The user's own materials (<c>profile.json</c> in the config folder): the profile that
/// TierAProfileRenderer turns into the card prompt's context. One profile serves every scenario
/// in this version.
/// </summary>
public static class ProfileStore
{
    public static string FilePath => Path.Combine(UserFolders.RoamingObvitia, "profile.json");

    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Null with no error when nothing is saved; null with a readable error when the file cannot be used.</summary>
    public static AnalystProfile? Load(out string? error)
    {
        error = null;
        if (!File.Exists(FilePath)) return null;
        try
        {
            return ProfileImport.Parse(File.ReadAllText(FilePath, Encoding.UTF8));
        }
        catch (ProfileImportException ex)
        {
            error = "资料文件读不出来：" + ex.Message;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = "资料文件读不出来：" + ex.GetType().Name;
        }
        return null;
    }

    /// <summary>Writes through a temporary file, so a failed write keeps the previous profile. IO errors reach the caller.</summary>
    public static void Save(AnalystProfile profile)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(profile, WriteOptions), new UTF8Encoding(false));
        File.Move(temp, FilePath, overwrite: true);
    }

    public static bool Exists(PromptScenario scenario) => File.Exists(FilePath);

    /// <summary>The one-line status beside the materials button.</summary>
    public static string SummaryLine()
    {
        var profile = Load(out var error);
        if (error is not null) return "⚠ " + error;
        if (profile is null) return "还没有资料";
        var parts = new List<string> { "已载入", $"{profile.Stories.Count} 个故事" };
        if (!string.IsNullOrWhiteSpace(profile.Session.Jd)) parts.Add("JD ✓");
        return string.Join(" · ", parts);
    }
}
