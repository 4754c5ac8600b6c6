using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using beldedor.Interfaces;
using beldedor.Models;
using beldedor.Resources;
using beldedor.Services;
using beldedor.Views;
using Serilog;

namespace beldedor.ViewModels;

/// <summary>
/// 经典主窗口的 VM：首页状态与最近结果（A7 矩阵 + 改判）、记录页、设置页、账号管理、未计费记录。
/// 各项与网页端后端（FenrevelBackend）用同一组服务、同一组配置键。
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private readonly IDatabaseService _db;
    private readonly AppSession _session;
    private readonly IDeviceService _device;
    private readonly ICloudService _cloud;
    private readonly AlgorithmProcessService _algorithm;
    private readonly OemProfileService _oem;

    /// <summary>首页结果区当前显示的记录及其分析 / 复核状态。</summary>
    private AnalysisResult? _analysis;
    /// <summary>
    /// Replaced whenever a result loads or a revision is written. Its Revision is sent with the
    /// next revision as the expected version.
    /// </summary>
    private A7ReviewState _review = new A7ReviewState();

    public RecordsViewModel Records { get; }
    public SettingsViewModel Settings { get; }
    public UnbilledRecordsViewModel Unbilled { get; }
    public SyncService SyncService { get; }
    public LicenseService LicenseService { get; }
    public ImageCleanupService CleanupService { get; }

    [ObservableProperty] private int _selectedTabIndex;
    [ObservableProperty] private bool _isCat = true;
    [ObservableProperty] private bool _isLocalImage = true;

    // 报告「填写结果单信息」字段（与网页端 settings.profile 同一组配置键）
    public string PetName { get; set; } = "";
    public string PetDescription { get; set; } = "";
    public string HospitalName { get; set; } = "";
    public string DoctorName { get; set; } = "";
    public string PhoneNumber { get; set; } = "";

    // 首页状态
    [ObservableProperty] private string _deviceStatus = Common.Status_NotConnected;
    [ObservableProperty] private string _cloudStatus = Common.Status_NotConfigured;
    [ObservableProperty] private string _algorithmStatus = Resources.Views.MainWindow_AlgorithmNotReadyText;
    [ObservableProperty] private string _quotaText = "";

    // 结果区：最近一条有效网格结果
    [ObservableProperty] private TestRecord? _resultRecord;
    /// <summary>
    /// Ten rows labelled A to J, each a slice of ten cells taken from AllergenCells.
    /// </summary>
    [ObservableProperty] private List<AllergenRowViewModel> _allergenRows = new();
    [ObservableProperty] private List<GridCell> _allergenCells = new();
    [ObservableProperty] private bool _allergenGradeMode;

    // 账号管理
    [ObservableProperty] private ObservableCollection<User> _users = new();
    [ObservableProperty] private User? _selectedUser;
    [ObservableProperty] private string _newUsername = "";
    [ObservableProperty] private string _newFullName = "";
    [ObservableProperty] private string _newRole = "operator";
    /// <summary>新建账号 / 重置密码共用的密码框（PasswordBox 由窗口写入）。</summary>
    [ObservableProperty] private string _newPassword = "";

    public MainViewModel(IDatabaseService db, AppSession session, IDeviceService device, ICloudService cloud,
        IAnalysisService analysis, LicenseService license, SyncService sync, ImageCleanupService cleanup,
        AppUpdateService appUpdate, FirmwareUpdateService firmwareUpdate, AlgorithmProcessService algorithm,
        AlgorithmPackageService algorithmPackage, ActivationService activation, AppPaths paths, OemProfileService oem)
    {
        _db = db;
        _session = session;
        _device = device;
        _cloud = cloud;
        _algorithm = algorithm;
        _oem = oem;
        LicenseService = license;
        SyncService = sync;
        CleanupService = cleanup;
        // 保存的设备地址先生效，设置页随后读到同一地址（同网页端 bootstrap）
        var savedHost = _db.GetConfig("device_host");
        if (!string.IsNullOrEmpty(savedHost)) _device.Host = savedHost;
        Records = new RecordsViewModel(db);
        Unbilled = new UnbilledRecordsViewModel(db, license);
        // Must come after the saved host is applied, because the SettingsViewModel constructor
        // copies _device.Host into DeviceHost.
        Settings = new SettingsViewModel(device, db, cloud, analysis, appUpdate, firmwareUpdate,
            algorithm, algorithmPackage, activation, paths);
    }

    public ObservableCollection<TestRecord> AllRecords => Records.AllRecords;
    /// <summary>
    /// This is 0 when nobody is signed in. DeleteUser compares against it to stop self-deletion.
    /// </summary>
    public int CurrentUserId => _session.CurrentUser?.Id ?? 0;
    /// <summary>
    /// Falls back to Username only when FullName is null. An empty FullName stays empty.
    /// </summary>
    public string CurrentUserName => _session.CurrentUser?.FullName ?? _session.CurrentUser?.Username ?? "";
    /// <summary>
    /// Exact, case-sensitive match on "admin". No signed-in user counts as not admin.
    /// </summary>
    public bool IsAdmin => _session.CurrentUser?.Role == "admin";
    public OemNetworkDefaults Network => _oem.Current.NetworkDefaults;

    /// <summary>云端密码框（PasswordBox 不能绑定）→ 设置页 VM。</summary>
    public string CloudPassword
    {
        get => Settings.CloudPassword;
        set => Settings.CloudPassword = value;
    }

    /// <summary>窗口加载：报告字段、记录、未计费、账号、最近结果与状态。</summary>
    public void LoadInitialData()
    {
        PetName = _db.GetConfig("profile_pet_name") ?? "";
        PetDescription = _db.GetConfig("profile_pet_description") ?? "";
        HospitalName = _db.GetConfig("profile_clinic_name") ?? "";
        DoctorName = _db.GetConfig("profile_veterinarian_name") ?? "";
        PhoneNumber = _db.GetConfig("profile_clinic_contact") ?? "";
        // Records load before LoadLatestResult, which searches AllRecords. RefreshUsers needs the
        // session user already set for IsAdmin.
        Records.LoadRecords();
        Unbilled.RefreshCommand.Execute(null);
        RefreshUsers();
        LoadLatestResult();
        UpdateStatus();
    }

    /// <summary>最近一条已完成记录：网格结果且条带有效时进结果区（同网页端 records.get 的 result 条件）。</summary>
    private void LoadLatestResult()
    {
        // Takes the first completed record in the order the database returned them, and only from
        // the records already loaded.
        var record = AllRecords.FirstOrDefault(r => r.CompletionStatus == "completed");
        var analysis = record == null ? null : _db.GetAnalysisResult(record.Id);
        // Any failed condition clears the whole result area, so a stale matrix from another record
        // is never shown.
        if (record == null || analysis == null || !analysis.IsGridResult || !AllergenMaps.IsStripValid(analysis))
        {
            ResultRecord = null;
            _analysis = null;
            AllergenRows = new();
            AllergenCells = new();
            return;
        }
        // dog 以外一律按猫（同网页端术语表选择）
        IsCat = record.Species != "dog";
        // Names are applied before the cells are built, so the cells carry cat or dog names.
        AllergenMaps.ApplyNames(analysis, IsCat);
        _analysis = analysis;
        ResultRecord = record;
        _review = A7ReviewStore.Load(_db, record.Id);
        BuildAllergenRows();
    }

    private void BuildAllergenRows()
    {
        var cells = AllergenMaps.BuildCells(_analysis, A7ReviewStore.OverridesOrNull(_review));
        AllergenCells = cells;
        // Assumes at least 100 cells. GetRange throws if fewer come back. For example, row C is r
        // = 2, which takes cells 20 to 29.
        AllergenRows = Enumerable.Range(0, 10).Select(r => new AllergenRowViewModel
        {
            RowLabel = ((char)('A' + r)).ToString(),
            Cells = cells.GetRange(r * 10, 10)
        }).ToList();
    }

    /// <summary>
    /// 记录一次孔位改判并刷新矩阵。复核版本冲突时重读最新状态并返回 false（窗口提示冲突）。
    /// </summary>
    public bool ApplyAllergenRevision(GridCell cell, int grade, string remark)
    {
        if (ResultRecord == null) return false;
        // An empty worker name is recorded when no user is signed in.
        var worker = _session.CurrentUser?.Username ?? "";
        try
        {
            // Passes the cell's current grade as the old grade and the revision last seen. On
            // success the returned state replaces _review.
            _review = A7ReviewStore.ApplyRevision(_db, ResultRecord.Id, cell.CellLabel, cell.Grade,
                grade, remark, worker, _review.Revision);
            return true;
        }
        catch (A7ReportData.A7ReportException ex)
        {
            // On a conflict the latest stored state is reloaded. The finally block rebuilds the
            // matrix on both paths, and also when some other exception propagates.
            Log.Warning("A7 改判未写入 record={Id}: {Error}", ResultRecord.Id, ex.Message);
            _review = A7ReviewStore.Load(_db, ResultRecord.Id);
            return false;
        }
        finally
        {
            BuildAllergenRows();
        }
    }

    /// <summary>启动后静默回连已保存的设备（同网页端 AutoConnectAsync），并读固件版本。</summary>
    public async Task AutoConnectDeviceAsync()
    {
        // Skipped when no host is saved or when already connected. Status is still refreshed
        // either way.
        if (!string.IsNullOrEmpty(_device.Host) && !_device.IsConnected)
        {
            try
            {
                var status = await _device.GetStatusAsync();
                // A null status is treated as no response, so firmware and serial are not read.
                if (status != null)
                {
                    // Updates the firmware display and StripCheckSupported on the settings page.
                    var fw = await _device.GetFirmwareVersionAsync();
                    if (fw != null) Settings.UpdateDeviceFirmwareVersion(fw);
                    DeviceSerialProvider.CorrectFromDevice(AppPaths.GetBaseDataPath(), await _device.GetDeviceSerialAsync());
                    Log.Information("经典界面启动自动回连成功：{Host}", _device.Host);
                }
                else
                {
                    Log.Warning("经典界面启动自动回连失败：{Host} 无响应（保持未连接态）", _device.Host);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "经典界面启动自动回连失败（保持未连接态）：{Host}", _device.Host);
            }
        }
        UpdateStatus();
    }

    /// <summary>状态轮询：探一次设备状态，刷新设备 / 云端 / 算法 / 额度显示。</summary>
    public async Task RefreshStatusAsync()
    {
        // The returned status is not used here. UpdateStatus reads _device.IsConnected afterwards.
        try { await _device.GetStatusAsync(); }
        catch { /* 网络异常 → 保持未连接，下轮再试 */ }
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        DeviceStatus = _device.IsConnected ? Common.Status_Connected : Common.Status_NotConnected;
        CloudStatus = _cloud.IsLoggedIn ? Common.Status_Connected
            : _cloud.IsConfigured ? Common.Status_NotLoggedIn : Common.Status_NotConfigured;
        // Compared with true so that an unknown (null) health state shows as not ready.
        AlgorithmStatus = _algorithm.LastKnownHealthy == true
            ? Resources.Views.MainWindow_AlgorithmReadyText
            : Resources.Views.MainWindow_AlgorithmNotReadyText;
        QuotaText = LicenseService.IsProvisioned
            ? string.Format(Common.License_Remaining, LicenseService.RemainingUses)
            : Common.License_NotProvisioned;
    }

    /// <summary>额度对账（同网页端 quota.sync）。</summary>
    [RelayCommand]
    private async Task SyncQuotaAsync()
    {
        // A null response means the sync failed. Status is refreshed before the dialog either way.
        var resp = await LicenseService.SyncWithCloudAsync();
        UpdateStatus();
        FenrevelDialog.Show(resp != null ? Messages.License_SyncComplete : Messages.License_SyncFailed,
            Messages.Caption_LicenseSync, MessageBoxButton.OK,
            resp != null ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    // ---- 账号管理（管理员专属：不可删除自己与管理员；同网页端 users.*）----

    [RelayCommand]
    private void RefreshUsers()
    {
        // Non-admins get an empty list and the database is not queried.
        Users = new ObservableCollection<User>(IsAdmin ? _db.GetUsers() : new List<User>());
    }

    [RelayCommand]
    private void AddUser()
    {
        if (!IsAdmin) { Info(Messages.User_NotAdmin); return; }
        // Username and full name are trimmed, but the password is used as entered.
        var username = NewUsername.Trim();
        var name = NewFullName.Trim();
        if (username.Length == 0 || name.Length == 0 || string.IsNullOrEmpty(NewPassword)
            || (NewRole != "admin" && NewRole != "operator"))
        {
            Info(Messages.User_AddInvalid);
            return;
        }
        // On failure the form keeps its values. On success only username and full name are
        // cleared, while password and role stay.
        if (!_db.CreateUser(username, NewPassword, NewRole, name)) { Info(Messages.User_AddFailed); return; }
        NewUsername = "";
        NewFullName = "";
        RefreshUsers();
        Info(Messages.User_Added);
    }

    [RelayCommand]
    private void DeleteUser()
    {
        if (!IsAdmin) { Info(Messages.User_NotAdmin); return; }
        var user = SelectedUser;
        if (user == null) return;
        // Self is checked before role, so an admin deleting themself gets the self message.
        if (user.Id == CurrentUserId) { Info(Messages.User_CannotDeleteSelf); return; }
        if (user.Role == "admin") { Info(Messages.User_CannotDeleteAdmin); return; }
        if (FenrevelDialog.Show(string.Format(Messages.User_DeleteConfirm, user.Username), Messages.Caption_Info,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _db.DeleteUser(user.Id);
        RefreshUsers();
        Info(Messages.User_Deleted);
    }

    [RelayCommand]
    private void ResetPassword()
    {
        if (!IsAdmin) { Info(Messages.User_NotAdmin); return; }
        var user = SelectedUser;
        // NewPassword is not cleared after the reset.
        if (user == null || string.IsNullOrEmpty(NewPassword)) { Info(Messages.User_ResetInvalid); return; }
        Info(_db.ResetPassword(user.Id, NewPassword) ? Messages.User_ResetDone : Messages.User_ResetFailed);
    }

    private static void Info(string message) =>
        FenrevelDialog.Show(message, Messages.Caption_Info, MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>产品同步的设备绑定错误键 → 提示文案（网页端 projects.sync 亦用）。</summary>
    public static string MapDeviceBindingErrorToMessage(string errorKey) => errorKey switch
    {
        "device_unknown" => Messages.Sync_DeviceNotFound,
        "device_not_claimed" => Messages.Sync_DeviceNotClaimed,
        "main_product_not_set" => Messages.Sync_MainProductNotSet,
        "main_product_inactive" => Messages.Sync_MainProductInactive,
        "Cloud_Cause_NotConfigured" => Messages.Sync_DeviceSerialNotConfigured,
        _ => string.Format(Messages.Sync_DeviceBindingFailed, errorKey),
    };
}
