/*
 * Holds one grid cell's measured values and derives its AU value, grade and display text from
 * GrayMean, Radius and an optional manual grade.
 */
namespace beldedor.Models;

public class GridCell
{
    public int Row { get; set; }
    public int Col { get; set; }
    public double GrayMean { get; set; }
    public int Radius { get; set; }
    public double? ValueNormalized { get; set; }
    public bool IsEmpty => Radius == 0;

    /// <summary>AU 值 = GrayMean × 2，保留一位小数。</summary>
    public double Au => Math.Round(GrayMean * 2.0, 1);

    /// <summary>过敏原名（查图谱自动填充，可人工改）。</summary>
    public string? AllergenName { get; set; }

    /// <summary>
    /// 按 AU 分级：[80,∞)=4，[40,80)=3，[20,40)=2，[10,20)=1，&lt;10=0。
    /// </summary>
    public int Grade
    {
        get
        {
            // Thresholds are checked from highest down. For example, GrayMean 25 gives Au 50.0 and
            // grade 3, while GrayMean 4.9 gives Au 9.8 and grade 0.
            if (Au >= 80) return 4;
            if (Au >= 40) return 3;
            if (Au >= 20) return 2;
            if (Au >= 10) return 1;
            return 0;
        }
    }

    /// <summary>人工修订等级；null 表示未修订。</summary>
    public int? GradeOverride { get; set; }

    /// <summary>
    /// A manual grade wins even when it is 0.
    /// </summary>
    public int EffectiveGrade => GradeOverride ?? Grade;

    /// <summary>
    /// Cells outside rows and columns 1 to 10, such as reference cells, get an empty label.
    /// </summary>
    public string CellLabel => (Row >= 1 && Row <= 10 && Col >= 1 && Col <= 10)
        ? $"{(char)('A' + Row - 1)}{Col}"
        : "";

    public override string ToString() =>
        IsEmpty ? CellLabel : $"{CellLabel} · {AllergenName} · AU {Au:F1}";

    /// <summary>显示用：空格显 "-"，否则显 AU 值。</summary>
    public string AuText => IsEmpty ? "-" : Au.ToString("F1");

    /// <summary>是否有人工修订等级。</summary>
    public bool IsRevised => GradeOverride.HasValue;
    /// <summary>
    /// An override to grade 0 counts as revised but shows no mark.
    /// </summary>
    public bool ShowRevisionMark => GradeOverride.HasValue && EffectiveGrade > 0;
}

public class AllergenRowViewModel
{
    public string RowLabel { get; init; } = "";  // 行字母
    public List<GridCell> Cells { get; init; } = new();
}
