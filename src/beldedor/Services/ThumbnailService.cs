/*
 * Creates and locates JPEG thumbnails in a thumbnails folder under a base path. Each thumbnail
 * path mirrors the part of the original path after an images directory. EnsureThumbnail reuses an
 * existing file, otherwise it generates one scaled to fit the configured box.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace beldedor.Services
{
    /// <summary>
    /// 图片缩略图本地生成服务。
    /// 缩略图路径保持与原图 images/ 之后一致的相对结构（images/YYYY-MM-DD/test_xxx.jpg），
    /// 按需生成。
    /// </summary>
    public class ThumbnailService
    {
        private readonly string _thumbnailBasePath;

        public int ThumbnailWidth { get; set; } = 200;
        public int ThumbnailHeight { get; set; } = 150;

        public ThumbnailService(string basePath)
        {
            _thumbnailBasePath = Path.Combine(basePath, "thumbnails");
            Directory.CreateDirectory(_thumbnailBasePath);
        }

        /// <summary>
        /// 缩略图本地路径，与原图 images/ 之后的相对路径对齐，形如
        /// basePath/thumbnails/2026-04-25/test_xxx.jpg
        /// </summary>
        public string GetThumbnailPath(string originalPath)
        {
            // Separators are normalized so the marker matches on any platform; the first
            // ".../images/day1/a.jpg" match yields thumbnails/day1/a.jpg, and a path without
            // /images/ keeps only its file name.
            var normalized = originalPath.Replace(Path.DirectorySeparatorChar, '/');
            const string marker = "/images/";
            var idx = normalized.IndexOf(marker, StringComparison.Ordinal);
            var relative = idx < 0
                ? Path.GetFileName(originalPath)
                : normalized.Substring(idx + marker.Length);
            return Path.Combine(_thumbnailBasePath, relative);
        }

        /// <summary>
        /// 原图不存在或生成失败时返回 null；缩略图已存在时直接返回其路径，否则生成并返回本地缩略图路径。
        /// </summary>
        public string? EnsureThumbnail(string originalPath)
        {
            if (!File.Exists(originalPath)) return null;

            var thumbPath = GetThumbnailPath(originalPath);
            // An existing thumbnail is returned as is, even if the original or the size settings
            // have changed since.
            if (File.Exists(thumbPath)) return thumbPath;

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(thumbPath)!);
                GenerateThumbnail(originalPath, thumbPath);
                return thumbPath;
            }
            catch
            {
                // A failure in directory creation, decoding or saving returns null, the same as a
                // missing original.
                return null;
            }
        }

        private void GenerateThumbnail(string sourcePath, string destPath)
        {
            using var image = Image.FromFile(sourcePath);

            double ratioX = (double)ThumbnailWidth / image.Width;
            double ratioY = (double)ThumbnailHeight / image.Height;
            // The smaller ratio keeps the aspect and fits the box: 1000×500 into 200×150 gives
            // ratios 0.2 and 0.3, so 200×100.
            double ratio = Math.Min(ratioX, ratioY);

            var newWidth = (int)(image.Width * ratio);
            var newHeight = (int)(image.Height * ratio);

            using var thumb = image.GetThumbnailImage(newWidth, newHeight, null!, IntPtr.Zero);
            // Always saved as JPEG, whatever the source format or the destination extension.
            thumb.Save(destPath, ImageFormat.Jpeg);
        }
    }
}
