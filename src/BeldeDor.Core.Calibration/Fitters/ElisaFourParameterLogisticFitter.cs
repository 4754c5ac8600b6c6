/*
 * Fits the four-parameter logistic y = D + (A − D)/(1 + (x/C)^B) by Nelder–Mead on a weighted sum
 * of squared residuals. The starting guess comes from the data sorted by concentration. A and D
 * are the mean signals of the two lowest and the two highest concentrations. C comes from linear
 * interpolation at the mid signal. B comes from a regression of relative response on log
 * concentration. The optimised vector is then checked, stored and scored with R² through Evaluate.
 */
using MathNet.Numerics.LinearRegression;

namespace BeldeDor.Core.Calibration.Fitters;

/// <summary>
/// ELISA 4PL 拟合器。
///
/// 与标准 4PL 核心公式一致：y = D + (A - D) / (1 + (x/C)^B)
/// 独特之处：
/// 1. 浓度排序：对浓度升序排列，确保初始化拿到正确的响应方向
/// 2. 由排序后的首尾信号估计渐近线初值，插值估计拐点，回归估计斜率
/// </summary>
public class ElisaFourParameterLogisticFitter : CurveFitterBase
{
    public override string Name => "ELISA 4PL";
    public override int ParameterCount => 4;
    public override double[] Parameters { get; protected set; }

    // ── ICurveFitter 实现 ─────────────────────────────

    public override bool Fit(double[] signals, double[] concentrations)
    {
        if (signals == null || concentrations == null ||
            signals.Length != concentrations.Length || signals.Length < 4)
            return false;

        _signals = signals;
        _concentrations = concentrations;
        // A call that returns false below leaves no parameters from an earlier fit.
        Parameters = null;
        RSquared = double.NaN;

        try
        {
            // 1. 按浓度升序排序（关键：后续取首尾估计渐近线）
            var pairs = concentrations.Zip(signals, (c, s) => (c, s))
                                      .OrderBy(p => p.c)
                                      .ToArray();
            var sortedConc = pairs.Select(p => p.c).ToArray();
            var sortedSig = pairs.Select(p => p.s).ToArray();

            // 2. 基于信号范围估计初始参数
            //    基于原始信号估计初始参数
            double bottomObs = sortedSig.Take(2).Average();
            // bottomObs comes from the low-concentration end, where the formula tends to A when B
            // > 0. It seeds A even for a curve that falls with concentration.
            double topObs = sortedSig.Skip(sortedSig.Length - 2).Take(2).Average();
            double midY = (bottomObs + topObs) / 2.0;
            double midConc = InterpolateConcentration(sortedConc, sortedSig, midY);
            // A zero or negative interpolated value is replaced by the median concentration.
            if (midConc <= 0) midConc = sortedConc.Median();
            double initialSlope = EstimateSlope(sortedConc, sortedSig, bottomObs, topObs);
            // Weights are built from the unsorted signals. This matches ComputeCost, which also
            // iterates in the original order.
            var allWeights = BuildWeights(signals);

            // The start vector is ordered [A, B, C, D], the same layout that is stored in
            // Parameters.
            double[] result = FourParameterLogisticFitter.NelderMeadOptimize(
                p => ComputeCost(p, signals, concentrations, allWeights),
                new[] { bottomObs, initialSlope, midConc, topObs }, maxIterations: 5000);

            double A = result[0]; // bottom
            double B = result[1]; // slope
            double C = Math.Abs(result[2]); // inflection
            double D = result[3]; // top

            // C is taken as |C| because the cost only ever sees |C|, so a negative C scored the same.
            if (C < 1e-15 || Math.Abs(B) < 1e-15) return false;

            Parameters = new[] { A, B, C, D };

            // 评估
            var predictions = new double[signals.Length];
            for (int i = 0; i < signals.Length; i++)
                predictions[i] = Evaluate(concentrations[i]);

            RSquared = CalculateRSquared(signals, predictions);
            return true;
        }
        catch
        {
            Parameters = null;
            RSquared = double.NaN;
            return false;
        }
    }

    public override double Evaluate(double concentration)
    {
        if (Parameters == null) return double.NaN;
        double A = Parameters[0];
        double B = Parameters[1];
        double C = Parameters[2];
        double D = Parameters[3];

        // 防止除零
        if (Math.Abs(C) < 1e-15) return double.NaN;

        double ratio = concentration / C;
        // Beyond 1e15 the asymptote is returned without calling Math.Pow: D for a positive ratio,
        // A for a negative one.
        if (Math.Abs(ratio) > 1e15)
            return ratio > 0 ? D : A;

        try
        {
            // Math.Pow gives NaN for a negative ratio with non-integer B. At concentration 0 with
            // B < 0 it gives infinity, so the result becomes D.
            return D + (A - D) / (1.0 + Math.Pow(ratio, B));
        }
        catch (OverflowException)
        {
            return D;
        }
    }

    public override string GetParameterDescription()
    {
        if (Parameters == null) return "ELISA 4PL: Not fitted";
        return $"ELISA 4PL: A={Parameters[0]:F2}, B={Parameters[1]:F4}, " +
               $"C={Parameters[2]:F2}, D={Parameters[3]:F2}";
    }

    // ── 静态工具方法 ──────────────────────────────────

    private static double ComputeCost(double[] p, double[] signals, double[] concentrations, double[]? w = null)
    {
        // Flooring |p[2]| at 1e-15 lets the optimiser move C through zero or negative values
        // without dividing by zero.
        double A = p[0], B = p[1], C = Math.Max(Math.Abs(p[2]), 1e-15), D = p[3];
        double sum = 0;
        for (int i = 0; i < signals.Length; i++)
        {
            double ratio = concentrations[i] / C;
            double predicted = Math.Abs(ratio) > 1e15
                ? (ratio > 0 ? D : A)
                : D + (A - D) / (1.0 + Math.Pow(ratio, B));
            double r = signals[i] - predicted;
            // With a null weight array, every point counts once.
            sum += (w != null ? w[i] : 1.0) * r * r;
        }
        return sum;
    }

    /// <summary>
    /// 在单调数据中通过线性插值找到目标y对应的x。
    /// </summary>
    private static double InterpolateConcentration(double[] conc, double[] sig, double targetSignal)
    {
        for (int i = 0; i < sig.Length - 1; i++)
        {
            if ((sig[i] <= targetSignal && sig[i + 1] >= targetSignal) ||
                (sig[i] >= targetSignal && sig[i + 1] <= targetSignal))
            {
                // The first bracketing pair in array order wins. Example: signals 0.1, 0.5, 1.2 at
                // concentrations 1, 10, 100 with target 0.85 give t = 0.5 and a result of 55.
                double t = (targetSignal - sig[i]) / (sig[i + 1] - sig[i]);
                return conc[i] + t * (conc[i + 1] - conc[i]);
            }
        }
        // When no adjacent pair brackets the target, the middle entry of the sorted concentrations
        // is used.
        return conc[conc.Length / 2]; // 回退
    }

    /// <summary>
    /// 估计斜率参数 B 的初值：
    /// 取相对响应在 (0.2, 0.8) 之间的点，对 log(浓度) 做线性回归，
    /// 斜率过小时退回 1。
    /// </summary>
    private static double EstimateSlope(double[] conc, double[] sig, double bottom, double top)
    {
        double range = top - bottom;
        if (Math.Abs(range) < 1e-10) return 1.0;

        // 线性回归: relative_y ~ log(concentration)
        var points = new List<(double x, double y)>();
        for (int i = 0; i < conc.Length; i++)
        {
            if (conc[i] > 0)
            {
                // rel runs from 0 at bottomObs to 1 at topObs. Its slope against log concentration
                // is therefore positive when the signal moves from the low-concentration level
                // toward the high-concentration level.
                double rel = (sig[i] - bottom) / range;
                // Only relative responses strictly between 0.2 and 0.8 enter the regression, which
                // leaves the plateaus out.
                if (rel > 0.2 && rel < 0.8)
                    points.Add((Math.Log(conc[i]), rel));
            }
        }

        if (points.Count < 2) return 1.0;

        var xs = points.Select(p => p.x).ToArray();
        var ys = points.Select(p => p.y).ToArray();
        // MathNet SimpleRegression.Fit(double[], double[]) → (intercept, slope)
        var (_, slope) = SimpleRegression.Fit(xs, ys);

        // Slopes smaller than 0.01 in magnitude fall back to 1, so the optimiser never starts from
        // an almost flat curve.
        return Math.Abs(slope) < 1e-2 ? 1.0 : slope;
    }
}
