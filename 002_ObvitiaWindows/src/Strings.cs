using Obvitia.Session.Localization;

namespace Obvitia.Windows;

/// <summary>The interface texts in both languages, by name (see <see cref="Loc"/>).</summary>
public static class Strings
{
    public static readonly L ConsentAgree = new("同意", "Agree");

    public static readonly L ScenarioInterview = new("求职面试", "Job interview");
    public static readonly L ScenarioRecruiting = new("招聘面试", "Recruiting");
    public static readonly L ScenarioSales = new("销售通话", "Sales call");
    public static readonly L ScenarioSupport = new("客服", "Customer support");
    public static readonly L ScenarioGeneral = new("通用会议", "General meeting");

    public static readonly L ArchiveExists = new("已经整理过", "Already archived");
    public static readonly L ArchiveExistsBody = new("这场会议已有整理结果，要用新结果替换吗？", "This meeting already has an archived summary. Replace it?");
    public static readonly L ArchiveRootUnreadable = new("读不到归档文件夹。", "The archive folder can't be read.");
    public static readonly L Archiving = new("整理中…", "Summarizing…");
    public static readonly L CopiedFeedback = new("已复制 ✓", "Copied ✓");
    public static readonly L CopyAll = new("复制全部", "Copy all");
    public static readonly L CopyTranslation = new("复制译文", "Copy translation");
    public static readonly L LinesFormat = new("{0} 行", "{0} lines");
    public static readonly L MeetingHasNoLines = new("这场会议没有转写内容。", "This meeting has no transcript.");
    public static readonly L MeetingUnreadable = new("读不出这场会议。", "This meeting can't be read.");
    public static readonly L MinutesFormat = new("{0} 分钟", "{0} min");
    public static readonly L NoMeetingsYet = new("还没有会议记录。", "No meetings yet.");
    public static readonly L NotSummarizedYet = new("未整理", "Not summarized yet");
    public static readonly L ReadingArchives = new("正在读取归档…", "Reading archives…");
    public static readonly L SelectAMeeting = new("选择一场会议", "Select a meeting");
    public static readonly L SkippedFormat = new("{0} 场会议读不出来，已跳过", "{0} meetings couldn't be read and were skipped");
    public static readonly L SummarizeAndArchive = new("AI 整理并归档", "Summarize & archive");
    public static readonly L SummarizeFailed = new("整理失败。", "Summarizing failed.");
    public static readonly L PngImageFilter = new("PNG 图片", "PNG image");
    public static readonly L SummarySaveImageFailed = new("图片没能保存。", "Couldn't save the image.");
    public static readonly L SummaryWrittenInFormat = new("纪要原文为{0}", "Summary written in {0}");
    public static readonly L TranslateToUiLanguage = new("翻译成界面语言", "Translate to app language");
    public static readonly L Translating = new("翻译中…", "Translating…");
    public static readonly L ShowOriginal = new("看原文", "Show original");
    public static readonly L ShowTranslation = new("看译文", "Show translation");
    public static readonly L TranslationFailed = new("翻译失败", "Translation failed");
    public static readonly L TranslationRefused = new("模型拒绝翻译这段内容", "The model declined to translate this");
    public static readonly L TranslationTruncated = new("译文被截断", "The translation was cut off");
    public static readonly L TranslationNothing = new("没有可翻译的内容", "Nothing to translate");
    public static readonly L TranslationNotSaved = new("译文不会保存", "The translation isn't saved");
}
