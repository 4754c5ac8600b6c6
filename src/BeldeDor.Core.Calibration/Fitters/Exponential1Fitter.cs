/*
 * Fits y = a·exp(b·x) by linear regression of ln(y) on x, using only points with positive signal.
 * When a weight mode is set, the regression is weighted. The weights are built over all points and
 * then picked for the kept indices. Evaluate applies the formula directly. Invert solves it for
 * concentration and clamps the result to the range of concentrations passed to the last Fit.
 */
using MathNet.Numerics.LinearRegression;

namespace BeldeDor.Core.Calibration.Fitters;

/// <summary>
/// 单指数模型拟合器。
/// y = a·exp(b·x)
/// 通过对数回归线性化求参。
/// </summary>
public class Exponential1Fitter : CurveFitterBase
{
    public override string Name => "Exponential1";
    public override int ParameterCount => 2;
    public override double[] Parameters { get; protected set; }

    public override bool Fit(double[] signals, double[] concentrations)
    {
        if (signals == null || concentrations == null ||
            signals.Length != concentrations.Length || signals.Length < 2)
            return false;

        _signals = signals;
        _concentrations = concentrations;
        // A call that returns false below leaves no parameters from an earlier fit.
        Parameters = null;
        RSquared = double.NaN;

        // 只取 y > 0 的点（对数变换要求）
        var validIndices = new List<int>();
        for (int i = 0; i < signals.Length; i++)
            if (signals[i] > 0) validIndices.Add(i);
        // Points with zero or negative signal are dropped, and at least two must remain.
        if (validIndices.Count < 2) return false;

        var xs = new double[validIndices.Count];
        var ys = new double[validIndices.Count];
        for (int j = 0; j < validIndices.Count; j++)
        {
            int i = validIndices[j];
            xs[j] = concentrations[i];
            ys[j] = Math.Log(Math.Max(signals[i], 1e-15));
        }

        double slopeLin, interceptLin;
        if (WeightMode != FitWeightMode.None)
        {
            var allW = BuildWeights(signals);
            // Picking allW through validIndices keeps each weight aligned with its point after the
            // filter.
            var wArr = validIndices.Select(i => allW[i]).ToArray();
            (interceptLin, slopeLin) = WeightedSimpleLinear(xs, ys, wArr);
        }
        else
        {
            (interceptLin, slopeLin) = SimpleRegression.Fit(xs, ys);
        }

        double ln_a = interceptLin;
        double b = slopeLin;
        // a comes from exponentiating the log-scale intercept, so it is never negative.
        double a = Math.Exp(ln_a);

        Parameters = [a, b];

        var predictions = new double[validIndices.Count];
        var obsSub = new double[validIndices.Count];
        for (int j = 0; j < validIndices.Count; j++)
        {
            predictions[j] = a * Math.Exp(b * xs[j]);
            obsSub[j] = signals[validIndices[j]];
        }
        // R² is computed on the original signal scale, over the kept points only.
        RSquared = CalculateRSquared(obsSub, predictions);

        return true;
    }

    public override double Evaluate(double concentration)
    {
        if (Parameters == null) return double.NaN;
        double a = Parameters[0];
        double b = Parameters[1];
        return a * Math.Exp(b * concentration);
    }

    /// <summary>
    /// 指数模型解析求逆：concentration = ln(signal / a) / b。
    /// 带定义域约束（signal / a ≤ 0 或拟合为常数时返回 NaN）。
    /// </summary>
    public override double Invert(double signal, double hint = 0)
    {
        if (Parameters == null) return double.NaN;
        double a = Parameters[0];
        double b = Parameters[1];

        // 溢出防护：a 过小时 signal/a 可能溢出
        if (Math.Abs(a) < 1e-15) return double.NaN;
        if (Math.Abs(b) < 1e-15) return double.NaN; // 拟合为常数时反解无意义

        double ratio = signal / a;
        if (ratio <= 0) return double.NaN; // 定义域外

        // Example: with a = 2 and b = 0.5, a signal of 2e gives ln(e)/0.5 = 2.
        double c = Math.Log(ratio) / b;

        // 依据拟合浓度域 clamp 极端值
        if (_concentrations is { Length: > 0 })
        {
            double cMin = _concentrations.Min();
            double cMax = _concentrations.Max();
            // The clamp uses every concentration passed to Fit, including those of points dropped
            // for a non-positive signal.
            c = Math.Clamp(c, cMin, cMax);
        }
        return c;
    }

    public override string GetParameterDescription()
    {
        if (Parameters == null) return "Not fitted";
        double a = Parameters[0];
        double b = Parameters[1];
        return $"y = {a:F4}·exp({b:F4}·x)";
    }
}
