/*
 * Describes device activation and product-sync responses. The products response nests a binding
 * snapshot and a list of cached products, both initialized so that a missing field yields an empty
 * object or list.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace beldedor.Models;

/// <summary>设备 /api/v0/device-activate 响应：设备 serial + 配对 token。</summary>
public class DeviceActivateResponse
{
    public string DeviceSerial { get; set; } = "";
    public string ClaimToken { get; set; } = "";
}

/// <summary>终端当前绑定 / 切换目标产品快照。</summary>
public class DeviceBindingInfo
{
    /// <summary>
    /// These snake_case names come from JsonPropertyName, while MainProductName has no attribute
    /// and binds by its own property name under the caller's serializer options.
    /// </summary>
    [JsonPropertyName("main_product_id")]
    public int MainProductId { get; set; }
    [JsonPropertyName("producer_tenant_id")]
    public int ProducerTenantId { get; set; }
    [JsonPropertyName("producer_name")]
    public string ProducerName { get; set; } = "";
    /// <summary>平台返回的主产品显示名；老响应不带则为空，调用方需 fallback。</summary>
    public string MainProductName { get; set; } = "";
}

/// <summary>
/// 拉取设备产品响应：设备绑定信息 + 产品列表。
/// </summary>
public class DeviceProductsResponse
{
    [JsonPropertyName("device_binding")]
    public DeviceBindingInfo DeviceBinding { get; set; } = new();
    public List<CachedProduct> Products { get; set; } = new();
}
