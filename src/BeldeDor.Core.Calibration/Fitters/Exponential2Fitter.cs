/*
 * Fits y = a·exp(b·x) + c by searching for c below the smallest signal. For each candidate c,
 * SseAt linearises ln(y − c) = ln(a) + b·x, regresses it, and returns the weighted squared error
 * of that curve in signal space. A golden-section search minimises this error over c. The best c
 * then feeds a final regression that gives a and b; it is weighted when a weight mode is set.
 * Parameters are stored as [a, b, c].
 */
using MathNet.Numerics.Optimization;
using System.Linq;
using MathNet.Numerics.LinearRegression;

namespace BeldeDor.Core.Calibration.Fitters;

/// <summary>
/// 双指数模型拟合器。
/// y = a·exp(b·x) + c
///
/// 算法（与 Exponential1Fitter 同款，但加上平移 c 参数）：
///   对于任意固定的 c，y − c = a·exp(bx)，取对数线性化：
///     ln(y − c) = ln(a) + b·x
///   只要 c &lt; min(y)，每个点 (y − c) 就严格为正，可以安全取对数。
///   然后对 (x, ln(y − c)) 做线性回归，得出 a、b。
///
///   在 `(min(y) − range, min(y))` 区间内对 c 做 1D 搜索，取残差平方和最小者。
/// </summary>
public class Exponential2Fitter : CurveFitterBase
{
    public override string Name => "Exponential2";
    public override int ParameterCount => 3;
    public override double[] Parameters { get; protected set; }

    public override bool Fit(double[] signals, double[] concentrations)
    {
        if (signals == null || concentrations == null ||
            signals.Length != concentrations.Length || signals.Length < 3)
            return false;

        _signals = signals;
        // Parameters and RSquared are written only at the end, so a call that returns false leaves
        // values from an earlier fit in place.
        _concentrations = concentrations;

        double yMin = signals.Min();
        double yMax = signals.Max();
        double range = yMax - yMin;

        var allW = BuildWeights(signals);
        // The regression inside SseAt is unweighted; weights enter only the error sum.
        double SseAt(double cCandidate)
        {
            var xs = new List<double>();
            var ys = new List<double>();
            for (int i = 0; i < signals.Length; i++)
            {
                double shifted = signals[i] - cCandidate;
                // A candidate at or above any signal would need the log of a non-positive number,
                // so it scores as infinitely bad.
                if (shifted <= 0) return double.PositiveInfinity;
                xs.Add(concentrations[i]);
                ys.Add(Math.Log(shifted));
            }
            var (interceptSse, slopeSse) = SimpleRegression.Fit(
                xs.ToArray(), ys.ToArray());
            double aSse = Math.Exp(interceptSse);
            double bSse = slopeSse;
            double sse = 0;
            for (int i = 0; i < signals.Length; i++)
            {
                double pred = aSse * Math.Exp(bSse * concentrations[i]) + cCandidate;
                double err = signals[i] - pred;
                sse += allW[i] * err * err;
            }
            return sse;
        }

        // 在 c 的候选区间内做黄金分割搜索
        double cLow = yMin - Math.Max(range * 0.5, 1e-9);
        // The bracket runs from half the signal range below yMin to just below yMin. Example:
        // signals from 2 to 10 give c in [−2, 2 − 8e-9].
        double cHigh = yMin - Math.Max(range * 1e-9, 1e-12);

        // 黄金分割搜索
        const double phi = 0.6180339887498949;
        // phi is the reciprocal of the golden ratio, so the probes sit at 38.2% and 61.8% of the
        // bracket. Each step drops the side beyond the worse probe and reuses the surviving probe,
        // so only one new SseAt call is made per iteration.
        double x1 = cHigh - phi * (cHigh - cLow);
        double x2 = cLow + phi * (cHigh - cLow);
        double f1 = SseAt(x1);
        double f2 = SseAt(x2);
        // The bracket shrinks by a factor of 0.618 per step. After 60 steps it is about 3e-13 of
        // its first width, unless the absolute tolerance stops the loop earlier.
        for (int iter = 0; iter < 60 && (cHigh - cLow) > Math.Max(1e-12,
                 Math.Abs(yMin) * 1e-10); iter++)
        {
            if (f1 <= f2)
            {
                cHigh = x2; x2 = x1; f2 = f1;
                x1 = cHigh - phi * (cHigh - cLow);
                f1 = SseAt(x1);
            }
            else
            {
                cLow = x1; x1 = x2; f1 = f2;
                x2 = cLow + phi * (cHigh - cLow);
                f2 = SseAt(x2);
            }
        }
        double cBest = (cLow + cHigh) / 2;

        // 用最优 c 精确回归，得 a、b
        var xsF = new List<double>();
        var logYs = new List<double>();
        for (int i = 0; i < signals.Length; i++)
        {
            double shifted = signals[i] - cBest;
            // This early return covers a cBest that is not strictly below every signal.
            if (shifted <= 0) return false;
            xsF.Add(concentrations[i]);
            logYs.Add(Math.Log(shifted));
        }
        if (xsF.Count < 2) return false;

        double bSlope, ln_a;
        if (WeightMode != FitWeightMode.None)
        {
            var wAll = BuildWeights(signals);
            // 将权重索引仅限于回归有效点
            var validIdxs = new List<int>();
            // validIdxs repeats the filter above, so ws lines up element by element with xsF.
            for (int i = 0; i < signals.Length; i++)
                if (signals[i] - cBest > 0) validIdxs.Add(i);
            var ws = validIdxs.Select(i => wAll[i]).ToArray();
            (ln_a, bSlope) = WeightedSimpleLinear(xsF.ToArray(), logYs.ToArray(), ws);
        }
        else
        {
            (ln_a, bSlope) = SimpleRegression.Fit(xsF.ToArray(), logYs.ToArray());
        }
        double aScale = Math.Exp(ln_a);
        double bExp = bSlope;
        double cOffset = cBest;

        Parameters = [aScale, bExp, cOffset];

        var preds = new double[signals.Length];
        for (int i = 0; i < signals.Length; i++)
            preds[i] = aScale * Math.Exp(bExp * concentrations[i]) + cOffset;
        // R² covers all points on the original signal scale.
        RSquared = CalculateRSquared(signals, preds);
        return true;
    }

    public override double Evaluate(double concentration)
    {
        if (Parameters == null) return double.NaN;
        double a = Parameters[0];
        double b = Parameters[1];
        double c = Parameters[2];
        return a * Math.Exp(b * concentration) + c;
    }

    public override double Invert(double signal, double hint = 0)
    {
        // Inversion is left entirely to the base class.
        return base.Invert(signal, hint);
    }

    public override string GetParameterDescription()
    {
        if (Parameters == null) return "Not fitted";
        double a = Parameters[0];
        double b = Parameters[1];
        double c = Parameters[2];
        return $"y = {a:F4}·exp({b:F4}·x) + {c:F4}";
    }
}
