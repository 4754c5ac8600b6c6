namespace beldedor.Models;

/// <summary>Cloud app update check response.</summary>
public record AppVersionInfo(
    string Version,
    string DownloadUrl,
    string ReleaseNotes,
    string PublishedAt);
