/*
 * Fits the signal as a fourth-degree polynomial of concentration by least squares, with a design
 * matrix of columns 1 through x⁴ solved by QR. Fit clears the previous result first and rejects
 * any solution containing NaN or infinity. Only then does it store the coefficients and compute R²
 * on the unweighted signals. Evaluate uses nested multiplication, and GetParameterDescription
 * prints all five coefficients.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearRegression;

namespace BeldeDor.Core.Calibration.Fitters;

/// <summary>
/// Quartic (4th-order) polynomial: y = c0 + c1·x + c2·x² + c3·x³ + c4·x⁴
/// Least-squares fit via QR decomposition.
/// </summary>
public class QuarticFitter : CurveFitterBase
{
    /// <inheritdoc />
    public override string Name => "Quartic";

    /// <inheritdoc />
    public override int ParameterCount => 5;

    /// <inheritdoc />
    public override double[]? Parameters { get; protected set; }

    /// <inheritdoc />
    public override bool Fit(double[] signals, double[] concentrations)
    {
        // At least five points are needed for five unknowns; with exactly five, the system has as
        // many equations as coefficients.
        if (signals == null || concentrations == null || signals.Length != concentrations.Length || signals.Length < 5)
            return false;

        _signals = signals;
        _concentrations = concentrations;
        // A call that returns false below leaves no parameters from an earlier fit.
        Parameters = null;
        RSquared = double.NaN;

        try
        {
            int n = signals.Length;
            var X = Matrix<double>.Build.Dense(n, 5);
            var y = Vector<double>.Build.Dense(n);

            for (int i = 0; i < n; i++)
            {
                double x = concentrations[i];
                X[i, 0] = 1;
                X[i, 1] = x;
                X[i, 2] = x * x;
                X[i, 3] = x * x * x;
                X[i, 4] = x * x * x * x;
                y[i] = signals[i];
            }

            // Weighted QR: scale rows by sqrt(w)
            if (WeightMode != FitWeightMode.None)
            {
                // Each row and its signal are scaled by √w so the QR solution minimizes the
                // weighted sum Σ w·r².
                var sqrtW = SqrtWeights(signals);
                for (int i = 0; i < n; i++)
                {
                    double sw = sqrtW[i];
                    X[i, 0] *= sw;
                    X[i, 1] *= sw;
                    X[i, 2] *= sw;
                    X[i, 3] *= sw;
                    X[i, 4] *= sw;
                    y[i] *= sw;
                }
            }

            var p = MultipleRegression.QR(X, y);

            // This returns before assignment, so Parameters stay null and RSquared NaN.
            if (!p.All(v => double.IsFinite(v)))
                return false;

            Parameters = p.ToArray();

            // R² on original scale
            var predicted = new double[n];
            // Predictions use the unscaled concentrations, so R² measures the fit on the original
            // signal scale, not the weighted one.
            for (int i = 0; i < n; i++)
                predicted[i] = Evaluate(concentrations[i]);
            RSquared = CalculateRSquared(signals, predicted);

            return true;
        }
        catch
        {
            Parameters = null;
            RSquared = double.NaN;
            return false;
        }
    }

    /// <inheritdoc />
    public override double Evaluate(double concentration)
    {
        if (Parameters == null) return double.NaN;
        // Example with all coefficients 1 at x=2: 1+2·(1+2·(1+2·(1+2·1))) = 31, matching
        // 1+2+4+8+16.
        double c0 = Parameters[0], c1 = Parameters[1], c2 = Parameters[2], c3 = Parameters[3], c4 = Parameters[4];
        // Horner's method
        return c0 + concentration * (c1 + concentration * (c2 + concentration * (c3 + concentration * c4)));
    }

    /// <inheritdoc />
    public override string GetParameterDescription()
    {
        if (Parameters == null) return "Quartic: Not fitted";
        // G4 keeps four significant digits and switches to exponent notation for very small or
        // large values, so tiny higher-order terms are not printed as zeros.
        return $"y = {Parameters[0]:F4} + {Parameters[1]:F5}·x + {Parameters[2]:G4}·x² + {Parameters[3]:G4}·x³ + {Parameters[4]:G4}·x⁴";
    }
}
