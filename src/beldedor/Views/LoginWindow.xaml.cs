using System.Windows;
using beldedor.ViewModels;

namespace beldedor.Views;

/// <summary>
/// 本机账号登录窗口。登录成功或需改密时以 DialogResult = true 关闭；
/// 是否已登录、是否需改密由调用方订阅 LoginViewModel 的 LoginSucceeded / ChangePasswordRequired 得知。
/// </summary>
public partial class LoginWindow : Window
{
    private readonly LoginViewModel _vm;

    public LoginWindow(LoginViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        vm.LoginSucceeded += () => DialogResult = true;
        vm.ChangePasswordRequired += _ => DialogResult = true;
        // 登录失败时 VM 清空密码 → 同步到 PasswordBox（PasswordBox 不能绑定）
        vm.PropertyChanged += (_, e) =>
        {
            // The inequality check stops a loop. Writing the box raises PasswordChanged, which
            // writes vm.Password back and raises PropertyChanged again.
            if (e.PropertyName == nameof(LoginViewModel.Password) && PasswordInput.Password != vm.Password)
                PasswordInput.Password = vm.Password;
        };
    }

    private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
        => _vm.Password = PasswordInput.Password;

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // 已记住账号时直接落在密码框
        if (string.IsNullOrEmpty(_vm.Username)) UsernameInput.Focus();
        else PasswordInput.Focus();
        // Focus is set before the await, so the user can type while the compatibility check runs.
        await _vm.CheckCompatibilityAsync();
    }
}
