using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using beldedor.Core;

namespace beldedor.ViewModels;

/// <summary>
/// 激活 ViewModel:邮箱 + 激活码 + 用户名。
/// </summary>
public partial class ActivationViewModel : ObservableValidator
{
    private readonly IAuthApi _authApi;

    [ObservableProperty]
    [NotifyDataErrorInfo]
    [Required(ErrorMessage = "请输入邮箱")]
    [EmailAddress(ErrorMessage = "邮箱格式不正确")]
    private string _serverUrl = "";

    [ObservableProperty]
    [NotifyDataErrorInfo]
    [Required(ErrorMessage = "请输入用户名")]
    [MinLength(2, ErrorMessage = "用户名至少 2 个字符")]
    [MaxLength(20, ErrorMessage = "用户名不能超过 20 个字符")]
    [RegularExpression(@"^[\p{L}\p{N}_\- ]+$",
        ErrorMessage = "用户名只能包含中文、字母、数字、空格、下划线和连字符")]
    private string _username = "";

    [ObservableProperty]
    [NotifyDataErrorInfo]
    [Required(ErrorMessage = "请输入激活码")]
    private string _activationCode = "";

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _errorMessage = "";

    public ActivationViewModel(IAuthApi authApi)
    {
        _authApi = authApi;
        // Validating up front makes HasErrors true for the empty required fields before any input,
        // so errors show from the start.
        ValidateAllProperties();
    }

    [RelayCommand]
    public async Task ActivateAsync()
    {
        // Validate again on every run, because the command can fire with fields that were never
        // edited and so never checked.
        ValidateAllProperties();
        if (HasErrors)
        {
            ErrorMessage = "请填写完整";
            return;
        }

        IsBusy = true;
        ErrorMessage = "";
        try
        {
            // Trimming happens only here, so validation sees the untrimmed text; leading or
            // trailing spaces still pass the username pattern, which allows spaces.
            await _authApi.ActivateAsync(ServerUrl.Trim(), Username.Trim(), ActivationCode.Trim());
        }
        catch (ApiException apiEx)
        {
            // Both failure paths show the same generic text; the error code and detail go only to
            // the log.
            ErrorMessage = $"激活失败,请联系技术支持";
            Logger.Error($"激活失败 code={apiEx.ErrorCode}: {apiEx.Message}");
        }
        catch (System.Exception ex)
        {
            ErrorMessage = $"激活失败,请联系技术支持";
            Logger.Error($"激活异常: {ex.Message}");
        }
        finally
        {
            // Always cleared, so a failed call never leaves the form stuck busy.
            IsBusy = false;
        }
    }
}
