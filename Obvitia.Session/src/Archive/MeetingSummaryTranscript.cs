using System.Text;

namespace Obvitia.Session.Archive;

/// <summary>An archived meeting's transcript as plain text, one line per transcript line.</summary>
public static class MeetingSummaryTranscript
{
    /// <param name="showTimeAndSpeaker">Prefix each line with its time from the start and who spoke (我/对方, Me/Them).</param>
    public static string Render(MeetingArchive archive, string uiLanguage, bool showTimeAndSpeaker)
    {
        var en = uiLanguage == "en";
        var sb = new StringBuilder();
        foreach (var line in archive.Lines)
        {
            if (showTimeAndSpeaker)
            {
                var at = TimeSpan.FromMilliseconds(Math.Max(0, line.StartEpochMs - archive.StartedAtEpochMs));
                var who = line.Track switch
                {
                    "local" => en ? "Me" : "我",
                    "remote" => en ? "Them" : "对方",
                    _ => line.Speaker is { } s ? (en ? "Speaker " : "说话人 ") + s : en ? "Speaker" : "说话人",
                };
                sb.Append($"[{(int)at.TotalMinutes:D2}:{at.Seconds:D2}] {who}{(en ? ": " : "：")}");
            }
            sb.Append(line.Text.Trim()).Append('\n');
        }
        return sb.ToString();
    }
}
