/*
 * Fits the signal as a straight line in the base-10 logarithm of concentration and inverts it back
 * to concentration. Fit keeps only points with positive concentration and regresses the signal on
 * lg(x), with or without weights. It scores R² over those same points. Invert solves the line for
 * x and clamps it to the range of all concentrations passed to the last accepted Fit.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearRegression;

namespace BeldeDor.Core.Calibration.Fitters;

/// <summary>
/// SemiLog10 calibration: y = a + b·lg(x) — simple linear regression in lg(x) space.
/// Точки с x ≤ 0 в регрессию не входят.
/// </summary>
public class SemiLog10Fitter : CurveFitterBase
{
    /// <inheritdoc />
    public override string Name => "SemiLog10";

    /// <inheritdoc />
    public override int ParameterCount => 2;

    /// <inheritdoc />
    public override double[]? Parameters { get; protected set; }

    /// <inheritdoc />
    public override bool Fit(double[] signals, double[] concentrations)
    {
        if (signals == null || concentrations == null || signals.Length != concentrations.Length || signals.Length < 2)
            return false;

        // Filter valid points: x > 0
        var validIndices = Enumerable.Range(0, signals.Length).Where(i => concentrations[i] > 0).ToArray();
        // Both failure returns come before the arrays are stored, so a rejected call leaves the
        // previous arrays and parameters untouched.
        if (validIndices.Length < 2)
            return false;

        _signals = signals;
        _concentrations = concentrations;

        // Transform: logX = log10(x), y = signals
        var logX = new double[validIndices.Length];
        var y = new double[validIndices.Length];
        for (int i = 0; i < validIndices.Length; i++)
        {
            logX[i] = Math.Log10(concentrations[validIndices[i]]);
            y[i] = signals[validIndices[i]];
        }

        // Weighted SemiLog10 regression
        if (WeightMode != FitWeightMode.None)
        {
            var wAll = BuildWeights(signals);
            // Weights are built for every point and then picked by the original indices, keeping
            // each weight aligned with its surviving point.
            var wSub = validIndices.Select(i => wAll[i]).ToArray();
            var (intercept, slope) = WeightedSimpleLinear(logX, y, wSub);
            Parameters = new[] { intercept, slope };
        }
        else
        {
            var (intercept, slope) = SimpleRegression.Fit(logX, y);
            Parameters = new[] { intercept, slope };
        }

        // Calculate R² on original scale, over the points that entered the regression
        var predictedSignals = new double[validIndices.Length];
        for (int i = 0; i < validIndices.Length; i++)
            predictedSignals[i] = Evaluate(concentrations[validIndices[i]]);
        // Points with x ≤ 0 are left out here because Evaluate returns NaN for them.
        RSquared = CalculateRSquared(y, predictedSignals);

        return true;
    }

    /// <inheritdoc />
    public override double Evaluate(double concentration)
    {
        if (Parameters == null) return double.NaN;
        if (concentration <= 0) return double.NaN;
        double a = Parameters[0];
        double b = Parameters[1];
        return a + b * Math.Log10(concentration);
    }

    /// <inheritdoc />
    public override double Invert(double signal, double hint = 0)
    {
        if (Parameters == null)
            return double.NaN;

        double a = Parameters[0];
        double b = Parameters[1];

        // y = a + b·lg(x)  →  x = 10^((y-a)/b)
        if (Math.Abs(b) < 1e-15)
            return double.NaN;

        // Example: a=1, b=2, signal 5 gives (5−1)/2 = 2, so x = 10² = 100 before clamping.
        double x = Math.Pow(10, (signal - a) / b);

        // Clamp to calibration range
        if (_concentrations != null && _concentrations.Length > 0)
        {
            // The range covers all stored concentrations, including points with x ≤ 0 that were
            // excluded from the regression, so xMin may be zero or negative.
            double xMin = _concentrations.Min();
            double xMax = _concentrations.Max();
            x = Math.Clamp(x, xMin, xMax);
        }

        return x;
    }

    /// <inheritdoc />
    public override string GetParameterDescription()
    {
        if (Parameters == null) return "SemiLog10: Not fitted";
        return $"y = {Parameters[0]:F4} + {Parameters[1]:F4}·lg(x)";
    }
}
