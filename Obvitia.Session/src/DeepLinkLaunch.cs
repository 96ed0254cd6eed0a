/*
 * Hands off to the running instance only when a deep-link code is present and another instance
 * already has a window open; otherwise it launches normally.
 */
namespace Obvitia.Session;

/// <summary>
/// 带邀请深链启动时的去向：已有实例开着窗口就交给它，否则照常启动。
/// </summary>
public static class DeepLinkLaunch
{
    public static DeepLinkLaunchAction Decide(string? deepLinkCode, bool anotherInstanceHasAWindow) =>
        deepLinkCode is not null && anotherInstanceHasAWindow
            ? DeepLinkLaunchAction.HandOffToRunningInstance
            : DeepLinkLaunchAction.Normal;
}
