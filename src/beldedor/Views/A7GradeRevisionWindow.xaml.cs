using System.Globalization;
using System.Windows;
using beldedor.Resources;

namespace beldedor.Views;

/// <summary>A7 孔位等级改判窗口：显示孔位、过敏原、AU 与原/现等级，录入新等级与理由。</summary>
public partial class A7GradeRevisionWindow : Window
{
    private readonly int _currentGrade;

    /// <summary>改判结果；Remark 即理由（复核记录的备注）。</summary>
    public readonly record struct Revision(int Grade, string Reason)
    {
        public string Remark => Reason;
    }

    private A7GradeRevisionWindow(string position, string allergen, double au, int originalGrade, int currentGrade)
    {
        InitializeComponent();
        _currentGrade = currentGrade;
        PositionText.Text = position;
        AllergenText.Text = allergen;
        AuText.Text = au.ToString("F1", CultureInfo.CurrentCulture);
        OriginalGradeText.Text = originalGrade.ToString();
        CurrentGradeText.Text = currentGrade.ToString();
        // An out-of-range grade is clamped so the combo box opens on a real item. The item index
        // is the grade itself.
        NewGradeBox.SelectedIndex = Math.Clamp(currentGrade, 0, 4);
        Loaded += (_, _) => ReasonInput.Focus();
    }

    /// <summary>模态显示；保存返回新等级与理由，取消或关闭返回 null。</summary>
    public static Revision? ShowRevision(Window? owner, string position, string allergen,
        double au, int originalGrade, int currentGrade)
    {
        var win = new A7GradeRevisionWindow(position, allergen, au, originalGrade, currentGrade) { Owner = owner };
        // The grade returned is the combo index, so the box's items must stay in order 0 to 4.
        return win.ShowDialog() == true
            ? new Revision(win.NewGradeBox.SelectedIndex, win.ReasonInput.Text.Trim())
            : null;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var reason = ReasonInput.Text.Trim();
        // The check is against the current effective grade, not the original one. Changing a grade
        // back to its original value is therefore allowed.
        if (NewGradeBox.SelectedIndex == _currentGrade) { ErrorText.Text = Messages.A7Rev_GradeUnchanged; return; }
        if (reason.Length == 0) { ErrorText.Text = Messages.A7Rev_ReasonRequired; return; }
        DialogResult = true;
    }
}
