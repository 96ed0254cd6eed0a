/*
 * Builds the user-facing version label from assembly attributes, trying the informational version
 * first, then the file version, then a fixed fallback text.
 */
using System.Reflection;

namespace Obvitia.Windows;

/// 版本号的单一来源显示。优先 <see cref="AssemblyInformationalVersionAttribute"/>,
/// 回落到 <see cref="AssemblyFileVersionAttribute"/>。
/// 标签带 "OBVITIA " 前缀;拿不到时给一个明确说"版本号读不到"的标签。
public static class AppVersion
{
    public static string Display
    {
        get
        {
            var asm = typeof(AppVersion).Assembly;
            var informational = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;
            // "0.18.0+abc1234" 形的字符串不是面向用户的好版本号,去掉 build metadata。
            if (!string.IsNullOrWhiteSpace(informational))
                return "OBVITIA " + informational.Split('+')[0];
            var file = asm.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
            if (!string.IsNullOrWhiteSpace(file))
                return "OBVITIA " + file;
            return "OBVITIA（版本号读不到）";
        }
    }
}
