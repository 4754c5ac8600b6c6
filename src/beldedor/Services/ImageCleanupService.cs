/*
 * Deletes local image files the database selects as expired, first making sure a thumbnail exists
 * for images with a cloud URL. Cleanup overrides MaxLocalRecords and MaxLocalDays from stored
 * config when they parse as integers, passes both to GetExpiredImages, deletes each file still on
 * disk while summing its size, and reports through LogMessage; any exception ends the run and is
 * reported the same way.
 */
using beldedor.Interfaces;
using beldedor.Models;

namespace beldedor.Services;

public class ImageCleanupService
{
    private readonly IDatabaseService _db;
    private readonly ThumbnailService _thumbnail;
    public int MaxLocalRecords { get; set; } = 100;
    public int MaxLocalDays { get; set; } = 90;

    public event Action<string>? LogMessage;

    public ImageCleanupService(IDatabaseService db, ThumbnailService thumbnail)
    {
        _db = db;
        _thumbnail = thumbnail;
    }

    public void Cleanup()
    {
        try
        {
            var config = _db.GetConfig("cleanup_max_records");
            if (config != null && int.TryParse(config, out var maxRec)) MaxLocalRecords = maxRec;
            var configDays = _db.GetConfig("cleanup_max_days");
            if (configDays != null && int.TryParse(configDays, out var maxDays)) MaxLocalDays = maxDays;
            var expiredImages = _db.GetExpiredImages(MaxLocalRecords, MaxLocalDays);
            long freedBytes = 0L;
            foreach (var imgInfo in expiredImages)
            {
                if (!string.IsNullOrEmpty(imgInfo.CloudUrl))
                    _thumbnail.EnsureThumbnail(imgInfo.FilePath);
                if (File.Exists(imgInfo.FilePath))
                {
                    freedBytes += new FileInfo(imgInfo.FilePath).Length;
                    File.Delete(imgInfo.FilePath);
                }
            }
            // Freed size is in whole megabytes, so 3,500,000 bytes report as 3; the count includes
            // records whose file was already gone.
            if (expiredImages.Count > 0)
                LogMessage?.Invoke(string.Format(beldedor.Resources.ExecutionLog.Cleanup_Done, expiredImages.Count, freedBytes / 1024 / 1024));
        }
        catch (Exception ex) { LogMessage?.Invoke(string.Format(beldedor.Resources.ExecutionLog.Cleanup_Failed, ex.Message)); }
    }

}
