/*
 * Checks the password-change form, asks IDatabaseService to change the password for UserId, and
 * then raises Succeeded or sets ErrorMessage for the view to show. UserId is read only when Submit
 * runs, so it must be set before then.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using beldedor.Interfaces;

namespace beldedor.ViewModels;

/// <summary>
/// パスワード変更ダイアログの ViewModel。
/// 呼び出し側で UserId、Succeeded イベントを設定する。
/// </summary>
public partial class ChangePasswordViewModel : ObservableObject
{
    private readonly IDatabaseService _database;

    public int UserId { get; set; }

    [ObservableProperty]
    private string _oldPassword = "";

    [ObservableProperty]
    private string _newPassword = "";

    [ObservableProperty]
    private string _confirmPassword = "";

    [ObservableProperty]
    private string _errorMessage = "";

    /// <summary>パスワード変更成功時に発火する。呼び出し側が DialogResult を設定する。</summary>
    public event Action? Succeeded;

    public ChangePasswordViewModel(IDatabaseService database)
    {
        _database = database;
    }

    [RelayCommand]
    private void Submit()
    {
        // The old message is cleared first so it can't linger after a later attempt that fails in
        // a different way.
        ErrorMessage = "";

        // 入力検証
        if (string.IsNullOrWhiteSpace(NewPassword))
        {
            ErrorMessage = Resources.Errors.ChangePassword_NewEmpty;
            return;
        }

        // This is an ordinal, case-sensitive comparison, so a confirmation that differs only in
        // case or trailing spaces is rejected.
        if (NewPassword != ConfirmPassword)
        {
            ErrorMessage = Resources.Errors.ChangePassword_NewMismatch;
            return;
        }

        try
        {
            var success = _database.ChangePassword(UserId, OldPassword, NewPassword);
            // A false return counts as a rejected change. Exceptions from the service are handled
            // by the catch block instead.
            if (!success)
            {
                // 旧と新が同じ場合は「現在のパスワードが違います」ではなく専用の文言を出す。
                ErrorMessage = OldPassword == NewPassword
                    ? Resources.Errors.ChangePassword_SameAsOld
                    : Resources.Errors.ChangePassword_OldIncorrect;
                return;
            }

            Succeeded?.Invoke();
        }
        catch (Exception ex)
        {
            // The exception text is inserted into the localized format string. Succeeded is not
            // raised, so the dialog stays open.
            ErrorMessage = string.Format(Resources.Errors.ChangePassword_Failed, ex.Message);
        }
    }
}
