using System.Windows;
using beldedor.Resources;

namespace beldedor.Views;

/// <summary>应用更新提示窗口：显示新版本与更新说明，确认更新返回 true。</summary>
public partial class AppUpdateWindow : Window
{
    private AppUpdateWindow(string? version, string? changelog)
    {
        InitializeComponent();
        // A null version formats as empty text, so the message still appears without a version
        // number.
        FoundText.Text = string.Format(Messages.AppUpdate_Found, version ?? "");
        ChangelogText.Text = changelog ?? "";
    }

    /// <summary>模态显示；「立即更新」返回 true，「稍后」或关闭返回 false。</summary>
    public static bool ShowUpdate(string? version, string? changelog, Window? owner)
    {
        var win = new AppUpdateWindow(version, changelog) { Owner = owner };
        return win.ShowDialog() == true;
    }

    private void Confirm_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
