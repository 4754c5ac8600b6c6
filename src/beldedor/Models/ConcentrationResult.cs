using System;

namespace beldedor.Models;

/// <summary>
/// 单孔浓度计算结果（绿 UV / 紫 UV）。
/// 坐标：DotIndex 0-based，GridRow/GridCol 1-based。
/// </summary>
public class ConcentrationResult
{
    public int Id { get; set; }

    public int DotIndex { get; set; }

    public int GridRow { get; set; }
    public int GridCol { get; set; }

    /// <summary>孔位图 P 值（浓度计算输入信号）。</summary>
    public double Signal { get; set; }

    public double? Concentration { get; set; }
    public string Unit { get; set; } = "ng/mL";
    public string Algorithm { get; set; } = "";
    public bool IsAbnormal { get; set; }
    public bool Success { get; set; }
    public string? Error { get; set; }

    /// <summary>设备 AU = Signal × 2（20 位 ADC 量化单位）。</summary>
    public double SignalAu => Math.Round(Signal * 2.0, 1);

    /// <summary>
    /// On the 10×10 grid, row 3 col 4 gives 24. If row or col is outside 1..10, the number falls
    /// back to DotIndex + 1, e.g. DotIndex 0 gives 1.
    /// </summary>
    public int PositionNo
    {
        get { return GridRow < 1 || GridRow > 10 || GridCol < 1 || GridCol > 10
            ? DotIndex + 1
            : (GridRow - 1) * 10 + GridCol; }
    }
}
