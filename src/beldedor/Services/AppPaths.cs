using beldedor.Interfaces;

namespace beldedor.Services
{
    /// <summary>
    /// Constructing this creates the data folder, so resolve it only after EnsureMigrated has run.
    /// Otherwise migration finds the target already present and copies nothing.
    /// </summary>
    public class AppPaths
    {
        public string BaseDataPath { get; }
        public string ImageBasePath { get; }

        /// <summary>數據目錄：env OV_DATA_DIR 優先，否則 %LocalAppData%\BeldeDor\app_data。</summary>
        public static string GetBaseDataPath()
        {
            // A blank or whitespace-only OV_DATA_DIR counts as unset. A set value is trimmed, so "
            // D:\ov " becomes "D:\ov".
            var envDir = Environment.GetEnvironmentVariable("OV_DATA_DIR");
            if (!string.IsNullOrWhiteSpace(envDir))
                return envDir.Trim();
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BeldeDor", "app_data");
        }

        /// <summary>v1.0.32 前數據在安裝目錄（app_data 與 EXE 同層）。新路徑若尚無資料而舊路徑
        /// 有，就把舊目錄複製到新目錄（不刪舊檔——EXE 原位換新時舊 app_data 仍在、不丟
        /// DB/金鑰）。冪等（目標已存在即略）、best-effort（任何失敗嚥下）。</summary>
        public static void EnsureMigrated()
        {
            try
            {
                var legacy = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app_data");
                MigrateDirectory(legacy, GetBaseDataPath());
            }
            catch (Exception) { /* best-effort：不擋啟動 */ }
        }

        internal static void MigrateDirectory(string legacyPath, string targetPath)
        {
            if (!Directory.Exists(legacyPath)) return;      // 無舊資料
            // The target existing is taken to mean migration is done, so a copy that fails midway
            // removes the partial target and the next start copies again.
            if (Directory.Exists(targetPath)) return;       // 已遷過（冪等）
            try
            {
                CopyRecursive(new DirectoryInfo(legacyPath),
                              new DirectoryInfo(targetPath));
            }
            catch
            {
                if (Directory.Exists(targetPath)) Directory.Delete(targetPath, recursive: true);
                throw;
            }
        }

        private static void CopyRecursive(DirectoryInfo src, DirectoryInfo dst)
        {
            dst.Create();
            foreach (var f in src.GetFiles())
                f.CopyTo(Path.Combine(dst.FullName, f.Name), overwrite: false);
            foreach (var d in src.GetDirectories())
                CopyRecursive(d, new DirectoryInfo(Path.Combine(dst.FullName, d.Name)));
        }

        public AppPaths()
        {
            BaseDataPath = GetBaseDataPath();
            Directory.CreateDirectory(BaseDataPath);
            ImageBasePath = Path.Combine(BaseDataPath, "images");
            Directory.CreateDirectory(ImageBasePath);
        }

        /// <summary>
        /// post-login 可寫影像區：OEM 自訂 image_dir 優先（factory_settings，硬斷網零相依），
        /// 否則 app 數據目錄。建不起時 fallback 數據目錄。
        /// </summary>
        public static string EffectiveImageBase(IDatabaseService? db, string defaultBase)
        {
            try
            {
                var custom = db?.GetConfig("image_dir");
                if (!string.IsNullOrWhiteSpace(custom))
                {
                    // If the custom folder cannot be created, the exception goes to the catch and
                    // the default base is returned.
                    Directory.CreateDirectory(custom);
                    return custom;
                }
            }
            catch { /* 空庫期 GetConfig 不可用 — fallback 數據目錄 */ }
            return defaultBase;
        }
    }
}
