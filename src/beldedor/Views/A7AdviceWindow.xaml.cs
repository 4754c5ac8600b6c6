using System.Windows;
using beldedor.Resources;

namespace beldedor.Views;

/// <summary>A7 报告临床建议（医嘱）输入窗口。</summary>
public partial class A7AdviceWindow : Window
{
    private A7AdviceWindow(string initial)
    {
        InitializeComponent();
        AdviceInput.Text = initial;
        Loaded += (_, _) => AdviceInput.Focus();
    }

    /// <summary>模态显示；确认返回输入的建议（非空、不超过 1500 字），取消或关闭返回 null。</summary>
    public static string? ShowAdvice(Window? owner, string initial)
    {
        var win = new A7AdviceWindow(initial) { Owner = owner };
        // The text is returned untrimmed. Confirm_Click only rejects whitespace-only input, so
        // leading and trailing spaces are kept.
        return win.ShowDialog() == true ? win.AdviceInput.Text : null;
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // 与 A7ReportData.ValidateProfile 同一规则：空白或超过 1500 字不可用
        if (string.IsNullOrWhiteSpace(AdviceInput.Text)) { ErrorText.Text = Messages.A7Advice_Empty; return; }
        // Length counts UTF-16 code units, so a character outside the Basic Multilingual Plane
        // uses two of the 1500.
        if (AdviceInput.Text.Length > 1500) { ErrorText.Text = Messages.A7Advice_TooLong; return; }
        DialogResult = true;
    }
}
