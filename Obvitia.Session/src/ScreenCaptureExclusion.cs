namespace Obvitia.Session;

/// <summary>
/// 面壁对系统截图 / 录屏 API 隐身：偏好开 + 正在听写 时生效。
///
/// 本类只裁决、不依赖平台 API；<see cref="WindowPolicy.ExcludeFromCapture"/> 由宿主落到窗口上。
/// </summary>
public static class ScreenCaptureExclusion
{
    /// <summary>
    /// 默认<b>关</b>（没设置过 ⇒ 正常截图）。
    /// </summary>
    public const bool DefaultValue = false;

    /// <summary>
    /// 裁决。纯函数供测试。
    /// </summary>
    public static bool ShouldExclude(bool preference, bool isRecording)
        => preference && isRecording;
}
