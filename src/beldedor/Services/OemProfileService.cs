/*
 * Loads the branding profile once, in the constructor, from the first of two files under the
 * application directory that deserializes to a non-null object; otherwise it uses
 * OemProfile.CreateDefault. The result is kept for the service's lifetime, exposed through Current
 * and Language, and IsCustomProfile records whether a file supplied it.
 */
namespace beldedor.Services;

using System;
using System.IO;
using System.Text.Json;
using beldedor.Models;
using Serilog;

/// <summary>
/// OEM 品牌定制服务。启动时从配置文件加载 OEM 配色、品牌信息，
/// 使每个 OEM 客户拥有完全独立的品牌标识。
///
/// 配置文件查找路径（优先级从高到低）：
/// 1. {AppDir}/oem_profile.json
/// 2. {AppDir}/config/oem_profile.json
/// 3. 内置默认配置
/// </summary>
public class OemProfileService
{
    private OemProfile _profile;
    private readonly ILogger _log = Log.ForContext<OemProfileService>();

    /// <summary>当前 OEM 配置。</summary>
    public OemProfile Current => _profile;

    /// <summary>应用语言（便捷访问）。</summary>
    public string Language => _profile.Language;

    /// <summary>是否使用了自定义 OEM 配置文件（非内置默认）。</summary>
    public bool IsCustomProfile { get; private set; }

    /// <summary>
    /// Reads files during construction, so later edits take effect only in a new instance.
    /// </summary>
    public OemProfileService()
    {
        _profile = LoadProfile();
    }

    private OemProfile LoadProfile()
    {
        string baseDir = AppContext.BaseDirectory;

        // 查找路径优先级
        string[] candidates = new[]
        {
            Path.Combine(baseDir, "oem_profile.json"),
            Path.Combine(baseDir, "config", "oem_profile.json"),
        };

        foreach (var path in candidates)
        {
            if (File.Exists(path))
            {
                _log.Information("发现 OEM 配置文件: {Path}", path);
                try
                {
                    var json = File.ReadAllText(path);
                    // Property names match in any case, and comments and trailing commas are
                    // accepted. A file that fails to read or parse is logged and the next
                    // candidate is tried; a file holding just null also moves on, without a log
                    // entry.
                    var profile = JsonSerializer.Deserialize<OemProfile>(json, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true,
                        ReadCommentHandling = JsonCommentHandling.Skip,
                        AllowTrailingCommas = true
                    });

                    if (profile != null)
                    {
                        _log.Information("OEM 配置加载成功: {AppName} ({Company})",
                            profile.Branding.AppName, profile.Branding.CompanyName);
                        IsCustomProfile = true;
                        return profile;
                    }
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "OEM 配置文件解析失败: {Path}，使用默认值", path);
                }
            }
        }

        _log.Information("未找到 OEM 配置文件，使用默认配置");
        return OemProfile.CreateDefault();
    }
}
