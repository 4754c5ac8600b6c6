using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearRegression;

namespace BeldeDor.Core.Calibration.Fitters;

/// <summary>
/// Power law: y = a·x^b — 2 параметра.
/// Log-linear least squares regression: ln(y) = ln(a) + b·ln(x).
/// </summary>
public class PowerFitter : CurveFitterBase
{
    /// <inheritdoc />
    public override string Name => "Power";

    /// <inheritdoc />
    public override int ParameterCount => 2;

    /// <inheritdoc />
    public override double[]? Parameters { get; protected set; }

    /// <inheritdoc />
    public override bool Fit(double[] signals, double[] concentrations)
    {
        if (signals == null || concentrations == null || signals.Length != concentrations.Length || signals.Length < 2)
            return false;

        // Both arrays are kept before any check below, so a call that returns false still replaces
        // the range Invert clamps to, and leaves no parameters from an earlier fit. That range also
        // includes points dropped by the positivity filter.
        _signals = signals;
        _concentrations = concentrations;
        Parameters = null;
        RSquared = double.NaN;

        // Log-linear transformation: ln(y) = ln(a) + b·ln(x)
        // Filter valid points: x > 0, y > 0
        var validIndices = new List<int>();
        for (int i = 0; i < concentrations.Length; i++)
        {
            // Logarithms need both values strictly positive. Pairs with a zero or negative value
            // are left out of the fit and out of R².
            if (concentrations[i] > 0 && signals[i] > 0)
                validIndices.Add(i);
        }

        if (validIndices.Count < 2)
            return false;

        var logX = new double[validIndices.Count];
        var logY = new double[validIndices.Count];

        for (int i = 0; i < validIndices.Count; i++)
        {
            int idx = validIndices[i];
            logX[i] = Math.Log(concentrations[idx]);
            logY[i] = Math.Log(Math.Max(signals[idx], 1e-15));
        }

        // Weighted log-log regression
        if (WeightMode != FitWeightMode.None)
        {
            // Weights are built over every signal, then picked with the same indices, so each
            // weight stays with its point.
            var wAll = BuildWeights(signals);
            var wSub = validIndices.Select(i => wAll[i]).ToArray();
            // The weights apply to residuals in log space, not to residuals of the original
            // signals.
            var (intercept, slope) = WeightedSimpleLinear(logX, logY, wSub);
            double a = Math.Exp(intercept);
            double b = slope;
            Parameters = new[] { a, b };
        }
        else
        {
            var (intercept, slope) = SimpleRegression.Fit(logX, logY);
            double a = Math.Exp(intercept);
            double b = slope;
            Parameters = new[] { a, b };
        }

        // Calculate R² on original scale
        var predictedSignals = new double[validIndices.Count];
        var actualSignals = new double[validIndices.Count];
        for (int i = 0; i < validIndices.Count; i++)
        {
            int idx = validIndices[i];
            actualSignals[i] = signals[idx];
            predictedSignals[i] = Parameters[0] * Math.Pow(concentrations[idx], Parameters[1]);
        }
        RSquared = CalculateRSquared(actualSignals, predictedSignals);

        return true;
    }

    /// <inheritdoc />
    public override double Evaluate(double concentration)
    {
        if (Parameters == null) return double.NaN;
        if (concentration <= 0) return double.NaN;
        double a = Parameters[0];
        double b = Parameters[1];
        return a * Math.Pow(concentration, b);
    }

    /// <inheritdoc />
    public override double Invert(double signal, double hint = 0)
    {
        if (Parameters == null)
            return double.NaN;

        double a = Parameters[0];
        double b = Parameters[1];

        // y = a·x^b  →  x = (y/a)^(1/b)
        if (Math.Abs(a) < 1e-15)
            return double.NaN;
        // A slope near zero means a flat curve, and 1/b would blow up.
        if (Math.Abs(b) < 1e-15)
            return double.NaN;

        double ratio = signal / a;
        // A zero or sign-flipped ratio has no real power-law preimage. For example, a negative
        // signal with a positive a gives ratio < 0.
        if (ratio <= 0)
            return double.NaN;

        // For example, a = 2, b = 0.5 and signal 6 give ratio 3, so x = 3² = 9.
        double x = Math.Pow(ratio, 1.0 / b);

        // Clamp to calibration range
        if (_concentrations != null && _concentrations.Length > 0)
        {
            double xMin = _concentrations.Min();
            double xMax = _concentrations.Max();
            // Signals beyond the curve return the smallest or largest calibration concentration
            // instead of an extrapolated value.
            x = Math.Clamp(x, xMin, xMax);
        }

        return x;
    }

    /// <inheritdoc />
    public override string GetParameterDescription()
    {
        if (Parameters == null) return "Not fitted";
        double a = Parameters[0];
        double b = Parameters[1];
        return $"y = {a:F4}·x^{b:F4}";
    }
}
