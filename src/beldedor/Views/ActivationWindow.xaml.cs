using System.Windows;
using beldedor.ViewModels;

namespace beldedor.Views;

/// <summary>
/// 设备激活窗口。激活完成（含 already_bound / 登记保留）时 DialogResult = true，
/// 跳过时 DialogResult = false；直接关闭窗口同跳过。
/// </summary>
public partial class ActivationWindow : Window
{
    private readonly ActivationViewModel _vm;

    public ActivationWindow(ActivationViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        // DialogResult can only be set while the window is shown with ShowDialog, and setting it
        // closes the window.
        vm.ActivationCompleted += _ => DialogResult = true;
        vm.SkipRequested += () => DialogResult = false;
    }

    // PasswordBox 不能绑定
    private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e) => _vm.Password = PasswordInput.Password;
}
