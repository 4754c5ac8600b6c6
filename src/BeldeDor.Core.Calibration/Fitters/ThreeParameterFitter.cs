using MathNet.Numerics.LinearRegression;

namespace BeldeDor.Core.Calibration.Fitters;

/// <summary>
/// Лоренциан — y = A + B / (1 + C·x) — 3 параметра.
/// Non-linear least squares fit via Levenberg-Marquardt algorithm.
/// </summary>
public class ThreeParameterFitter : CurveFitterBase
{
    /// <inheritdoc />
    public override string Name => "3Param";

    /// <inheritdoc />
    public override int ParameterCount => 3;

    /// <inheritdoc />
    public override double[]? Parameters { get; protected set; }

    /// <inheritdoc />
    public override bool Fit(double[] signals, double[] concentrations)
    {
        if (signals == null || concentrations == null || signals.Length != concentrations.Length || signals.Length < 3)
            return false;

        _signals = signals;
        _concentrations = concentrations;

        try
        {
            // Initial guesses
            double yMin = signals.Last();
            // The start values assume the points are ordered by concentration with the signal
            // falling, so the first point is the top and the last the bottom. Other orders only
            // give a worse starting point.
            double yMax = signals.First();
            // The middle point is taken by index, not by value.
            var xmid = concentrations[concentrations.Length / 2];
            var ymid = signals[signals.Length / 2];

            double c0 = 1;
            if (Math.Abs(ymid - yMin) > 1e-12 && Math.Abs(yMax - yMin) > 1e-12)
            {
                if (Math.Abs(xmid) > 1e-12)
                    c0 = ((yMax - yMin) / (ymid - yMin) - 1) / xmid;
            }
            // A positive start for C keeps 1 + C·x above 1 for positive concentrations.
            if (c0 <= 0) c0 = 0.01; // sane fallback

            // Initial parameters [A, B, C]
            var p = new[] { yMin, yMax - yMin, c0 };

            // Solve with Levenberg-Marquardt (simplified)
            const int maxIterations = 200;
            const double lambdaFactor = 0.001;
            double lambda = lambdaFactor;

            // Weight vector sqrt form for weighted LM
            var sqrtW = SqrtWeights(signals);
            // Full weight vector for weighted cost calculation
            var wAll = BuildWeights(signals);

            // The cost uses the full weights w. The Jacobian and residuals use √w, so both measure
            // the same Σ w·r².
            double cost = ComputeCost(p, signals, concentrations, wAll);
            for (int iter = 0; iter < maxIterations; iter++)
            {
                // Compute weighted jacobian and residuals
                int n = signals.Length;
                var jacobian = new double[n, 3];
                var residuals = new double[n];

                for (int i = 0; i < n; i++)
                {
                    double x = concentrations[i];
                    double signal = signals[i];
                    double denom = 1 + p[2] * x;
                    // The clamp keeps the sign near the pole at C·x = −1. Evaluate and ComputeCost
                    // clamp the same way, so the model and the cost agree.
                    if (Math.Abs(denom) < 1e-15)
                        denom = denom >= 0 ? 1e-15 : -1e-15;
                    double predicted = p[0] + p[1] / denom;
                    residuals[i] = signal - predicted;

                    // Jacobian: ∂f/∂p0 = 1, ∂f/∂p1 = 1/denom, ∂f/∂p2 = -b·x/denom²
                    jacobian[i, 0] = 1;
                    jacobian[i, 1] = 1 / denom;
                    // This is the derivative of B/(1 + C·x) with respect to C.
                    jacobian[i, 2] = -p[1] * x / (denom * denom);

                    // Weight row and residual
                    var swi = sqrtW[i];
                    residuals[i] *= swi;
                    jacobian[i, 0] *= swi;
                    jacobian[i, 1] *= swi;
                    jacobian[i, 2] *= swi;
                }

                // Compute JtJ and Jtr manually
                var jtj = new double[3, 3];
                var jtr = new double[3];

                for (int i = 0; i < n; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        jtr[j] += jacobian[i, j] * residuals[i];
                        for (int k = 0; k < 3; k++)
                            jtj[j, k] += jacobian[i, j] * jacobian[i, k];
                    }
                }

                // Add damping
                for (int i = 0; i < 3; i++)
                    jtj[i, i] += lambda * jtj[i, i];

                // Solve linear system: solve (Jt·J + λ·diag(Jt·J))·δ = Jt·r
                // Use simple Gaussian elimination for 3x3
                var delta = Solve3x3(jtj, jtr);

                // A singular system stops the loop, and the current parameters are still reported
                // as a successful fit.
                if (delta == null)
                    break;

                // Evaluate candidate parameters
                var p_new = new[] { p[0] + delta[0], p[1] + delta[1], p[2] + delta[2] };
                double cost_new = ComputeCost(p_new, signals, concentrations, wAll);

                // Levenberg damping schedule
                if (cost_new < cost)
                {
                    p = p_new;
                    lambda *= 0.5;
                    if (lambda < 1e-10) lambda = 1e-10;
                }
                else
                {
                    // A rejected step doubles λ. Starting from 0.001, 30 rejections in a row pass
                    // 1e6 and end the loop.
                    lambda *= 2.0;
                    if (lambda > 1e6) break;
                }

                // Convergence check
                if (Math.Abs(cost - cost_new) < 1e-12)
                {
                    // This takes p_new even when the step was rejected above, because its cost
                    // differs by less than 1e-12.
                    p = p_new;
                    break;
                }

                // cost stays the best accepted cost, so later steps must beat it.
                cost = Math.Min(cost_new, cost);
            }

            // After the iteration cap, whatever parameters were reached are kept and the fit
            // reports success.
            Parameters = p;

            // Calculate R² on original scale
            var predictedSignals = new double[signals.Length];
            for (int i = 0; i < signals.Length; i++)
                predictedSignals[i] = Evaluate(concentrations[i]);
            RSquared = CalculateRSquared(signals, predictedSignals);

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
        double A = Parameters[0];
        double B = Parameters[1];
        double C = Parameters[2];
        double denom = 1 + C * concentration;
        if (Math.Abs(denom) < 1e-15)
            denom = denom < 0 ? -1e-15 : 1e-15;
        return A + B / denom;
    }

    /// <inheritdoc />
    public override string GetParameterDescription()
    {
        if (Parameters == null) return "Not fitted";
        double A = Parameters[0];
        double B = Parameters[1];
        double C = Parameters[2];
        return $"y = {A:F4} + {B:F4}/(1 + {C:F4}·x)";
    }

    /// <summary>
    /// Calculates total cost (weighted sum of squared residuals).
    /// </summary>
    /// <param name="p">Parameters [A, B, C].</param>
    /// <param name="signals">Actual signal values.</param>
    /// <param name="concentrations">Concentration values.</param>
    /// <param name="w">Optional weights (1 for each point when null).</param>
    /// <returns>Total cost.</returns>
    private static double ComputeCost(double[] p, double[] signals, double[] concentrations, double[]? w = null)
    {
        double cost = 0;
        for (int i = 0; i < signals.Length; i++)
        {
            double denom = 1 + p[2] * concentrations[i];
            if (Math.Abs(denom) < 1e-15)
                denom = denom < 0 ? -1e-15 : 1e-15;
            double predicted = p[0] + p[1] / denom;
            double residual = signals[i] - predicted;
            // With null weights, every point counts with weight 1.
            cost += (w != null ? w[i] : 1) * residual * residual;
        }
        return cost;
    }

    /// <summary>
    /// Solves a 3×3 linear system using Gaussian elimination with partial pivoting.
    /// </summary>
    /// <param name="A">Coefficient matrix (3×3).</param>
    /// <param name="b">RHS vector (3).</param>
    /// <returns>Solution vector, or null if singular.</returns>
    private static double[]? Solve3x3(double[,] A, double[] b)
    {
        // Augmented matrix [A|b]
        var aug = new double[3, 4];
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
                aug[i, j] = A[i, j];
            aug[i, 3] = b[i];
        }

        // Forward elimination with partial pivoting
        for (int col = 0; col < 3; col++)
        {
            // Partial pivoting picks the row with the largest magnitude in this column to limit
            // rounding error.
            int pivot = col;
            double maxAbs = Math.Abs(aug[col, col]);
            for (int row = col + 1; row < 3; row++)
            {
                if (Math.Abs(aug[row, col]) > maxAbs)
                {
                    maxAbs = Math.Abs(aug[row, col]);
                    pivot = row;
                }
            }

            // The threshold is absolute, not relative to the scale of the matrix.
            if (maxAbs < 1e-15)
                return null;

            if (pivot != col)
            {
                // Columns before col are already zero in both rows, so the swap starts at col.
                for (int k = col; k < 4; k++)
                    (aug[col, k], aug[pivot, k]) = (aug[pivot, k], aug[col, k]);
            }

            for (int row = col + 1; row < 3; row++)
            {
                double factor = aug[row, col] / aug[col, col];
                for (int k = col; k < 4; k++)
                    aug[row, k] -= factor * aug[col, k];
            }
        }

        // Back substitution
        var result = new double[3];
        for (int i = 2; i >= 0; i--)
        {
            result[i] = aug[i, 3];
            for (int j = i + 1; j < 3; j++)
                result[i] -= aug[i, j] * result[j];
            result[i] /= aug[i, i];
        }

        return result;
    }
}
