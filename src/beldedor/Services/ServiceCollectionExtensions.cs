/*
 * Registers the terminal's services in a dependency-injection container and returns the same
 * collection so calls can be chained. Every registration is a singleton except the four view
 * models, which are transient. Plain type registrations let the container choose constructors. The
 * factory lambdas instead pass paths, options and optional services by hand. A factory runs only
 * when its service is first resolved, so it may request a service registered further down, as
 * several here do.
 */
using BeldeDor.Abstractions;
using BeldeDor.Abstractions.Keys;
using beldedor.Interfaces;
using beldedor.Options;
using beldedor.Security;
using beldedor.ViewModels;
using beldedor.WebUI;
using BeldeDor.Data.Terminal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System.Security.Cryptography;

namespace beldedor.Services
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddBeldeDorServices(this IServiceCollection services)
        {
            // The AppPaths constructor creates the data and images directories, but only once this
            // singleton is first resolved.
            services.AddSingleton<AppPaths>();
            services.AddSingleton<IClock>(SystemClock.Instance);
            services.AddSingleton<AppSession>();
            // OEM profile（首個 DPAPI secret reader：取 key_provider_mode）
            services.AddSingleton<OemProfileService>();

            services.AddSingleton<LocalLoginLimiter>();
            services.AddSingleton<DeviceAuthService>();
            // TelemetryService is registered further down; that is fine, because the lambda only
            // runs at first resolution.
            services.AddSingleton<IDeviceService>(sp =>
            {
                var oemProfile = sp.GetRequiredService<OemProfileService>();
                return new DeviceService(oemProfile, sp.GetRequiredService<DeviceAuthService>(), sp.GetRequiredService<TelemetryService>());
            });

            // The path is computed at registration from the static helper, so OV_DATA_DIR is read
            // now and AppPaths is not resolved. For example, OV_DATA_DIR set to D:\ov gives
            // D:\ov\database.db.
            var dataPath = Path.Combine(AppPaths.GetBaseDataPath(), "database.db");
            services.AddTerminalData(dataPath);
            services.AddTerminalRepositories();
            services.AddSingleton<IDatabaseService, DatabaseService>();
            services.AddSingleton<ICloudService, CloudService>();
            services.AddSingleton<IAnalysisService, AnalysisService>();
            // The thumbnail service is handed the data root, not AppPaths.ImageBasePath.
            services.AddSingleton(sp =>
            {
                var appPaths = sp.GetRequiredService<AppPaths>();
                return new ThumbnailService(appPaths.BaseDataPath);
            });
            services.AddSingleton<RecipeExecutorService>();
            services.AddSingleton(sp =>
            {
                // GetService yields null when the options are unavailable, and that null is passed
                // on. LicenseService is likewise fetched as optional.
                var opt = sp.GetService<IOptions<TerminalOptions>>();
                return new SyncService(
                    sp.GetRequiredService<ICloudService>(),
                    sp.GetRequiredService<IDatabaseService>(),
                    sp.GetRequiredService<TelemetryService>(),
                    opt,
                    sp.GetRequiredService<IDeviceService>(),
                    sp.GetRequiredService<IDeviceSerialProvider>(),
                    sp.GetService<LicenseService>());
            });
            services.AddSingleton<ImageCleanupService>();
            services.AddSingleton<AppUpdateService>();
            // firmware 升級 service（WebView2 體驗層 — apply/poll/log；ota_entry 自 GET /api/config/app_info）
            services.AddSingleton<FirmwareUpdateService>();
            // launch token（spawn 兩步 launch — Fenrevel 端發 + 本機算法端驗 + 一次性 + TTL）/ spawn 閘門（token > 開發 flag > exe+manifest+opt-out）
            services.AddSingleton<LaunchTokenService>();
            services.AddSingleton(sp =>
            {
                // Unlike the other option lookups, this factory requires TerminalOptions and
                // throws when they cannot be resolved.
                var opt = sp.GetRequiredService<IOptions<TerminalOptions>>().Value;
                // With no configured path the exe is <base>\algorithm\beldedor-algorithm.exe, and
                // the manifest is expected beside it as <base>\algorithm\algorithm.manifest.
                var algorithmExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    opt.Algorithm?.ExeRelativePath ?? "algorithm/beldedor-algorithm.exe");
                // The manifest always sits beside the exe. A configured path of tools/algo.exe
                // gives <base>\tools\algorithm.manifest.
                var manifestPath = Path.Combine(Path.GetDirectoryName(algorithmExe)!, "algorithm.manifest");
                // Only the exact string "1" enables the flag; "true" or " 1" do not.
                var devFlag = Environment.GetEnvironmentVariable("OV_DEV") == "1";
                return new AlgorithmLaunchGate(algorithmExe, manifestPath, devFlag,
                    sp.GetRequiredService<LaunchTokenService>(),
                    sp.GetRequiredService<LicenseService>(),
                    sp.GetRequiredService<BeldeDor.Abstractions.IKeyProvider>(),
                    sp.GetRequiredService<AppPaths>(),
                    sp.GetService<OemProfileService>());
            });
            services.AddSingleton(sp =>
            {
                var opt = sp.GetService<IOptions<TerminalOptions>>();
                var gate = sp.GetRequiredService<AlgorithmLaunchGate>();
                var telemetry = sp.GetRequiredService<TelemetryService>();
                // Resolving this service builds the launch gate first, and through the gate the
                // license service and key provider.
                return new AlgorithmProcessService(opt, gate, telemetry);
            });
            services.AddSingleton<MdnsDiscoveryService>();
            // Ed25519 producer 公鑰信任根（內嵌 v1 + AdministratorData 迭代區 ra2.1）；
            // LicenseService / LotGateService 共用此單例，verify 對它做 TryVerify（key_id 不匹才拒）。
            services.AddSingleton<beldedor.Security.ProducerKeyRing>();
            // 與算法端同構的「最近一次手動 AI 校準」（Fenrevel meta + last_state.json 快照），AI 頁/授權頁必生 DAT。
            services.AddSingleton<CalibrationService>();
            // This instance is shared by SyncService, the launch gate, the task runner and the
            // backend.
            services.AddSingleton<LicenseService>();
            // 遙測服務（LicenseService 的 OnFailClosed 掛鉤共用同一 QUEUE；離線時存列、上線由 SyncService 批次補送）
            services.AddSingleton<TelemetryService>();
            // key provider 注入與生產對稱（依 OEM 的 key_provider_mode 選 TPM/軟體）；Fenrevel 作為唯一
            // 擁有者建好同一份 IKeyProvider，AdminLauncher（FENREVEL_LAUNCH）共用之，削掉算法 fallback 與生產
            // 語義分叉的繞過路。生產 key 只來自 TPM 不落字串（§6.3）。
            //   mode tpm      → TpmKeyProvider（Platform Crypto Device / KSP `Microsoft Platform Crypto Provider`）
            //   mode software → SoftwareKeyProvider（碎片回退）
            services.AddSingleton<IKeyProvider>(sp =>
            {
                // This body runs once, at the first resolution of IKeyProvider, so the legacy-file
                // cleanup happens then rather than during registration.
                var paths = sp.GetRequiredService<AppPaths>();
                BestEffortDeleteLegacyDpapiKey(paths.BaseDataPath);   // 舊 DPAPI 封裝清理，失敗不擋啟動
                // A missing profile, missing Current or null mode falls back to "tpm".
                var mode = sp.GetService<OemProfileService>()?.Current?.Security.KeyProviderMode ?? "tpm";
                // The match is exact and case-sensitive. "TPM" or an empty string throws, and that
                // failure surfaces from whichever service first requests IKeyProvider. In tpm mode
                // the key name comes from the device serial read from the data directory.
                return mode switch
                {
                    "tpm" => new TpmKeyProvider(KeyName.FromSerial(ReadDeviceSerial(paths.BaseDataPath))),
                    "software" => new SoftwareKeyProvider(),
                    _ => throw new InvalidOperationException($"未知 key_provider_mode: {mode}（须 tpm/software）"),
                };
            });
            // The base path comes from the static helper, not from the AppPaths singleton, so
            // resolving this does not create the data directory.
            services.AddSingleton<IDeviceSerialProvider>(_ => new DeviceSerialProvider(AppPaths.GetBaseDataPath()));
            // /api/algorithm/trial-write 複用算法包 ECDSA 驗證邏輯。
            services.AddSingleton<AlgorithmPackageService>();
            services.AddSingleton<ActivationService>();
            // The producer key ring is requested as optional here, while FenrevelBackend requires
            // it.
            services.AddSingleton(sp =>
            {
                var db = sp.GetRequiredService<IDatabaseService>();
                // 常見金鑰建庫時注入、回退 PEM 單獨驗證（契約 §2.2）；key 名走 contract_keys.json 發行管線。
                return new LotGateService(db, sp.GetRequiredService<ICloudService>(),
                    sp.GetService<ProducerKeyRing>());
            });

            // VM + 服務。WPF Page 殼 DataContext 用 transient ViewModel。
            services.AddTransient<LoginViewModel>();
            // Transient registrations give a new view model on every resolution, so no state
            // carries over between pages.
            services.AddTransient<ChangePasswordViewModel>();
            services.AddTransient<ActivationViewModel>();
            services.AddTransient<MainViewModel>();
            // WebView2 SPA 後端（單例）
            services.AddSingleton(sp =>
            {
                var appPaths = sp.GetRequiredService<AppPaths>();
                // The runner is a singleton that FenrevelBackend also receives, so both work with
                // the same instance.
                return new FenrevelTaskRunner(
                    sp.GetRequiredService<IDatabaseService>(),
                    sp.GetRequiredService<AppSession>(),
                    sp.GetRequiredService<LicenseService>(),
                    sp.GetRequiredService<IDeviceService>(),
                    sp.GetRequiredService<RecipeExecutorService>(),
                    sp.GetRequiredService<LotGateService>(),
                    appPaths,
                    sp.GetRequiredService<IAnalysisService>(),
                    sp.GetRequiredService<CalibrationService>(),
                    sp.GetRequiredService<SyncService>()
                );
            });
            services.AddSingleton(sp =>
            {
                var appPaths = sp.GetRequiredService<AppPaths>();
                // Resolving the backend pulls in most of the graph above, including the algorithm
                // process service with its launch gate and key provider.
                return new FenrevelBackend(
                    sp.GetRequiredService<IDatabaseService>(),
                    sp.GetRequiredService<AppSession>(),
                    sp.GetRequiredService<LocalLoginLimiter>(),
                    sp.GetRequiredService<ICloudService>(),
                    sp.GetRequiredService<LicenseService>(),
                    sp.GetRequiredService<IDeviceService>(),
                    sp.GetRequiredService<AlgorithmProcessService>(),
                    sp.GetRequiredService<SyncService>(),
                    sp.GetRequiredService<ActivationService>(),
                    appPaths,
                    sp.GetRequiredService<OemProfileService>(),
                    sp.GetRequiredService<MdnsDiscoveryService>(),
                    sp.GetRequiredService<FenrevelTaskRunner>(),
                    sp.GetRequiredService<CalibrationService>(),
                    sp.GetRequiredService<ProducerKeyRing>(),
                    sp.GetRequiredService<AlgorithmPackageService>(),
                    sp.GetRequiredService<FirmwareUpdateService>()
                );
            });

            // Returning the same collection lets the caller chain further registrations.
            return services;
        }

        /// <summary>
        /// 裝置序號是「寫入時凍結」權威材料 <c>device_serial.txt</c>（DeviceSerialProvider；
        /// v3：TPMP-{md5(TPM 公鑰)}）。DeviceAuthService 只用它綁金鑰/註冊（讀即凍結）；DataSyncService
        /// 解析雙源（frozen 優先、機碼序號回退）。解析須與算法端 hash 對齊（whitelist_fingerprint /
        /// manifest_sha256 相容）。缺失/pending（OEM 序號未發行）誠實，不拚裝動態 key 名。
        /// </summary>
        private static string ReadDeviceSerial(string baseDataPath)
            => DeviceSerialProvider.Resolve(baseDataPath);

        /// <summary>啟動時刪舊 DPAPI 金鑰封裝（device_priv.bin/.pem）。服務替換場景
        /// 舊封裝離開原機留下也無法在新機 DPAPI 解密（無副作用）；清理失敗 best-effort 不擋啟動。</summary>
        private static void BestEffortDeleteLegacyDpapiKey(string baseDataPath)
        {
            // File.Delete does not throw for a missing file, so repeated starts are harmless. A
            // missing directory throws DirectoryNotFoundException, an IOException, which is
            // caught. If the first delete fails, the second is skipped. Exceptions other than the
            // two caught here propagate and fail the key-provider factory.
            try
            {
                File.Delete(Path.Combine(baseDataPath, "device_priv.bin"));
                File.Delete(Path.Combine(baseDataPath, "device_priv.pem"));
            }
            catch (IOException) { /* best-effort */ }
            catch (UnauthorizedAccessException) { /* best-effort */ }
        }
    }
}
