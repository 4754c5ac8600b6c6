namespace BeldeDor.Data.Terminal.Entities;

/// <summary>A reader seen on the network, keyed by IP address and port.</summary>
public class Device
{
    public int Id { get; set; }
    public string? DeviceName { get; set; }
    public string? IpAddress { get; set; }
    public int Port { get; set; }
    public string? LastSeen { get; set; }
}
