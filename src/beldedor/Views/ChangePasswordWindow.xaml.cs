using System.Windows;
using beldedor.ViewModels;

namespace beldedor.Views;

/// <summary>
/// 修改密码窗口。调用方先设 ChangePasswordViewModel.UserId；修改成功时以 DialogResult = true 关闭，
/// 取消或关闭窗口时 DialogResult 为 false。
/// </summary>
public partial class ChangePasswordWindow : Window
{
    private readonly ChangePasswordViewModel _vm;

    public ChangePasswordWindow(ChangePasswordViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        // Only success closes the window from the view model. A failed change leaves it open for
        // another attempt.
        vm.Succeeded += () => DialogResult = true;
        Loaded += (_, _) => OldPasswordInput.Focus();
    }

    // PasswordBox 不能绑定：逐框写回 VM
    private void OldPasswordInput_PasswordChanged(object sender, RoutedEventArgs e) => _vm.OldPassword = OldPasswordInput.Password;
    /// <summary>
    /// Each box writes its own property on every change, so the view model always holds the current
    /// text of all three boxes.
    /// </summary>
    private void NewPasswordInput_PasswordChanged(object sender, RoutedEventArgs e) => _vm.NewPassword = NewPasswordInput.Password;
    private void ConfirmPasswordInput_PasswordChanged(object sender, RoutedEventArgs e) => _vm.ConfirmPassword = ConfirmPasswordInput.Password;
}
