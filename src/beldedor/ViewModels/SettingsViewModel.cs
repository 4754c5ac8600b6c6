/*
 * Backs the settings page by loading device host, image path, cloud URL, saved credentials,
 * cleanup limits, algorithm endpoint and activation state from the injected services and the
 * config store, then exposing them as bindable properties. Relay commands push edited values back
 * to the services and the store, log in to the cloud, probe the algorithm endpoint, and run app
 * and firmware update checks, reporting through status strings and FenrevelDialog. The strip-check
 * toggle saves itself under strip_check_pref on each user change, and a guard flag stops a reload
 * from writing the loaded value back. Cloud site-tag lookups may overlap, so a sequence counter
 * keeps only the newest answer. Events from the algorithm process and firmware update services are
 * passed through the WPF dispatcher before they touch properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using beldedor.Interfaces;
using beldedor.Models;
using beldedor.Resources;
using beldedor.Services;
using beldedor.Views;
using System;
using System.Threading.Tasks;

namespace beldedor.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    private readonly IDeviceService _device;
    private readonly IDatabaseService _database;
    private readonly ICloudService _cloud;
    private readonly IAnalysisService _analysis;
    private readonly AppUpdateService _appUpdate;
    private readonly FirmwareUpdateService _firmwareUpdate;
    private readonly AlgorithmProcessService _algorithmProcess;
    private readonly AlgorithmPackageService _algorithmPackage;

    // 条纹审查开关切换时的抑制位
    // —— 加载时(ReloadStripCheckPref)把值灌进来不落库.
    private bool _syncingStripCheck;

    private readonly ActivationService _activation;

    [ObservableProperty]
    private string _deviceHost = "192.168.42.1";

    [ObservableProperty]
    private string _imageSavePath = "";

    // 条纹审查开关(0.8+)。null = 未知。
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StripCheckOff), nameof(StripCheckWarnVisible))]
    private bool? _stripCheckEnabled = false;

    // 状态行文本(显示对应"条纹审查：开/关")
    [ObservableProperty]
    private string _stripCheckStatus = Resources.Views.MainWindow_StripCheckOff;

    // 固件 0.8+ 支持条纹贴合校验。true = 未知/不限(版本解析不出也视为支持).
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StripCheckWarnVisible))]
    private bool _stripCheckSupported = true;

    [ObservableProperty]
    private string _cloudServerUrl = "";

    [ObservableProperty]
    private string _cloudStatus = Resources.Common.Status_NotConnected;

    // 云端站点标签;查不到则提示连不上/未命名
    [ObservableProperty]
    private string _cloudSiteTag = Resources.Common.Settings_CloudSiteChecking;
    /// <summary>
    /// Each RefreshCloudSiteTagAsync call increments this counter, and a lookup writes CloudSiteTag
    /// only if the counter still holds the value it took when it started.
    /// </summary>
    private int _siteTagSeq;

    [ObservableProperty]
    private string _cloudUsername = "";

    [ObservableProperty]
    private string _cloudPassword = "";

    [ObservableProperty]
    private string _maxLocalRecords = "100";

    [ObservableProperty]
    private string _maxLocalDays = "90";

    [ObservableProperty]
    private string _appVersion = "";

    [ObservableProperty]
    private string _deviceFirmwareVersion = Resources.Common.Status_NotConnected;

    [ObservableProperty]
    private string _appUpdateStatus = "";

    [ObservableProperty]
    private string _firmwareUpdateStatus = "";

    [ObservableProperty]
    private int _firmwareUpdateProgress;

    [ObservableProperty]
    private bool _isUpdatingFirmware;

    [ObservableProperty]
    private string _algorithmApiUrl = "";

    [ObservableProperty]
    private string _algorithmStatus = Resources.Common.Status_NotConfigured;

    [ObservableProperty]
    private string _activationStatus = "";

    public SettingsViewModel(
        IDeviceService device,
        IDatabaseService database,
        ICloudService cloud,
        IAnalysisService analysis,
        AppUpdateService appUpdate,
        FirmwareUpdateService firmwareUpdate,
        AlgorithmProcessService algorithmProcess,
        AlgorithmPackageService algorithmPackage,
        ActivationService activation,
        AppPaths paths)
    {
        _device = device;
        _database = database;
        _cloud = cloud;
        _analysis = analysis;
        _appUpdate = appUpdate;
        _firmwareUpdate = firmwareUpdate;
        _algorithmProcess = algorithmProcess;
        _algorithmPackage = algorithmPackage;
        _activation = activation;

        ImageSavePath = paths.ImageBasePath;
        // The field default is kept when the device service reports no host, so an empty or
        // whitespace host never blanks the box.
        if (!string.IsNullOrWhiteSpace(_device.Host))
        {
            DeviceHost = _device.Host;
        }
        CloudServerUrl = _cloud.ServerUrl;
        // 云端登录账号(记住账号密码)
        CloudUsername = _database.GetConfig("cloud_username") ?? "";
        // Missing keys fall back to empty strings here, and the cleanup limits below fall back to
        // 100 records and 90 days, matching the field defaults.
        CloudPassword = _database.GetConfig("cloud_password") ?? "";
        UpdateActivationStatus();
        MaxLocalRecords = _database.GetConfig("cleanup_max_records") ?? "100";
        MaxLocalDays = _database.GetConfig("cleanup_max_days") ?? "90";

        AppVersion = _appUpdate.BuildFingerprint;

        // 算法服务配置 UI
        AlgorithmApiUrl = _analysis.ApiUrl;
        // The initial algorithm status depends only on whether the executable was found, and
        // StatusChanged later overwrites it with connected or not started.
        AlgorithmStatus = _algorithmProcess.ExeFound ? Resources.Common.Status_Starting : Resources.Common.Status_NotInstalled;
        // This handler stays subscribed for the view model's lifetime and runs through
        // Dispatcher.Invoke, so the bound property changes on the UI thread. A non-empty reason is
        // appended in full-width parentheses after the not-started text.
        _algorithmProcess.StatusChanged += (running, reason) =>
            System.Windows.Application.Current.Dispatcher.Invoke(() => AlgorithmStatus = running
                ? Resources.Common.Status_Connected
                : Resources.Common.Status_NotStarted + (string.IsNullOrEmpty(reason) ? "" : "（" + reason + "）"));

        UpdateCloudStatus();
        // The lookup is started without awaiting, and the tag keeps the checking text until it
        // returns.
        RefreshCloudSiteTagAsync();

        // 条纹审查开关加载时读一次当前偏好.
        ReloadStripCheckPref();
    }

    // 条纹审查开关(0.8+)。
    public bool StripCheckOff => StripCheckEnabled == false;
    /// <summary>
    /// The warning shows only when the toggle is explicitly false and the firmware counts as
    /// supporting strip checks, so a null toggle hides it.
    /// </summary>
    public bool StripCheckWarnVisible => StripCheckOff && StripCheckSupported;

    /// 加载最新偏好 → StripCheckEnabled + StripCheckStatus.
    public void ReloadStripCheckPref()
    {
        // The flag is raised before StripCheckEnabled is assigned, so OnStripCheckEnabledChanged
        // skips saving. It is cleared in finally even if reading the config throws.
        _syncingStripCheck = true;
        try
        {
            // Only the stored string "1" means on. A missing key or any other value loads as
            // false, so a reload never produces null.
            StripCheckEnabled = _database.GetConfig("strip_check_pref") == "1";
            StripCheckStatus = StripCheckEnabled == true
                ? Resources.Views.MainWindow_StripCheckOn
                : Resources.Views.MainWindow_StripCheckOff;
        }
        finally
        {
            _syncingStripCheck = false;
        }
    }

    partial void OnStripCheckEnabledChanged(bool? value)
    {
        // Writes are skipped during a reload and for null, the unknown state, which has no stored
        // form. True saves "1" and false saves "0".
        if (_syncingStripCheck || !value.HasValue) return;
        _database.SetConfig("strip_check_pref", value.Value ? "1" : "0");
        StripCheckStatus = value.Value
            ? Resources.Views.MainWindow_StripCheckOn
            : Resources.Views.MainWindow_StripCheckOff;
    }

    private async Task RefreshCloudSiteTagAsync()
    {
        // 查询可重叠（地址变更后重探）：只有最后一次查询写入标签
        var seq = ++_siteTagSeq;
        var tag = await _cloud.GetSiteTagAsync();
        // For example, a call that took seq 1 and returns after a second call has raised the
        // counter to 2 is discarded, so the second call's answer stands.
        if (seq != _siteTagSeq) return;
        // A null tag is shown as unreachable and an empty one as unnamed. Any other value is
        // formatted into the tag text.
        CloudSiteTag = tag == null
            ? Resources.Common.Settings_CloudSiteUnreachable
            : (tag.Length == 0 ? Resources.Common.Settings_CloudSiteUnnamed
                               : string.Format(Resources.Common.Settings_CloudSiteTag, tag));
    }

    public void UpdateDeviceFirmwareVersion(string version)
    {
        // Examples for the check below: "0.7.5" parses and is below 0.8, so it is unsupported;
        // "0.8" and "1.2" are supported; a single number like "1" or a non-numeric build fails
        // Version.TryParse and counts as supported.
        DeviceFirmwareVersion = version;
        // 向后兼容：固件 0.8（不含）之前的旧固件没有条纹贴合校验。
        // 解析失败(未知 build) → 不限(视为支持).
        StripCheckSupported = !Version.TryParse(version, out var v) || v >= new Version(0, 8);
    }

    [RelayCommand]
    private void ApplySettings()
    {
        // The cleanup limits further down are stored as the text typed and are not parsed here.
        _device.Host = DeviceHost;
        _cloud.ServerUrl = CloudServerUrl;
        _analysis.ApiUrl = AlgorithmApiUrl;
        _database.SetConfig("cleanup_max_records", MaxLocalRecords);
        _database.SetConfig("cleanup_max_days", MaxLocalDays);
        SaveCloudCredentials();
        RefreshCloudSiteTagAsync(); // 地址变了 → 重算站点标签
        FenrevelDialog.Show(Resources.Messages.Settings_Saved, Resources.Messages.Caption_Info, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    /// 把云端登录账号/密码记住。
    private void SaveCloudCredentials()
    {
        // The username is trimmed before saving and the password is saved as typed. Null values
        // are stored as empty strings.
        _database.SetConfig("cloud_username", CloudUsername?.Trim() ?? "");
        _database.SetConfig("cloud_password", CloudPassword ?? "");
    }

    [RelayCommand]
    private async Task CloudLoginAsync()
    {
        // A blank URL stops the login before anything is saved or sent.
        if (string.IsNullOrWhiteSpace(CloudServerUrl))
        {
            FenrevelDialog.Show(Resources.Messages.Cloud_ServerRequired, Resources.Messages.Caption_Info, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // The URL and credentials are applied and saved before logging in, so they stay remembered
        // even if the login fails.
        _cloud.ServerUrl = CloudServerUrl;
        SaveCloudCredentials();
        RefreshCloudSiteTagAsync(); // 地址/账号变了 → 重探站点标签
        CloudStatus = Resources.Common.Status_LogginIn;

        // The login uses the bound values as typed, not the trimmed username that was saved.
        var result = await _cloud.LoginAsync(CloudUsername, CloudPassword);
        CloudStatus = result.IsSuccess ? Resources.Common.Status_Connected : Resources.Common.Status_ConnectFailed;

        // 设备激活联动：登录成功后重试激活注册与算法包注册
        if (result.IsSuccess)
        {
            // Each follow-up runs in its own try, so a failing activation retry does not stop
            // package registration. The activation text refreshes only if the retry completes.
            try { await _activation.RetryRegisterAsync(); UpdateActivationStatus(); } catch { }
            try { await _algorithmPackage.RegisterAsync(); } catch { }
        }
    }

    internal void UpdateActivationStatus()
    {
        ActivationStatus = _activation.IsActivated
            ? string.Format(Resources.Views.Activation_StatusActivated, _activation.CurrentSerial)
            : Resources.Views.Activation_StatusNone;
    }

    [RelayCommand]
    private void OpenActivation()
    {
        var vm = App.Services.GetRequiredService<ActivationViewModel>();
        if (vm == null) return;
        // ShowDialog blocks until the window closes, so the status refresh below sees any
        // activation made in it.
        new ActivationWindow(vm).ShowDialog();
        // 激活弹窗关闭后刷新设置页状态
        UpdateActivationStatus();
    }

    [RelayCommand]
    private async Task TestAlgorithmAsync()
    {
        // 保存后立刻探测
        _analysis.ApiUrl = AlgorithmApiUrl;
        // The endpoint was applied to the analysis service just above, so this test checks the URL
        // in the box even if Apply was not pressed.
        AlgorithmStatus = Resources.Common.Status_Testing;
        var ok = await _analysis.CheckHealthAsync();
        AlgorithmStatus = ok ? Resources.Common.Status_Connected : Resources.Common.Status_ConnectFailed;
    }

    [RelayCommand]
    private async Task CheckAppUpdateAsync()
    {
        AppUpdateStatus = Resources.Common.AppUpdate_Checking;
        var hasUpdate = await _appUpdate.CheckUpdateAsync();
        if (hasUpdate)
        {
            // 更新窗口的显示由 AppUpdateWindow 静态方法负责
            var confirmed = AppUpdateWindow.ShowUpdate(_appUpdate.LatestVersion, _appUpdate.Changelog, System.Windows.Application.Current?.MainWindow);
            if (confirmed)
            {
                // The window's return value decides between opening the update and only announcing
                // the newer version.
                _appUpdate.StartUpdate();
                AppUpdateStatus = Resources.Common.AppUpdate_BrowserOpened;
            }
            else
            {
                AppUpdateStatus = string.Format(Resources.Common.AppUpdate_NewVersion, _appUpdate.LatestVersion);
            }
        }
        else
        {
            AppUpdateStatus = string.Format(Resources.Common.AppUpdate_UpToDate, _appUpdate.CurrentVersion);
        }
    }

    [RelayCommand]
    private async Task CheckFirmwareUpdateAsync()
    {
        // Firmware checks need a connected device; otherwise a warning is shown and nothing else
        // changes.
        if (!_device.IsConnected)
        {
            FenrevelDialog.Show(Resources.Messages.Firmware_DeviceNotConnected, Resources.Messages.Caption_Info, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        FirmwareUpdateStatus = Resources.Common.FirmwareUpdate_Checking;

        // 先检查是否有更新
        var status = await _firmwareUpdate.CheckFirmwareUpdateAsync();

        // 更新设备固件版本显示
        if (_firmwareUpdate.DeviceVersion != null)
        {
            // The version display is refreshed before the switch, so the dialog and status texts
            // below use the version the device reported.
            DeviceFirmwareVersion = _firmwareUpdate.DeviceVersion;
        }

        switch (status)
        {
            case FirmwareCheckStatus.HasUpdate:
                var latestVersion = _firmwareUpdate.LatestFirmwareVersion;
                var changelog = _firmwareUpdate.FirmwareChangelog ?? "";
                var result = FenrevelDialog.Show(
                    string.Format(Resources.Messages.Firmware_Found, latestVersion, DeviceFirmwareVersion, changelog),
                    Resources.Messages.Caption_Firmware,
                    System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information);

                // Yes runs the update inside this command, while No only records that a newer
                // version exists.
                if (result == System.Windows.MessageBoxResult.Yes)
                    await PerformFirmwareUpdateAsync();
                else
                    FirmwareUpdateStatus = string.Format(Resources.Common.FirmwareUpdate_NewVersion, latestVersion);
                break;

            case FirmwareCheckStatus.NoRelease:
                FirmwareUpdateStatus = Resources.Common.FirmwareUpdate_NoRelease;
                break;

            case FirmwareCheckStatus.Failed:
                FirmwareUpdateStatus = string.Format(Resources.Common.FirmwareUpdate_CheckFailed, _firmwareUpdate.LastCheckError ?? "");
                break;

            // Any status not listed above is treated as up to date.
            default: // UpToDate
                FirmwareUpdateStatus = string.Format(Resources.Common.FirmwareUpdate_UpToDate, DeviceFirmwareVersion, _firmwareUpdate.LatestFirmwareVersion);
                break;
        }
    }

    private async Task PerformFirmwareUpdateAsync()
    {
        // IsUpdatingFirmware stays true until the dispatcher block below resets it.
        IsUpdatingFirmware = true;
        FirmwareUpdateProgress = 0;
        FirmwareUpdateStatus = Resources.Common.FirmwareUpdate_Updating;

        // 服务是单例：本次升级结束即退订，重复升级不累积处理器
        Action<int> onProgress = (progress) =>
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                FirmwareUpdateProgress = progress);
        };
        _firmwareUpdate.ProgressChanged += onProgress;

        Action<string> onLog = (msg) =>
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                FirmwareUpdateStatus = msg);
        };
        _firmwareUpdate.LogMessage += onLog;

        bool success;
        // The handlers are removed in finally, so an exception from PerformUpdateAsync still
        // detaches them.
        try { success = await _firmwareUpdate.PerformUpdateAsync(); }
        finally { _firmwareUpdate.ProgressChanged -= onProgress; _firmwareUpdate.LogMessage -= onLog; }

        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            IsUpdatingFirmware = false;
            FirmwareUpdateStatus = success ? Resources.Common.FirmwareUpdate_Success : Resources.Common.FirmwareUpdate_Failed;
            // Success pins progress at 100 and failure resets it to 0. The shown version changes
            // only after a success that reported a version.
            FirmwareUpdateProgress = success ? 100 : 0;

            // 更新版本显示
            if (success && _firmwareUpdate.DeviceVersion != null)
            {
                DeviceFirmwareVersion = _firmwareUpdate.DeviceVersion;
            }
        });
    }

    private void UpdateCloudStatus()
    {
        // Logged in takes precedence over configured. A service that is configured but not logged
        // in shows not logged in, and otherwise not configured is shown.
        CloudStatus = _cloud.IsLoggedIn
            ? Resources.Common.Status_Connected
            : _cloud.IsConfigured ? Resources.Common.Status_NotLoggedIn
                                  : Resources.Common.Status_NotConfigured;
    }
}
