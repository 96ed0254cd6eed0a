namespace Obvitia.Session;

/// <summary>
/// 面壁窗口的两条正交策略：是否对截图隐身、是否置顶。两者都只在会议中生效。
/// </summary>
public readonly record struct WindowPolicy(bool ExcludeFromCapture, bool Topmost)
{
    /// <summary>什么都不改。</summary>
    public static WindowPolicy None => default;

    /// <summary>由两项偏好与是否在会议中得出策略。</summary>
    public static WindowPolicy For(bool excludeFromCapturePreference, bool alwaysOnTopPreference, bool inMeeting) =>
        new(
            ExcludeFromCapture: ScreenCaptureExclusion.ShouldExclude(excludeFromCapturePreference, inMeeting),
            Topmost: alwaysOnTopPreference && inMeeting);
}
