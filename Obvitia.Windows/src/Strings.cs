using Obvitia.Cards;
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

    public static readonly L PeopleAnalyze = new("分析", "Analyse");
    public static readonly L PeopleAnalyzeFailedFormat = new("分析失败：{0}", "Analysis failed: {0}");
    public static readonly L PeopleAnalyzeOk = new("已分析并保存。", "Analysed and saved.");
    public static readonly L PeopleAnalyzing = new("分析中…", "Analysing…");
    public static readonly L PeopleCopied = new("已复制 ✓", "Copied ✓");
    public static readonly L PeopleCopyFailedFormat = new("复制失败：{0}", "Copy failed: {0}");
    public static readonly L PeopleDiscard = new("放弃修改", "Discard");
    public static readonly L PeopleDiscardMessage = new("还有没保存的修改，关掉就没了。", "There are unsaved changes; closing loses them.");
    public static readonly L PeopleDiscardTitle = new("放弃修改？", "Discard changes?");
    public static readonly L PeopleEditedByYou = new("你改过", "Edited by you");
    public static readonly L PeopleEmptyPaste = new("粘贴框是空的。", "The paste box is empty.");
    public static readonly L PeopleFileTooLargeFormat = new("文件太大（上限 {1}）。", "The file is too large (limit {1}).");
    public static readonly L PeopleFromFormat = new("来自：{0}", "From: {0}");
    public static readonly L PeopleGenerated = new("分析生成", "Generated");
    public static readonly L PeopleHintList = new("每行一条。", "One item a line.");
    public static readonly L PeopleHintQa = new("「Q: 问题」一行，「A: 回答」一行，两组之间空一行。", "A \"Q: question\" line, then an \"A: answer\" line; a blank line between pairs.");
    public static readonly L PeopleHintRequirement = new("每行一条要求，说明用「 — 」隔开。", "One requirement a line; a note after \" — \".");
    public static readonly L PeopleHintSummary = new("几句话说清这个人和这次通话。", "A few sentences on the person and this call.");
    public static readonly L PeopleImportEmpty = new("解析出来是空的 —— 没有任何一项有内容", "It parsed, but no field has content");
    public static readonly L PeopleImportNotJson = new("这段不是 JSON —— 检查是不是复制少了或多了", "This isn't JSON — check that nothing was cut off or added");
    public static readonly L PeopleImportOk = new("已导入并保存。", "Imported and saved.");
    public static readonly L PeopleImportWrongShape = new("JSON 的形状不对 —— 把「复制生成 prompt」那段重发给 AI 再试", "The JSON has the wrong shape — send the copied prompt to the AI again");
    public static readonly L PeopleKeepEditing = new("继续编辑", "Keep editing");
    public static readonly L PeopleLastMetFormat = new("上次见面：{0}", "Last met: {0}");
    public static readonly L PeopleMaterialHintFormat = new("材料合计最多 {0} 字，单个文件最大 {1}。", "Up to {0} characters of material in all; files up to {1} each.");
    public static readonly L PeopleMaterialTooLongFormat = new("材料已有 {0} 字，加上这份会超过 {1} 字的上限。", "There are {0} characters of material already; this would pass the {1} limit.");
    public static readonly L PeopleNameMissing = new("先写上名字。", "Enter a name first.");
    public static readonly L PeopleNameTooLongFormat = new("名字太长（最多 {2} 字）。", "The name is too long (at most {2} characters).");
    public static readonly L PeopleNoMaterial = new("还没有材料可分析。", "There is no material to analyse yet.");
    public static readonly L PeoplePastedName = new("粘贴的文字", "Pasted text");
    public static readonly L PeopleReanalyze = new("重新分析", "Analyse again");
    public static readonly L PeopleRemove = new("移除", "Remove");
    public static readonly L PeopleRevert = new("恢复生成的内容", "Revert to generated");
    public static readonly L PeopleSave = new("保存", "Save");
    public static readonly L PeopleSaveFailed = new("保存失败。", "Saving failed.");
    public static readonly L PeopleSaveWithoutAnalysing = new("不分析，直接保存", "Save without analysing");
    public static readonly L PeopleSourceFormat = new("{0}（{1} 字）", "{0} ({1} characters)");
    public static readonly L PeopleUploadConsentNeeded = new("分析要把材料发到云端 —— 先勾选允许上传。", "Analysis sends the material to the cloud — tick the upload permission first.");
    public static readonly L PeopleUnreadable = new("这个人的记录读不出来。", "This person's record can't be read.");
    public static readonly L ProfileUploadFailed = new("文件没能加入：", "The file couldn't be added: ");
    public static readonly L RelayUnavailable = new("连不上 OBVITIA 服务端 —— 检查网络后再试。", "Can't reach the OBVITIA server — check the network and try again.");

    /// <summary>A limits text: {0} the material limit, {1} the file size limit, {2} the name limit.</summary>
    public static string PeopleLimitText(L format) => string.Format(Loc.T(format),
        PeopleLibrary.MaxMaterialCharacters.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
        $"{PeopleLibrary.MaxDocumentBytes / (1024 * 1024)} MB",
        PeopleLibrary.MaxNameCharacters);

    /// <summary>What to tell the user when the library refuses a save.</summary>
    public static string PeopleFailureText(PeopleFailure kind) => kind switch
    {
        PeopleFailure.NameMissing => Loc.T(PeopleNameMissing),
        PeopleFailure.NameTooLong => PeopleLimitText(PeopleNameTooLongFormat),
        PeopleFailure.MaterialTooLong => PeopleLimitText(PeopleMaterialHintFormat),
        _ => Loc.T(PeopleUnreadable),
    };
}
