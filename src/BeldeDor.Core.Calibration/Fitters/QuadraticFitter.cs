/*
 * Fits the signal as a second-degree polynomial of concentration by least squares. Fit builds a
 * design matrix with columns 1, x and x², optionally scales each row by the square root of its
 * weight, and solves it by QR. It stores the coefficients, then scores them with Evaluate against
 * the raw signals. Evaluate and GetParameterDescription return NaN or a placeholder until a fit
 * succeeds.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearRegression;

namespace BeldeDor.Core.Calibration.Fitters;

/// <summary>
/// Quadratic polynomial curve: y = c0 + c1·x + c2·x²
/// </summary>
public class QuadraticFitter : CurveFitterBase
{
    /// <inheritdoc />
    public override string Name => "Quadratic";

    /// <inheritdoc />
    public override int ParameterCount => 3;

    /// <inheritdoc />
    public override double[]? Parameters { get; protected set; }

    /// <inheritdoc />
    public override bool Fit(double[] signals, double[] concentrations)
    {
        if (signals == null || concentrations == null || signals.Length != concentrations.Length || signals.Length < 3)
            return false;

        // The arrays are stored only after the size check passes, so a call rejected there keeps
        // the previous fit's state.
        _signals = signals;
        _concentrations = concentrations;

        try
        {
            int n = concentrations.Length;

            // Build design matrix X = [1, x, x²] for quadratic polynomial
            var X = Matrix<double>.Build.Dense(n, 3);
            var y = Vector<double>.Build.Dense(signals.Length);

            for (int i = 0; i < n; i++)
            {
                double x = concentrations[i];
                X[i, 0] = 1;
                X[i, 1] = x;
                X[i, 2] = x * x;
                y[i] = signals[i];
            }

            // Weighted QR: scale rows by sqrt(w)
            if (WeightMode != FitWeightMode.None)
            {
                // Multiplying both the row and its signal by √w makes plain least squares minimize
                // Σ w·r², which is the weighted objective.
                var sqrtW = SqrtWeights(signals);
                for (int i = 0; i < n; i++)
                {
                    X[i, 0] *= sqrtW[i];
                    X[i, 1] *= sqrtW[i];
                    X[i, 2] *= sqrtW[i];
                    y[i] *= sqrtW[i];
                }
            }

            var p = MultipleRegression.QR(X, y);

            Parameters = p.ToArray();

            // Calculate R² on original scale
            var predictedSignals = new double[signals.Length];
            // Parameters must be assigned before this loop, because Evaluate returns NaN while
            // they are null.
            for (int i = 0; i < signals.Length; i++)
                predictedSignals[i] = Evaluate(concentrations[i]);

            RSquared = CalculateRSquared(signals, predictedSignals);

            return true;
        }
        catch
        {
            // Any exception from building or solving the system clears both results, so no stale
            // fit survives.
            Parameters = null;
            RSquared = double.NaN;
            return false;
        }
    }

    /// <inheritdoc />
    public override double Evaluate(double concentration)
    {
        if (Parameters == null) return double.NaN;
        double c0 = Parameters[0];
        double c1 = Parameters[1];
        double c2 = Parameters[2];
        // Example: c0=1, c1=2, c2=0.5 at x=2 gives 1+4+2=7.
        return c0 + c1 * concentration + c2 * concentration * concentration;
    }

    /// <inheritdoc />
    public override string GetParameterDescription()
    {
        if (Parameters == null) return "Not fitted";
        double c0 = Parameters[0];
        double c1 = Parameters[1];
        double c2 = Parameters[2];
        return $"y = {c0:F4} + {c1:F4}·x + {c2:F4}·x²";
    }
}
