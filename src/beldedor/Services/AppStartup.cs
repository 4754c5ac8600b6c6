using System.Globalization;
using beldedor.Interfaces;
using beldedor.Resources;
using BeldeDor.Data.Terminal;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace beldedor.Services
{
    /// <summary>
    /// 啟動的非 WPF 步驟（App、示例與測試共用同一接法）：舊數據目錄遷移 → Serilog → DI → 建庫/遷移/預設
    /// admin → 語言。回傳建好的 provider。
    /// </summary>
    public static class AppStartup
    {
        public static IServiceProvider Start()
        {
            // 須在任何服務建立數據目錄之前（AppPaths 建構即建目錄）。
            AppPaths.EnsureMigrated();
            // Read after migration, so logs and the database go to the migrated location.
            var dataDir = AppPaths.GetBaseDataPath();
            Directory.CreateDirectory(dataDir); // 新機首啟：數據目錄須在開庫前存在

            // Daily rolling makes Serilog insert the date before ".log" in the file name.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(Path.Combine(dataDir, "logs", "beldedor-.log"), rollingInterval: RollingInterval.Day)
                .CreateLogger();

            var services = new ServiceCollection();
            services.AddOptions();
            services.AddBeldeDorServices();
            var provider = services.BuildServiceProvider();

            // Resolved in a scope so the scoped services the initializer uses are disposed once
            // the database is ready.
            using (var scope = provider.CreateScope())
                scope.ServiceProvider.GetRequiredService<TerminalDataInitializer>()
                    .InitializeAsync(Path.Combine(dataDir, "database.db")).GetAwaiter().GetResult();

            var db = provider.GetRequiredService<IDatabaseService>();
            var oem = provider.GetRequiredService<OemProfileService>();
            // The database must be initialized first. A stored language overrides the OEM default.
            var culture = CultureResolver.Resolve(db.GetConfig("language") ?? oem.Language);
            CultureState.Set(culture);
            // The defaults cover threads created later. The two lines below cover this thread,
            // which already exists.
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            return provider;
        }
    }
}
