/*
 * View model for the activation screen: it holds server URL, username, password and activation
 * code, validates them, then calls ActivationService. Results fall into two paths: success,
 * already bound and pending registration each raise ActivationCompleted with the device serial,
 * and every other error key becomes a localized ErrorMessage through MapError. IsBusy, together
 * with explicit NotifyCanExecuteChanged calls, keeps the Activate command disabled while a call is
 * in flight. The server URL starts from ICloudService and is written back to it before each
 * attempt.
 */
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using beldedor.Interfaces;
using beldedor.Services;

namespace beldedor.ViewModels;

/// <summary>
/// アクティベーション画面の VM。
///
/// 責務: 入力検証（4 項目必須、ServerUrl 既定プリフィル、ActivationCode 32 字制限）→
/// <see cref="ActivationService"/> 委譲 → 結果表示 / 起動継続。
///
/// 設計判断:
///   - cloud response の error.code を i18n リソースの文言にマップ
///   - IsBusy 中は Activate コマンドを実行不可にする（連打防止）
///   - ActivationCompleted イベント経由で起動フロー継続
///
/// その他未知エラーは生 error_code を表示（運用観測性確保）。
/// </summary>
public partial class ActivationViewModel : ObservableValidator
{
    private readonly ICloudService _cloud;
    private readonly ActivationService _activation;

    [ObservableProperty, Required]
    private string _serverUrl = "";

    [ObservableProperty, Required]
    private string _username = "";

    /// <summary>
    /// Password is a hand-written property with no validation attributes, so only the whitespace
    /// check in ActivateAsync covers it.
    /// </summary>
    private string _password = "";

    [ObservableProperty, Required, MaxLength(32)]
    private string _activationCode = "";

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _infoMessage;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// 起動フロー継続を要求するイベント。DeviceSerial を渡す（成功 / already_bound / 登録保留時）。
    /// </summary>
    public event Action<string>? ActivationCompleted;

    /// <summary>クラウド連携を見送り、オフラインのまま起動する操作</summary>
    public event Action? SkipRequested;

    public ActivationViewModel(ICloudService cloud, ActivationService activation)
    {
        _cloud = cloud;
        _activation = activation;
        // Assigned to the field directly, so no change notification or validation fires during
        // construction.
        _serverUrl = cloud.ServerUrl;
        // 既に端末識別情報がある場合は、その旨を案内する
        if (activation.HasFactoryIdentity)
            InfoMessage = string.Format(Resources.Views.Activation_AlreadyBoundHint,
                activation.CurrentSerial);
    }

    public string Password
    {
        get => _password;
        set => SetProperty(ref _password, value);
    }

    /// <summary>
    /// The command does not re-query this by itself, so every IsBusy change below is paired with
    /// NotifyCanExecuteChanged.
    /// </summary>
    private bool CanActivate => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanActivate))]
    private async Task ActivateAsync()
    {
        ErrorMessage = null;
        InfoMessage = null;

        if (string.IsNullOrWhiteSpace(ServerUrl)
            || string.IsNullOrWhiteSpace(Username)
            || string.IsNullOrWhiteSpace(Password)
            || string.IsNullOrWhiteSpace(ActivationCode))
        {
            ErrorMessage = Resources.Views.Activation_FieldsRequired;
            return;
        }
        // Validate again on every run, because the command can fire with fields that were never
        // edited and so never checked (e.g. an activation code over 32 characters).
        ValidateAllProperties();
        // MaxLength sees the untrimmed code, so 30 characters plus 3 spaces (33) fails even though
        // the trimmed code would be 30.
        if (HasErrors)
        {
            ErrorMessage = Resources.Views.Activation_FieldsRequired;
            return;
        }

        // ServerUrl を ICloudService 設定に反映
        _cloud.ServerUrl = ServerUrl.Trim();

        IsBusy = true;
        ActivateCommand.NotifyCanExecuteChanged();
        try
        {
            // The code is trimmed and upper-cased, e.g. " ab-12 " becomes "AB-12"; the password is
            // passed exactly as typed.
            var result = await _activation.ActivateAsync(
                Username.Trim(), Password, ActivationCode.Trim().ToUpperInvariant());

            if (result.Ok)
            {
                InfoMessage = string.Format(Resources.Views.Activation_SuccessHint, result.DeviceSerial);
                ActivationCompleted?.Invoke(result.DeviceSerial!);   // ok が真なら非 null
                return;
            }

            // already_bound は冪等として “成功扱い” で起動継続
            if (result.ErrorKey == "activation_already_bound")
            {
                InfoMessage = string.Format(Resources.Views.Activation_AlreadyBoundHint, result.DeviceSerial);
                ActivationCompleted?.Invoke(result.DeviceSerial!);
                return;
            }

            // 登録保留も起動継続（別文言で案内）
            if (result.ErrorKey == "activation_pending_register")
            {
                InfoMessage = string.Format(Resources.Views.Activation_PendingHint, result.DeviceSerial);
                ActivationCompleted?.Invoke(result.DeviceSerial!);
                return;
            }

            // Reached only when none of the three continuing outcomes matched.
            ErrorMessage = MapError(result.ErrorKey, result.Error);
        }
        finally
        {
            // Runs even if ActivateAsync throws, so the command is re-enabled either way.
            IsBusy = false;
            ActivateCommand.NotifyCanExecuteChanged();
        }
    }

    [RelayCommand]
    private void Skip()
    {
        // Skip has no CanExecute, so it stays available while an activation is in progress.
        SkipRequested?.Invoke();
    }

    /// <summary>
    /// cloud error.code を i18n エラーメッセージに変換。
    /// 未知コードは生 error_code を出して運用時の診断可能性を担保。
    /// </summary>
    private static string MapError(string? errorKey, string? rawError)
    {
        // Unknown keys fall back to the raw error, then the key, then "unknown"; e.g. key "x" with
        // no raw error shows "x" in the login error text.
        return errorKey switch
        {
            "not_found" => Resources.Views.Activation_ErrNotFound,
            "wrong_tenant" => Resources.Views.Activation_ErrWrongTenant,
            "revoked" => Resources.Views.Activation_ErrRevoked,
            "expired" => Resources.Views.Activation_ErrExpired,
            "quota_exceeded" => Resources.Views.Activation_ErrQuota,
            "activation_no_serial" => Resources.Views.Activation_ErrRetry,
            // ネットワーク断・タイムアウトは原因の文言を添えて表示する
            "Cloud_Cause_Network" => string.Format(Resources.Views.Activation_ErrLogin,
                Resources.Errors.Cloud_Cause_Network),
            "Cloud_Cause_Timeout" => string.Format(Resources.Views.Activation_ErrLogin,
                Resources.Errors.Cloud_Cause_Timeout),
            _ => string.Format(Resources.Views.Activation_ErrLogin, rawError ?? errorKey ?? "unknown"),
        };
    }
}
