/*
 * Shared machinery for fitters that map concentration to signal. A derived Fit, as CubicFitter
 * shows, stores its inputs in _signals and _concentrations, builds weights here, solves for
 * Parameters and sets RSquared through CalculateRSquared. Invert recovers a concentration from a
 * signal using only Evaluate, so it works for any curve shape. It needs Parameters, set by Fit or
 * LoadParameters, and uses _concentrations to bound its search.
 */
namespace BeldeDor.Core.Calibration;

/// <summary>
/// 拟合器基类，支持加权拟合。
/// 权重：InvY = 1/s；InvY2 = 1/s²，其中 s = max(|sig|, 相对地板)；None = 等权。
/// 赋值 WeightMode 不触发重拟合，下次 Fit 时生效。
/// </summary>
public abstract class CurveFitterBase : ICurveFitter
{
    public FitWeightMode WeightMode { get; set; }

    public abstract string Name { get; }
    public abstract int ParameterCount { get; }
    /// <summary>
    /// Null means not fitted: Invert returns NaN and a derived Evaluate can test for it.
    /// </summary>
    public abstract double[] Parameters { get; protected set; }
    public double RSquared { get; protected set; } = double.NaN;

    public abstract bool Fit(double[] signals, double[] concentrations);
    public abstract double Evaluate(double concentration);
    public abstract string GetParameterDescription();

    /// <summary>
    /// A derived Fit sets these. Only _concentrations is read here, by Invert, which searches 0 to
    /// 1000 while it is null or empty.
    /// </summary>
    protected double[] _signals = null!;
    protected double[] _concentrations = null!;

    /// <summary>按 WeightMode 生成权重数组（None 返回全 1）。</summary>
    protected double[] BuildWeights(double[] signals)
    {
        int n = signals.Length;
        var w = new double[n];
        if (WeightMode == FitWeightMode.None)
        {
            Array.Fill(w, 1.0);
            return w;
        }
        // 信号极小时权重会爆炸 → 以 max|sig|×1e-3 为相对地板（至少 1e-12，防除零）。
        double maxAbs = 0.0;
        for (int i = 0; i < n; i++) maxAbs = Math.Max(maxAbs, Math.Abs(signals[i]));
        // Example: signals {0.002, 5, 100} give maxAbs 100 and floor 0.1, so s becomes {0.1, 5,
        // 100} and the InvY weights are {10, 0.2, 0.01}.
        double floor = Math.Max(maxAbs * 0.001, 1e-12);
        for (int i = 0; i < n; i++)
        {
            double s = Math.Max(Math.Abs(signals[i]), floor);
            w[i] = WeightMode == FitWeightMode.InvY ? 1.0 / s : 1.0 / (s * s);
        }
        return w;
    }

    /// <summary>QR 法权重：乘 sqrt(weight) 来让方程等价于加权最小二乘。</summary>
    protected double[] SqrtWeights(double[] signals)
    {
        var w = BuildWeights(signals);
        var sw = new double[w.Length];
        // Scaling each row of the design and the target by √w makes each plain squared residual
        // equal w·r², so an unweighted solver minimizes the weighted sum.
        for (int i = 0; i < w.Length; i++) sw[i] = Math.Sqrt(w[i]);
        return sw;
    }

    /// <summary>
    /// 加权简单线性回归：最小化 Σ W_i (y_i - a - b·x_i)²。返回 (intercept, slope)。
    /// W 为全 1 时退化为 OLS。
    /// </summary>
    protected static (double intercept, double slope) WeightedSimpleLinear(double[] x, double[] y, double[] w)
    {
        // 加权矩阵系统：[Sw  Swx; Swx Swx2] · [a; b] = [Swy; Swxy]
        double Sw = 0, Swx = 0, Swy = 0, Swx2 = 0, Swxy = 0;
        for (int i = 0; i < x.Length; i++)
        {
            double wi = w[i];
            double xi = x[i];
            double yi = y[i];
            Sw += wi;
            Swx += wi * xi;
            Swy += wi * yi;
            Swx2 += wi * xi * xi;
            Swxy += wi * xi * yi;
        }
        // This is zero when every x is equal. Example: x {0,1,2}, y {1,3,5} and unit weights give
        // det 6, a 1 and b 2.
        double det = Sw * Swx2 - Swx * Swx;
        if (Math.Abs(det) < 1e-300) throw new InvalidOperationException("加权线性回归奇异（点退化）");
        double a = (Swy * Swx2 - Swx * Swxy) / det;
        double b = (Sw * Swxy - Swx * Swy) / det;
        return (a, b);
    }

    /// <summary>从参数反解浓度（二分法）。</summary>
    public virtual double Invert(double signal, double hint = 0.0)
    {
        if (Parameters is null) return double.NaN;

        double tol = 1e-7 * Math.Max(1.0, Math.Abs(signal));

        // The search runs up to twice the largest standard. For example, standards up to 50 are
        // searched from 0 to 100 in steps of 0.5.
        double maxConc = _concentrations != null && _concentrations.Length > 0
            ? Enumerable.Max(_concentrations) * 2.0
            : 1000.0;

        if (Math.Abs(Evaluate(0.0) - signal) <= tol)
            return 0.0;

        // The scan runs left to right and bisects the first segment whose end values straddle the
        // signal, so a curve that crosses the signal more than once yields its lowest
        // concentration.
        const int coarseSegments = 200;
        double step = maxConc / coarseSegments;
        double? lastLo = null;
        double lastLoVal = Evaluate(0.0);
        for (int i = 1; i <= coarseSegments; i++)
        {
            double hi = i * step;
            double hiVal = Evaluate(hi);
            if (Math.Abs(hiVal - signal) <= tol)
                return hi;
            if ((lastLoVal - signal) * (hiVal - signal) <= 0)
            {
                double lo = lastLo ?? 0.0;
                double loVal = lastLoVal;
                for (int iter = 0; iter < 100; iter++)
                {
                    double mid = (lo + hi) / 2;
                    double midVal = Evaluate(mid);
                    // This exit uses a fixed 1e-10 rather than tol; otherwise all 100 halvings run
                    // and the midpoint is returned.
                    if (Math.Abs(midVal - signal) < 1e-10)
                        return mid;
                    if ((loVal - signal) * (midVal - signal) <= 0)
                    {
                        hi = mid;
                    }
                    else
                    {
                        lo = mid;
                        loVal = midVal;
                    }
                }
                return (lo + hi) / 2;
            }
            lastLo = hi;
            lastLoVal = hiVal;
        }

        // No bracket was found in range. The value at 0 or at the largest standard is accepted if
        // it lies within 1e-3·max(1,|signal|); otherwise the result is NaN.
        double relaxedTol = 1e-3 * Math.Max(1.0, Math.Abs(signal));
        if (Math.Abs(Evaluate(0.0) - signal) <= relaxedTol)
            return 0.0;
        if (_concentrations != null && _concentrations.Length > 0)
        {
            double concMax = Enumerable.Max(_concentrations);
            if (Math.Abs(Evaluate(concMax) - signal) <= relaxedTol)
                return concMax;
        }

        return double.NaN;
    }

    protected double CalculateRSquared(double[] actual, double[] predicted)
    {
        if (actual.Length == 0) return double.NaN;

        double meanY = 0;
        for (int i = 0; i < actual.Length; i++) meanY += actual[i];
        meanY /= actual.Length;

        double ssTotal = 0, ssResidual = 0;
        for (int i = 0; i < actual.Length; i++)
        {
            ssTotal += (actual[i] - meanY) * (actual[i] - meanY);
            ssResidual += (actual[i] - predicted[i]) * (actual[i] - predicted[i]);
        }
        // Constant actual values give ssTotal near zero, and the result is 1.0 whatever the
        // residuals are.
        return ssTotal < 1e-15 ? 1.0 : 1.0 - ssResidual / ssTotal;
    }

    public virtual void LoadParameters(double[] parameters, double[]? concentrations = null)
    {
        // Nothing is fitted and RSquared stays as it was; without concentrations, Invert keeps its
        // previous search range.
        Parameters = parameters;
        if (concentrations != null) _concentrations = concentrations;
    }
}
