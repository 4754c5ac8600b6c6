/*
 * Maps a language tag to a CultureInfo only when it matches an entry in the UI language list, so
 * that list is both the selector's options and the accepted set; any other input yields zh-CN.
 */
using System.Globalization;

namespace beldedor.Services;

/// <summary>
/// 解析前端 LanguageChanged 消息的 IETF 标签（例如 "zh-CN"、"ja-JP"）为 <see cref="CultureInfo"/>。
/// WPF 默认按系统语言拉起界面；这里让操作员在 UI 内切换语言后显式覆盖，使前端按钮、错误信息等都按所选语言显示。
/// 拿不到或非法时退回简体中文。
/// </summary>
public static class CultureResolver
{
    /// <summary>未提供或非法的回退语言标签。</summary>
    public const string DefaultLanguage = "zh-CN";

    /// <summary>
    /// 语言 → 原生显示名（UI 语言选择器用）。
    /// 新增 UI 语言时只需在此处追加一行。
    /// </summary>
    public static readonly UiLanguage[] UiLanguages =
    [
        new("zh-CN", "简体中文"),
        new("en-US", "English"),
        new("es-ES", "Español"),
        new("pt-BR", "Português"),
        new("fr-FR", "Français"),
        new("de-DE", "Deutsch"),
        new("ar-SA", "العربية"),
        new("ja-JP", "日本語"),
    ];

    /// <summary>
    /// The check ignores case, so "EN-us" passes, and the trimmed input keeps its own casing when
    /// it is passed to CultureInfo.
    /// </summary>
    private static readonly HashSet<string> Allowed =
        new(UiLanguages.Select(l => l.Culture), StringComparer.OrdinalIgnoreCase);

    public sealed record UiLanguage(string Culture, string NativeName);

    /// <summary>把 IETF 标签解析为区域性；不在白名单内或构造失败时退回简体中文。</summary>
    public static CultureInfo Resolve(string? language)
    {
        if (!string.IsNullOrWhiteSpace(language))
        {
            var trimmed = language.Trim();
            if (Allowed.Contains(trimmed))
            {
                try
                {
                    // Only listed tags get here, and a CultureNotFoundException still falls
                    // through to the default rather than propagating.
                    return new CultureInfo(trimmed);
                }
                catch (CultureNotFoundException)
                {
                    // 退回简体中文
                }
            }
        }

        // This is reached for null, blank, unlisted or failed tags, and each call builds a new
        // instance.
        return new CultureInfo(DefaultLanguage);
    }

    /// <summary>阿拉伯语等从右向左书写。</summary>
    public static bool IsRtl(CultureInfo culture) => culture.TextInfo.IsRightToLeft;
}
