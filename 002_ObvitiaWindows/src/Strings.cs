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
}
