/*
 * Exposes the terminal's device serial as a single read-only string.
 */
namespace beldedor.Interfaces;

/// <summary>终端设备序号（device_serial.txt，写入时凍結）。</summary>
public interface IDeviceSerialProvider
{
    string Serial { get; }
}
