using beldedor.Models;
using beldedor.Services;

namespace beldedor.Interfaces;

/// <summary>
/// Device communication interface.
/// </summary>
public interface IDeviceService
{
    /// <summary>Raised when connection status changes.</summary>
    event Action<bool>? ConnectionChanged;

    /// <summary>
    /// Host is nullable and settable, so it can change after construction.
    /// </summary>
    string? Host { get; set; }
    bool IsConnected { get; }

    /// <summary>Raw heartbeat response body, returned verbatim without parsing.</summary>
    Task<string> GetHeartbeatJsonAsync();

    /// <summary>Origin of the device's MJPEG stream. Callers append the "/stream" path.</summary>
    string StreamUrl { get; }
    Task<DeviceStatus?> GetStatusAsync();
    /// <summary>
    /// Unlike the typed setters, this takes a raw variable name and returns the full response.
    /// </summary>
    Task<DeviceControlResponse> ControlAsync(string variable, int value);
    Task<bool> SetWhiteLightAsync(bool on);
    Task<bool> SetUvLightAsync(int brightness);
    Task<bool> SetFilterAsync(bool on);
    /// <summary>
    /// skipStripGate defaults to false, so callers opt out explicitly; the result may be null.
    /// </summary>
    Task<CaptureResult?> CaptureAsync(bool skipStripGate = false);
    Task<bool> CaptureAndSaveAsync(string filePath);

    /// <summary>Sends a serialized reader lease JSON and its signature to the device.
    /// Both are passed through as opaque text.</summary>
    Task DeliverReaderLeaseAsync(string leaseJson, string sig);

    /// <summary>Waits until a strip is inserted or the timeout passes (default 30s).</summary>
    Task<bool> WaitForStripInsertedAsync(int timeoutMs = 30000, CancellationToken ct = default);

    Task<string?> GetFirmwareVersionAsync();

    Task<string?> GetDeviceSerialAsync();

    /// <summary>
    /// Progress reports the upload percent (0-100) and speed in KB/s; progress may be null.
    /// </summary>
    Task<bool> PushFirmwareUpdateAsync(string firmwarePath, IProgress<(int percent, int speedKBps)>? progress = null, CancellationToken ct = default);
    Task<OtaStatus?> GetOtaStatusAsync();

    /// <summary>Sets the state of a light channel.</summary>
    Task<bool> CmdLightAsync(string ch, string state, int? pwm = null, int level = 0);
    Task<bool> CmdLedAsync(string color, string? mode = null);
    Task<bool> CmdLensAsync(int mode);
    Task<bool> CmdLightsOffAsync();

    /// <summary>Re-read the device's consolidated actuator state.</summary>
    Task<DeviceState?> GetDeviceStateAsync();

    /// <summary>Enables or disables the strip check; returns the count, null if unavailable.</summary>
    Task<int?> SetStripCheckAsync(bool enabled);
    /// <summary>Reads the strip check; returns the count, null if unavailable.</summary>
    Task<int?> GetStripCheckAsync();
}
