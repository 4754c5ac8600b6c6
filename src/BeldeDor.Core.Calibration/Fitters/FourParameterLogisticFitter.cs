/*
 * Fits the four-parameter logistic curve to calibration points by minimizing a sum of squared
 * residuals (weighted by the base class's BuildWeights). It runs a Nelder–Mead simplex search from
 * three starting guesses and keeps the lowest-cost result. Fit stores the inputs and clears
 * earlier results, then publishes Parameters and RSquared, which Evaluate and
 * GetParameterDescription read. During the search, Evaluate4PL and ComputeCost work on raw
 * parameter vectors that may hold a zero or negative C. NelderMeadOptimize is internal and is also
 * used by other fitters. The Median extension is used to seed the inflection guess.
 */
namespace BeldeDor.Core.Calibration.Fitters;

/// <summary>
/// 4PL logistic: y = D + (A - D) / (1 + (x / C)^B).
/// Params: [A, B, C, D].
/// </summary>
public class FourParameterLogisticFitter : CurveFitterBase
{
    public override string Name => "4PL";
    public override int ParameterCount => 4;
    public override double[]? Parameters { get; protected set; }

    public override bool Fit(double[] signals, double[] concentrations)
    {
        // Four points is the minimum, one per parameter; rejected input returns before earlier
        // Parameters and RSquared are cleared.
        if (signals == null || concentrations == null || signals.Length != concentrations.Length || signals.Length < 4) return false;
        _signals = signals;
        _concentrations = concentrations;
        // A call that returns false below leaves no parameters from an earlier fit.
        Parameters = null;
        RSquared = double.NaN;

        try
        {
            double minSignal = signals.Min();
            double maxSignal = signals.Max();
            // The inflection guess C is the median of the positive concentrations; if none are
            // positive, DefaultIfEmpty supplies {1.0}. Example: concentrations {0, 2, 4, 10} give
            // {2, 4, 10} and a median of 4.
            var posConc = concentrations.Where(c => c > 0).DefaultIfEmpty(1.0).ToArray();
            double initialInflection = posConc.Median();
            // Only the first and last signals, in the order given, set the starting slope sign.
            // With A = min and D = max, B = +1 rises from A toward D as x grows, and B = -1 starts
            // near D and falls toward A.
            bool isDecreasing = signals[0] > signals[^1];
            double B0 = isDecreasing ? -1.0 : 1.0;
            if (initialInflection <= 0) initialInflection = 1.0; // degenerate all-zero concentrations

            // Try all three initial parameter sets, keep the one with lowest cost
            double[][] paramSets =
            {
                new[] { minSignal, B0, initialInflection, maxSignal },
                new[] { minSignal, -B0, initialInflection, maxSignal },
                new[] { maxSignal, B0, initialInflection, minSignal }
            };

            double[]? bestParams = null;
            double bestCost = double.MaxValue;

            // Each start runs on its own; an exception in one is swallowed and the next start is
            // tried.
            foreach (var initial in paramSets)
            {
                try
                {
                    double[] weights = BuildWeights(signals);
                    double[] optimized = NelderMeadOptimize(
                        p => ComputeCost(p, signals, concentrations, weights), initial, maxIterations: 10000);
                    // The cost is recomputed at the returned vertex so that the different starts
                    // are compared on the same weighted scale.
                    double cost = ComputeCost(optimized, signals, concentrations, weights);
                    // A NaN cost never compares below bestCost, so a start that ends at NaN is
                    // never kept.
                    if (cost < bestCost)
                    {
                        bestCost = cost;
                        bestParams = optimized;
                    }
                }
                catch { /* Try next parameter set */ }
            }

            // This is reached only when every start threw or none produced a cost below
            // double.MaxValue.
            if (bestParams == null) return false;

            double A = bestParams[0], B = bestParams[1], C = bestParams[2], D = bestParams[3];
            // The 4PL formula guards C < 1e-15, so |C| is numerically equivalent — normalize so
            // the formula, its inverse and CalculateRSquared all agree on the same parameters.
            C = Math.Abs(C);
            // A near-zero C or B makes (x/C)^B degenerate, so such a result is rejected and
            // Parameters stays null.
            if (C < 1e-15 || Math.Abs(B) < 1e-15) return false;

            Parameters = new[] { A, B, C, D };

            double[] predicted = new double[signals.Length];
            for (int i = 0; i < signals.Length; i++)
                predicted[i] = Evaluate(concentrations[i]);
            // R² is measured through Evaluate on the stored parameters, so it reflects the
            // normalized |C|.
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

    public override double Evaluate(double concentration)
    {
        // Returns NaN until a Fit has succeeded.
        if (Parameters == null) return double.NaN;
        double A = Parameters[0], B = Parameters[1], C = Parameters[2], D = Parameters[3];
        if (Math.Abs(C) < 1e-15) return double.NaN;

        // Guard against overflow: when concentration/C is huge, pow(ratio, B) → Inf
        double ratio = concentration / C;
        // Ratios beyond 1e15 skip Math.Pow and go straight to an asymptote: D for large positive
        // ratios, A for large negative ones.
        if (Math.Abs(ratio) > 1e15)
            return ratio > 0 ? D : A;

        try
        {
            // Math.Pow of a negative ratio to a non-integer B yields NaN, so negative
            // concentrations usually evaluate to NaN.
            return D + (A - D) / (1.0 + Math.Pow(ratio, B));
        }
        catch (OverflowException)
        {
            return D;
        }
    }

    public override string GetParameterDescription()
    {
        if (Parameters == null) return "4PL: Not fitted";
        return $"4PL: A={Parameters[0]:F2}, B={Parameters[1]:F4}, C={Parameters[2]:F2}, D={Parameters[3]:F2}";
    }

    // ──────────────────────────────────────
    // Optimization helpers
    // ──────────────────────────────────────
    private static double Evaluate4PL(double[] p, double x)
    {
        double A = p[0], B = p[1];
        // C is taken as |p[2]| and floored at 1e-15, so simplex vertices with zero or negative C
        // still get a finite cost; this is why Fit applies Math.Abs to C afterwards.
        double C = Math.Max(Math.Abs(p[2]), 1e-15);
        double D = p[3];
        double ratio = x / C;
        if (Math.Abs(ratio) > 1e15)
            return ratio > 0 ? D : A;
        try
        {
            return D + (A - D) / (1.0 + Math.Pow(ratio, B));
        }
        catch { return D; }
    }

    /// <summary>
    /// Returns the sum of w[i]·(signal − model)²; a null weight array counts every point as 1.
    /// </summary>
    private static double ComputeCost(double[] p, double[] signals, double[] concentrations, double[]? w = null)
    {
        double sumSq = 0;
        for (int i = 0; i < signals.Length; i++)
        {
            double predicted = Evaluate4PL(p, concentrations[i]);
            double diff = signals[i] - predicted;
            sumSq += (w != null ? w[i] : 1.0) * diff * diff;
        }
        return sumSq;
    }

    private static double GetMedian(double[] values)
    {
        var sorted = values.OrderBy(v => v).ToArray();
        int n = sorted.Length;
        if (n % 2 != 0) return sorted[n / 2];
        return (sorted[n / 2 - 1] + sorted[n / 2]) / 2.0;
    }

    /// <summary>
    /// Runs a standard simplex search with reflection 1, expansion 2, contraction 0.5 and shrink
    /// 0.5. It returns the best vertex after the costs converge or maxIterations passes. The start
    /// vector is cloned, so the caller's array is not changed.
    /// </summary>
    internal static double[] NelderMeadOptimize(Func<double[], double> cost, double[] start, int maxIterations)
    {
        int n = start.Length;
        const double alpha = 1.0, gamma = 2.0, rho = 0.5, sigma = 0.5;

        double[][] simplex = new double[n + 1][];
        double[] costs = new double[n + 1];

        simplex[0] = (double[])start.Clone();
        costs[0] = cost(simplex[0]);

        for (int i = 1; i <= n; i++)
        {
            simplex[i] = (double[])start.Clone();
            // Vertex i moves coordinate i−1 by 10% of its magnitude, or by 0.1 when it is zero.
            // Example: start {2, −1, 4, 10} gives vertex 2 a B of −1 + 0.1 = −0.9.
            simplex[i][i - 1] += start[i - 1] == 0 ? 0.1 : Math.Abs(start[i - 1]) * 0.1;
            costs[i] = cost(simplex[i]);
        }

        for (int iter = 0; iter < maxIterations; iter++)
        {
            // The vertices are re-sorted by cost on every iteration, so index 0 is the best and
            // index n is the worst.
            var sortedIdx = Enumerable.Range(0, n + 1).OrderBy(i => costs[i]).ToArray();
            simplex = sortedIdx.Select(i => simplex[i]).ToArray();
            costs = sortedIdx.Select(i => costs[i]).ToArray();

            // The stopping test uses an absolute spread of 1e-12 between the worst and best cost,
            // so the tolerance does not scale with the cost's magnitude.
            if (costs[n] - costs[0] < 1e-12) break;

            // Centroid (exclude worst)
            var centroid = new double[n];
            // The centroid averages the n best vertices and leaves out the worst one at index n.
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                    centroid[j] += simplex[i][j];
            for (int j = 0; j < n; j++) centroid[j] /= n;

            // Reflection
            var reflected = new double[n];
            for (int j = 0; j < n; j++)
                reflected[j] = centroid[j] + alpha * (centroid[j] - simplex[n][j]);

            double refCost = cost(reflected);
            // A reflection that is no better than the best but beats the second-worst simply
            // replaces the worst vertex.
            if (refCost >= costs[0] && refCost < costs[n - 1])
            {
                simplex[n] = reflected;
                costs[n] = refCost;
            }
            else if (refCost < costs[0])
            {
                // Expansion
                var expanded = new double[n];
                for (int j = 0; j < n; j++)
                    expanded[j] = centroid[j] + gamma * (reflected[j] - centroid[j]);
                double expCost = cost(expanded);
                // The expanded point is kept only if it beats the reflected point; otherwise the
                // reflection is used.
                if (expCost < refCost)
                {
                    simplex[n] = expanded;
                    costs[n] = expCost;
                }
                else
                {
                    simplex[n] = reflected;
                    costs[n] = refCost;
                }
            }
            else
            {
                // Contraction
                var contracted = new double[n];
                for (int j = 0; j < n; j++)
                    contracted[j] = centroid[j] + rho * (simplex[n][j] - centroid[j]);
                double conCost = cost(contracted);
                if (conCost < costs[n])
                {
                    simplex[n] = contracted;
                    costs[n] = conCost;
                }
                else
                {
                    // Shrink
                    for (int i = 1; i <= n; i++)
                    {
                        // Shrink pulls every vertex except the best halfway toward vertex 0 and
                        // re-costs each one.
                        for (int j = 0; j < n; j++)
                            simplex[i][j] = simplex[0][j] + sigma * (simplex[i][j] - simplex[0][j]);
                        costs[i] = cost(simplex[i]);
                    }
                }
            }
        }

        // Return best
        int bestIdx = 0;
        // The vertices changed in the last iteration are not sorted again, so the best one is
        // searched for explicitly.
        for (int i = 1; i <= n; i++)
            if (costs[i] < costs[bestIdx]) bestIdx = i;
        return simplex[bestIdx];
    }
}

internal static class EnumerableExtensions
{
    public static double Median(this IEnumerable<double> source)
    {
        var sorted = source.OrderBy(v => v).ToArray();
        int n = sorted.Length;
        // An empty sequence yields 0 instead of throwing.
        if (n == 0) return 0;
        if (n % 2 != 0) return sorted[n / 2];
        return (sorted[n / 2 - 1] + sorted[n / 2]) / 2.0;
    }
}
