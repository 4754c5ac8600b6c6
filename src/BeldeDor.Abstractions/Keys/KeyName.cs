/*
 * Builds the per-device key name by prefixing the device serial.
 */
namespace BeldeDor.Abstractions.Keys;

public static class KeyName
{
    public static string FromSerial(string deviceSerial) =>
        $"OV-DeviceKey-{deviceSerial}";
}
