namespace beldedor.Services;

/// <summary>Outcome of comparing the device's running firmware with the latest published release.</summary>
public enum FirmwareCheckStatus { UpToDate, HasUpdate, NoRelease, Failed }
