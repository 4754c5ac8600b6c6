/*
 * Turns an algorithm name into a new fitter instance. Each lookup or enumeration runs a
 * constructor delegate, so callers never share fitter state.
 */
namespace BeldeDor.Core.Calibration;

public static class CurveFitterFactory
{
    private static readonly Dictionary<string, Func<ICurveFitter>> _factories = new()
    {
        ["linear"] = () => new Fitters.LinearFitter(),
        ["4pl"] = () => new Fitters.FourParameterLogisticFitter(),
        ["elisa_4pl"] = () => new Fitters.ElisaFourParameterLogisticFitter(),
        ["log1"] = () => new Fitters.Logarithmic1Fitter(),
        ["log2"] = () => new Fitters.Logarithmic2Fitter(),
        ["exp_offset"] = () => new Fitters.ExponentialWithOffsetFitter(),
        ["exp1"] = () => new Fitters.Exponential1Fitter(),
        ["exp2"] = () => new Fitters.Exponential2Fitter(),
        ["power"] = () => new Fitters.PowerFitter(),
        ["3param"] = () => new Fitters.ThreeParameterFitter(),
        ["quadratic"] = () => new Fitters.QuadraticFitter(),
        ["cubic"] = () => new Fitters.CubicFitter(),
        ["5pl"] = () => new Fitters.FiveParameterLogisticFitter(),
        ["logit_log"] = () => new Fitters.LogitLogFitter(),
        ["semilog10"] = () => new Fitters.SemiLog10Fitter(),
        ["quartic"] = () => new Fitters.QuarticFitter(),
        ["michaelis_menten"] = () => new Fitters.MichaelisMentenFitter(),
        ["point2point"] = () => new Fitters.PointToPointFitter(),
        ["cubic_spline"] = () => new Fitters.CubicSplineFitter(),
    };

    public static ICurveFitter Create(string algorithmName)
    {
        // Lower-cases the name and strips hyphens and spaces, so '4-PL' and '4 PL' both become
        // '4pl'. Underscores stay, so 'cubic_spline' must be given with its underscore.
        var key = algorithmName.ToLowerInvariant().Replace("-", "").Replace(" ", "");
        if (_factories.TryGetValue(key, out var factory))
            return factory();
        // The message lists every registered key.
        throw new ArgumentException($"Unknown curve fitting algorithm: {algorithmName}. Available: {string.Join(", ", _factories.Keys)}");
    }

    public static IEnumerable<string> AvailableAlgorithms => _factories.Keys;

    /// <summary>
    /// Lazily yields one fresh fitter per registered key each time it is enumerated.
    /// </summary>
    public static IEnumerable<ICurveFitter> CreateAll()
    {
        foreach (var factory in _factories.Values)
            yield return factory();
    }
}
