/*
 * Resolves the application's semantic version once, from the entry assembly's informational
 * version. It exposes the result through Current, which a test override takes precedence over when
 * set.
 */
using System.Reflection;
using BeldeDor.Abstractions.Versioning;

namespace beldedor.Services;

/// <summary>
/// 应用 SemVer（git tag）单一真相：CI 经 InformationalVersion 注入（如 1.26.0、1.27.0-rc.1）。
/// 解析失败（开发构建无 tag）退回 "dev"。
/// </summary>
public static class AppVersion
{
    /// <summary>
    /// Resolve runs once, in the static initializer. After that, Current can only change through
    /// the test override.
    /// </summary>
    private static readonly string _value = Resolve();

    /// <summary>当前版本字符串；测试可经 <see cref="__SetForTesting"/> 覆盖（集成测版本分发）。</summary>
    public static string Current => _testOverride ?? _value;

    private static string? _testOverride;

    internal static void __SetForTesting(string? v) => _testOverride = v;

    private static string Resolve()
    {
        try
        {
            var info = Assembly.GetEntryAssembly()?
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // A blank or unparseable value falls through to "dev". A parsed value is returned in
            // SemanticVersion's own string form.
            if (!string.IsNullOrWhiteSpace(info) && SemanticVersion.TryParse(info, out var v))
            {
                return v.ToString();
            }
        }
        catch
        {
            // 解析/反射异常一律退回 dev
        }
        return "dev";
    }
}
