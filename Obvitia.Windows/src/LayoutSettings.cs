using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obvitia.Windows;

/// <summary>
/// 浮窗非边框布局偏好——**本机**单设备设置（浮动但非置顶不进「偏好随账号多设备同步」白名单，Mac IslandLayout.swift:13-18）。
///
/// 边框属性面板收纳的那组
/// 非边框按钮：字号调节 + 会中/会后置顶。拖拽排列与透明度审议后砍掉。
/// 与 Mac 共用 layout.json 契约
/// （IslandLayoutStore.swift:16-22 注释）：`font_step` / `always_on_top` /
/// `prompt_first` + 将进白名单的 `opacity`——日后「偏好多设备同步」落地时
/// 是 PATCH 体里的同名字段，现在就要用同名，白名单落地时才不用改键。
/// </summary>
public sealed class LayoutSettings
{
    /// <summary>
    /// Font step is an inclusive range from -2 to 4.
    /// </summary>
    public const int MinFontStep = -2;
    public const int MaxFontStep = 4;
    public const double MinOpacity = 0.30;

    [JsonPropertyName("always_on_top")]
    public bool AlwaysOnTopDuringMeeting { get; set; }

    /// <summary>展示面板给到的 prompt 自动落聚焦侧——Mac 写入臂
    /// （layout.json 的 prompt_first 键）。开 = 焦点门窗口开着就把自动落
    /// 喂给它（聚焦侧对齐）；关 = 回退旧样式（仅
    /// 键入队列）。默认开，与 Mac 同款。</summary>
    [JsonPropertyName("prompt_first")]
    public bool PromptFirst { get; set; } = true;

    [JsonPropertyName("font_step")]
    public int FontStep { get; set; }

    // 透明度：键名/语义 0.30–1.00 与 Mac 同款，**值支持小数**（MAS 构建透明度
    // 滑块语义补齐）。**⚠ 跨端不一致**：Mac 上此字段仍只 Codable、**没有穿线**
    // （`IslandLayout.opacity` 无应用代码、Prefer 也不写），无论本机写什么 Mac
    // 都一直显示 1.0（`OverlayOpacityWiringTests` 钉死）——Windows 侧已穿线。
    // 该键将进白名单随「偏好多设备同步」下发。
    [JsonPropertyName("opacity")]
    public double Opacity { get; set; } = 1.0;

    /// <summary>layout.json 路径：`%APPDATA%/Obvitia/`（IslandLayoutStore.swift:25-29 同款）。</summary>
    public static string FilePath => Path.Combine(Obvitia.Session.UserFolders.RoamingObvitia, "layout.json");

    /// <summary>
    /// For example, FontStep 7 becomes 4 and -5 becomes -2. Opacity 0.1 becomes 0.30 and 1.5
    /// becomes 1.0.
    /// </summary>
    public void Clamp()
    {
        FontStep = Math.Clamp(FontStep, MinFontStep, MaxFontStep);
        // Math.Clamp passes NaN through, so NaN and infinities are replaced with fully opaque.
        Opacity = double.IsFinite(Opacity) ? Math.Clamp(Opacity, MinOpacity, 1.0) : 1.0;
    }

    public static LayoutSettings Load()
    {
        try
        {
            var path = FilePath;
            if (File.Exists(path))
            {
                // Missing keys keep their initializers (PromptFirst true, Opacity 1.0). A file
                // holding JSON null deserializes to null.
                var loaded = JsonSerializer.Deserialize<LayoutSettings>(File.ReadAllText(path, Encoding.UTF8));
                if (loaded is not null)
                {
                    loaded.Clamp();
                    return loaded;
                }
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // 读坏了就用默认值——layout.json 不进服务端 schema，漂移期 fail-open
        }
        // A missing file, null content, or a read or parse failure all fall back to defaults.
        return new LayoutSettings();
    }

    public void Save()
    {
        // Clamping first ensures out-of-range values are never written to disk.
        Clamp();
        var path = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written without a BOM.
        File.WriteAllText(path, JsonSerializer.Serialize(this), new UTF8Encoding(false));
    }
}
