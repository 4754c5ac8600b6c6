/*
 * Holds one device found on the network for display; only IsOnline raises change notifications, so
 * bindings to the other properties do not refresh when those values are set later.
 */
using System.ComponentModel;

namespace beldedor.Models;

/// <summary>mDNS 发现的设备（展示用，INotifyPropertyChanged 驱动 UI）。</summary>
public class DiscoveredDevice : INotifyPropertyChanged
{
    public int    Id         { get; set; }
    public string DeviceName { get; set; } = "";
    public string IpAddress  { get; set; } = "";
    public int    Port       { get; set; } = 80;
    public string? LastSeen  { get; set; }

    private bool _isOnline;
    public bool IsOnline
    {
        get => _isOnline;
        // The equality check stops redundant events, so setting true twice in a row notifies only
        // once.
        set { if (_isOnline != value) { _isOnline = value; OnPropertyChanged(nameof(IsOnline)); } }
    }

    public string? DeviceId { get; set; }
    /// <summary>
    /// Computed on every read and never announced, so a changed name, address or port shows only
    /// when the UI reads it again.
    /// </summary>
    public string DisplayText => $"{DeviceName} ({IpAddress}:{Port})";

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
