/*
 * Builds the bilingual command list the Windows find box searches: fixed navigation targets, one
 * new-activity entry per offered scenario, one entry per settings section, then main use. Each
 * FindCommand carries an id, a Chinese and English title, space-separated search terms in both
 * languages, a breadcrumb path and a FindDestination. Titles come from OnboardingCopy keys or from
 * Strings values of type L.
 */
using Obvitia.Cards;
using Obvitia.Cards.Home;
using Obvitia.Cards.Onboarding;
using Obvitia.Session.Localization;

namespace Obvitia.Windows;

internal static class WindowsFindCommands
{
    private static FindText Copy(string key) => new(OnboardingCopy.Get(key, "zh"), OnboardingCopy.Get(key, "en"));
    private static FindText Of(L l) => new(l.Zh, l.En);

    public static IReadOnlyList<FindCommand> Make(IReadOnlyList<PromptScenario> offered)
    {
        // Wraps a section title in the findPathSettings template, filling its section placeholder
        // once per language.
        FindText SettingsPath(FindText section) => new(
            OnboardingCopy.Fill(Copy("findPathSettings").Zh, new Dictionary<string, string> { ["section"] = section.Zh }),
            OnboardingCopy.Fill(Copy("findPathSettings").En, new Dictionary<string, string> { ["section"] = section.En }));
        // Navigation entries use their own title as the path; Settings(null) and NewActivity(null)
        // open the page without a specific section or scenario.
        var commands = new List<FindCommand>
        {
            new("home", Copy("navHome"), "main 主页", Copy("navHome"), new FindDestination.Home()),
            new("archive", Copy("navArchive"), "history past meetings records transcripts summaries 历史 会议记录 转写 总结",
                Copy("navArchive"), new FindDestination.Archive()),
            new("settings", Copy("navSettings"), "preferences options 偏好 选项", Copy("navSettings"), new FindDestination.Settings(null)),
            new("new-activity", Copy("navNewActivity"),
                "new meeting start call begin record 开会 起会 开始 会议 通话", Copy("navNewActivity"),
                new FindDestination.NewActivity(null)),
        };
        // With no offered scenarios the list stays at 4 navigation, 12 settings and 1 main-use
        // entry, 17 in total; each scenario adds one, in the order given. A scenario listed twice
        // yields two commands with the same id.
        foreach (var scenario in offered)
        {
            // Any value outside the five listed falls back to the General label, and the terms
            // switch below does the same.
            var label = scenario switch
            {
                PromptScenario.Interview => Strings.ScenarioInterview,
                PromptScenario.Recruiting => Strings.ScenarioRecruiting,
                PromptScenario.Sales => Strings.ScenarioSales,
                PromptScenario.Support => Strings.ScenarioSupport,
                PromptScenario.General => Strings.ScenarioGeneral,
                _ => Strings.ScenarioGeneral,
            };
            // The id appends PromptScenarioText.Wire to new-activity-, and the title fills the
            // type placeholder of findNewActivityOfType with the scenario label.
            commands.Add(new FindCommand($"new-activity-{PromptScenarioText.Wire(scenario)}",
                new FindText(OnboardingCopy.Fill(Copy("findNewActivityOfType").Zh, new Dictionary<string, string> { ["type"] = label.Zh }),
                    OnboardingCopy.Fill(Copy("findNewActivityOfType").En, new Dictionary<string, string> { ["type"] = label.En })),
                scenario switch
                {
                    PromptScenario.Interview => "job interview candidate 求职 面试 面试者",
                    PromptScenario.Recruiting => "hiring interviewer screen candidate 招聘 面试官",
                    PromptScenario.Sales => "sales discovery customer deal 销售 客户",
                    PromptScenario.Support => "customer support refund ticket 客服 工单 退款",
                    PromptScenario.General => "general meeting team sync 通用 会议 例会",
                    _ => "general meeting team sync 通用 会议 例会",
                },
                Copy("navNewActivity"),
                new FindDestination.NewActivity(scenario)));
        }
        foreach (var (key, label, terms) in new[]
        {
            ("settings-language", Copy("settingsAppLanguage"), "interface language locale english chinese 界面语言 中文 英文"),
            ("settings-summary-language", Copy("settingsSummaryLanguage"), "summary output 总结 语言"),
            ("settings-summary-format", Copy("settingsSummaryFormat"), "summary format email checklist detailed map 总结 格式 邮件 清单 详细 思维导图"),
            ("settings-call-types", Copy("settingsCallTypesHeader"), "call types scenarios default 通话类型 场合 默认"),
            ("settings-permissions", Copy("settingsPermissionsHeader"), "microphone mic access 麦克风 权限"),
            ("settings-appearance", Copy("settingsAppearanceHeader"),
                "appearance layout cards subtitles columns display 外观 版面 提示卡 字幕 布局 显示"),
            ("settings-text-size", Of(Strings.SettingsFontStep), "font size bigger smaller zoom 字体 字号 放大"),
            ("settings-screen-share", Of(Strings.SettingsExcludeFromCapture),
                "screen share privacy hide capture zoom teams 共享屏幕 录屏 隐藏 隐形"),
            ("settings-always-on-top", Of(Strings.SettingsAlwaysOnTop), "always on top floating 置顶 前置"),
            ("settings-archive-folder", Of(Strings.SettingsArchiveFolder), "archive folder location storage 归档 目录 位置"),
            ("settings-withdraw-consent", Of(Strings.SettingsRevokeConsent), "consent privacy revoke 同意书 隐私 撤回"),
            ("settings-privacy-policy", Of(Strings.SettingsPrivacyPolicy), "privacy terms legal data 隐私 条款 数据"),
        })
        {
            // The settings key doubles as the command id and the section passed to
            // FindDestination.Settings.
            commands.Add(new FindCommand(key, label, terms, SettingsPath(label), new FindDestination.Settings(key)));
        }
        // Main use is labelled with its own copy but its path names the meetings section, so
        // results place it there.
        commands.Add(new FindCommand("settings-main-use", Copy("settingsMainUse"), "purpose usage 用途 用来 目的",
            SettingsPath(Copy("settingsMeetingsHeader")), new FindDestination.Settings("settings-main-use")));
        return commands;
    }
}
