/*
 * Fits y = c + a·exp(b·x) by running Nelder–Mead from up to three starting points, keeping the
 * result with the lowest weighted squared error. Two starts are fixed curves with b = −0.02. The
 * third comes from a log-linear regression with c held at yMin. Parameters are stored as [c, a,
 * b], which differs from the [a, b, c] layout of Exponential2Fitter.
 */
using MathNet.Numerics.LinearRegression;

namespace BeldeDor.Core.Calibration.Fitters;

/// <summary>
/// 带偏移的指数模型拟合器（含垂直偏移 c 参数）。
/// y = c + a·exp(b·x)
/// 使用 Nelder-Mead 优化。
/// </summary>
public class ExponentialWithOffsetFitter : CurveFitterBase
{
    public override string Name => "ExponentialWithOffset";
    public override int ParameterCount => 3;
    public override double[] Parameters { get; protected set; }

    public override bool Fit(double[] signals, double[] concentrations)
    {
        if (signals == null || concentrations == null ||
            signals.Length != concentrations.Length || signals.Length < 3)
            return false;

        _signals = signals;
        // Parameters is written only on success or cleared in the outer catch. A false return from
        // the best == null check therefore keeps values from an earlier fit.
        _concentrations = concentrations;

        try
        {
            var startPoints = new List<double[]>();

            // 启发式 1：以 c = ymin 为基线做对数线性化
            double yMin = signals.Min();
            double yMax = signals.Max();
            double range = yMax - yMin;
            // At x = 0 this start equals yMax and decays toward yMin. The next start begins at
            // yMin and rises toward yMax.
            startPoints.Add([yMin, range, -0.02]);
            startPoints.Add([yMax, -range, -0.02]);

            // 启发式 2：从基线向上估
            try
            {
                double cEst = yMin;
                // Flooring at 1e-15 maps the lowest signal to ln(1e-15) ≈ −34.5, and that point
                // stays in the regression.
                var ys = signals.Select(v => Math.Max(v - cEst, 1e-15))
                                .Select(v => Math.Log(v))
                                .ToArray();
                // The regression uses all points in the order passed.
                var (intercept, slope) = SimpleRegression.Fit(concentrations, ys);
                double aEst = Math.Exp(intercept);
                double bEst = slope;
                // This start only exists when the regression above did not throw.
                startPoints.Add([cEst, aEst, bEst]);
            }
            catch { }

            // 尝试多可行范围内的初值
            double[]? best = null;
            double bestSse = double.MaxValue;

            var allW = BuildWeights(signals);
            foreach (var x0 in startPoints)
            {
                try
                {
                    var result = FourParameterLogisticFitter.NelderMeadOptimize(
                        p =>
                        {
                            // The vector order [c, a, b] matches every start point.
                            double c = p[0], a = p[1], b = p[2];
                            double sum = 0;
                            for (int i = 0; i < signals.Length; i++)
                            {
                                try
                                {
                                    double pred = c + a * Math.Exp(b * concentrations[i]);
                                    double r = signals[i] - pred;
                                    sum += allW[i] * r * r;
                                }
                                catch
                                {
                                    double pred = c;
                                    double r = signals[i] - pred;
                                    sum += allW[i] * r * r;
                                }
                            }
                            return sum;
                        },
                        x0, maxIterations: 10000);

                    double sse = 0;
                    for (int i = 0; i < signals.Length; i++)
                    {
                        try
                        {
                            double pred = result[0] + result[1] * Math.Exp(result[2] * concentrations[i]);
                            double r = signals[i] - pred;
                            sse += allW[i] * r * r;
                        }
                        catch
                        {
                            double r = signals[i] - result[0];
                            sse += allW[i] * r * r;
                        }
                    }

                    // An infinite or NaN error never compares below bestSse, so such a result is
                    // never kept. Ties keep the earlier start. If no start gives a usable error,
                    // Fit returns false.
                    if (sse < bestSse)
                    {
                        bestSse = sse;
                        best = result;
                    }
                }
                catch { }
            }

            if (best == null) return false;

            // The optimiser's result array is stored directly, not copied.
            Parameters = best;

            var preds = new double[signals.Length];
            for (int i = 0; i < signals.Length; i++)
            {
                try
                {
                    preds[i] = Parameters[0] + Parameters[1] * Math.Exp(Parameters[2] * concentrations[i]);
                }
                catch
                {
                    preds[i] = Parameters[0];
                }
            }
            // R² covers all points on the original signal scale.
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
        double c = Parameters[0];
        double a = Parameters[1];
        double b = Parameters[2];
        return c + a * Math.Exp(b * concentration);
    }

    public override double Invert(double signal, double hint = 0)
    {
        // Inversion is left entirely to the base class.
        return base.Invert(signal, hint);
    }

    public override string GetParameterDescription()
    {
        if (Parameters == null) return "Not fitted";
        double c = Parameters[0];
        double a = Parameters[1];
        double b = Parameters[2];
        return $"y = {c:F4} + {a:F4}·exp({b:F4}·x)";
    }
}
