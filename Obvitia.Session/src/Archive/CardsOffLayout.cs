/*
 * Maps the cards toggle, readiness and floating state to a layout slot. The divider and
 * transcript-maximize checks then take that slot as input, so callers compute Slot first.
 */
namespace Obvitia.Session.Archive;

/// <summary>
/// 卡片开关对布局影响的纯决策。
/// </summary>
public static class CardsOffLayout
{
    /// <summary>卡片还没就绪或开着 ⇒ 共享；关着且不浮动 ⇒ 条带；关着且浮动 ⇒ 不占位。</summary>
    public static CardsSlot Slot(bool cardsOn, bool cardsReady, bool cardsFloating)
    {
        // Readiness is checked first, so a pane that is not ready keeps the shared layout even
        // with cards off. Strip and None only occur once cardsReady is true.
        if (!cardsReady || cardsOn) return CardsSlot.Share;
        if (!cardsFloating) return CardsSlot.Strip;
        return CardsSlot.None;
    }

    /// <summary>分隔条只在共享布局且 <see cref="PaneMaximization.AllowsDragging"/> 时可拖动。</summary>
    public static bool DividerDraggable(CardsSlot slot, PaneMaximization maximization)
    {
        ArgumentNullException.ThrowIfNull(maximization);
        return slot == CardsSlot.Share && maximization.AllowsDragging;
    }

    /// <summary>转录最大化按钮只在共享布局下显示。</summary>
    public static bool ShowsTranscriptMaximize(CardsSlot slot) => slot == CardsSlot.Share;
}
