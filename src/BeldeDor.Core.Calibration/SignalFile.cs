/*
 * Defines the .ovsig signal exchange file: a format tag and version, optional rig details, a
 * product key, an optional algorithm hint, and samples that each carry a list of signal values.
 * All JSON goes through SignalFileHasher's shared options. The content hash is SHA-256 over the
 * compact serialization with ContentHash removed, so it is recomputed from the object rather than
 * the file text, and indented saving does not change it. FromJson does no checking, so
 * ValidateOrThrow and VerifyHash are separate steps. A writer must set ContentHash from
 * ComputeHash before saving for VerifyHash to pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BeldeDor.Core.Calibration;

// ─────────────────────────────────────────────────────────────
// 信号文件（.ovsig）：跨产品信号交换格式
// 一个文件 = 一台设备实测的若干槽位信号值
// 原始信号 + 完整性哈希（非签名）
// 与 OvcalFile（曲线产物）配套：信号文件进 → 拟合发布 .ovcal 出
// ─────────────────────────────────────────────────────────────
public class SignalFile
{
    public const string FormatIdentifier = "beldedor-signal";
    public const int CurrentFormatVersion = 1;

    [JsonPropertyName("format")]
    public string Format { get; set; } = FormatIdentifier;

    [JsonPropertyName("formatVersion")]
    public int FormatVersion { get; set; } = CurrentFormatVersion;

    [JsonPropertyName("exportedAt")]
    public string ExportedAt { get; set; } = "";

    [JsonPropertyName("rig")]
    public SignalFileRig? Rig { get; set; }

    [JsonPropertyName("productKey")]
    public string ProductKey { get; set; } = "";

    /// <summary>可选建议算法 id（"" = 不指定）</summary>
    [JsonPropertyName("algorithmHint")]
    public string AlgorithmHint { get; set; } = "";

    [JsonPropertyName("samples")]
    public List<SignalSample> Samples { get; set; } = new();

    /// <summary>SHA-256 of canonical JSON，存为 "sha256:&lt;base64&gt;"。null 表示无哈希。</summary>
    [JsonPropertyName("contentHash")]
    public string? ContentHash { get; set; }

    /// <summary>解析后校验 format/版本/样本非空；校验失败抛 InvalidDataException。</summary>
    public void ValidateOrThrow()
    {
        if (Format != FormatIdentifier)
            throw new InvalidDataException("非信号文件（format 不是 beldedor-signal）");
        // Only the exact current version is accepted, whether the file's version is older or
        // newer.
        if (FormatVersion != CurrentFormatVersion)
            throw new InvalidDataException($"版本不兼容（仅支持 {CurrentFormatVersion}，文件为 {FormatVersion}）");
        // Only the sample list is checked; samples with empty signal lists pass.
        if (Samples is null || Samples.Count == 0)
            throw new InvalidDataException("无样本（samples 为空）");
    }

    /// <summary>序列化为 indented JSON（落盘用）。</summary>
    public string ToJson() => JsonSerializer.Serialize(this, SignalFileHasher.PrettyOptions);

    /// <summary>
    /// Uses the same options as hashing, so with ContentHash null the output matches the hashed
    /// bytes.
    /// </summary>
    public string ToJsonCompact() => JsonSerializer.Serialize(this, SignalFileHasher.CompactOptions);

    /// <summary>
    /// Property names must match exactly because these options are case-sensitive; no validation
    /// happens here.
    /// </summary>
    public static SignalFile FromJson(string json)
        => JsonSerializer.Deserialize<SignalFile>(json, SignalFileHasher.CompactOptions)
            ?? throw new InvalidDataException("Invalid .ovsig file: not a SignalFile JSON");
}

public class SignalFileRig
{
    /// <summary>设备标识。</summary>
    [JsonPropertyName("rigId")]
    public string RigId { get; set; } = "";

    /// <summary>导出工具版本</summary>
    [JsonPropertyName("toolVersion")]
    public string ToolVersion { get; set; } = "";
}

public class SignalSample
{
    [JsonPropertyName("slotId")]
    public string SlotId { get; set; } = "";

    [JsonPropertyName("slotLabel")]
    public string SlotLabel { get; set; } = "";

    /// <summary>仅作记录：信号文件本身不带浓度。</summary>
    [JsonPropertyName("unit")]
    public string Unit { get; set; } = "ng/mL";

    [JsonPropertyName("signals")]
    public List<double> Signals { get; set; } = new();
}

/// <summary>完整性哈希计算（contentHash 自引用规避）。</summary>
public static class SignalFileHasher
{
    // 序列化选项必须全局一致（决定字节流）
    internal static readonly JsonSerializerOptions CompactOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };
    internal static readonly JsonSerializerOptions PrettyOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };

    /// <summary>在不破坏调用方 file.ContentHash 的前提下计算。返回 "sha256:&lt;base64&gt;"。</summary>
    public static string ComputeHash(SignalFile file)
    {
        // Setting the field to null makes WhenWritingNull drop the property, so the hash never
        // covers itself.
        var saved = file.ContentHash;
        file.ContentHash = null;
        try
        {
            // Changing this class's properties or these options changes the bytes, and so the
            // hash, of every existing file.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(file, CompactOptions);
            using var sha = SHA256.Create();
            var digest = sha.ComputeHash(bytes);
            // The 32 digest bytes encode as 44 base64 characters after the prefix.
            return "sha256:" + Convert.ToBase64String(digest);
        }
        finally
        {
            // The hash is restored even if serialization throws.
            file.ContentHash = saved;
        }
    }

    /// <summary>重算并比对 contentHash。哈希为空返回 false。</summary>
    public static bool VerifyHash(SignalFile file)
    {
        // A missing hash reports false, the same as a mismatch.
        if (string.IsNullOrEmpty(file.ContentHash)) return false;
        return ComputeHash(file) == file.ContentHash;
    }
}
