/*
 * Serves as the backend for the web front end. InvokeAsync maps a method name and its JSON
 * parameters to a handler. Each handler checks the input and the signed-in session or admin role,
 * calls the device, cloud, license, algorithm, calibration or database services, and returns
 * dictionaries shaped for the front end. State changes are pushed through EventRaised as partial
 * "system.updated" dictionaries built by the snapshot helpers; task-runner events are enriched
 * with quota, records and devices on the way through. A self-rescheduling timer polls the
 * instrument. The in-memory connecting host and cached firmware version feed the device snapshots
 * alongside persisted config keys.
 */
using beldedor.Interfaces;
using beldedor.Models;
using beldedor.Security;
using beldedor.Services;
using beldedor.Views;
using BeldeDor.Data.Terminal;
using Fenrevel.Frontend;

namespace beldedor.WebUI;

/// <summary>
/// VambernMC 契约 → 既有服务/DB 映射。
/// 全部经由同一份 UI 使用的核心服务（不读 UI 状态），
/// 字段/意图/事件一律照抄 Contracts，不擅自增加字段。
/// 状态变更通过 EventRaised（system.updated）推送。
/// </summary>
public sealed class FenrevelBackend : IFenrevelBackend
{
    /// <summary>
    /// Injected services, each assigned once in the constructor and shared by every handler below;
    /// no handler replaces them.
    /// </summary>
    private readonly IDatabaseService _db;
    private readonly AppSession _session;
    private readonly LocalLoginLimiter _limiter;
    private readonly ICloudService _cloud;
    private readonly LicenseService _license;
    private readonly IDeviceService _device;
    private readonly AlgorithmProcessService _algorithm;
    private readonly SyncService _sync;
    private readonly ActivationService _activation;
    private readonly AppPaths _paths;
    private readonly OemProfileService _oem;
    private readonly MdnsDiscoveryService _mdns;
    private readonly FenrevelTaskRunner _tasks;
    private readonly CalibrationService _calibration;
    private readonly ProducerKeyRing _keyRing;
    private readonly AlgorithmPackageService _algoPkg;
    private readonly FirmwareUpdateService _firmware;
    /// <summary>闪连成功前连接中的 host（仅内存态）。</summary>
    private string? _connectingHost;
    /// <summary>最近一次读到的设备固件版本（内存）。</summary>
    private string? _lastFirmware;
    /// <summary>
    /// One-shot timer: it is created and re-armed with an Infinite period, so it fires once per
    /// Change call, and DeviceHeartbeatTickAsync re-arms it in its finally block.
    /// </summary>
    private Timer? _deviceHeartbeat;
    /// <summary>
    /// Read and written only through Interlocked: CompareExchange sets it to 1 when a tick begins
    /// and Exchange resets it to 0 in the tick's finally.
    /// </summary>
    private int _devicePollInFlight; // 1 = 上一轮心跳仍在飞，本轮跳过（防堆积）
    /// <summary>上次 mDNS 槽位探测时间。</summary>
    private DateTime _lastSlotProbe = DateTime.MinValue;

    /// <summary>
    /// 订阅任务事件、设备连接变化与算法状态变化，统一转成 system.updated 推送；
    /// 启动仪器在线心跳（首轮 3s 后）。
    /// </summary>
    public FenrevelBackend(IDatabaseService db, AppSession session, LocalLoginLimiter limiter,
        ICloudService cloud, LicenseService license, IDeviceService device, AlgorithmProcessService algorithm,
        SyncService sync, ActivationService activation, AppPaths paths, OemProfileService oem,
        MdnsDiscoveryService mdns, FenrevelTaskRunner tasks, CalibrationService calibration,
        ProducerKeyRing keyRing, AlgorithmPackageService algorithmPackage,
        FirmwareUpdateService firmwareUpdate)
    {
        _db = db; _session = session; _limiter = limiter; _cloud = cloud; _license = license;
        _device = device; _algorithm = algorithm; _sync = sync; _activation = activation; _paths = paths;
        _oem = oem; _mdns = mdns; _tasks = tasks; _calibration = calibration;
        _keyRing = keyRing; _algoPkg = algorithmPackage; _firmware = firmwareUpdate;
        // Task-runner events go through OnTaskEvent, which adds quota, records and devices to
        // system.updated payloads before re-raising them on EventRaised.
        _tasks.EventRaised += OnTaskEvent;
        // On connect, the firmware version is refreshed before publishing, so the pushed device
        // entry carries it; on disconnect, the device list is published at once with the cached
        // version left as it was.
        _device.ConnectionChanged += async connected =>
        {
            // Tests both the event argument and the live IsConnected, so a connection that dropped
            // again before this handler ran does not trigger a firmware read.
            if (connected && _device.IsConnected)
            {
                // 刷新固件版本
                var fw = await _device.GetFirmwareVersionAsync();
                // A null firmware read keeps the previously cached version instead of clearing it;
                // the same rule is used in every place that refreshes _lastFirmware.
                _lastFirmware = fw ?? _lastFirmware;
            }
            PublishSystem(new Dictionary<string, object?> { ["devices"] = DevicesSnapshot() });
        };
        // Both event arguments are ignored; the pushed status is recomputed from
        // _algorithm.LastKnownHealthy by AlgorithmStatus.
        _algorithm.StatusChanged += (ok, _) =>
            PublishSystem(new Dictionary<string, object?> { ["algorithm"] = AlgorithmStatus() });
        // The first tick fires 3000 ms after construction; later intervals are chosen by the tick
        // itself (15 s after a good probe, 3 s after a failed one).
        _deviceHeartbeat = new Timer(
            _ => { _ = DeviceHeartbeatTickAsync(); }, null, 3000, Timeout.Infinite);
    }

    /// <summary>
    /// 仪器在线心跳：已连 15s、未连 3s 一次；检测任务进行中让位。
    /// 探测失败时至多每 10s 做一次 USB 槽位 mDNS 枚举，发现 IP 变化则改用新 IP 并持久化。
    /// </summary>
    private async Task DeviceHeartbeatTickAsync()
    {
        // If a previous tick is still awaiting, this one returns before the try, so its finally
        // does not run and does not re-arm the timer; the tick still in flight re-arms it when it
        // finishes.
        if (Interlocked.CompareExchange(ref _devicePollInFlight, 1, 0) != 0) return; // 上一轮未完，跳过
        // Decides the next interval in the finally block: true gives 15 s and false gives 3 s. Any
        // exception leaves it false, so the device is retried quickly.
        bool probeOk = false;
        try
        {
            // While a detection task is running the device is not queried; setting probeOk to true
            // keeps the slow 15 s interval, and the return still passes through finally.
            if (_tasks.CurrentSnapshot() != null) { probeOk = true; return; } // 检测中：心跳让位
            // A null status is the only offline signal; a non-null status of any content counts as
            // online.
            var status = await _device.GetStatusAsync();
            probeOk = status != null;
            // 槽位改派探测（USB IP 漂移/换设备）
            if (status == null && (DateTime.UtcNow - _lastSlotProbe).TotalSeconds > 10)
            {
                // The timestamp is set before discovery is awaited, so a discovery that throws
                // still counts toward the 10 s throttle.
                _lastSlotProbe = DateTime.UtcNow;
                // Only the first slot returned by DiscoverUsbSlotsAsync is considered; if it has
                // the same IP as the current host, nothing changes and probeOk stays false.
                var found = (await _mdns.DiscoverUsbSlotsAsync()).FirstOrDefault();
                if (found != null && found.IpAddress != _device.Host)
                {
                    // The new address is set in memory and persisted under device_host, the same
                    // key that Bootstrap reads and that DevicesSelect and SettingsSave write.
                    _device.Host = found.IpAddress;
                    _db.SetConfig("device_host", found.IpAddress);
                    // Probes the new address at once, so a successful switch moves the next tick
                    // straight to the 15 s interval.
                    var newHostStatus = await _device.GetStatusAsync();
                    probeOk = newHostStatus != null;
                }
            }
        }
        catch { /* 网络异常 → 状态保持未连接，下轮再试 */ }
        finally
        {
            // The flag is cleared before the timer is re-armed, so the next firing can always
            // enter.
            Interlocked.Exchange(ref _devicePollInFlight, 0);
            _deviceHeartbeat?.Change(probeOk ? 15_000 : 3_000, Timeout.Infinite);
        }
    }

    // ---- 条图自动检测开关 ----

    private bool StripCheckPref => _db.GetConfig("strip_check_pref") == "1";

    /// <summary>
    /// Builds the strip-check payload. "supported" is true only when a device value was actually
    /// read. "fwSupported" needs the cached firmware to parse as System.Version and be at least
    /// 0.8: "0.8" and "0.8.1" give true, "0.7.9" gives false, and null or "v0.9" give false because
    /// Version.TryParse rejects them.
    /// </summary>
    private object StripCheckSnapshot(int? deviceValue) => new Dictionary<string, object?>
    {
        ["pref"] = StripCheckPref,
        ["device"] = deviceValue,
        ["connected"] = _device.IsConnected,
        ["supported"] = deviceValue.HasValue,
        ["fwSupported"] = Version.TryParse(_lastFirmware, out var sv) && sv >= new Version(0, 8),
    };

    /// <summary>
    /// The device is read only while connected; otherwise the value stays null, so the snapshot
    /// reports supported = false.
    /// </summary>
    private async Task<object?> StripCheckGet()
    {
        int? val = null;
        if (_device.IsConnected) val = await _device.GetStripCheckAsync();
        return StripCheckSnapshot(val);
    }

    /// <summary>
    /// The value is accepted only as a JSON true or false literal; strings, numbers, null or a
    /// missing key throw INVALID_INPUT before anything is written.
    /// </summary>
    private async Task<object?> StripCheckSet(System.Text.Json.JsonElement p)
    {
        // 严格布尔校验：必须显式 JSON true/false，禁止 "1"/1/缺失/null 静默映射
        if (!p.TryGetProperty("enabled", out var ev) || (ev.ValueKind != System.Text.Json.JsonValueKind.True && ev.ValueKind != System.Text.Json.JsonValueKind.False))
            throw new FrontendException("INVALID_INPUT", "enabled (boolean) is required");
        bool desired = ev.GetBoolean();
        // Only the local preference is written here; the "device" field in the reply is whatever
        // GetStripCheckAsync returns afterwards, or null when disconnected.
        _db.SetConfig("strip_check_pref", desired ? "1" : "0"); // 先写偏好
        int? val = null;
        if (_device.IsConnected)
            val = await _device.GetStripCheckAsync();
        // The same snapshot object is both pushed to listeners and returned to the caller.
        var snap = StripCheckSnapshot(val);
        PublishSystem(new Dictionary<string, object?> { ["stripCheck"] = snap });
        return snap;
    }

    /// <summary>
    /// Only system.updated payloads that are Dictionary&lt;string, object?&gt; are enriched. The
    /// dictionary is changed in place, so the runner's own object gains quota, records and devices
    /// keys. Other event names and other payload types pass through untouched.
    /// </summary>
    private void OnTaskEvent(string name, object? payload)
    {
        if (name == "system.updated" && payload is Dictionary<string, object?> d)
        {
            d["quota"] = QuotaSnapshot();
            d["records"] = RecordsSnapshot();
            d["devices"] = DevicesSnapshot();
        }
        // With no subscribers, the null-conditional invoke drops the event silently.
        EventRaised?.Invoke(name, payload);
    }

    /// <summary>
    /// The only outbound channel: every push made by this class, including PublishSystem and
    /// forwarded task events, arrives here as a name and a payload.
    /// </summary>
    public event Action<string, object?>? EventRaised;

    /// <summary>
    /// Dispatches on the exact method string. app.bootstrap and auth.login need no session. The
    /// auth, users and devices handlers check the session or admin role themselves, and most others
    /// call RequireSession here first. The tasks.* calls go to the runner with the raw parameters.
    /// Any unknown name throws NOT_IMPLEMENTED.
    /// </summary>
    public async Task<object?> InvokeAsync(string method, System.Text.Json.JsonElement p)
    {
        switch (method)
        {
            case "app.bootstrap": return Bootstrap();
            case "auth.login": return Login(p);
            case "auth.logout": return await Logout();
            case "auth.changePassword": return ChangePassword(p);
            case "users.list": return UsersList();
            case "users.create": return UsersCreate(p);
            case "users.delete": return UsersDelete(p);
            case "users.resetPassword": return UsersResetPassword(p);
            case "devices.scan": return await DevicesScan();
            case "devices.select": return DevicesSelect(p);
            case "devices.connect": return await DevicesConnect(p);
            // RequireSession throws UNAUTHORIZED before the handler runs, so the strip-check
            // handlers never touch the device without a signed-in user.
            case "devices.stripCheckGet": RequireSession(); return await StripCheckGet();
            case "devices.stripCheckSet": RequireSession(); return await StripCheckSet(p);
            // The runner receives the JSON parameters unchanged, and its results are returned as
            // they are.
            case "tasks.start": return await _tasks.Start(p);
            case "tasks.cancel": return _tasks.Cancel(p);
            case "tasks.retry": return await _tasks.Retry(p);
            case "tasks.get": return _tasks.Get(p);
            case "records.list": RequireSession(); return RecordsSnapshot();
            case "settings.save": RequireSession(); return SettingsSave(p);
            case "projects.sync": RequireSession(); return await ProjectsSync();
            case "cloud.login": RequireSession(); return await CloudLogin(p);
            case "cloud.activate": RequireSession(); return await CloudActivate(p);
            case "records.get": RequireSession(); return RecordGet(p);
            case "records.exportCsv": RequireSession(); return RecordsExportCsv(p);
            case "records.updateReview": RequireSession(); return await RecordUpdateReview(p);
            case "reports.preview": RequireSession(); return await ReportCore(p, "preview");
            case "reports.export": RequireSession(); return await ReportCore(p, "export");
            case "reports.print": RequireSession(); return await ReportCore(p, "print");
            case "files.pickDirectory": RequireSession(); return PickDirectory();
            case "algorithm.test": RequireSession(); return await AlgorithmTest();
            case "algorithm.updatePackage": RequireSession(); return await AlgorithmUpdatePackage();
            case "calibrations.import": RequireSession(); return CalibrationImport(p);
            case "quota.sync": RequireSession(); return await QuotaSync();
            case "updates.check": RequireSession(); return await UpdatesCheck(p);
            case "updates.install": RequireSession(); return await UpdatesInstall(p);
            // Any method name not listed above ends here, including names that differ only in
            // case.
            default:
                throw new FrontendException("NOT_IMPLEMENTED", "This feature is not available in the current version");
        }
    }

    // ---- 设备（mDNS 发现 + 缓存 IP 直连） ----

    private async Task<object?> DevicesScan()
    {
        // Every device found by mDNS is saved first. The reply is then read back from
        // GetRecentDevices(5), not from the scan result, so it can include devices saved earlier
        // that this scan missed.
        RequireSession();
        var found = await _mdns.DiscoverAsync(5000);
        foreach (var d in found)
            _db.SaveDevice(d.DeviceName, d.IpAddress, d.Port);
        // ToDevice decides each entry's status by comparing its IP with the current host, so at
        // most one entry shows connected or connecting.
        return _db.GetRecentDevices(5).Select(ToDevice).ToList();
    }

    /// <summary>
    /// The deviceId is an IP address and must match one of the devices returned by
    /// GetRecentDevices(5), otherwise NOT_FOUND is thrown. Selecting a device does not connect to
    /// it.
    /// </summary>
    private object? DevicesSelect(System.Text.Json.JsonElement p)
    {
        RequireSession();
        var id = GetString(p, "deviceId");
        if (id.Length == 0) throw new FrontendException("INVALID_INPUT", "deviceId is required");
        if (_db.GetRecentDevices(5).All(d => d.IpAddress != id))
            throw new FrontendException("NOT_FOUND", "Unknown device");
        _device.Host = id;
        _db.SetConfig("device_host", id); // 设备选择持久化（下次启动保留）
        // Shares settings_revision with settings.save, so another window holding the older
        // revision gets CONFLICT on its next save.
        BumpSettingsRevision(); // 设备选择是系统级设置，共享 settings_revision
        PublishSystem(new Dictionary<string, object?> { ["settings"] = SettingsSnapshot(), ["devices"] = DevicesSnapshot() });
        return new Dictionary<string, object?>(); // 契约预期输出 {}；禁止 null
    }
    /// <summary>
    /// deviceId is optional: when it is empty the current host is used, and when both are empty the
    /// call throws INVALID_INPUT. The chosen address becomes the host even if the probe then fails.
    /// </summary>
    private async Task<object?> DevicesConnect(System.Text.Json.JsonElement p)
    {
        RequireSession();
        var id = GetString(p, "deviceId");
        if (id.Length == 0) id = _device.Host ?? "";
        if (id.Length == 0) throw new FrontendException("INVALID_INPUT", "deviceId is required");
        _device.Host = id;
        // Set before the first push, so listeners see "connecting"; cleared after the probe, so
        // the second push shows the final state.
        _connectingHost = id; // 连接中（仅内存态）
        PublishSystem(new Dictionary<string, object?> { ["devices"] = DevicesSnapshot() });
        var status = await _device.GetStatusAsync();
        _connectingHost = null;
        // The reply's status comes from this probe's result, while the pushed DevicesSnapshot uses
        // _device.IsConnected; the two are computed separately.
        Dictionary<string, object?> device = new()
        {
            ["id"] = id,
            ["name"] = "BeldeDor Reader",
            ["address"] = id,
            ["status"] = status != null ? "connected" : "disconnected",
            ["connection"] = "http"
        };
        if (status != null)
        {
            var fw = await _device.GetFirmwareVersionAsync();
            if (fw != null) device["firmware"] = fw;
            _lastFirmware = fw ?? _lastFirmware;
            // After a successful probe, the serial number read from the device is passed to
            // DeviceSerialProvider.CorrectFromDevice together with the base data path.
            DeviceSerialProvider.CorrectFromDevice(_paths.BaseDataPath, await _device.GetDeviceSerialAsync());
        }
        PublishSystem(new Dictionary<string, object?> { ["devices"] = DevicesSnapshot() });
        return device; // 禁止 null
    }

    /// <summary>启动后静默自动回连：连接期间设备显示为 connecting，得到结果后推送终态。</summary>
    private async Task AutoConnectAsync()
    {
        // Started from Bootstrap without awaiting. Every exit path (success, null status or
        // exception) clears _connectingHost and publishes devices, so the host does not stay shown
        // as connecting.
        _connectingHost = _device.Host; // 连接中（仅内存态）
        PublishSystem(new Dictionary<string, object?> { ["devices"] = DevicesSnapshot() });
        try
        {
            var status = await _device.GetStatusAsync();
            if (status != null)
            {
                var fw = await _device.GetFirmwareVersionAsync();
                _lastFirmware = fw ?? _lastFirmware;
                DeviceSerialProvider.CorrectFromDevice(_paths.BaseDataPath, await _device.GetDeviceSerialAsync());
                _connectingHost = null;
                PublishSystem(new Dictionary<string, object?> { ["devices"] = DevicesSnapshot() });
                Serilog.Log.Information("Fenrevel 启动自动回连成功：{Host}", _device.Host);
            }
            else
            {
                _connectingHost = null;
                PublishSystem(new Dictionary<string, object?> { ["devices"] = DevicesSnapshot() });
                Serilog.Log.Warning("Fenrevel 启动自动回连失败：{Host} 无响应（保持未连接态）", _device.Host);
            }
        }
        catch (Exception ex)
        {
            _connectingHost = null;
            PublishSystem(new Dictionary<string, object?> { ["devices"] = DevicesSnapshot() });
            Serilog.Log.Warning(ex, "Fenrevel 启动自动回连失败（保持未连接态）：{Host}", _device.Host);
        }
    }

    /// <summary>
    /// Maps a discovered device for the scan reply. Only the entry whose IP equals the current host
    /// can show "connected" or "connecting"; every other entry is "unknown", unlike
    /// DevicesSnapshot, which uses "disconnected". A blank device name is replaced by the fixed
    /// reader name.
    /// </summary>
    private Dictionary<string, object?> ToDevice(DiscoveredDevice d) => new()
    {
        ["id"] = d.IpAddress,
        ["name"] = string.IsNullOrWhiteSpace(d.DeviceName) ? "BeldeDor Reader" : d.DeviceName,
        ["address"] = d.IpAddress,
        // 当前选中设备才区分已连接/连接中
        ["status"] = _device.Host == d.IpAddress
            ? (_device.IsConnected ? "connected" : _connectingHost == d.IpAddress ? "connecting" : "unknown")
            : "unknown",
        ["connection"] = "http"
    };

    /// <summary>设置版本：每次保存递增（起点 1）。</summary>
    private void BumpSettingsRevision()
    {
        // A missing, unparsable or non-positive stored value counts as 1, so the first bump writes
        // 2. Example: "5" becomes "6", while "" or "0" becomes "2". SettingsSnapshot and
        // SettingsSave use the same default of 1.
        var cur = int.TryParse(_db.GetConfig("settings_revision"), out var r) && r > 0 ? r : 1;
        _db.SetConfig("settings_revision", (cur + 1).ToString());
    }

    // ---- auth ----

    private object? Login(System.Text.Json.JsonElement p)
    {
        var username = GetString(p, "username");
        var password = GetString(p, "password");
        // Whitespace-only values are rejected here. The username is not trimmed before the limiter
        // and VerifyUser see it; only the remembered last_username is trimmed.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            throw new FrontendException("INVALID_INPUT", "Please enter username and password");
        // The lock is checked before the password, so a locked account is not verified at all. The
        // remaining time is rounded up to whole minutes: 90 s gives 1.5, shown as 2.
        if (_limiter.IsLocked(username, out var remaining))
            throw new FrontendException("LOCKED_OUT", $"Too many failed attempts. Try again in {Math.Ceiling(remaining.TotalMinutes)} minutes");

        var user = _db.VerifyUser(username, password);
        if (user == null)
        {
            // The failure is recorded and the lock checked again, so the attempt that trips the
            // lock reports LOCKED_OUT at once instead of INVALID_CREDENTIALS.
            _limiter.RecordFailure(username);
            if (_limiter.IsLocked(username, out remaining))
                throw new FrontendException("LOCKED_OUT", $"Too many failed attempts. Try again in {Math.Ceiling(remaining.TotalMinutes)} minutes");
            throw new FrontendException("INVALID_CREDENTIALS", "Incorrect username or password");
        }
        // A successful login clears the limiter's failure count for this username.
        _limiter.Reset(username);
        _db.SetConfig("last_username", username.Trim()); // 记忆上次登录账号（下次自动填充）
        // From this point every RequireSession-gated handler accepts calls. The session is set
        // before the services start, so a failed service start does not undo the login.
        _session.CurrentUser = user;
        // 登录成功后启动会话级服务（幂等）
        try
        {
            // All three starts share one try block: an exception from an earlier call skips the
            // later ones. It is only logged, and the login still succeeds.
            _algorithm.Start();
            _sync.Start();
            _license.StartReconcileTimer();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "网页端登录后服务启动部分失败（不阻断会话）");
        }
        // 自动连云端：会话自检 → 必要时用保存的账号重连 → 产品同步
        AutoConnectCloudAsync();
        // The call above is not awaited, so the user push and the reply go out without waiting for
        // the cloud; that call publishes cloud, quota and projects itself when it finishes.
        PublishSystem(new Dictionary<string, object?> { ["user"] = ToContractUser(user) });
        // The reply carries only the must-change flag; the user object reaches the front end
        // through the push above.
        return new Dictionary<string, object?> { ["mustChangePassword"] = user.MustChangePassword };
    }

    /// <summary>
    /// Clears the session, starts the current executable again and asks the WPF application to shut
    /// down; the empty reply is built after Shutdown has been requested.
    /// </summary>
    private Task<object?> Logout()
    {
        _session.CurrentUser = null;
        // 注销 = 重新启动本程序 + 退出当前进程
        System.Diagnostics.Process.Start(Environment.ProcessPath ?? "");
        System.Windows.Application.Current.Shutdown();
        return Task.FromResult<object?>(new Dictionary<string, object?>());
    }

    /// <summary>
    /// Checks run in this order: the current password is verified first, then the new password must
    /// be non-empty and match its confirmation, then it must differ from the current one.
    /// _db.ChangePassword checks the current password again.
    /// </summary>
    private object? ChangePassword(System.Text.Json.JsonElement p)
    {
        RequireSession();
        var current = GetString(p, "currentPassword");
        var next = GetString(p, "newPassword");
        var confirm = GetString(p, "confirmPassword");
        if (!_db.VerifyPassword(_session.CurrentUser!.Id, current))
            throw new FrontendException("INVALID_CREDENTIALS", "Incorrect username or password");
        if (string.IsNullOrEmpty(next) || next != confirm)
            throw new FrontendException("INVALID_INPUT", "Passwords do not match");
        if (next == current)
            throw new FrontendException("INVALID_INPUT", "The new password must be different from the current one");
        if (!_db.ChangePassword(_session.CurrentUser.Id, current, next))
            throw new FrontendException("INVALID_CREDENTIALS", "Current password is incorrect");
        // Updates the in-memory session user, so later reads of MustChangePassword in this session
        // see false.
        _session.CurrentUser.MustChangePassword = false;
        return new Dictionary<string, object?>();
    }

    // ---- users（admin 专属：删除管理员禁止，删除自己禁止） ----

    private object? UsersList()
    {
        // Admin only; each user is mapped with ToContractUser, so ids are strings.
        RequireAdmin();
        return _db.GetUsers().Select(u => (object)ToContractUser(u)).ToList();
    }

    private object? UsersCreate(System.Text.Json.JsonElement p)
    {
        RequireAdmin();
        // Username and display name are trimmed but the password is not. The role must be exactly
        // "admin" or "operator". A false result from CreateUser is reported as CONFLICT.
        var username = GetString(p, "username").Trim();
        var name = GetString(p, "name").Trim();
        var pass = GetString(p, "password");
        var role = GetString(p, "role");
        if (username.Length == 0 || name.Length == 0 || string.IsNullOrEmpty(pass) || (role != "admin" && role != "operator"))
            throw new FrontendException("INVALID_INPUT", "Check the account details");
        if (!_db.CreateUser(username, pass, role, name))
            throw new FrontendException("CONFLICT", "Username already exists");
        // The reply re-reads the user list and picks the entry with the trimmed username, so it
        // reflects what the database stored.
        return ToContractUser(_db.GetUsers().First(u => u.Username == username));
    }

    private object? UsersDelete(System.Text.Json.JsonElement p)
    {
        RequireAdmin();
        // ParseUserId accepts only a JSON string of digits; a JSON number reads as "" and gives
        // NOT_FOUND.
        var id = ParseUserId(p);
        // Deleting one's own account is refused before the user is looked up. Any account whose
        // role is "admin" is refused afterwards, so this path cannot remove an administrator.
        if (id == _session.CurrentUser!.Id)
            throw new FrontendException("FORBIDDEN", "Permission denied");
        var user = _db.GetUsers().FirstOrDefault(u => u.Id == id)
                   ?? throw new FrontendException("NOT_FOUND", "Record not found");
        if (user.Role == "admin")
            throw new FrontendException("FORBIDDEN", "Administrator accounts cannot be deleted");
        _db.DeleteUser(id);
        return new Dictionary<string, object?>();
    }

    private object? UsersResetPassword(System.Text.Json.JsonElement p)
    {
        RequireAdmin();
        // Unlike delete, there is no role restriction on the target. An empty password, an unknown
        // id and a false result from ResetPassword all give the same INVALID_INPUT message.
        var id = ParseUserId(p);
        var pass = GetString(p, "password");
        if (string.IsNullOrEmpty(pass) || _db.GetUsers().All(u => u.Id != id))
            throw new FrontendException("INVALID_INPUT", "Check the account details");
        if (!_db.ResetPassword(id, pass))
            throw new FrontendException("INVALID_INPUT", "Check the account details");
        return new Dictionary<string, object?>();
    }

    // ---- bootstrap ----

    private object? Bootstrap()
    {
        // Works without a session: user-specific lists come back empty, while settings, the task
        // snapshot, algorithm, cloud, quota, network and version data are always included.
        var user = _session.CurrentUser;
        var savedHost = _db.GetConfig("device_host");
        // A persisted device_host replaces the in-memory host when they differ. With a signed-in
        // user, a host and no connection, AutoConnectAsync is then started without awaiting.
        if (!string.IsNullOrEmpty(savedHost) && _device.Host != savedHost) _device.Host = savedHost;
        // 已登录且有设备 host 但未连接 → 后台静默自动回连
        if (user != null && !string.IsNullOrEmpty(_device.Host) && !_device.IsConnected)
            _ = AutoConnectAsync();
        var settings = SettingsSnapshot();
        // The records and products counts are queried only when a user is signed in; otherwise 0
        // is logged.
        Serilog.Log.Information("Fenrevel bootstrap：user={User} records={Records} products={Products} device={Device}",
            user == null ? "(null)" : user.Username, user == null ? 0 : RecordsSnapshot().Count,
            user == null ? 0 : _db.GetCachedProducts().Count, string.IsNullOrWhiteSpace(_device.Host) ? "(none)" : _device.Host);
        // The strip-check entry here holds only the preference and connection state; no device
        // read is made during bootstrap.
        return new Dictionary<string, object?>
        {
            ["user"] = user == null ? null : ToContractUser(user),
            ["lastUsername"] = _db.GetConfig("last_username"),
            ["settings"] = settings,
            ["projects"] = user != null ? ProjectsSnapshot() : Array.Empty<object>(),
            ["devices"] = user != null ? DevicesSnapshot() : Array.Empty<object>(),
            // 登录前也给出条图开关偏好与连接状态
            ["stripCheck"] = new Dictionary<string, object?> { ["pref"] = StripCheckPref, ["connected"] = _device.IsConnected },
            ["records"] = user != null ? RecordsSnapshot() : Array.Empty<object>(),
            ["currentTask"] = _tasks.CurrentSnapshot(),
            ["algorithm"] = AlgorithmStatus(),
            ["cloud"] = CloudSnapshot(),
            ["quota"] = QuotaSnapshot(),
            ["binding"] = new Dictionary<string, object?> { ["name"] = _oem.Current.Branding.CompanyName },
            ["network"] = NetworkSnapshot(),
            ["appVersion"] = AppVersion.Current
        };
    }

    /// <summary>
    /// Built from the OEM profile's network defaults, not from the device that is currently
    /// selected.
    /// </summary>
    private Dictionary<string, object?> NetworkSnapshot()
    {
        var n = _oem.Current.NetworkDefaults;
        return new Dictionary<string, object?>
        {
            ["usbAddress"] = n.UsbDeviceIp,
            ["wifiAddress"] = n.DefaultDeviceIp,
            ["httpPort"] = n.DefaultHttpPort,
            ["videoPort"] = n.DefaultStreamPort
        };
    }

    // ---- settings ----

    private Dictionary<string, object?> SettingsSnapshot()
    {
        // A missing language setting falls back to CultureResolver.DefaultLanguage before being
        // cut to its first segment.
        var lang = _db.GetConfig("language") ?? CultureResolver.DefaultLanguage;
        // deviceId and deviceAddress both report the current host. Retention values are 0 when
        // missing or unparsable. Each profile field is "" when unset.
        return new Dictionary<string, object?>
        {
            ["revision"] = int.TryParse(_db.GetConfig("settings_revision"), out var rv) && rv > 0 ? rv : 1,
            ["language"] = lang.Split('-')[0].ToLowerInvariant(), // "zh-CN" → "zh"
            ["deviceId"] = _device.Host ?? "",
            ["deviceAddress"] = _device.Host ?? "",
            ["imageDirectory"] = AppPaths.EffectiveImageBase(_db, _paths.ImageBasePath),
            ["algorithmUrl"] = _algorithm.ServiceUrl,
            // 数据保留策略：条数/天数
            ["retentionCount"] = int.TryParse(_db.GetConfig("cleanup_max_records"), out var rc) ? rc : 0,
            ["retentionDays"] = int.TryParse(_db.GetConfig("cleanup_max_days"), out var rd) ? rd : 0,
            // 报告页「填写结果单信息」字段
            ["profile"] = new Dictionary<string, string>
            {
                ["pet_name"] = _db.GetConfig("profile_pet_name") ?? "",
                ["clinic_contact"] = _db.GetConfig("profile_clinic_contact") ?? "",
                ["clinic_name"] = _db.GetConfig("profile_clinic_name") ?? "",
                ["veterinarian_name"] = _db.GetConfig("profile_veterinarian_name") ?? "",
                ["pet_description"] = _db.GetConfig("profile_pet_description") ?? "",
            }
        };
    }

    /// <summary>
    /// Optimistic concurrency: expectedRevision is optional. When present it must equal the stored
    /// revision (default 1). Example: stored "3" accepts 3 and rejects 2 with CONFLICT. Without it
    /// no check is made.
    /// </summary>
    private object? SettingsSave(System.Text.Json.JsonElement p)
    {
        if (p.TryGetProperty("expectedRevision", out var er))
        {
            // A JSON number is parsed from its raw text, so 3.0 fails int.TryParse and becomes 0,
            // which never equals a stored revision of 1 or more. A JSON string such as "3" is
            // parsed as well.
            var given = er.ValueKind == System.Text.Json.JsonValueKind.Number ? (int.TryParse(er.GetRawText(), out var g) ? g : 0)
                      : int.TryParse(er.GetString(), out var gs) ? gs : 0;
            var current = int.TryParse(_db.GetConfig("settings_revision"), out var cr) && cr > 0 ? cr : 1;
            if (given != current)
                throw new FrontendException("CONFLICT", "Settings were modified by another window. Please refresh.");
        }
        if (p.TryGetProperty("language", out var lang))
        {
            // The code is matched case-insensitively as a prefix of the UiLanguages culture names,
            // and the first match's full culture is stored. Example: "en" stores the first listed
            // culture starting with "en". Blank or unmatched codes throw INVALID_INPUT.
            var code = lang.GetString();
            // 空或解析不出 → INVALID_INPUT
            var culture = string.IsNullOrWhiteSpace(code) ? null
                : CultureResolver.UiLanguages.FirstOrDefault(l => l.Culture.StartsWith(code!.Trim(), StringComparison.OrdinalIgnoreCase))?.Culture;
            if (culture == null)
                throw new FrontendException("INVALID_INPUT", "Unsupported language: " + (code ?? "(null)"));
            _db.SetConfig("language", culture);
        }
        // Both keys write the same device_host. When both are sent, deviceAddress is handled
        // second and wins. Blank strings and non-string values are ignored.
        foreach (var key in new[] { "deviceId", "deviceAddress" })
        {
            if (p.TryGetProperty(key, out var di) && di.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                var v = di.GetString()!.Trim();
                if (v.Length != 0) { _db.SetConfig("device_host", v); if (_device.Host != v) _device.Host = v; }
            }
        }
        // 数据保留策略（负数无效，保持原值）
        if (p.TryGetProperty("retentionCount", out var rc) && rc.ValueKind == System.Text.Json.JsonValueKind.Number && rc.GetInt32() >= 0)
            _db.SetConfig("cleanup_max_records", rc.GetInt32().ToString());
        // Both retention values accept only JSON numbers of 0 or more; negative numbers leave the
        // stored value unchanged, and 0 is stored as-is.
        if (p.TryGetProperty("retentionDays", out var rd) && rd.ValueKind == System.Text.Json.JsonValueKind.Number && rd.GetInt32() >= 0)
            _db.SetConfig("cleanup_max_days", rd.GetInt32().ToString());
        // 图片目录：校验 → 持久化 image_dir → 通知运行时换根（空值 = 恢复默认）
        if (p.TryGetProperty("imageDirectory", out var idEl) && idEl.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            // An empty or blank path clears image_dir, so EffectiveImageBase falls back to the
            // default image path, and the recomputed root is announced.
            var raw = (idEl.GetString() ?? "").Trim();
            if (raw.Length == 0) { _db.SetConfig("image_dir", ""); ImageRootChanged?.Invoke(ImageRootDirectory); }
            else
            {
                string full;
                // Relative paths are resolved against the process's current directory. Resolution
                // and directory creation errors both become INVALID_INPUT carrying the system
                // message; an existing directory is accepted.
                try { full = Path.GetFullPath(raw); }
                catch (Exception ex) { throw Fail("INVALID_INPUT", $"Invalid image directory: {raw} ({ex.Message})"); }
                try { Directory.CreateDirectory(full); }
                catch (Exception ex) { throw Fail("INVALID_INPUT", $"Cannot create image directory: {full} ({ex.Message})"); }
                _db.SetConfig("image_dir", full);
                ImageRootChanged?.Invoke(ImageRootDirectory);
            }
        }
        // 报告页「填写结果单信息」字段：仅送的字段写、未送字段保留原值；上限 1000 字
        if (p.TryGetProperty("profile", out var prof) && prof.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            // Only string values are written, trimmed and cut to their first 1000 characters (a
            // 1200-character name keeps 1000). Fields that are not sent keep their stored values.
            foreach (var key in new[] { "pet_name", "clinic_contact", "clinic_name", "veterinarian_name", "pet_description" })
            {
                if (!prof.TryGetProperty(key, out var v) || v.ValueKind != System.Text.Json.JsonValueKind.String) continue;
                var value = (v.GetString() ?? "").Trim();
                _db.SetConfig("profile_" + key, value.Length <= 1000 ? value : value[..1000]);
            }
        }
        // The revision is bumped on every accepted save, even one that changes nothing, and the
        // reply is a fresh snapshot carrying the new revision.
        BumpSettingsRevision(); // 设置版本 +1
        return SettingsSnapshot();
    }

    // ---- projects（产品 → 批次） ----

    private List<object?> ProjectsSnapshot()
    {
        // With a device binding, only cached products of the bound producer tenant are listed;
        // without one, every cached product is listed.
        var result = new List<object?>();
        var cached = _db.GetCachedProducts();
        var binding = _db.GetDeviceBinding();
        // 仪器绑定生产商下的产品才显示
        IEnumerable<CachedProduct> source = binding != null
            ? cached.Where(p => p.ProducerTenantId == binding.ProducerTenantId).ToList()
            : cached;
        foreach (var p in source)
        {
            // One database query per product fetches its reagent lots.
            var lots = _db.ListReagentLotsByProduct(p.ProductKey);
            // Lot status mapping: "active" stays "active", "recalled" becomes "disabled", and any
            // other value becomes "expired". The names map has only a "zh" key. Calibration is
            // null when no calibration version is cached.
            result.Add(new Dictionary<string, object?>
            {
                ["id"] = p.ProductKey,
                ["names"] = new Dictionary<string, string> { ["zh"] = p.ProductName },
                ["productKey"] = p.ProductKey,
                ["productName"] = p.ProductName,
                ["manufacturer"] = p.Producer,
                ["algorithmKey"] = p.AlgorithmType,
                ["version"] = p.Version,
                ["versionSeq"] = p.VersionSeq,
                ["species"] = SpeciesOf(p.ProductName),
                ["batches"] = lots.Select(l => new Dictionary<string, object?>
                {
                    ["id"] = l.LotNo,
                    ["status"] = l.Status == "active" ? "active"
                               : l.Status == "recalled" ? "disabled" : "expired"
                }).ToList(),
                ["calibration"] = string.IsNullOrEmpty(p.CalibrationVersion)
                    ? null : (object?)new Dictionary<string, object?> { ["version"] = p.CalibrationVersion },
                ["syncedAt"] = string.IsNullOrEmpty(p.SyncedAt) ? null : p.SyncedAt
            });
        }
        return result;
    }

    /// <summary>契约 species ∈ {canine,feline}：由产品名启发式判断。</summary>
    private static string[] SpeciesOf(string productName)
    {
        // Substring test on the lowercased product name: any name containing one of the three
        // markers gives feline, every other name gives canine, and the result always has exactly
        // one element.
        var lower = productName.ToLowerInvariant();
        return lower.Contains("猫") || lower.Contains("feline") || lower.Contains("cat")
            ? new[] { "feline" }
            : new[] { "canine" };
    }

    /// <summary>
    /// Holds at most one entry, the current host, and is empty when no host is set. Status is
    /// "connected" when IsConnected, "connecting" while this host is being connected, and
    /// "disconnected" otherwise. Firmware is included only when cached.
    /// </summary>
    private List<object?> DevicesSnapshot()
    {
        var list = new List<object?>();
        if (!string.IsNullOrWhiteSpace(_device.Host))
        {
            var d = new Dictionary<string, object?>
            {
                ["id"] = _device.Host,
                ["name"] = "BeldeDor Reader",
                ["address"] = _device.Host,
                ["status"] = _device.IsConnected ? "connected"
                           : (_connectingHost == _device.Host ? "connecting" : "disconnected"),
                ["connection"] = "http"
            };
            // 固件版本（从缓存）
            if (_lastFirmware != null)
                d["firmware"] = _lastFirmware;
            list.Add(d);
        }
        return list;
    }

    /// <summary>
    /// Three states: a null LastKnownHealthy gives "unknown", true gives "ready" and false gives
    /// "down".
    /// </summary>
    private Dictionary<string, object?> AlgorithmStatus() => new()
    {
        ["status"] = _algorithm.LastKnownHealthy == null ? "unknown" : _algorithm.LastKnownHealthy == true ? "ready" : "down"
    };

    /// <summary>图片存储根目录（image_dir 配置优先，否则为默认图片目录）。</summary>
    public string ImageRootDirectory => AppPaths.EffectiveImageBase(_db, _paths.ImageBasePath);

    /// <summary>图片根目录变更回调（settings.save 写入 image_dir 后调用）。</summary>
    public event Action<string>? ImageRootChanged;

    /// <summary>
    /// Takes the records returned by GetTestRecords(50) and runs one image query per record to
    /// build its imageUrl.
    /// </summary>
    private List<object?> RecordsSnapshot() =>
        _db.GetTestRecords(50).Select(r => (object?)ToContractRecord(r, ImageUrlOf(r.Id))).ToList();

    /// <summary>记录的首选图片（white 优先）转换为契约 imageUrl。</summary>
    private string? ImageUrlOf(int recordId)
    {
        // Prefers an image of type "white", then the first image of any type; with no images the
        // URL is null.
        var images = _db.GetImagesForRecord(recordId);
        var pick = images.FirstOrDefault(i => i.ImageType == "white") ?? images.FirstOrDefault();
        return pick == null ? null : FenrevelTaskRunner.BuildImageUrl(ImageRootDirectory, pick.FilePath);
    }

    /// <summary>核心 TestRecord → 契约 history 记录对象。</summary>
    internal static Dictionary<string, object?> ToContractRecord(TestRecord r, string? imageUrl = null) => new()
    {
        ["id"] = r.Id.ToString(),
        ["revision"] = 1, // 列表项恒为 1；详情中为复核版本
        ["sampleId"] = r.SampleId,
        ["projectId"] = r.ProductKey,
        ["project"] = r.ProductKey,
        ["species"] = r.Species == "cat" ? "feline" : r.Species == "dog" ? "canine" : r.Species,
        ["batch"] = r.LotNo,
        ["profile"] = new Dictionary<string, string>
        {
            ["pet_name"] = r.PetName, ["pet_description"] = r.PetDescription,
            ["clinic_name"] = r.HospitalName, ["veterinarian_name"] = r.DoctorName, ["clinic_contact"] = r.PhoneNumber
        },
        ["operator"] = r.OperatorName,
        ["createdAt"] = r.CreatedAt,
        ["completedAt"] = r.CompletedAt,
        ["status"] = MapStatus(r.CompletionStatus),
        ["imageUrl"] = imageUrl,
        ["result"] = null,
        ["advice"] = "",
        ["canReview"] = r.CompletionStatus == "completed" && r.HasAnalysis,
        ["revisions"] = Array.Empty<object?>(),
        ["logs"] = Array.Empty<object?>()
    };

    /// <summary>
    /// Any status other than "completed" or "cancelled", including empty or in-progress values,
    /// maps to "failed". The record list, the CSV filter and the report check all use this mapping.
    /// </summary>
    private static string MapStatus(string completionStatus) => completionStatus switch
    {
        "completed" => "completed",
        "cancelled" => "cancelled",
        _ => "failed"
    };

    /// <summary>
    /// The username shown is the one stored in config, not one read from the cloud session;
    /// syncedAt is null when there is no license info.
    /// </summary>
    private Dictionary<string, object?> CloudSnapshot()
    {
        var license = _db.GetLicenseInfo();
        return new Dictionary<string, object?>
        {
            ["server"] = _cloud.ServerUrl ?? "",
            ["username"] = _db.GetConfig("cloud_username") ?? "",
            ["status"] = _cloud.IsLoggedIn ? "connected" : "disconnected",
            ["activated"] = _activation.IsActivated,
            ["syncedAt"] = license?.LastSyncAt
        };
    }

    /// <summary>
    /// Without license info the counts and syncedAt are null, but canStart is still read from the
    /// license service.
    /// </summary>
    private Dictionary<string, object?> QuotaSnapshot()
    {
        var license = _db.GetLicenseInfo();
        return new Dictionary<string, object?>
        {
            ["remaining"] = license?.Remaining,
            ["used"] = license?.ConsumedUses,
            ["total"] = license?.TotalUses,
            ["canStart"] = _license.CanPerformDetection,
            ["syncedAt"] = license?.LastSyncAt
        };
    }

    /// <summary>
    /// The id is serialized as a string, matching ParseUserId, which accepts only string ids.
    /// </summary>
    private static Dictionary<string, object?> ToContractUser(User u) => new()
    {
        ["id"] = u.Id.ToString(),
        ["username"] = u.Username,
        ["name"] = u.FullName,
        ["role"] = u.Role
    };

    private async Task<object?> CloudLogin(System.Text.Json.JsonElement p)
    {
        // 合同：server/username/password。server 有值才覆盖（留空复用已保存地址）
        var server = GetString(p, "server").Trim();
        var username = GetString(p, "username").Trim();
        var password = GetString(p, "password");
        // The server URL is applied before the credentials are checked, so a request that then
        // fails INVALID_INPUT still leaves the new server set. A blank server keeps the saved one.
        if (server.Length > 0 && server != _cloud.ServerUrl)
            _cloud.ServerUrl = server;
        if (username.Length == 0 || password.Length == 0)
            throw new FrontendException("INVALID_INPUT", "username and password are required");

        // 保存云端账号密码到本地配置，供自动重连与设备激活使用
        _db.SetConfig("cloud_username", username);
        // The credentials are saved before the login attempt, so they stay stored even when the
        // login fails; AutoConnectCloudAsync and CloudActivate read them from here.
        _db.SetConfig("cloud_password", password);
        var result = await _cloud.LoginAsync(username, password);
        if (!result.IsSuccess)
        {
            // A failed login publishes the cloud state before throwing, so listeners see
            // "disconnected" together with the error.
            PublishSystem(new Dictionary<string, object?> { ["cloud"] = CloudSnapshot() });
            throw new FrontendException("CLOUD_CONNECT_FAILED", result.Error ?? "Cloud login failed");
        }
        // The activation re-register and the key registration each run in their own try, so one
        // failing does not stop the other or the product sync.
        try { await _activation.RetryRegisterAsync(); }
        catch (Exception ex) { Serilog.Log.Warning(ex, "网页端云端登录激活补注册失败（下次登录重试）"); }
        try { await _algoPkg.RegisterAsync(); }
        catch (Exception ex) { Serilog.Log.Warning(ex, "网页端云端登录公钥上报失败（下次登录重试）"); }
        // The license sync is started without awaiting, so the quota pushed below can be read
        // before it completes.
        _license.SyncWithCloudAsync();

        // 登录后自动同步产品/批次
        await SyncProductsCoreAsync();
        // The error key from SyncProductsCoreAsync is discarded here; the cloud snapshot is
        // returned and pushed whether or not the product sync succeeded.
        var snapshot = CloudSnapshot();
        PublishSystem(new Dictionary<string, object?>
        {
            ["cloud"] = snapshot,
            ["quota"] = QuotaSnapshot(),
            ["projects"] = ProjectsSnapshot()
        });
        return snapshot;
    }

    private async Task<object?> CloudActivate(System.Text.Json.JsonElement p)
    {
        // Activation needs stored cloud credentials from an earlier cloud.login; without them
        // NOT_CONFIGURED is thrown before any cloud call. A failure passes the result's ErrorKey
        // through as the error code.
        var code = GetString(p, "code").Trim();
        if (code.Length == 0) throw new FrontendException("INVALID_INPUT", "code is required");
        // 设备激活使用保存的云端账号密码；密码不进契约 payload
        var username = (_db.GetConfig("cloud_username") ?? "").Trim();
        var password = _db.GetConfig("cloud_password") ?? "";
        if (username.Length == 0 || password.Length == 0)
            throw new FrontendException("NOT_CONFIGURED", "Cloud account credentials are required before device activation");
        var result = await _activation.ActivateAsync(username, password, code);
        if (!result.Ok)
            throw new FrontendException(result.ErrorKey ?? "ACTIVATION_FAILED", result.Error ?? "Activation failed");
        PublishSystem(new Dictionary<string, object?> { ["cloud"] = CloudSnapshot() });
        return new Dictionary<string, object?> { ["ok"] = true, ["serial"] = result.DeviceSerial };
    }

    // ---- records.get / records.exportCsv ----

    private static FrontendException Fail(string key, string message) => new(key, message);

    /// <summary>recordId 入参兼容 "t-N"（刚完成的任务）与记录主键数值串。</summary>
    private int GetRecordId(System.Text.Json.JsonElement p)
    {
        // Accepts three forms: a string starting with "t-" is mapped through the task runner, a
        // decimal string is parsed, and a JSON integer is read. Examples: "42" and 42 both give
        // 42, and "t-7" gives the record of task t-7. Anything else, including an unknown task,
        // gives 0, which callers pass on to RecordOrThrow.
        if (p.ValueKind == System.Text.Json.JsonValueKind.Object && p.TryGetProperty("recordId", out var v))
        {
            if (v.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                var s = v.GetString() ?? "";
                if (s.StartsWith("t-", StringComparison.Ordinal))
                    return _tasks.RecordIdOfTask(s) ?? 0;
                if (int.TryParse(s, out var n)) return n;
            }
            if (v.ValueKind == System.Text.Json.JsonValueKind.Number && v.TryGetInt32(out var num)) return num;
        }
        return 0;
    }

    /// <summary>recordId 是否为任务 id（"t-" 前缀）。</summary>
    private static bool IsTaskId(System.Text.Json.JsonElement p) =>
        p.ValueKind == System.Text.Json.JsonValueKind.Object
        && p.TryGetProperty("recordId", out var v)
        && v.ValueKind == System.Text.Json.JsonValueKind.String
        && (v.GetString() ?? "").StartsWith("t-", StringComparison.Ordinal);

    /// <summary>
    /// Every record-based handler goes through here, so a missing record is always NOT_FOUND.
    /// </summary>
    private TestRecord RecordOrThrow(int recordId) =>
        _db.GetTestRecord(recordId) ?? throw Fail("NOT_FOUND", "Record not found");

    private object? RecordGet(System.Text.Json.JsonElement p)
    {
        // Builds the detail from the same helpers that RecordUpdateReview uses for its reply.
        return RecordDetailSnapshot(RecordOrThrow(GetRecordId(p)));
    }

    /// <summary>records.get 响应（= 列表项 ∪ revision/advice/revisions/result）。</summary>
    private Dictionary<string, object?> RecordDetailSnapshot(TestRecord r)
    {
        // The revision state is loaded once and drives the revision number, the revision list and
        // the overrides in result, so the three stay consistent.
        var review = A7ReviewStore.Load(_db, r.Id);
        var dict = ToContractRecord(r, ImageUrlOf(r.Id));
        dict["revision"] = review.Revision;
        // Advice is kept in config under a per-record key; RecordUpdateReview writes it and
        // ReportCore reads it.
        dict["advice"] = _db.GetConfig($"a7_advice:{r.Id}") ?? "";
        dict["revisions"] = review.Revisions.Select(rv => (object?)new Dictionary<string, object?>
        {
            ["position"] = rv.Position,
            ["originalGrade"] = rv.OriginalGrade,
            ["finalGrade"] = rv.FinalGrade,
            ["reason"] = rv.Reason,
            ["operator"] = rv.Operator,
            ["time"] = rv.Time
        }).ToList();
        dict["result"] = BuildResultSnapshot(r, review);
        return dict;
    }

    /// <summary>record.result 快照：原始分级与叠加复核覆盖后的最终分级（仅网格且条图有效时）。</summary>
    private object? BuildResultSnapshot(TestRecord r, A7ReviewState review)
    {
        var analysis = _db.GetAnalysisResult(r.Id);
        // Returns null unless an analysis exists, is a grid result and passes the strip check. Any
        // species other than "dog" uses the feline terminology.
        if (analysis == null || !analysis.IsGridResult || !AllergenMaps.IsStripValid(analysis)) return null;
        try
        {
            var terminology = A7ReportData.LoadTerminology(AppContext.BaseDirectory, r.Species != "dog", A7ReportData.LocaleKey(_db.GetConfig("language")));
            var positions = terminology["allergens"]!.AsArray();
            var original = A7ReportData.BuildFinalGrades(positions, analysis);
            // The array is cloned so the original grades stay unchanged while overrides are
            // applied to the copy.
            var final = (int[])original.Clone();
            // Each override key is matched against every position, and keys not in the terminology
            // are ignored. Example: positions [A1, A2, A3], original [0, 2, 1] and overrides {A2:
            // 3} give final [0, 3, 1].
            foreach (var kv in review.Overrides)
                for (int i = 0; i < positions.Count; i++)
                    if (positions[i]!["position"]!.GetValue<string>() == kv.Key) final[i] = kv.Value;
            return new Dictionary<string, object?>
            {
                ["kind"] = "allergen",
                ["finalGrades"] = final,
                ["originalGrades"] = original
            };
        }
        catch (Exception ex) { Serilog.Log.Warning(ex, "result 快照构建失败（术语表缺失等）record={Id}", r.Id); return null; }
    }

    /// <summary>records.updateReview：写档案字段与临床建议，
    /// 并按 revisions（逐项复核）或 finalGrades（报告页最终分级）记录复核条目；
    /// 最终值与当前有效值相同的项不落条目。</summary>
    private async Task<object?> RecordUpdateReview(System.Text.Json.JsonElement p)
    {
        // Keeps the async signature; every step below runs synchronously.
        await Task.CompletedTask;
        // Decided from the raw recordId before it is mapped, so a "t-" task id turns off the
        // expectedRevision check further down.
        bool taskScope = IsTaskId(p);
        var recordId = GetRecordId(p);
        var r = RecordOrThrow(recordId);

        // 报告页「填写结果单信息」档案字段：写入记录快照
        if (p.TryGetProperty("profile", out var prof) && prof.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            // Missing or non-string profile keys become "" and all five fields are written
            // together, so omitted fields are cleared here, unlike the settings profile, which
            // keeps omitted fields.
            string ProfileText(string k) => prof.TryGetProperty(k, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() ?? "" : "";
            _db.UpdateReportSnapshot(recordId, r.Species, ProfileText("pet_name"), ProfileText("pet_description"),
                ProfileText("clinic_name"), ProfileText("veterinarian_name"), ProfileText("clinic_contact"));
        }
        // Advice over 1500 characters throws before any grade change, but profile fields sent in
        // the same request have already been written above.
        if (p.TryGetProperty("clinicalAdvice", out var adv) && adv.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            var text = adv.GetString() ?? "";
            if (text.Length > 1500)
                throw Fail("INVALID_INPUT", "Clinical advice must be 1500 characters or fewer");
            _db.SetConfig($"a7_advice:{recordId}", text);
        }

        // 分级部分：revisions（逐项复核）或 finalGrades（报告页最终分级）→ 统一成 (position, original, final, reason)
        List<(string Position, int OriginalGrade, int FinalGrade, string Reason)>? changes = null;
        // Empty arrays count as absent. When both arrays are sent, revisions is used and
        // finalGrades is ignored.
        bool hasRevisions = p.TryGetProperty("revisions", out var revisions) && revisions.ValueKind == System.Text.Json.JsonValueKind.Array && revisions.GetArrayLength() > 0;
        bool hasFinalGrades = p.TryGetProperty("finalGrades", out var finalGrades) && finalGrades.ValueKind == System.Text.Json.JsonValueKind.Array && finalGrades.GetArrayLength() > 0;
        if (hasRevisions || hasFinalGrades)
        {
            // An analysis result is required only when grades change; profile or advice updates
            // work without one.
            var analysis = _db.GetAnalysisResult(recordId)
                ?? throw Fail("NOT_FOUND", "Analysis result not found");
            var positions = A7ReportData.LoadTerminology(AppContext.BaseDirectory, r.Species != "dog", A7ReportData.LocaleKey(_db.GetConfig("language")))["allergens"]!.AsArray();
            var original = A7ReportData.BuildFinalGrades(positions, analysis);
            // Maps each terminology position to its analysed grade; if a position name repeated,
            // the later index would win.
            var originalByPosition = new Dictionary<string, int>();
            for (int i = 0; i < positions.Count; i++)
                originalByPosition[positions[i]!["position"]!.GetValue<string>()] = original[i];
            changes = new List<(string, int, int, string)>();
            if (hasRevisions)
            {
                // Entries without a position are skipped. The final grade is the first
                // non-negative integer among "finalGrade", "grade" and "final_grade", else -1.
                // Example: {"position":"B3","grade":2} gives 2. An unknown position gets an
                // original grade of 0.
                foreach (var g in revisions.EnumerateArray())
                {
                    string StrOf(string k) => g.TryGetProperty(k, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() ?? "" : "";
                    int IntOf(string k) => g.TryGetProperty(k, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number && v.TryGetInt32(out var n) ? n : -1;
                    var pos = StrOf("position");
                    if (pos.Length == 0) continue;
                    var finalGrade = IntOf("finalGrade") >= 0 ? IntOf("finalGrade")
                        : IntOf("grade") >= 0 ? IntOf("grade") : IntOf("final_grade");
                    changes.Add((pos, originalByPosition.TryGetValue(pos, out var o) ? o : 0, finalGrade, StrOf("reason")));
                }
            }
            else
            {
                // 核心主键作用域：报告页逐项修正最终值 → 与当前有效值不同才记复核条目
                var currentReview = A7ReviewStore.Load(_db, recordId);
                // Effective grades are the analysed grades with existing overrides applied;
                // comparing against them means resubmitting the same report values adds no
                // entries.
                var effective = A7ReviewStore.EffectiveGrades(positions, analysis, currentReview);
                // Bounded by both lengths, so extra submitted values are ignored and non-integer
                // values are skipped. Example: effective [0, 3, 1] (A2 overridden) and submitted
                // [0, 2, 1] give one change for A2 with original 2 and final 2.
                for (int i = 0; i < positions.Count && i < finalGrades.GetArrayLength(); i++)
                {
                    var fEl = finalGrades[i];
                    if (fEl.ValueKind != System.Text.Json.JsonValueKind.Number || !fEl.TryGetInt32(out var f)) continue;
                    var pos = positions[i]!["position"]!.GetValue<string>();
                    if (f != effective[i])
                        changes.Add((pos, original[i], f, "网页端结果复核"));
                }
            }
        }

        // 一次落盘
        if (changes != null && changes.Count > 0)
        {
            // Reloaded just before writing. Outside task scope a numeric expectedRevision must
            // equal the current revision or the next one: at revision 4, values 4 and 5 pass,
            // while 3 and 6 throw REVISION_CONFLICT.
            var review = A7ReviewStore.Load(_db, recordId);
            // expectedRevision 容差一档（当前版本或 +1）；任务 id 作用域不校验
            if (p.TryGetProperty("expectedRevision", out var erv) && erv.ValueKind == System.Text.Json.JsonValueKind.Number
                && erv.TryGetInt32(out var exp) && !taskScope && exp != review.Revision && exp != review.Revision + 1)
                throw Fail("REVISION_CONFLICT", Resources.Messages.A7Rev_Conflict);
            // Entries are attributed to the session username, or "" when there is none.
            var ident = _session.CurrentUser?.Username ?? "";
            foreach (var c in changes)
            {
                // Each call receives the revision returned by the previous one, so the entries
                // chain versions. A failure partway through throws REVIEW_FAILED after the earlier
                // entries have been written.
                try { review = A7ReviewStore.ApplyRevision(_db, recordId, c.Position, c.OriginalGrade, c.FinalGrade, c.Reason, ident, review.Revision); }
                catch (A7ReportData.A7ReportException ex) { throw Fail("REVIEW_FAILED", ex.Message); }
            }
        }
        // The record list is pushed even when only the profile or advice changed, and the reply
        // re-reads the record so it shows what was stored.
        PublishSystem(new Dictionary<string, object?> { ["records"] = RecordsSnapshot() });
        return RecordDetailSnapshot(RecordOrThrow(recordId));
    }

    // ---------- reports.preview / reports.export ----------

    /// <summary>
    /// 网格结果有效时走 A7 报告 HTML（导出为 PDF）；否则回落通用报告 HTML（导出为 .html）。
    /// </summary>
    private async Task<object?> ReportCore(System.Text.Json.JsonElement p, string mode)
    {
        var recordId = GetRecordId(p);
        var r = RecordOrThrow(recordId);
        // Only records whose mapped status is "completed" can be previewed, exported or printed.
        if (MapStatus(r.CompletionStatus) != "completed")
            throw Fail("INVALID_STATE", "Record is not completed");
        var analysis = _db.GetAnalysisResult(recordId);
        // Picks the allergen report path; every other record, including one with no analysis,
        // takes the generic report path below.
        bool gridValid = analysis != null && analysis.IsGridResult && AllergenMaps.IsStripValid(analysis);
        // 报告档案取记录快照
        var profile = ReportSnapshotResolver.Resolve(r, new ReportExportOptions { IsCat = r.Species != "dog" });
        // Report profile fields come from ReportSnapshotResolver for the record; advice comes from
        // the same per-record config key that RecordGet reads.
        var input = new A7ReportData.A7ReportInput
        {
            // null → ""（避免 HTML 编码时抛 ArgumentNullException）
            PetName = profile.PetName ?? "", PetDescription = profile.PetDescription ?? "",
            ClinicName = profile.HospitalName ?? "", ClinicContact = profile.PhoneNumber ?? "",
            VeterinarianName = profile.DoctorName ?? "",
            ClinicalAdvice = _db.GetConfig($"a7_advice:{recordId}") ?? "",
            ReportDate = A7ReportData.ReportDateOf(r)
        };
        // 请求显式语言优先，否则取配置语言
        var language = A7ReportData.LocaleKey(GetString(p, "language").Length > 0 ? GetString(p, "language") : _db.GetConfig("language"));
        // A non-empty "language" string in the request wins over the configured language; either
        // value is normalized by LocaleKey.
        try
        {
            if (gridValid)
            {
                // Grade overrides are applied to the allergen HTML; a null from OverridesOrNull
                // leaves the analysed grades unchanged.
                var finalOverrides = A7ReviewStore.OverridesOrNull(A7ReviewStore.Load(_db, recordId));
                string html = A7ReportData.BuildHtml(AppContext.BaseDirectory, profile.IsCat, language, input, analysis!, finalOverrides);
                if (mode == "export")
                {
                    // The chosen folder is remembered before cancellation is checked. Cancelling
                    // returns {cancelled: true}. Otherwise the PDF is produced from the HTML by
                    // A7ReportPdfService with a 90_000 argument and then opened.
                    var exportPath = AskSavePath(r.SampleId, pdf: true, _db.GetConfig("export_last_dir"));
                    if (exportPath != null) RememberExportDir(exportPath);
                    if (exportPath == null) return ExportCancelled();
                    await A7ReportPdfService.PrintAsync(html, exportPath, null, 90_000);
                    Serilog.Log.Information("A7 报告导出成功(web) record={Id} path={Path}", recordId, exportPath);
                    OpenExported(exportPath);
                    return new Dictionary<string, object?> { ["path"] = exportPath };
                }
                // Preview returns the HTML and print adds action "print"; any mode other than
                // "export" writes no file.
                return mode == "print" ? new Dictionary<string, object?> { ["html"] = html, ["action"] = "print" } : new Dictionary<string, object?> { ["html"] = html };
            }
            // The generic report combines the record, its possibly null analysis, concentration
            // results and an image tag built from the stored images.
            var legacyHtml = ReportExport.BuildGenericReport(
                r, analysis, _db.GetConcentrationResults(recordId),
                ReportExport.BuildImageTag(analysis, _db.GetImagesForRecord(recordId)));
            if (mode == "export")
            {
                var exportPath = AskSavePath(r.SampleId, pdf: false, _db.GetConfig("export_last_dir"));
                if (exportPath != null) RememberExportDir(exportPath);
                if (exportPath == null) return ExportCancelled();
                // Written as UTF-8 without a byte order mark, unlike the CSV content, which starts
                // with one.
                File.WriteAllText(exportPath, legacyHtml, new System.Text.UTF8Encoding(false));
                OpenExported(exportPath);
                return new Dictionary<string, object?> { ["path"] = exportPath };
            }
            return mode == "print" ? new Dictionary<string, object?> { ["html"] = legacyHtml, ["action"] = "print" } : new Dictionary<string, object?> { ["html"] = legacyHtml };
        }
        catch (A7ReportData.A7ReportException ex) { throw Fail("REPORT_FAILED", ex.Message); }
        catch (FileNotFoundException ex) { throw Fail("REPORT_FAILED", ex.Message); }
    }

    /// <summary>
    /// 导出保存对话框。环境变量 OV_TEST_EXPORT_PATH 非空时直接返回该路径（自动化测试用）。
    /// </summary>
    private static string? AskSavePath(string sampleId, bool pdf, string? initialDir = null)
    {
        var auto = Environment.GetEnvironmentVariable("OV_TEST_EXPORT_PATH");
        if (!string.IsNullOrEmpty(auto)) return auto;
        // The file name is "report-" plus the sanitized sample id, so "A/01:x" becomes
        // "report-A01x.pdf" on Windows. The initial folder is the remembered export folder if it
        // still exists, else the Reports folder under Documents, created on demand.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = pdf ? Resources.Common.SaveDialog_PdfFilter : Resources.Common.SaveDialog_HtmlFilter,
            FileName = "report-" + SafeFileName(sampleId) + (pdf ? ".pdf" : ".html"),
            // 上次导出所在目录优先，无则默认 Reports 目录
            InitialDirectory = !string.IsNullOrEmpty(initialDir) && Directory.Exists(initialDir)
                ? initialDir : ReportsDir()
        };
        // ShowDialog returns bool?, and only true yields a path; false or null both mean
        // cancelled.
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }
    /// <summary>记住本次导出所在目录，下次导出的保存对话框打开即此目录。</summary>
    private void RememberExportDir(string filePath)
    {
        try
        {
            // Stores the folder of the full path; any failure, including path resolution, is
            // swallowed.
            var dir = Path.GetDirectoryName(Path.GetFullPath(filePath));
            if (!string.IsNullOrEmpty(dir)) _db.SetConfig("export_last_dir", dir);
        }
        catch { /* 记忆目录为增量体验，写失败不阻断导出 */ }
    }
    /// <summary>
    /// Lets the front end tell a cancelled dialog apart from a finished export, which returns a
    /// path.
    /// </summary>
    private static Dictionary<string, object?> ExportCancelled() =>
        new() { ["cancelled"] = true };
    /// <summary>导出完成后用系统默认应用打开文件；设置了 OV_TEST_EXPORT_PATH（自动化测试）时不打开。</summary>
    private static void OpenExported(string path)
    {
        // Opens the file with the shell's default handler; a failure to open is logged and does
        // not change the export result.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("OV_TEST_EXPORT_PATH"))) return;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "导出后打开文件失败（不影响导出结果）path={Path}", path);
        }
    }
    private static string ReportsDir()
    {
        // Created on every call; CreateDirectory does nothing when the folder already exists.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BeldeDor Reports");
        Directory.CreateDirectory(dir);
        return dir;
    }
    private static string SafeFileName(string name)
    {
        var sb = new System.Text.StringBuilder();
        // Drops every character that Path.GetInvalidFileNameChars lists. A null name or a name
        // made only of invalid characters (for example "::") gives "record".
        foreach (var c in name ?? "record")
            if (!Path.GetInvalidFileNameChars().Contains(c)) sb.Append(c);
        return sb.Length > 0 ? sb.ToString() : "record";
    }

    /// <summary>records.exportCsv：按 filters（status/species）筛选最近记录，生成带 BOM 的 CSV 文本。</summary>
    private object? RecordsExportCsv(System.Text.Json.JsonElement p)
    {
        // "filters" is optional and must be an object. Status is compared with the mapped contract
        // status, while species is compared with the raw stored species value, not the contract
        // names "feline" and "canine".
        System.Text.Json.JsonElement? filters = p.ValueKind == System.Text.Json.JsonValueKind.Object
            && p.TryGetProperty("filters", out var f) && f.ValueKind == System.Text.Json.JsonValueKind.Object ? f : null;
        string Filter(string k) => filters.HasValue && filters.Value.TryGetProperty(k, out var v)
            && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() ?? "" : "";
        // Every field is quoted and inner quotes are doubled: He said "hi" becomes "He said
        // ""hi""". A null value becomes an empty quoted field.
        static string CsvField(object? v) => "\"" + (v?.ToString() ?? "").Replace("\"", "\"\"") + "\"";
        var status = Filter("status"); var species = Filter("species");
        // Filtering runs over the records returned by GetTestRecords(50), so older records never
        // reach the CSV.
        var rows = _db.GetTestRecords(50).Where(r =>
            (status.Length == 0 || MapStatus(r.CompletionStatus) == status) &&
            (species.Length == 0 || r.Species == species));
        var csv = new System.Text.StringBuilder("\uFEFF"); // BOM：Excel 正确识别 UTF-8 中文
        csv.AppendLine("Sample ID,Project,Species,Batch,Operator,Created,Completed,Status");
        foreach (var r in rows)
            csv.AppendLine(string.Join(",", CsvField(r.SampleId), CsvField(r.ProductKey), CsvField(r.Species), CsvField(r.LotNo), CsvField(r.OperatorName), CsvField(r.CreatedAt), CsvField(r.CompletedAt), CsvField(MapStatus(r.CompletionStatus))));
        // The name uses local time, and the CSV text is returned inline for the front end to save.
        var file = new Dictionary<string, object?>
        {
            ["name"] = $"records-{DateTime.Now:yyyyMMdd-HHmmss}.csv",
            ["content"] = csv.ToString(),
            ["type"] = "text/csv;charset=utf-8"
        };
        return new Dictionary<string, object?> { ["file"] = file };
    }

    private object? PickDirectory()
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog();
        // A cancelled dialog returns null rather than an empty object.
        if (dlg.ShowDialog() != true) return null; // 用户取消
        return new Dictionary<string, object?> { ["path"] = dlg.FolderName };
    }

    private async Task<object?> AlgorithmTest()
    {
        // Runs a live health check and maps it to connected or disconnected, unlike
        // AlgorithmStatus, which reports the last known state.
        var ok = await _algorithm.CheckHealthAsync();
        return new Dictionary<string, object?> { ["status"] = ok ? "connected" : "disconnected" };
    }

    // ---------- 算法包 / 校准导入 ----------

    /// <summary>algorithm.updatePackage：列出云端算法包 → 取首条 id 下载解密落盘。</summary>
    private async Task<object?> AlgorithmUpdatePackage()
    {
        // Requires a logged-in cloud client. A failed list call is treated like an empty list
        // (NOT_FOUND). Only the first package is used, and its id must parse as an integer.
        if (!_cloud.IsLoggedIn) throw Fail("NOT_CONFIGURED", "Cloud login required before algorithm package update");
        var list = await _cloud.ListAlgorithmPackagesAsync();
        var pkgs = list.IsSuccess ? list.Value! : new List<CloudAlgorithmPackageInfo>();
        if (pkgs.Count == 0) throw Fail("NOT_FOUND", "No algorithm packages found");
        if (!int.TryParse(pkgs[0].Id, out var id)) throw Fail("INVALID_INPUT", "Package id invalid");
        // A null result covers both download and decrypt failures; on success the reply reports
        // the JSON length.
        var json = await _algoPkg.DownloadAndDecryptAsync(id);
        if (json == null) throw Fail("ALGORITHM_PACKAGE_FAILED", "Package download/decrypt failed");
        Serilog.Log.Information("算法包 #{Id} 更新完成(web)：{N} 字节", id, json.Length);
        return new Dictionary<string, object?> { ["ok"] = true, ["id"] = id, ["bytes"] = json.Length };
    }

    /// <summary>calibrations.import：文件经 base64 传入 → 落临时文件 →
    /// CalibrationService.ImportOvcal → 删除临时文件。</summary>
    private object? CalibrationImport(System.Text.Json.JsonElement p)
    {
        // The name is optional and sanitized before it goes into the temp file name. The base64
        // text must be present and well formed.
        var name = GetString(p, "name");
        var b64 = GetString(p, "base64");
        if (b64.Length == 0) throw Fail("INVALID_INPUT", "base64 is required");
        byte[] bytes;
        try { bytes = Convert.FromBase64String(b64); }
        catch (FormatException) { throw Fail("INVALID_INPUT", "base64 malformed"); }
        // A GUID in "N" form makes each temp name unique, for example "ovcal-" + 32 hex digits +
        // "-cal.ovcal".
        var tmp = Path.Combine(Path.GetTempPath(), $"ovcal-{Guid.NewGuid():N}-{SafeFileName(name)}");
        File.WriteAllBytes(tmp, bytes);
        try
        {
            if (!_calibration.ImportOvcal(tmp)) throw Fail("CALIBRATION_FAILED", "Calibration import rejected (signature/format)");
            return new Dictionary<string, object?> { ["ok"] = true };
        }
        finally
        {
            // Deletion runs whether the import succeeds, is rejected or throws; a deletion failure
            // is ignored.
            try { File.Delete(tmp); } catch { /* 临时文件删除 best-effort */ }
        }
    }

    // ---------- 额度 / 更新 ----------

    /// <summary>quota.sync：强制联网对账 → 回推 system.updated(quota)。</summary>
    private async Task<object?> QuotaSync()
    {
        // Here the license sync is awaited, unlike in the login paths, so the pushed and returned
        // quota reflect its result.
        await _license.SyncWithCloudAsync();
        PublishSystem(new Dictionary<string, object?> { ["quota"] = QuotaSnapshot() });
        return QuotaSnapshot();
    }

    /// <summary>updates.check：target 为 "firmware" 时检查固件更新；否则比对云端最新应用版本与本程序版本。</summary>
    private async Task<object?> UpdatesCheck(System.Text.Json.JsonElement p)
    {
        // A target of "firmware" checks the device firmware; any other value, or none, checks the
        // application release.
        if (GetString(p, "target") == "firmware")
        {
            var firmwareStatus = await _firmware.CheckFirmwareUpdateAsync();
            // Prefers the version the firmware service read, falling back to the cache; a
            // non-empty value is written back to the cache for the device list.
            var cur = _firmware.DeviceVersion ?? _lastFirmware;
            var latest = _firmware.LatestFirmwareVersion;
            if (!string.IsNullOrEmpty(cur)) _lastFirmware = cur; // 回填设备列表展示用版本
            // Any check status other than HasUpdate returns available = false with the status name
            // as the reason.
            if (firmwareStatus != FirmwareCheckStatus.HasUpdate)
                return new Dictionary<string, object?>
                {
                    ["available"] = false,
                    ["reason"] = firmwareStatus.ToString(),
                    ["version"] = latest,
                    ["current"] = cur
                };
            return new Dictionary<string, object?> { ["available"] = true, ["id"] = "firmware", ["version"] = latest, ["current"] = cur };
        }
        var info = await _cloud.GetLatestVersionAsync();
        // The running version is the assembly version; a null release, a null assembly version or
        // a release that is not newer all give available = false.
        var currentVersion = typeof(FenrevelBackend).Assembly.GetName().Version;
        if (info == null || currentVersion == null || !IsNewerVersion(info.Version, currentVersion))
            return new Dictionary<string, object?> { ["available"] = false };
        return new Dictionary<string, object?>
        {
            ["available"] = true,
            ["id"] = info.Version, // 版本即唯一标识
            ["version"] = info.Version
        };
    }

    /// <summary>updates.install：target 为 "firmware" 时执行固件升级并刷新版本；
    /// 否则用系统默认方式打开最新应用版本的下载地址（相对地址拼接云端服务器地址）。</summary>
    private async Task<object?> UpdatesInstall(System.Text.Json.JsonElement p)
    {
        if (GetString(p, "target") == "firmware")
        {
            // A false result throws FIRMWARE_UPDATE_FAILED. On success the version is read again
            // from the device and the device list is republished.
            var ok = await _firmware.PerformUpdateAsync();
            if (!ok) throw Fail("FIRMWARE_UPDATE_FAILED", "Firmware update failed (see log)");
            var fw = await _device.GetFirmwareVersionAsync();
            _lastFirmware = fw ?? _lastFirmware;
            PublishSystem(new Dictionary<string, object?> { ["devices"] = DevicesSnapshot() });
            return new Dictionary<string, object?> { ["ok"] = true, ["version"] = _lastFirmware };
        }
        var info = await _cloud.GetLatestVersionAsync() ?? throw Fail("NOT_FOUND", "No app release available");
        var url = info.DownloadUrl;
        // A download URL without an http or https scheme is treated as relative to the cloud
        // server: trailing and leading slashes are trimmed and joined with one "/", so "srv/" and
        // "/files/a.zip" give "srv/files/a.zip".
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            url = _cloud.ServerUrl.TrimEnd('/') + "/" + url.TrimStart('/');
        // The URL is handed to the shell's default handler; the application does not download or
        // install the release itself.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        return new Dictionary<string, object?> { ["ok"] = true, ["version"] = info.Version };
    }

    /// <summary>"v1.2.3" 形式版本号（缺位补 0）是否新于当前版本。</summary>
    private static bool IsNewerVersion(string latest, Version current)
    {
        if (string.IsNullOrWhiteSpace(latest)) return false;
        var parts = latest.Trim().TrimStart('v', 'V').Split('.');
        if (parts.Length < 1 || !int.TryParse(parts[0], out var major)) return false;
        var minor = parts.Length > 1 && int.TryParse(parts[1], out var mi) ? mi : 0;
        var build = parts.Length > 2 && int.TryParse(parts[2], out var bu) ? bu : 0;
        return new Version(major, minor, build) > current;
    }

    // ---------- 云端产品同步 ----------

    private async Task<object?> ProjectsSync()
    {
        // Requires a session and a configured cloud server. It first runs AutoConnectCloudAsync,
        // which can already sync products, then syncs again and maps any error key through
        // MainViewModel.MapDeviceBindingErrorToMessage.
        RequireSession();
        if (!_cloud.IsConfigured)
            throw new FrontendException("NOT_CONFIGURED", "Cloud server is not configured");
        // AutoConnectCloudAsync catches its own exceptions, so the outcome is judged only by
        // IsLoggedIn afterwards.
        await AutoConnectCloudAsync();
        if (!_cloud.IsLoggedIn)
            throw new FrontendException("CLOUD_CONNECT_FAILED", "Cloud is not connected");
        var error = await SyncProductsCoreAsync();
        if (error != null)
            throw new FrontendException("SYNC_FAILED", ViewModels.MainViewModel.MapDeviceBindingErrorToMessage(error));
        PublishSystem(new Dictionary<string, object?>
        {
            ["cloud"] = CloudSnapshot(),
            ["quota"] = QuotaSnapshot(),
            ["projects"] = ProjectsSnapshot()
        });
        return new Dictionary<string, object?> { ["ok"] = true };
    }

    /// <summary>自动连云端：会话失效或未登录时用保存的账号密码重连，成功后对账并同步产品。</summary>
    private async Task AutoConnectCloudAsync()
    {
        try
        {
            if (!_cloud.IsConfigured) return;
            // The session is validated only when the client reports logged in. IsLoggedIn is read
            // again below, so if validation leaves the client logged out, the saved credentials
            // are used.
            bool expired = _cloud.IsLoggedIn && !await _cloud.ValidateSessionAsync();
            if (expired)
                Serilog.Log.Warning("网页端启动会话自检：云端会话已失效，已清 token，改用保存的账号密码自动重连");
            bool freshLogin = false;
            if (!_cloud.IsLoggedIn)
            {
                var username = (_db.GetConfig("cloud_username") ?? "").Trim();
                var password = _db.GetConfig("cloud_password") ?? "";
                // Without saved credentials the method returns without publishing, so the cloud
                // state shown stays as it was.
                if (username.Length == 0 || password.Length == 0)
                {
                    Serilog.Log.Information("网页端启动自动连接云端跳过：未保存云端账号/密码");
                    return;
                }
                var result = await _cloud.LoginAsync(username, password);
                // A failed automatic login publishes the cloud state and returns; products and
                // quota are not synced.
                if (!result.IsSuccess)
                {
                    Serilog.Log.Warning("网页端启动自动连接云端失败（用户 {User}）：{Error}", username, result.Error);
                    PublishSystem(new Dictionary<string, object?> { ["cloud"] = CloudSnapshot() });
                    return;
                }
                freshLogin = true;
                Serilog.Log.Information("网页端启动自动连接云端成功（用户 {User}）", username);
            }
            else
            {
                Serilog.Log.Information("网页端启动自动连接云端成功（token 会话验活通过）");
            }
            // The license sync is not awaited, and the product sync's error key is ignored; the
            // three snapshots are pushed either way.
            _license.SyncWithCloudAsync();
            await SyncProductsCoreAsync();
            PublishSystem(new Dictionary<string, object?>
            {
                ["cloud"] = CloudSnapshot(),
                ["quota"] = QuotaSnapshot(),
                ["projects"] = ProjectsSnapshot()
            });
            // The activation re-register runs only after a password login in this call, not when
            // an existing token passed validation.
            if (freshLogin)
            {
                try { await _activation.RetryRegisterAsync(); }
                catch (Exception ex) { Serilog.Log.Warning(ex, "网页端激活补注册失败（下次登录重试）"); }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "网页端启动自动连接云端异常（不阻断会话）");
        }
    }

    /// <summary>产品同步：生产商公钥 → 设备绑定 → 产品详情（不回退版本）→ 批次 → 批次校验。
    /// 成功返回 null，失败返回错误键。</summary>
    private async Task<string?> SyncProductsCoreAsync()
    {
        // Order of steps: producers, producer keys, device products, binding, product details and
        // lots, then lot validation. A failed device-products call returns its error key and stops
        // before the binding, products and lots are touched.
        if (!_cloud.IsLoggedIn) return "not_logged_in";
        var producersResult = await _cloud.GetProducersAsync();
        // A failed producer list becomes an empty list, so the key-ring step then caches nothing.
        var producers = producersResult.IsSuccess ? producersResult.Value! : new List<AuthorizedProducer>();
        if (_keyRing.IsConfigured)
        {
            try { await SyncProducerKeyRingFromManifestAsync(producers); }
            catch (Exception ex) { Serilog.Log.Warning(ex, "producer-key manifest 同步异常（fail-soft，不阻断整体产品同步）"); }
        }
        var productsResult = await _cloud.ListProductsForDeviceAsync();
        if (!productsResult.IsSuccess)
        {
            Serilog.Log.Warning("网页端产品同步 fail-closed：device endpoint ErrorKey={ErrorKey}", productsResult.ErrorKey);
            return productsResult.ErrorKey;
        }
        var envelope = productsResult.Value!;
        try
        {
            // The main product name is taken from the envelope's product list and is "" when the
            // main product id is not in it.
            _db.UpsertDeviceBinding(new DeviceBindingInfo
            {
                MainProductId = envelope.DeviceBinding.MainProductId,
                ProducerTenantId = envelope.DeviceBinding.ProducerTenantId,
                ProducerName = envelope.DeviceBinding.ProducerName,
                MainProductName = envelope.Products.FirstOrDefault(p => p.Id == envelope.DeviceBinding.MainProductId)?.ProductName ?? ""
            });
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "DeviceBinding 缓存写入失败（不阻断产品同步）");
        }
        int lots = 0;
        foreach (var item in envelope.Products)
        {
            // A failed detail call skips that product entirely, including its lots.
            var detail = await _cloud.GetProductDetailAsync(item.Id);
            if (!detail.IsSuccess) continue;
            var product = detail.Value!;
            var localSeq = _db.GetProductVersionSeq(product.ProductKey);
            // A product is not downgraded: with local version 5, a cloud version of 5 is skipped
            // and 6 is stored, with its calibration JSON imported when it is non-empty. Lots are
            // synced in both cases.
            if (localSeq.HasValue && product.VersionSeq <= localSeq.Value)
            {
                Serilog.Log.Information("产品同步跳过回退(本地 v{Local} ≥ 云端 v{Cloud}): {Key} {Name}",
                    localSeq, product.VersionSeq, product.ProductKey, product.ProductName);
            }
            else
            {
                _db.UpsertProduct(product);
                if (!string.IsNullOrEmpty(product.CalibrationJson))
                    _calibration.ImportOvcalJson(product.CalibrationJson);
            }
            lots += await SyncActiveLotsForProductAsync(product);
        }
        // Runs once after all products, over every cached lot, not only the lots fetched above.
        await ValidateCachedLotsAsync();
        Serilog.Log.Information("网页端产品同步完成：{Products} 产品 / {Lots} active 批次", envelope.Products.Count, lots);
        return null;
    }

    /// <summary>拉取产品的 active 批次写入本地缓存（失败保旧缓存）；返回写入条数。</summary>
    private async Task<int> SyncActiveLotsForProductAsync(CachedProduct product)
    {
        try
        {
            // Lots are fetched by the product's Id. Each is upserted with its offline counter at
            // 0, an empty first-offline time and the current UTC time in round-trip "O" format.
            var result = await _cloud.ListLotsForProductAsync(product.Id);
            if (!result.IsSuccess)
            {
                Serilog.Log.Warning("产品 {Key} 批次同步失败(fail-open,保旧缓存):{ErrorKey}", product.ProductKey, result.ErrorKey);
                return 0;
            }
            foreach (var lot in result.Value!)
            {
                _db.UpsertReagentLot(new BeldeDor.Data.Terminal.Entities.ReagentLotCacheEntity
                {
                    Id = lot.Id,
                    ProductId = product.Id,
                    ProductKey = product.ProductKey,
                    LotNo = lot.LotNo,
                    DetectionType = lot.DetectionType,
                    EnvelopeJson = lot.Envelope,
                    Status = lot.Status,
                    MaxOfflineUses = lot.MaxOfflineUses,
                    MaxOfflineDays = lot.MaxOfflineDays,
                    OfflineUses = 0,
                    FirstOfflineAt = "",
                    SyncedAt = DateTime.UtcNow.ToString("O")
                });
            }
            Serilog.Log.Information("产品 {Key} 主动同步 {N} 个 active 批次", product.ProductKey, result.Value.Count);
            // The returned count adds up to the total logged by SyncProductsCoreAsync; failures
            // return 0 and keep the old cache.
            return result.Value.Count;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "产品 {Key} 批次同步异常(fail-open)", product.ProductKey);
            return 0;
        }
    }

    /// <summary>向云端校验所有缓存批次：recalled 标记召回，active 离线计数归零。</summary>
    private async Task ValidateCachedLotsAsync()
    {
        try
        {
            // All cached lot ids go to the cloud in one call; with no cached lots the call is
            // skipped.
            var all = _db.ListAllReagentLots();
            if (all.Count == 0) return;
            var result = await _cloud.ValidateLotsAsync(all.Select(x => x.Id).ToArray());
            if (!result.IsSuccess)
            {
                Serilog.Log.Warning("批次 validate 失败(fail-open,保旧缓存):{ErrorKey}", result.ErrorKey);
                return;
            }
            int recalled = 0;
            int active = 0;
            foreach (var (lotId, status) in result.Value!)
            {
                // Results are matched back by id, so ids not in the local cache are ignored, and
                // statuses other than "recalled" and "active" leave the lot unchanged.
                var lot = all.FirstOrDefault(x => x.Id == lotId);
                if (lot is null) continue;
                if (status == "recalled")
                {
                    _db.MarkReagentLotRecalled(lotId);
                    recalled++;
                }
                else if (status == "active")
                {
                    // Recalled lots are marked by id, while active lots have their offline
                    // counters reset by product key and lot number.
                    _db.ResetReagentLotOffline(lot.ProductKey, lot.LotNo);
                    active++;
                }
            }
            Serilog.Log.Information("批次 validate 完成:{Total} 条校验,{Active} 条 active(离线计数归零),{Recalled} 条标 recalled",
                all.Count, active, recalled);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "批次 validate 异常(fail-open)");
        }
    }

    /// <summary>生产商公钥缓存：OEM 签名的 manifest 验签通过后，
    /// 仅缓存 manifest 中 active 且哈希一致的生产商公钥（fail-closed）。</summary>
    private async Task SyncProducerKeyRingFromManifestAsync(List<AuthorizedProducer> producers)
    {
        var resp = await _cloud.GetProducerKeyManifestAsync();
        // The pinned key is disposed when the method returns. A missing manifest or key leaves the
        // key ring unchanged; OV_DEV only changes the log message.
        using var oemPub = _calibration.LoadPinnedPublicKey();
        if (resp == null || oemPub == null)
        {
            if (Environment.GetEnvironmentVariable("OV_DEV") == "1")
            {
                Serilog.Log.Warning("producer-key manifest/OEM pinned key 缺失，dev 旁路（OV_DEV=1），keyring 不更新");
                return;
            }
            Serilog.Log.Warning("producer-key manifest/OEM pinned key 缺失，keyring 不更新（fail-closed 保旧缓存）");
            return;
        }
        // The signature is checked before the manifest is parsed, so unsigned or altered JSON is
        // never read.
        if (!BeldeDor.Abstractions.Security.ProducerKeyManifestBuilder.Verify(resp.ManifestJson, resp.Signature, oemPub))
        {
            Serilog.Log.Warning("producer-key manifest 验签失败（OEM 签名无效/篡改），keyring 不更新（fail-closed 保旧缓存）");
            return;
        }
        var manifest = BeldeDor.Abstractions.Security.ProducerKeyManifestBuilder.Parse(resp.ManifestJson);
        if (manifest == null)
        {
            Serilog.Log.Warning("producer-key manifest JSON 解析失败，keyring 不更新");
            return;
        }
        // Each producer needs an active manifest entry for its tenant and a public key whose hash
        // matches the entry case-insensitively; only then is it cached. Errors for one producer do
        // not stop the others.
        foreach (var prod in producers)
        {
            try
            {
                var entry = manifest.Entries.FirstOrDefault(e => e.ProducerTenantId == prod.ProducerTenantId && e.Status == "active");
                if (entry == null)
                {
                    Serilog.Log.Warning("producer {Id} 不在 manifest 或 revoked，跳过缓存", prod.ProducerTenantId);
                    continue;
                }
                var pem = await _cloud.GetProducerPublicKeyAsync(prod.ProducerTenantId);
                if (string.IsNullOrEmpty(pem)) continue;
                if (!string.Equals(BeldeDor.Abstractions.Security.ProducerKeyManifestBuilder.HashPubKey(pem), entry.PubkeySha256, StringComparison.OrdinalIgnoreCase))
                {
                    Serilog.Log.Warning("producer {Id} 公钥哈希与 manifest 不符（疑似 cloud/MITM 篡改），拒缓存（fail-closed）", prod.ProducerTenantId);
                    continue;
                }
                await _keyRing.CacheAsync(prod.ProducerTenantId, pem);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "producer {ProducerId} pubkey 缓存失败（fail-soft，不阻断 manifest 同步）", prod.ProducerTenantId);
            }
        }
    }

    // ---------- 公共辅助 ----------

    private void RequireSession()
    {
        // Every handler that reads _session.CurrentUser with the null-forgiving operator relies on
        // this check having run first.
        if (_session.CurrentUser == null)
            throw new FrontendException("UNAUTHORIZED", "Please sign in first");
    }

    private void RequireAdmin()
    {
        RequireSession();
        // The role must be exactly "admin"; RequireSession runs first, so a missing session gives
        // UNAUTHORIZED rather than FORBIDDEN.
        if (_session.CurrentUser!.Role != "admin")
            throw new FrontendException("FORBIDDEN", "Permission denied");
    }

    private static int ParseUserId(System.Text.Json.JsonElement p)
    {
        // A missing, non-string or non-numeric userId gives NOT_FOUND rather than INVALID_INPUT.
        if (!int.TryParse(GetString(p, "userId"), out var id))
            throw new FrontendException("NOT_FOUND", "Record not found");
        return id;
    }

    /// <summary>
    /// Each push carries only the keys passed in; callers add just the parts of the state they
    /// changed.
    /// </summary>
    private void PublishSystem(Dictionary<string, object?> partial) =>
        EventRaised?.Invoke("system.updated", partial);

    /// <summary>
    /// Returns "" for non-object parameters, missing keys and non-string values such as numbers or
    /// null, so callers test Length instead of null.
    /// </summary>
    private static string GetString(System.Text.Json.JsonElement p, string name) =>
        p.ValueKind == System.Text.Json.JsonValueKind.Object
        && p.TryGetProperty(name, out var v)
        && v.ValueKind == System.Text.Json.JsonValueKind.String
            ? v.GetString() ?? ""
            : "";
}
