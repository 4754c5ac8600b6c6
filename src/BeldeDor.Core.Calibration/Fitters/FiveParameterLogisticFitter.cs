/*
 * Fits the five-parameter logistic y = D + (A − D)/(1 + (x/C)^B)^G with Nelder–Mead from six
 * starting points, keeping the lowest weighted cost. The cost goes through Evaluate5PL, which
 * floors |C| and clamps G. The public Evaluate uses the stored values as they are. A result is
 * accepted only if C, B and G pass range checks after optimisation; it is then scored with R² via
 * Evaluate.
 */
namespace BeldeDor.Core.Calibration.Fitters;

/// <summary>
/// 5参数逻辑曲线拟合器。
/// y = D + (A - D) / (1 + (x/C)^B)^G
///
/// A = 零浓度端渐近线，D = 高浓度端渐近线，C = 拐点浓度，B = 斜率参数，G = 不对称因子。
/// 使用 Nelder-Mead 优化。
/// </summary>
public class FiveParameterLogisticFitter : CurveFitterBase
{
    public override string Name => "5PL";
    public override int ParameterCount => 5;
    public override double[] Parameters { get; protected set; }

    public override bool Fit(double[] signals, double[] concentrations)
    {
        if (signals == null || concentrations == null ||
            signals.Length != concentrations.Length || signals.Length < 5)
            return false;

        _signals = signals;
        _concentrations = concentrations;
        // A call that returns false below leaves no parameters from an earlier fit.
        Parameters = null;
        RSquared = double.NaN;

        try
        {
            // 启发式初值（多组根据响应方向和范围构建）
            double yMin = signals.Min();
            double yMax = signals.Max();
            // cMid is the median of the positive concentrations, or 1.0 when none are positive.
            double cMid = concentrations.Where(c => c > 0).DefaultIfEmpty(1.0).Median();
            if (cMid <= 0) cMid = 1.0;
            // Compares the first and last signals in the order passed, not sorted by
            // concentration, to guess whether the response falls.
            double sign = signals[0] > signals[^1] ? -1 : 1;

            // The starts vary G around 1, swap which of yMin and yMax seeds A and D, and flip the
            // sign of B.
            var startPoints = new[]
            {
                new[] { yMin, sign, cMid, yMax, 1.0 },
                new[] { yMin, sign, cMid, yMax, 0.7 },
                new[] { yMin, sign, cMid, yMax, 1.5 },
                new[] { yMin, -sign, cMid, yMax, 1.0 },
                new[] { yMax, sign, cMid, yMin, 1.0 },
                new[] { yMax, -sign, cMid, yMin, 0.7 },
            };

            double[]? best = null;
            var allW = BuildWeights(signals);
            double bestCost = double.MaxValue;

            foreach (var x0 in startPoints)
            {
                try
                {
                    var result = FourParameterLogisticFitter.NelderMeadOptimize(
                        p => ComputeCost(p, signals, concentrations, allW),
                        x0, maxIterations: 20000);
                    double cost = ComputeCost(result, signals, concentrations, allW);
                    // The strict comparison keeps the earlier start on ties and never selects a
                    // NaN cost.
                    if (cost < bestCost)
                    {
                        bestCost = cost;
                        best = result;
                    }
                }
                catch { }
            }

            if (best == null) return false;

            // C is taken as |best[2]| because the cost only ever uses |C|.
            double A = best[0], B = best[1], C = Math.Abs(best[2]), D = best[3], G = best[4];

            // The cost clamps G to [1e-6, 1000], so an optimised G outside that range is rejected
            // here rather than stored.
            if (C < 1e-15 || Math.Abs(B) < 1e-15 || G < 1e-6 || G > 1000)
                return false;

            Parameters = new[] { A, B, C, D, G };

            var preds = new double[signals.Length];
            for (int i = 0; i < signals.Length; i++)
                preds[i] = Evaluate(concentrations[i]);
            RSquared = CalculateRSquared(signals, preds);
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
        double G = Parameters[4];

        if (Math.Abs(C) < 1e-15) return double.NaN;
        double ratio = concentration / C;
        // Beyond 1e15 the asymptote is returned without calling Math.Pow: D for a positive ratio,
        // A for a negative one.
        if (Math.Abs(ratio) > 1e15)
            return ratio > 0 ? D : A;

        try
        {
            // Example at concentration = C: the ratio is 1, so the inner term is 2. With G = 1 the
            // result is (A + D)/2; with G = 2 it is D + (A − D)/4.
            return D + (A - D) / Math.Pow(1.0 + Math.Pow(ratio, B), G);
        }
        catch (OverflowException)
        {
            return D;
        }
    }

    public override string GetParameterDescription()
    {
        if (Parameters == null) return "5PL: Not fitted";
        return $"5PL: A={Parameters[0]:F2}, B={Parameters[1]:F4}, C={Parameters[2]:F2}, " +
               $"D={Parameters[3]:F2}, G={Parameters[4]:F4}";
    }

    private static double Evaluate5PL(double[] p, double x)
    {
        // Unlike Evaluate, this returns a value for any optimiser vector, because it floors |C| at
        // 1e-15 and clamps G before evaluating.
        double A = p[0], B = p[1], C = Math.Max(Math.Abs(p[2]), 1e-15), D = p[3];
        double G = Math.Clamp(p[4], 1e-6, 1000);
        double ratio = x / C;
        if (Math.Abs(ratio) > 1e15)
            return ratio > 0 ? D : A;
        try
        {
            return D + (A - D) / Math.Pow(1.0 + Math.Pow(ratio, B), G);
        }
        catch
        {
            return D;
        }
    }

    private static double ComputeCost(double[] p, double[] signals, double[] concentrations, double[]? w = null)
    {
        double sum = 0;
        for (int i = 0; i < signals.Length; i++)
        {
            var r = signals[i] - Evaluate5PL(p, concentrations[i]);
            sum += (w != null ? w[i] : 1.0) * r * r;
        }
        return sum;
    }
}
