/*
 * Builds a natural cubic spline through calibration points and evaluates it. Fit merges points
 * that share a concentration into sorted knots. EnsureDerivatives solves a tridiagonal system for
 * the second derivative at each knot on first use and caches the result. Evaluate then
 * interpolates inside the knot range with that cache. LoadParameters and EnsureDerivatives can
 * rebuild knots from stored Parameters and the concentrations held by the base class, but only
 * when the two arrays have equal length.
 */
using MathNet.Numerics.LinearRegression;

namespace BeldeDor.Core.Calibration.Fitters;

/// <summary>
/// 三次样条 (Cubic Spline) 拟合器。
///
/// 自然三次样条，通过带状矩阵 TDMA 求解二阶导数。
/// Parameters 直接存储节点信号值 (当节点的 xp = concentration 时)。
/// </summary>
public class CubicSplineFitter : CurveFitterBase
{
    /// <summary>
    /// Knot concentrations in ascending order, without duplicates.
    /// </summary>
    private double[]? _knotX;
    private double[]? _knotY;
    private double[]? _m; // 各节点的二阶导数
    /// <summary>
    /// The knot array that _m was computed for. It is compared by reference, so a Fit that
    /// allocates new knot arrays forces the derivatives to be solved again.
    /// </summary>
    private double[]? _knotXForM;

    public override string Name => "CubicSpline";
    /// <summary>
    /// Reports 3, the fewest knots Fit accepts, until a fit has run. After that it is the number of
    /// distinct concentrations, which can be smaller than the number of input points.
    /// </summary>
    public override int ParameterCount => _knotX?.Length ?? 3;
    public override double[] Parameters { get; protected set; }

    // ── LoadParameters override ──
    // 当从已有校准结果重建 CubicSpline 时，若原始数据可用则走完整 Fit 路径
    // 否则退化为直接赋值（不支持 Evaluate，但不会崩溃）
    public override void LoadParameters(double[] parameters, double[]? concentrations = null)
    {
        if (concentrations is null || parameters.Length != concentrations.Length)
        {
            // 无法重建样条结构，只能保留参数引用
            Parameters = parameters;
            return;
        }

        // When Fit rejects the data, the raw values are still kept as Parameters.
        if (!Fit(parameters, concentrations))
            Parameters = parameters; // 降级：直接赋值
    }

    /// <summary>
    /// 三次样条拟合，按浓度聚合重复节点（取该浓度的第一个信号）后构建。
    /// </summary>
    public override bool Fit(double[] signals, double[] concentrations)
    {
        if (signals == null || concentrations == null ||
            signals.Length != concentrations.Length ||
            signals.Length < 3)
            return false;

        // 按浓度聚合重复节点（取第一个信号，去除完全相同的 x 值）
        var groups = Enumerable.Range(0, signals.Length)
            .GroupBy(i => concentrations[i])
            .OrderBy(g => g.Key)
            .Select(g => (conc: g.Key, sig: signals[g.First()]))
            .ToArray();

        // Grouping keeps the first signal for each concentration in input order. For example,
        // concentrations 0, 1, 1, 2 with signals 5, 6, 7, 9 give knots (0,5), (1,6), (2,9). At
        // least three distinct concentrations must remain.
        if (groups.Length < 3 ||
            groups.Any(k => double.IsNaN(k.conc) || double.IsNaN(k.sig)))
        {
            return false;
        }

        _signals = signals;
        _concentrations = concentrations;
        _knotX = groups.Select(k => k.conc).ToArray();
        _knotY = groups.Select(k => k.sig).ToArray();
        // Parameters is a copy of the knot signals, so its length is the knot count, not the input
        // length.
        Parameters = (double[])_knotY.Clone();
        _m = null; // 失效旧的二阶导数缓存
        // R² is set to 1.0 without computing any residuals.
        RSquared = 1.0;
        return true;
    }

    public override double Evaluate(double concentration)
    {
        var (x, y, m) = EnsureDerivatives();
        if (x == null || y == null)
            return double.NaN;

        // 避免 EnsureDerivatives 可能产生的 null 引用命名冲突
        double[] knots = x, values = y, deriv2 = m;

        // 超出节点范围：返回 NaN
        if (concentration < knots[0]) return double.NaN;
        // The spline is not extrapolated beyond the first or last knot.
        if (concentration > knots[^1]) return double.NaN;

        // 找到所在区间
        for (int i = 1; i < knots.Length; i++)
        {
            if (concentration <= knots[i])
            {
                double dx = knots[i] - knots[i - 1];
                if (dx <= 0) return values[i];
                // a weights the left knot and b the right. Example: knots 0, 1, 2 with values 0,
                // 1, 4 give second derivatives 0, 3, 0. At 0.5 this yields 0.5·1 + (0.125 −
                // 0.5)·3/6 = 0.3125.
                double a = (knots[i] - concentration) / dx;
                double b = 1.0 - a;
                return a * values[i - 1]
                     + b * values[i]
                     + ((a * a * a - a) * deriv2[i - 1] + (b * b * b - b) * deriv2[i])
                       * dx * dx / 6.0;
            }
        }
        // A NaN concentration fails every comparison above and reaches this line, returning the
        // last knot value.
        return values[^1];
    }

    public override string GetParameterDescription()
    {
        if (Parameters == null) return "CubicSpline: Not fitted";
        return $"自然三次样条: {Parameters.Length} 个标准点";
    }

    // ── Private : TDMA 求解 ──────────────────────────

    /// <summary>
    /// 如果节点未拟合（_knotX/_knotY 为 null），用当前 Parameters 和 _concentrations 触发 Fit，
    /// 确保 Evaluate() 在从已有校准结果重建时能正常工作。
    /// </summary>
    private (double[]? x, double[]? y, double[] m) EnsureDerivatives()
    {
        if (_knotX == null || _knotY == null)
        {
            // 可能通过 LoadParameters 重建，尝试用 Parameters + _concentrations 重新 fit
            if (Parameters == null || _concentrations == null ||
                Parameters.Length != _concentrations.Length)
                return (null, null, Array.Empty<double>());

            if (!Fit(Parameters, _concentrations))
                return (null, null, Array.Empty<double>());
        }
        else if (_knotXForM == _knotX && _m != null)
        {
            return (_knotX, _knotY, _m);
        }

        // 构建自然三次样条的二阶导数
        int n = _knotX!.Length;
        double[] x = _knotX, y = _knotY!;

        double[] a = new double[n]; // 下对角线 (BC)
        double[] b = new double[n]; // 主对角线 (BB)
        double[] c = new double[n]; // 上对角线 (AC)
        double[] d = new double[n]; // RHS (DD = 0 for zero-velocity, natural spline)

        // The first and last rows are identity rows with a zero right-hand side, which pins m to 0
        // at both ends (the natural-spline condition).
        b[0] = b[n - 1] = 1.0;
        d[0] = d[n - 1] = 0.0;

        for (int i = 1; i < n - 1; i++)
        {
            double h1 = x[i] - x[i - 1];
            double h2 = x[i + 1] - x[i];
            a[i] = h1 / 6.0;
            b[i] = (h1 + h2) / 3.0;
            c[i] = h2 / 6.0;
            // Interior row i is h1/6·m[i−1] + (h1+h2)/3·m[i] + h2/6·m[i+1] = the difference
            // between the slopes of the two adjacent segments.
            d[i] = (y[i + 1] - y[i]) / h2 - (y[i] - y[i - 1]) / h1;
        }

        _m = SolveTridiagonal(a, b, c, d);
        _knotXForM = _knotX;
        return (_knotX, _knotY, _m);
    }

    /// <summary>
    /// Thomas algorithm: forward elimination into cp and dp, then back substitution, with no
    /// pivoting. The spline system is diagonally dominant: each interior diagonal is (h1+h2)/3,
    /// while its off-diagonals sum to (h1+h2)/6.
    /// </summary>
    private static double[] SolveTridiagonal(
        double[] a, double[] b, double[] c, double[] d)
    {
        int n = b.Length;
        var cp = new double[n];
        var dp = new double[n];

        cp[0] = (c[0] != 0 ? c[0] : 0) / b[0];
        dp[0] = d[0] / b[0];

        for (int i = 1; i < n; i++)
        {
            double temp = b[i] - a[i] * (i > 0 ? cp[i - 1] : 0);
            cp[i] = c[i] / temp;
            dp[i] = (d[i] - a[i] * (i > 0 ? dp[i - 1] : 0)) / temp;
        }

        var result = new double[n];
        result[n - 1] = dp[n - 1];
        for (int i = n - 2; i >= 0; i--)
            result[i] = dp[i] - cp[i] * result[i + 1];

        return result;
    }
}
