/*
 * Least-squares fit of signal as a cubic polynomial in concentration, with optional weights from
 * the base class. Fit stores the inputs, solves for Parameters [a, b, c, d] and sets RSquared.
 * Evaluate and GetParameterDescription read those parameters, and the inherited bisection Invert
 * calls Evaluate.
 */
namespace BeldeDor.Core.Calibration.Fitters;

public class CubicFitter : CurveFitterBase
{
    public override string Name => "Cubic";
    public override int ParameterCount => 4;
    public override double[] Parameters { get; protected set; } = null!;

    public override bool Fit(double[] signals, double[] concentrations)
    {
        // Four coefficients need at least four points; a rejected call leaves any earlier fit
        // untouched.
        if (signals is null || concentrations is null || signals.Length != concentrations.Length || signals.Length < 4)
            return false;

        _signals = signals;
        _concentrations = concentrations;

        try
        {
            var n = concentrations.Length;
            // Row i holds [1, x, x², x³]; x = 2 gives [1, 2, 4, 8].
            var X = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(n, 4);
            var y = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(signals.Length);

            for (int i = 0; i < n; i++)
            {
                var conc = concentrations[i];
                var conc2 = conc * conc;
                X[i, 0] = 1;
                X[i, 1] = conc;
                X[i, 2] = conc2;
                X[i, 3] = conc2 * conc;
                y[i] = signals[i];
            }

            // 加权：QR 把方程全体乘 sqrt(W)，等价于加权最小二乘
            if (WeightMode != FitWeightMode.None)
            {
                // The weights come from the signals, not the concentrations.
                var sw = SqrtWeights(signals);
                for (int i = 0; i < n; i++) { X[i, 0] *= sw[i]; X[i, 1] *= sw[i]; X[i, 2] *= sw[i]; X[i, 3] *= sw[i]; y[i] *= sw[i]; }
            }

            var result = MathNet.Numerics.LinearRegression.MultipleRegression.QR(X, y);
            Parameters = result.ToArray();

            var predicted = new double[signals.Length];
            // R² compares unweighted predictions with the raw signals even when the fit was
            // weighted.
            for (int i = 0; i < signals.Length; i++)
                predicted[i] = Evaluate(concentrations[i]);

            RSquared = CalculateRSquared(signals, predicted);
            return true;
        }
        catch
        {
            // Any exception during the fit clears it, so both Evaluate and Invert return NaN.
            Parameters = null!;
            RSquared = double.NaN;
            return false;
        }
    }

    public override double Evaluate(double concentration)
    {
        if (Parameters is null) return double.NaN;

        var a = Parameters[0];
        var b = Parameters[1];
        var c = Parameters[2];
        var d = Parameters[3];
        var x = concentration;
        // Example: parameters [1, 2, 0, 0.5] at x = 2 give 1 + 4 + 0 + 4 = 9.
        return a + b * x + c * x * x + d * x * x * x;
    }

    public override string GetParameterDescription()
    {
        if (Parameters is null) return "Not fitted";

        var a = Parameters[0];
        var b = Parameters[1];
        var c = Parameters[2];
        var d = Parameters[3];

        return $"y = {a:F4} + {b:F4}·x + {c:F4}·x² + {d:F4}·x³";
    }
}
