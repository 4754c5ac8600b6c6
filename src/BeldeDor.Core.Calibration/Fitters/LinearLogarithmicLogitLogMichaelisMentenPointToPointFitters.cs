/*
 * Six calibration curve fitters share one pattern. Fit validates the arrays, keeps them in
 * _signals and _concentrations, and on success sets Parameters and RSquared. Evaluate maps a
 * concentration to a signal, and Invert maps a signal back, several of them clamped to the range
 * of stored concentrations. The linear and both logarithmic models use closed-form regression:
 * MathNet's SimpleRegression, or the base WeightedSimpleLinear when WeightMode is not None.
 * Logit-log and Michaelis–Menten start from a linearized regression and refine it with
 * FourParameterLogisticFitter.NelderMeadOptimize. Point-to-point only stores knots and
 * interpolates between them.
 */
using MathNet.Numerics.LinearRegression;

namespace BeldeDor.Core.Calibration.Fitters;

// ══════════════════════════════════════════
// LinearFitter
// ══════════════════════════════════════════
public class LinearFitter : CurveFitterBase
{
    public override string Name => "Linear";
    public override int ParameterCount => 2;
    public override double[]? Parameters { get; protected set; }

    public override bool Fit(double[] signals, double[] concentrations)
    {
        // Two points are enough to fix an intercept and a slope.
        if (signals == null || concentrations == null || signals.Length != concentrations.Length || signals.Length < 2) return false;
        _signals = signals;
        _concentrations = concentrations;

        try
        {
            double a, b;
            // With weighting on, weights come from the signals; otherwise MathNet's ordinary least
            // squares returns (intercept, slope).
            if (WeightMode != FitWeightMode.None)
            {
                double[] w = BuildWeights(signals);
                (a, b) = WeightedSimpleLinear(concentrations, signals, w);
            }
            else
            {
                (a, b) = SimpleRegression.Fit(concentrations, signals);
            }
            // The parameter order is [intercept, slope].
            Parameters = new[] { a, b };

            double[] predicted = new double[signals.Length];
            for (int i = 0; i < signals.Length; i++)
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

    public override double Evaluate(double concentration)
    {
        if (Parameters == null) return double.NaN;
        // y = a + b*x
        double a = Parameters[0], b = Parameters[1];
        return a + b * concentration;
    }

    public override double Invert(double signal, double hint = 0)
    {
        if (Parameters == null) return double.NaN;
        double a = Parameters[0], b = Parameters[1];
        // A flat line has no unique inverse, so it returns NaN.
        if (Math.Abs(b) < 1e-15) return double.NaN;
        // There is no clamping, so the result extrapolates. Example: a = 0.5, b = 2, signal 4.5
        // gives (4.5 − 0.5)/2 = 2.
        return (signal - a) / b;
    }

    public override string GetParameterDescription()
    {
        if (Parameters == null) return "Not fitted";
        double a = Parameters[0], b = Parameters[1];
        return $"y = {a:F4} + {b:F4}·x";
    }
}

// ══════════════════════════════════════════
// Logarithmic1Fitter: y = a + b*ln(x)
// ══════════════════════════════════════════
public class Logarithmic1Fitter : CurveFitterBase
{
    public override string Name => "Logarithmic1";
    public override int ParameterCount => 2;
    public override double[]? Parameters { get; protected set; }

    public override bool Fit(double[] signals, double[] concentrations)
    {
        if (signals == null || concentrations == null || signals.Length != concentrations.Length || signals.Length < 2) return false;
        _signals = signals;
        _concentrations = concentrations;
        // A call that returns false below leaves no parameters from an earlier fit.
        Parameters = null;
        RSquared = double.NaN;

        // Filter out non-positive concentrations
        var valid = new List<int>();
        // Only concentrations above zero can be logged; valid keeps their original indices so
        // signals and weights stay paired.
        for (int i = 0; i < concentrations.Length; i++)
            if (concentrations[i] > 0) valid.Add(i);
        // Fewer than two usable points leaves Parameters null and returns false.
        if (valid.Count < 2) return false;

        double[] lnConc = new double[valid.Count];
        double[] ySignal = new double[valid.Count];
        for (int j = 0; j < valid.Count; j++)
        {
            int i = valid[j];
            lnConc[j] = Math.Log(concentrations[i]);
            ySignal[j] = signals[i];
        }

        double a, b;
        if (WeightMode != FitWeightMode.None)
        {
            // Weights are built from every signal and then picked by original index, so each
            // retained point keeps its own weight.
            var wAll = BuildWeights(signals);
            var w = valid.Select(i => wAll[i]).ToArray();
            (a, b) = WeightedSimpleLinear(lnConc, ySignal, w);
        }
        else
        {
            (a, b) = SimpleRegression.Fit(lnConc, ySignal);
        }
        Parameters = new[] { a, b };

        double[] predicted = new double[signals.Length];
        for (int i = 0; i < signals.Length; i++)
            predicted[i] = concentrations[i] > 0 ? a + b * Math.Log(concentrations[i]) : double.NaN;

        var filteredSignals = valid.Select(i => signals[i]).ToArray();
        var filteredPredicted = valid.Select(i => predicted[i]).ToArray();
        RSquared = CalculateRSquared(filteredSignals, filteredPredicted);
        return true;
    }

    public override double Evaluate(double concentration)
    {
        if (Parameters == null) return double.NaN;
        if (concentration <= 0) return double.NaN; // Logarithmic model only valid for x > 0
        double a = Parameters[0], b = Parameters[1];
        return a + b * Math.Log(concentration);
    }

    public override double Invert(double signal, double hint = 0)
    {
        if (Parameters == null) return double.NaN;
        double a = Parameters[0], b = Parameters[1];
        if (Math.Abs(b) < 1e-15) return double.NaN;
        // x = exp((signal - a) / b)
        double x = Math.Exp((signal - a) / b);
        // The result is clamped to the min and max of all stored concentrations. The lower bound
        // can be zero or negative, because excluded points are still counted. Example: a = 1, b =
        // 2, signal 9 gives e^4 ≈ 54.6, which is clamped to 50 if the largest standard is 50.
        if (_concentrations != null && _concentrations.Length > 0)
        {
            double minX = _concentrations.Min();
            double maxX = _concentrations.Max();
            x = Math.Clamp(x, minX, maxX);
        }
        return x;
    }

    public override string GetParameterDescription()
    {
        if (Parameters == null) return "Not fitted";
        double a = Parameters[0], b = Parameters[1];
        return $"y = {a:F4} + {b:F4}·ln(x)";
    }
}

// ══════════════════════════════════════════
// Logarithmic2Fitter: y = a + b*ln(x + c)
// Grid search over non-negative c shifts.
// ══════════════════════════════════════════
public class Logarithmic2Fitter : CurveFitterBase
{
    public override string Name => "Logarithmic2";
    public override int ParameterCount => 3;
    public override double[]? Parameters { get; protected set; }

    public override bool Fit(double[] signals, double[] concentrations)
    {
        // Three points are required because the model has three parameters.
        if (signals == null || concentrations == null || signals.Length != concentrations.Length || signals.Length < 3) return false;
        _signals = signals;
        _concentrations = concentrations;

        // The smallest concentration decides which shifts c keep every x + c positive.
        double xMin = concentrations.Min();
        // c shift must ensure all (x + c) > 0
        double bestRSquared = double.NegativeInfinity;
        double bestA = 0, bestB = 0, bestC = 0.01;

        // Grid search: c ∈ {0.01, 0.02, ..., 1, 1.5, ..., 100} but clipped so x+c > 0
        var cCandidates = BuildCCandidates(xMin);

        // Each candidate c runs a full linear regression on ln(x + c), and the highest R² wins.
        // The strict > keeps the earlier, smaller c on ties and never picks a NaN R².
        foreach (double c in cCandidates)
        {
            // Verify all x + c > 0
            bool valid = true;
            for (int i = 0; i < concentrations.Length; i++)
                if (concentrations[i] + c <= 0) { valid = false; break; }
            if (!valid) continue;

            double[] lnXShifted = new double[concentrations.Length];
            for (int i = 0; i < concentrations.Length; i++)
                lnXShifted[i] = Math.Log(concentrations[i] + c);

            double a, b;
            if (WeightMode != FitWeightMode.None)
            {
                var w = BuildWeights(signals);
                (a, b) = WeightedSimpleLinear(lnXShifted, signals, w);
            }
            else
            {
                (a, b) = SimpleRegression.Fit(lnXShifted, signals);
            }

            double[] predicted = new double[signals.Length];
            for (int i = 0; i < signals.Length; i++)
                predicted[i] = a + b * Math.Log(concentrations[i] + c);
            // R² is measured on the signal scale, so the candidate shifts are compared directly.
            double rSq = CalculateRSquared(signals, predicted);

            if (rSq > bestRSquared)
            {
                bestRSquared = rSq;
                bestA = a;
                bestB = b;
                bestC = c;
            }
        }

        // If no candidate gave a comparable R², it returns false without assigning Parameters or
        // RSquared.
        if (double.IsNegativeInfinity(bestRSquared)) return false;

        Parameters = new[] { bestA, bestB, bestC };
        RSquared = bestRSquared;
        return true;
    }

    /// <summary>
    /// Builds the shifts: 0.01 steps up to 1, then 0.5 steps from 1 to 100, each kept only if xMin
    /// + c &gt; 0. Example: xMin = −5 rejects every fine step and starts at 5.5. If xMin ≤ −100,
    /// only the fallback 0.01 remains, and Fit then finds no valid shift.
    /// </summary>
    private static double[] BuildCCandidates(double xMin)
    {
        var candidates = new List<double>();
        // fine steps of 0.01 up to 1, then steps of 0.5 up to 100
        for (double c = 0.01; c <= 1.0; c += 0.01)
        {
            if (xMin + c > 0) candidates.Add(c);
        }
        for (double c = 1.0; c <= 100; c += 0.5)
        {
            if (xMin + c > 0) candidates.Add(c);
        }
        if (candidates.Count == 0) candidates.Add(0.01);
        return candidates.ToArray();
    }

    public override double Evaluate(double concentration)
    {
        if (Parameters == null) return double.NaN;
        double a = Parameters[0], b = Parameters[1], c = Parameters[2];
        double xShifted = concentration + c;
        // Returns NaN outside the domain instead of letting Math.Log produce NaN or −∞.
        if (xShifted <= 0) return double.NaN; // Logarithmic model only valid for x + c > 0
        return a + b * Math.Log(xShifted);
    }

    public override double Invert(double signal, double hint = 0)
    {
        // Inversion uses the base-class routine, with no model-specific closed form.
        return base.Invert(signal, hint);
    }

    public override string GetParameterDescription()
    {
        if (Parameters == null) return "Not fitted";
        double a = Parameters[0], b = Parameters[1], c = Parameters[2];
        return $"y = {a:F4} + {b:F4}·ln(x + {c:F4})";
    }
}

// ══════════════════════════════════════════
// LogitLogFitter: y = D + (A - D) / (1 + exp(-(a + b*ln(x))))
// Requires all concentrations > 0.
// ══════════════════════════════════════════
public class LogitLogFitter : CurveFitterBase
{
    public override string Name => "LogitLog";
    public override int ParameterCount => 4;
    public override double[]? Parameters { get; protected set; }

    public override bool Fit(double[] signals, double[] concentrations)
    {
        if (signals == null || concentrations == null || signals.Length != concentrations.Length || signals.Length < 4) return false;

        // Only points with a positive concentration take part, and at least four are needed for
        // the four parameters.
        var valid = Enumerable.Range(0, signals.Length).Where(i => concentrations[i] > 0).ToArray();
        if (valid.Length < 4) return false;

        _signals = signals;
        _concentrations = concentrations;

        try
        {
            // Initial guesses: A/D from signal range, a/b from log-linear fit
            double sigMin = signals.Where((_, i) => valid.Contains(i)).Min();
            double sigMax = signals.Where((_, i) => valid.Contains(i)).Max();
            // The range is floored so that equal signals do not make A − D zero in the
            // normalization below.
            double range = Math.Max(sigMax - sigMin, 1e-9);
            // The asymptotes sit 5% beyond the observed range, so each normalized signal lies
            // strictly inside (0, 1). Example: signals 10..110 give A = 115 and D = 5; a signal of
            // 60 normalizes to 55/110 = 0.5, whose logit is 0.
            double A = sigMax + 0.05 * range;
            double D = sigMin - 0.05 * range;

            // Estimate a, b from log-linear regression of logit-transformed signal
            var lnXValid = new List<double>();
            var logitY = new List<double>();
            foreach (int i in valid)
            {
                // The clamp keeps the logit finite even for signals at the edges.
                double normSig = Math.Clamp((signals[i] - D) / (A - D), 1e-6, 1 - 1e-6);
                lnXValid.Add(Math.Log(concentrations[i]));
                logitY.Add(Math.Log(normSig / (1 - normSig)));
            }
            // A linear fit of logit(y) on ln(x) gives starting values for the intercept a and
            // slope b.
            var (initA, initB) = SimpleRegression.Fit(lnXValid.ToArray(), logitY.ToArray());

            // Refine with NM: params = [a, b, A, D]
            double[] initial = { initA, initB, A, D };
            // The weights cover every point; ComputeCost skips non-positive concentrations, so
            // their weights are unused.
            double[] weights = BuildWeights(signals);
            double[] opt = FourParameterLogisticFitter.NelderMeadOptimize(
                p => ComputeCost(p, signals, concentrations, weights), initial, 20000);

            // Accept improved result
            if (ComputeCost(opt, signals, concentrations, weights) > ComputeCost(initial, signals, concentrations, weights)) opt = initial;

            // A near-zero slope or collapsed asymptotes would make Invert divide by zero, so such
            // fits are rejected.
            if (Math.Abs(opt[1]) < 1e-12 || Math.Abs(opt[2] - opt[3]) < 1e-12) return false;

            // The parameter order is [a, b, A, D]: logit intercept and slope, then the upper and
            // lower asymptotes.
            Parameters = opt;
            double[] predicted = valid.Select(i => Evaluate(concentrations[i])).ToArray();
            // R² uses only the points that had a positive concentration.
            RSquared = CalculateRSquared(valid.Select(i => signals[i]).ToArray(), predicted);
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
        double a = Parameters[0], b = Parameters[1], A = Parameters[2], D = Parameters[3];
        if (concentration <= 0) return double.NaN; // Logit-Log model only valid for x > 0
        try
        {
            // A large positive exponent makes Math.Exp infinite and the result D; a very negative
            // one drives it to 0 and the result toward A.
            double exponent = -(a + b * Math.Log(concentration));
            return D + (A - D) / (1 + Math.Exp(exponent));
        }
        catch (OverflowException)
        {
            // Out-of-range concentration → saturate to asymptote D.
            return D;
        }
    }

    public override double Invert(double signal, double hint = 0)
    {
        if (Parameters == null) return double.NaN;
        double a = Parameters[0], b = Parameters[1], A = Parameters[2], D = Parameters[3];
        // norm is the signal's fraction of the way from D to A; outside the open interval (0, 1)
        // the curve never reaches the signal.
        double norm = (signal - D) / (A - D);
        if (norm <= 0 || norm >= 1) return double.NaN;
        // Solves the logit-log model for ln x. Example: a = 0, b = 1 and norm 0.5 give ln x = 0,
        // so x = 1.
        double lnC = (Math.Log(norm / (1 - norm)) - a) / b;
        double result = Math.Exp(lnC);
        // The result is clamped to the span of all stored concentrations, including the excluded
        // non-positive ones.
        if (_concentrations != null && _concentrations.Length > 0)
            result = Math.Clamp(result, _concentrations.Min(), _concentrations.Max());
        return result;
    }

    public override string GetParameterDescription()
    {
        if (Parameters == null) return "Logit-Log: Not fitted";
        return $"Logit-Log: a={Parameters[0]:F4}, b={Parameters[1]:F4}, " +
               $"A={Parameters[2]:F2}, D={Parameters[3]:F2}";
    }

    private static double ComputeCost(double[] p, double[] signals, double[] concentrations, double[]? w = null)
    {
        double a = p[0], b = p[1], A = p[2], D = p[3];
        double sumSq = 0;
        for (int i = 0; i < signals.Length; i++)
        {
            // Points that cannot be logged add nothing to the cost.
            if (concentrations[i] <= 0) continue;
            double exponent = -(a + b * Math.Log(concentrations[i]));
            double predicted;
            try { predicted = D + (A - D) / (1 + Math.Exp(exponent)); }
            catch (OverflowException) { predicted = D; }
            double diff = signals[i] - predicted;
            sumSq += (w != null ? w[i] : 1.0) * diff * diff;
        }
        return sumSq;
    }
}

// ══════════════════════════════════════════
// MichaelisMentenFitter: y = Vmax * x / (Km + x)
// params[0] = Vmax, params[1] = Km
// ══════════════════════════════════════════
public class MichaelisMentenFitter : CurveFitterBase
{
    public override string Name => "MichaelisMenten";
    public override int ParameterCount => 2;
    public override double[]? Parameters { get; protected set; }

    public override bool Fit(double[] signals, double[] concentrations)
    {
        if (signals == null || concentrations == null || signals.Length != concentrations.Length || signals.Length < 2) return false;

        // Both values must be positive, because the Hanes–Woolf transform divides by the signal.
        var validIdx = Enumerable.Range(0, signals.Length)
                                 .Where(i => concentrations[i] > 0 && signals[i] > 0)
                                 .ToArray();
        if (validIdx.Length < 2) return false;
        _signals = signals;
        _concentrations = concentrations;
        // A call that returns false below leaves no parameters from an earlier fit.
        Parameters = null;
        RSquared = double.NaN;

        try
        {
            // Hanes-Woolf: x/y = Km/Vmax + (1/Vmax)*x
            double[] xs = new double[validIdx.Length];
            double[] xOverY = new double[validIdx.Length];
            for (int i = 0; i < validIdx.Length; i++)
            {
                xs[i] = concentrations[validIdx[i]];
                xOverY[i] = concentrations[validIdx[i]] / signals[validIdx[i]];
            }
            // The slope of x/y on x is 1/Vmax and the intercept is Km/Vmax. Example: Vmax = 10, Km
            // = 2 give the points (2, 0.4) and (4, 0.6), so the slope is 0.1 and the intercept
            // 0.2, which recover 10 and 2.
            var (intercept, slope) = SimpleRegression.Fit(xs, xOverY);

            if (Math.Abs(slope) < 1e-15) return false;
            double initialVmax = 1 / slope;
            double initialKm = intercept * initialVmax;

            // Ensure sensible initial values
            if (initialVmax <= 0) initialVmax = signals.Max();
            // Falls back to the median of all concentrations, using the extension from the 4PL
            // file.
            if (initialKm <= 0) initialKm = concentrations.Median();
            double[] initial = { initialVmax, initialKm };

            // Nelder-Mead refinement
            double[] wMM = BuildWeights(signals);
            double[] optimized = FourParameterLogisticFitter.NelderMeadOptimize(
                p => ComputeCost(p, signals, concentrations, wMM), initial, 10000);

            // Km's sign is dropped to match ComputeCost, which uses |Km| throughout the search.
            double vmax = optimized[0], km = Math.Abs(optimized[1]);
            if (Math.Abs(vmax) < 1e-15 || km < 1e-15) return false;

            Parameters = new[] { vmax, km };
            double[] predicted = new double[signals.Length];
            for (int i = 0; i < signals.Length; i++)
                predicted[i] = Evaluate(concentrations[i]);
            // R² covers every point, including those left out of the Hanes–Woolf start.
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
        if (Parameters == null) return double.NaN;
        double vmax = Parameters[0], km = Parameters[1];
        double denom = km + concentration;
        // A near-zero Km + x returns NaN instead of dividing by it.
        if (Math.Abs(denom) < 1e-15) return double.NaN;
        return vmax * concentration / denom;
    }

    public override double Invert(double signal, double hint = 0)
    {
        if (Parameters == null) return double.NaN;
        double vmax = Parameters[0], km = Parameters[1];
        // x = Km * y / (Vmax - y)
        if (signal <= 0) return signal == 0 ? 0 : double.NaN;
        if (signal >= vmax) return double.NaN;
        // Example: Vmax = 10, Km = 2 and signal 5 give 2·5/(10 − 5) = 2.
        double x = km * signal / (vmax - signal);
        if (_concentrations != null && _concentrations.Length > 0)
        {
            // The result is clamped to the stored concentration span.
            x = Math.Clamp(x, _concentrations.Min(), _concentrations.Max());
        }
        return x;
    }

    public override string GetParameterDescription()
    {
        if (Parameters == null) return "MichaelisMenten: Not fitted";
        return $"y = {Parameters[0]:F2}·x/({Parameters[1]:F2} + x)";
    }

    private static double ComputeCost(double[] p, double[] signals, double[] concentrations, double[]? w = null)
    {
        double vmax = p[0], km = Math.Abs(p[1]);
        double sumSq = 0;
        for (int i = 0; i < signals.Length; i++)
        {
            double denom = km + concentrations[i];
            // A near-zero denominator predicts double.MaxValue, which makes that parameter vector
            // very costly for the search.
            double predicted = Math.Abs(denom) < 1e-15 ? double.MaxValue : vmax * concentrations[i] / denom;
            double diff = signals[i] - predicted;
            sumSq += (w != null ? w[i] : 1.0) * diff * diff;
        }
        return sumSq;
    }
}

// ══════════════════════════════════════════
// PointToPointFitter: piecewise-linear interpolation that passes exactly through
// every calibration point. Parameters store the signal value at each standard
// concentration (in ascending-concentration order).
// ══════════════════════════════════════════
public class PointToPointFitter : CurveFitterBase
{
    /// <summary>
    /// The knots are filled only by a successful Fit; Evaluate and Invert return NaN until then.
    /// </summary>
    private double[]? _knotX; // concentrations, ascending
    private double[]? _knotY; // signal values at those concentrations

    public override string Name => "PointToPoint";
    /// <summary>
    /// Reports the knot count after a fit and 2 before one.
    /// </summary>
    public override int ParameterCount => _knotX?.Length ?? 2;
    public override double[]? Parameters { get; protected set; }

    // Refit only when handed a consistent (parameters, concentrations) pair;
    // otherwise the given parameters are kept as they are.
    public override void LoadParameters(double[] parameters, double[]? concentrations = null)
    {
        if (concentrations == null || parameters.Length != concentrations.Length)
        {
            Parameters = parameters;
            return;
        }
        // The values are treated as signals at the given concentrations. Repeated concentrations
        // collapse into one knot, so Parameters can end up shorter than the input; if Fit fails,
        // the raw array is stored unchanged.
        if (Fit(parameters, concentrations)) return;
        Parameters = parameters;
    }

    public override bool Fit(double[] signals, double[] concentrations)
    {
        if (signals == null || concentrations == null || signals.Length != concentrations.Length || signals.Length < 2)
            return false;

        // Group points by concentration; each knot takes the signal of the first
        // instance at that concentration. Knots are ordered by ascending concentration.
        var knots = Enumerable.Range(0, signals.Length)
                              .GroupBy(i => concentrations[i])
                              .OrderBy(g => g.Key)
                              .Select(g => (x: g.Key, y: signals[g.First()]))
                              .ToArray();
        // NaN concentrations or signals are rejected before any state changes.
        if (knots.Any(k => double.IsNaN(k.x) || double.IsNaN(k.y))) return false;

        _signals = signals;
        _concentrations = concentrations;
        _knotX = knots.Select(k => k.x).ToArray();
        _knotY = knots.Select(k => k.y).ToArray();
        // The clone keeps edits to Parameters from altering the knots used for interpolation.
        Parameters = (double[])_knotY.Clone();
        // R² is set to 1 without being computed.
        RSquared = 1.0;
        return true;
    }

    public override double Evaluate(double concentration)
    {
        if (_knotX == null || _knotY == null) return double.NaN;
        double[] xs = _knotX, ys = _knotY;

        // Extrapolation is not supported point-to-point.
        if (concentration < xs[0] || concentration > xs[^1])
            return double.NaN;

        // Finds the first knot at or above the concentration and interpolates linearly from the
        // previous one. Example: knots (0, 1) and (10, 21) map x = 5 to t = 0.5, giving 11.
        for (int i = 1; i < xs.Length; i++)
        {
            if (concentration <= xs[i])
            {
                double dx = xs[i] - xs[i - 1];
                if (dx <= 0) return ys[i];
                double t = (concentration - xs[i - 1]) / dx;
                return ys[i - 1] + t * (ys[i] - ys[i - 1]);
            }
        }
        // This is reached when there is only one knot, for example when every standard shares one
        // concentration.
        return ys[^1];
    }

    public override double Invert(double signal, double hint = 0)
    {
        if (_knotX == null || _knotY == null) return double.NaN;
        double[] xs = _knotX, ys = _knotY;

        // Exact match at a standard.
        for (int i = 0; i < xs.Length; i++)
            if (ys[i] == signal) return xs[i];

        // Bracket-based interpolation (handles signals spanning the knot range).
        for (int i = 1; i < xs.Length; i++)
        {
            // The exact-match pass above returns the first knot whose signal equals the input.
            // Otherwise the first segment whose end signals strictly straddle the input is used,
            // so for non-monotonic knots the lowest-concentration crossing wins. Example: knots
            // (0, 1) and (10, 21) with signal 11 give t = 0.5, so x = 5.
            double dx = xs[i] - xs[i - 1];
            if (dx <= 0) continue;
            double y0 = ys[i - 1], y1 = ys[i];
            if ((y0 - signal) * (y1 - signal) < 0)
            {
                double t = (signal - y0) / (y1 - y0);
                return xs[i - 1] + t * dx;
            }
        }
        // Signals outside every knot segment return NaN, because nothing is extrapolated.
        return double.NaN;
    }

    public override string GetParameterDescription()
    {
        if (Parameters == null) return "Point-to-Point: Not fitted";
        // The count shown is the number of stored parameters.
        return $"Point-to-Point: {Parameters.Length} 个标准点直线连接";
    }
}
