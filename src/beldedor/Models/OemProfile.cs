/*
 * Defines the OEM customization profile read from JSON: a root holding a format version and a
 * language, plus six nested sections for branding, network, device identity, service URLs, license
 * policy and security. Each JSON key is bound through JsonPropertyName in snake_case. Every nested
 * section starts as an instance carrying built-in defaults, so a default-created profile, or a
 * file that omits a section, still yields usable values.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace beldedor.Models;

/// <summary>
/// OEM 定制档案。由厂商实施技术工程师基于厂商 OEM 模板生成制备。
///
/// <para>数据来源：<c>{走查包}/OEM/oem-profile.json</c>。
/// 升级也仅替换 <c>data/customer/</c> 目录，与代码资产隔离。</para>
/// </summary>
public class OemProfile
{
    /// <summary>档案格式版本（实施工程师标注用，非系统版本）。</summary>
    [JsonPropertyName("profile_version")]      public string ProfileVersion    { get; set; } = "1.0";
    /// <summary>language 枚举（zh-CN / en）。</summary>
    [JsonPropertyName("language")]             public string Language          { get; set; } = "zh-CN";

    /// <summary>
    /// Because each section defaults to a new instance, an absent key keeps the defaults; an
    /// explicit null in the JSON replaces the section with null.
    /// </summary>
    [JsonPropertyName("branding")]             public OemBranding        Branding        { get; set; } = new();
    [JsonPropertyName("network_defaults")]    public OemNetworkDefaults  NetworkDefaults { get; set; } = new();
    [JsonPropertyName("device_identity")]      public OemDeviceIdentity   DeviceIdentity  { get; set; } = new();
    [JsonPropertyName("service_defaults")]    public OemServiceDefaults  ServiceDefaults { get; set; } = new();
    [JsonPropertyName("license_defaults")]    public OemLicenseDefaults  LicenseDefaults { get; set; } = new();
    [JsonPropertyName("security")]             public OemSecurity        Security        { get; set; } = new();

    /// <summary>
    /// Returns a fresh instance on each call, so callers never share one mutable profile.
    /// </summary>
    public static OemProfile CreateDefault() => new OemProfile();
}

/// <summary>UI 品牌化配置（不影响逻辑）。</summary>
public class OemBranding
{
    [JsonPropertyName("app_name")]             public string AppName           { get; set; } = "BeldeDor";
    [JsonPropertyName("app_subtitle")]         public string AppSubtitle       { get; set; } = "检测系统";
    [JsonPropertyName("company_name")]         public string CompanyName       { get; set; } = "BeldeDor";
    [JsonPropertyName("primary_color")]       public string PrimaryColor      { get; set; } = "#1890FF";
    [JsonPropertyName("primary_light_color")] public string PrimaryLightColor { get; set; } = "#E6F7FF";
    [JsonPropertyName("about_text")]           public string AboutText         { get; set; } = "© 2026 BeldeDor. All rights reserved.";

    // OEM 可选覆盖字段（为空时 UI 用默认值兜底）
    [JsonPropertyName("login_title")]          public string? LoginTitle       { get; set; }
    [JsonPropertyName("main_window_title")]   public string? MainWindowTitle { get; set; }
    [JsonPropertyName("logo_path")]            public string? LogoPath         { get; set; }
}

/// <summary>设备网络默认值。</summary>
public class OemNetworkDefaults
{
    [JsonPropertyName("default_device_ip")]    public string DefaultDeviceIp    { get; set; } = "192.168.4.100";
    [JsonPropertyName("usb_device_ip")]       public string UsbDeviceIp       { get; set; } = "192.168.5.1";
    /// <summary>
    /// The stream port defaults to one above the HTTP port, but the two are independent settings,
    /// and changing one does not move the other.
    /// </summary>
    [JsonPropertyName("default_http_port")]    public int    DefaultHttpPort    { get; set; } = 80;
    [JsonPropertyName("default_stream_port")] public int    DefaultStreamPort { get; set; } = 81;
    [JsonPropertyName("default_ap_ssid")]     public string DefaultApSsid     { get; set; } = "BeldeDor_AP";
    [JsonPropertyName("default_ap_password")] public string DefaultApPassword { get; set; } = "12345678";
    [JsonPropertyName("connection_mode")]     public string ConnectionMode    { get; set; } = "auto"; // auto/manual
}

/// <summary>设备身份与发现配置。</summary>
public class OemDeviceIdentity
{
    [JsonPropertyName("device_default_name")]      public string       DeviceDefaultName      { get; set; } = "BeldeDor";
    [JsonPropertyName("mdns_service_name")]        public string       MdnsServiceName        { get; set; } = "_beldedor._tcp.local";
    /// <summary>
    /// When the JSON supplies its own list, it replaces these two entries instead of being merged
    /// with them.
    /// </summary>
    [JsonPropertyName("device_fingerprints")]      public List<string> DeviceFingerprints    { get; set; } = ["ESP-S3-READER", "beldedor"];
    [JsonPropertyName("algorithm_exe_name")]       public string       AlgorithmExeName       { get; set; } = "beldedor-algorithm.exe";
    /// <summary>
    /// The default matches the version segment in device paths such as /api/v0/status.
    /// </summary>
    [JsonPropertyName("api_version")]              public string       ApiVersion             { get; set; } = "v0";
}

/// <summary>算法核心 / 云端服务默认 URL。</summary>
public class OemServiceDefaults
{
    /// <summary>
    /// The algorithm service defaults to a local HTTP address, while the cloud URL and the API key
    /// have no built-in value and come only from the profile.
    /// </summary>
    [JsonPropertyName("default_algorithm_url")]  public string DefaultAlgorithmUrl  { get; set; } = "http://localhost:8000";
    [JsonPropertyName("default_cloud_server_url")] public string DefaultCloudServerUrl { get; set; } = "";
    [JsonPropertyName("algorithm_api_key")]      public string AlgorithmApiKey      { get; set; } = "";
}

/// <summary>授权策略默认值。</summary>
public class OemLicenseDefaults
{
    /// <summary>
    /// Plain ints in uses, seconds and days; the default sync interval of 300 seconds is five
    /// minutes. Nothing here checks that the values are positive.
    /// </summary>
    [JsonPropertyName("offline_uses_allowed")]   public int OfflineUsesAllowed  { get; set; } = 10;
    [JsonPropertyName("sync_interval_seconds")]  public int SyncIntervalSeconds { get; set; } = 300;
    [JsonPropertyName("force_sync_after_days")]  public int ForceSyncAfterDays  { get; set; } = 10;
    [JsonPropertyName("grace_period_days")]     public int GracePeriodDays    { get; set; } = 3;
}

/// <summary>安全配置。</summary>
public class OemSecurity
{
    [JsonPropertyName("device_auth_enabled")]     public bool    DeviceAuthEnabled     { get; set; } = true;
    /// <summary>
    /// Free text with a default; this type does not restrict it to a set of known modes.
    /// </summary>
    [JsonPropertyName("key_provider_mode")]       public string  KeyProviderMode       { get; set; } = "tpm";
    /// <summary>
    /// Both key paths are optional and stay null unless the profile sets them.
    /// </summary>
    [JsonPropertyName("rsa_public_key_path")]    public string? RsaPublicKeyPath      { get; set; } // 相对路径，相对于 data/customer/
    [JsonPropertyName("producer_key_ring_path")] public string? ProducerKeyRingPath   { get; set; } // 相对路径，producer-ca 公钥 keyring
    /// <summary>
    /// Token the reader expects on its OTA upload and strip_check calls; the default is the reader's own.
    /// </summary>
    [JsonPropertyName("device_ota_token")]       public string  DeviceOtaToken        { get; set; } = "esp32ota";
}
