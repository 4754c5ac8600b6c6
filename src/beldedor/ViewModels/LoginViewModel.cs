/*
 * Drives the login screen. Login checks the credentials against the database under a per-username
 * failure lockout, stores the user in the shared session, and raises one of two events.
 * CheckCompatibilityAsync asks the cloud whether this version is still supported. It can set
 * IsVersionBlocked, which Login checks first, so a finished check can lock out any later attempt.
 * Otherwise it may set an upgrade hint. Config, cloud and network failures leave login allowed.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using beldedor.Interfaces;
using beldedor.Models;
using beldedor.Resources;
using beldedor.Security;
using beldedor.Services;
using BeldeDor.Abstractions.Versioning;
using Serilog;

namespace beldedor.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    private readonly IDatabaseService _database;
    private readonly AppSession _session;
    private readonly LocalLoginLimiter _limiter;
    private readonly ICloudService _cloud;
    private readonly TelemetryService _telemetry;

    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private bool _isLoggingIn;
    [ObservableProperty] private bool _canLogin = true;

    // compat 自检
    [ObservableProperty] private bool _isVersionBlocked;
    [ObservableProperty] private string? _versionBlockMessage;
    /// <summary>有新版本的静默提示（左下角图标 Tooltip 用）；null = 无提示（未配云 / 无更新 / 检查失败）。</summary>
    [ObservableProperty] private string? _updateNudge;

    public event Action? LoginSucceeded;
    public event Action<User>? ChangePasswordRequired;

    public LoginViewModel(IDatabaseService database, AppSession session, LocalLoginLimiter limiter,
        ICloudService cloud, TelemetryService telemetry)
    {
        _database = database;
        _session = session;
        _limiter = limiter;
        _cloud = cloud;
        _telemetry = telemetry;
        // Prefills the trimmed username saved by the last successful login. A missing key gives an
        // empty field.
        Username = _database.GetConfig("last_username") ?? "";
    }

    [RelayCommand]
    private void Login()
    {
        // 顶栏拦截：版本过低时门锁死（登录按钮 + Enter 双重兜底）
        if (IsVersionBlocked) return;

        // Clears the error from the previous attempt so it does not linger after a different
        // outcome.
        ErrorMessage = "";

        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = Errors.Login_EmptyCredentials;
            return;
        }

        // The lock is checked before VerifyUser, so a locked name never reaches the database. The
        // remaining time is rounded up, so 90 seconds shows as 2 minutes.
        if (_limiter.IsLocked(Username, out var remaining))
        {
            ErrorMessage = string.Format(Errors.Login_LockedOut, (int)Math.Ceiling(remaining.TotalMinutes));
            return;
        }

        IsLoggingIn = true;
        try
        {
            var user = _database.VerifyUser(Username, Password);
            if (user != null)
            {
                // The limiter and VerifyUser get the untrimmed name, but the saved config value is
                // trimmed.
                _limiter.Reset(Username);
                _database.SetConfig("last_username", Username.Trim());
                // The session user is set before either event fires, so handlers can read it.
                _session.CurrentUser = user;

                if (user.MustChangePassword)
                {
                    ChangePasswordRequired?.Invoke(user);
                }
                else
                {
                    LoginSucceeded?.Invoke();
                }
            }
            else
            {
                // Records the failure, then checks the lock again. The attempt that triggers the
                // lockout reports the lock at once, not a plain invalid-credentials message.
                _limiter.RecordFailure(Username);
                Password = "";
                if (_limiter.IsLocked(Username, out var remainingAfter))
                {
                    ErrorMessage = string.Format(Errors.Login_LockedOut, (int)Math.Ceiling(remainingAfter.TotalMinutes));
                }
                else
                {
                    ErrorMessage = Errors.Login_InvalidCredentials;
                }
            }
        }
        catch (Exception ex)
        {
            // Failures from the database or the limiter are shown with their message. The finally
            // block still clears IsLoggingIn.
            ErrorMessage = string.Format(Errors.Login_Failed, ex.Message);
        }
        finally
        {
            IsLoggingIn = false;
        }
    }

    /// <summary>compat 自检：异步向云端查询当前版本的兼容性；
    /// unsupported → 顶栏拦截；有更新 → 静默升级提示（UpdateNudge）；
    /// 未配云 / 网络失败 / 异常均静默 fail-open 放行。</summary>
    public async Task CheckCompatibilityAsync()
    {
        // With no cloud configured the check returns without touching any flag, so login stays
        // open.
        if (!_cloud.IsConfigured) return;

        CompatCheckResult? result;
        try
        {
            result = await _cloud.CheckCompatAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "compat 自检外层兜底（fail-open）");
            return;
        }

        if (result == null) return; // 云不可用 / 未配 → fail-open（CheckCompatAsync 内部已兜底返 null）

        if (result.Outcome == CompatOutcome.Unsupported)
        {
            // Sets both flags, but Login itself only reads IsVersionBlocked. Nothing in this class
            // clears either flag.
            IsVersionBlocked = true;
            CanLogin = false;
            VersionBlockMessage = string.IsNullOrWhiteSpace(result.Message)
                ? $"当前 reader 版本 {AppVersion.Current} 过低，请联系管理员升级 reader。"
                : result.Message;
            _telemetry.CaptureEvent("compat.blocked", new { min = result.MinSupported, current = AppVersion.Current });
        }
        else if (result.Outcome == CompatOutcome.Ok
                 && IsStrictVersionString(result.LatestKnown) // 防伪造 latest_known 让静默提示判错
                 && SemanticVersion.TryParse(AppVersion.Current, out var cur)
                 && SemanticVersion.TryParse(result.LatestKnown, out var latest)
                 && latest.CompareTo(cur) > 0)
        {
            // Reached only when the outcome is Ok, LatestKnown passes the strict format check,
            // both versions parse, and LatestKnown is newer than the current version.
            UpdateNudge = string.Format(Resources.Views.Login_UpdateNudge, result.LatestKnown);
        }
    }

    /// <summary>纯数字点分版本严格模式：一/二/三段（^\d+(\.\d+){0,2}$），各段无前导零（单段 "0" 合法，
    /// 多段 "09" 非法）。阻断非数字（v 前缀/预发布后缀/-RC/+元数据）与前导零值，防伪造 latest_known
    /// 让静默提示判错或提前触发。</summary>
    private static bool IsStrictVersionString(string? s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        string[] parts = s.Split('.');
        if (parts.Length < 1 || parts.Length > 3) return false;
        foreach (string p in parts)
        {
            if (p.Length == 0) return false;
            if (p.Length > 1 && p[0] == '0') return false; // 拒绝前导零（09/012/001）
            foreach (char c in p)
            {
                // IsAsciiDigit accepts only '0' to '9', so other Unicode digits are rejected.
                if (!char.IsAsciiDigit(c)) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Shuts down the whole application, not just this view.
    /// </summary>
    [RelayCommand]
    private static void Exit() => Application.Current.Shutdown();
}
