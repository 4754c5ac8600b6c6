using MathNet.Numerics.LinearRegression;

namespace BeldeDor.Core.Calibration;

/// <summary>Weighting strategy for regression residuals.</summary>
public enum FitWeightMode
{
    /// <summary>Без весов.</summary>
    None = 0,
    /// <summary>weight = 1 / y (relative error weighting).</summary>
    InvY = 1,
    /// <summary>weight = 1 / y² (percentage error weighting).</summary>
    InvYSquared = 2,
}

/// <summary>
/// Interface for curve fitters (linear, power, quadratic, quartic, semiLog10, parabolic, 3-parameter).
/// Fits curve to calibration data (signal = f(concentration)) and provides inverse inversion.
/// </summary>
public interface ICurveFitter
{
    /// <summary>Fitter name (e.g., "Power", "Quadratic", "Quartic", "SemiLog10", "3Param").</summary>
    string Name { get; }

    /// <summary>Взвешивание невязок при подгонке.</summary>
    FitWeightMode WeightMode { get; set; }

    /// <summary>Number of fitted parameters.</summary>
    int ParameterCount { get; }

    /// <summary>Fitted parameters array (null if not yet fitted).</summary>
    double[]? Parameters { get; }

    /// <summary>Coefficient of determination R² (0-1, higher is better). Calculated after fit.</summary>
    double RSquared { get; }

    /// <summary>Fits curve to calibration data.</summary>
    /// <param name="signals">Signal values (y).</param>
    /// <param name="concentrations">Concentration values (x).</param>
    /// <returns>True if fit succeeded, false otherwise.</returns>
    bool Fit(double[] signals, double[] concentrations);

    /// <summary>Evaluates predicted signal value for given concentration: y = f(x).</summary>
    /// <param name="concentration">Concentration value (x).</param>
    /// <returns>Predicted signal value (y).</returns>
    double Evaluate(double concentration);

    /// <summary>Inverts curve: given signal, calculates concentration: x = f^-1(y).</summary>
    /// <param name="signal">Signal value (y).</param>
    /// <param name="hint">Optional hint for newton-raphson inversion (search range lower bound, units match concentration).</param>
    /// <returns>Estimated concentration value (x).</returns>
    double Invert(double signal, double hint = 0);

    /// <summary>Returns human-readable description of fitted parameters.</summary>
    /// <returns>Parameter description string.</returns>
    string GetParameterDescription();

    /// <summary>Загружает параметры из ProjectV2 без refit.</summary>
    void LoadParameters(double[] parameters, double[]? concentrations = null);
}
