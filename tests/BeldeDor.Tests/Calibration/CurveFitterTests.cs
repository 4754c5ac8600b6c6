using BeldeDor.Core.Calibration;
using Xunit;

namespace BeldeDor.Tests.Calibration;

public class CurveFitterTests
{
    static readonly double[] Conc = { 0, 1, 2.5, 5, 10, 25, 50, 100 };
    static readonly double[] Knots = { 0.1, 0.12, 0.15, 0.2, 0.3, 0.6, 1.1, 2.1 }; // 0.1 + 0.02·x at Conc

    // Signals from known parameters through the fitter's own Evaluate; the blank of a log model (NaN) reads 0.
    static double[] Signals(string key, double[] p)
    {
        var g = CurveFitterFactory.Create(key);
        g.LoadParameters(p, Conc);
        return Conc.Select(c => g.Evaluate(c)).Select(s => double.IsNaN(s) ? 0 : s).ToArray();
    }

    static ICurveFitter Fitted(string key, double[] p, FitWeightMode mode = FitWeightMode.None)
    {
        var f = CurveFitterFactory.Create(key);
        f.WeightMode = mode;
        Assert.True(f.Fit(Signals(key, p), Conc));
        return f;
    }

    [Theory]
    [InlineData("linear", new[] { 0.1, 0.02 }, 0.3, FitWeightMode.None, 1e-9)]
    [InlineData("quadratic", new[] { 0.1, 0.02, 1e-4 }, 0.31, FitWeightMode.InvY, 1e-9)]
    [InlineData("cubic", new[] { 0.1, 0.02, 1e-4, -2e-7 }, 0.3098, FitWeightMode.InvYSquared, 1e-9)]
    [InlineData("quartic", new[] { 0.1, 0.02, 1e-4, -2e-7, 1e-9 }, 0.30981, FitWeightMode.None, 1e-8)]
    [InlineData("power", new[] { 0.05, 0.8 }, 0.31547867224, FitWeightMode.InvY, 1e-9)]
    [InlineData("semilog10", new[] { 0.2, 0.5 }, 0.7, FitWeightMode.None, 1e-9)]
    [InlineData("log1", new[] { 0.2, 0.3 }, 0.89077552790, FitWeightMode.InvYSquared, 1e-9)]
    [InlineData("log2", new[] { 0.2, 0.3, 2.0 }, 0.94547199494, FitWeightMode.None, 1e-9)]
    [InlineData("exp1", new[] { 0.1, 0.03 }, 0.13498588076, FitWeightMode.None, 1e-9)]
    [InlineData("exp2", new[] { 0.1, 0.03, 0.05 }, 0.18498588076, FitWeightMode.InvY, 1e-8)]
    [InlineData("exp_offset", new[] { 0.05, 0.1, 0.03 }, 0.18498588076, FitWeightMode.None, 1e-5)]
    [InlineData("3param", new[] { 0.1, 2.0, 0.05 }, 1.43333333333, FitWeightMode.None, 1e-8)]
    [InlineData("4pl", new[] { 0.1, 1.5, 10, 2.0 }, 1.05, FitWeightMode.None, 1e-5)]
    [InlineData("elisa_4pl", new[] { 0.1, 1.5, 10, 2.0 }, 1.05, FitWeightMode.InvY, 1e-5)]
    [InlineData("5pl", new[] { 0.1, 1.5, 10, 2.0, 0.8 }, 0.90873656275, FitWeightMode.None, 1e-5)]
    [InlineData("logit_log", new[] { -2.3, 1.0, 2.0, 0.1 }, 1.05122791845, FitWeightMode.None, 1e-5)]
    [InlineData("michaelis_menten", new[] { 2.0, 10 }, 1.0, FitWeightMode.None, 1e-9)]
    [InlineData("point2point", new[] { 0.1, 0.12, 0.15, 0.2, 0.3, 0.6, 1.1, 2.1 }, 0.3, FitWeightMode.None, 1e-12)]
    [InlineData("cubic_spline", new[] { 0.1, 0.12, 0.15, 0.2, 0.3, 0.6, 1.1, 2.1 }, 0.3, FitWeightMode.None, 1e-12)]
    public void Fit_recovers_known_parameters_then_evaluates_inverts_and_reloads(string key, double[] p, double at10, FitWeightMode mode, double tol)
    {
        Assert.Equal(at10, Signals(key, p)[4], 9);
        var f = Fitted(key, p, mode);

        var q = f.Parameters!;
        // 4PL (A, B, C, D) and (D, -B, C, A) are the same curve; either may win.
        if (key == "4pl" && q[1] < 0) q = new[] { q[3], -q[1], q[2], q[0] };
        Assert.Equal(p.Length, q.Length);
        for (int i = 0; i < p.Length; i++)
            Assert.True(Math.Abs(q[i] - p[i]) <= tol * Math.Max(1, Math.Abs(p[i])), $"{key} p[{i}]={q[i]} want {p[i]}");
        // A blank (conc 0) standard leaves R² a number.
        Assert.InRange(f.RSquared, 0.999, 1.0 + 1e-12);
        Assert.Equal(7.0, f.Invert(f.Evaluate(7.0)), 4);

        // Rebuilt from stored parameters without refit (as from an .ovcal).
        var g = CurveFitterFactory.Create(key);
        g.LoadParameters(f.Parameters, Conc);
        Assert.Equal(f.Evaluate(7.0), g.Evaluate(7.0), 9);
    }

    [Theory]
    [InlineData("linear", 2, false)]
    [InlineData("log1", 2, true)]
    [InlineData("semilog10", 2, true)]
    [InlineData("power", 2, true)]
    [InlineData("exp1", 2, false)]
    [InlineData("michaelis_menten", 2, true)]
    [InlineData("point2point", 2, false)]
    [InlineData("log2", 3, false)]
    [InlineData("exp2", 3, false)]
    [InlineData("exp_offset", 3, false)]
    [InlineData("3param", 3, false)]
    [InlineData("quadratic", 3, false)]
    [InlineData("cubic_spline", 3, false)]
    [InlineData("4pl", 4, false)]
    [InlineData("elisa_4pl", 4, false)]
    [InlineData("cubic", 4, false)]
    [InlineData("logit_log", 4, true)]
    [InlineData("5pl", 5, false)]
    [InlineData("quartic", 5, false)]
    public void Fit_refuses_too_few_points_and_mismatched_lengths(string key, int min, bool blanksDoNotCount)
    {
        var c = Conc[1..];
        var s = Knots[1..];
        var f = CurveFitterFactory.Create(key);
        Assert.False(f.Fit(s[..(min - 1)], c[..(min - 1)]));
        Assert.False(f.Fit(s, c[..^1]));
        Assert.True(f.Fit(s[..min], c[..min]));
        if (blanksDoNotCount)
            Assert.False(f.Fit(Knots[..min], Conc[..min]));
    }

    // A refit that fails keeps nothing of the earlier curve: no parameters for the new range, no R².
    [Theory]
    [InlineData("power", new[] { 0.1, 0.12 }, new[] { 0.0, 1 })]
    [InlineData("log1", new[] { 0.1, 0.12 }, new[] { 0.0, 1 })]
    [InlineData("exp1", new[] { 0.0, 0.12 }, new[] { 0.0, 1 })]
    [InlineData("michaelis_menten", new[] { 0.0, 0.02, 0.05, 0.1, 0.2 }, new[] { 0.0, 1, 2.5, 5, 10 })]
    [InlineData("quartic", new[] { 0.1, 0.12, 0.15, 0.2, 0.3 }, new[] { 5.0, 5, 5, 5, 5 })]
    // Noise around one level: the optimizer ends at a negative G, which the cost only saw clamped.
    [InlineData("5pl", new[] { 1.077, 1.027, 1.075, 1.012, 1.09, 1.053, 1.043, 1.063 }, new[] { 0.0, 1, 2.5, 5, 10, 25, 50, 100 })]
    public void Failed_refit_leaves_no_parameters(string key, double[] s, double[] c)
    {
        var f = CurveFitterFactory.Create(key);
        Assert.True(f.Fit(Knots, Conc));
        Assert.False(f.Fit(s, c));
        Assert.Null(f.Parameters);
        Assert.Equal(double.NaN, f.RSquared);
    }

    // A steep curve with a low inflection: the optimizer may end at a negative C, which the cost scores as |C|.
    [Fact]
    public void Elisa_4pl_takes_the_inflection_as_the_cost_scored_it()
    {
        var f = Fitted("elisa_4pl", new[] { 0.1, -1.5, 0.1, 2.0 }, FitWeightMode.InvY);
        Assert.Equal(0.1, f.Parameters![2], 5);
    }

    [Fact]
    public void Weighting_favours_low_signals_in_order_none_invY_invY2()
    {
        var s = Signals("linear", new[] { 0.1, 0.02 });
        s[^1] += 0.3; // the top standard is off
        double Err(FitWeightMode m)
        {
            var f = CurveFitterFactory.Create("linear");
            f.WeightMode = m;
            Assert.True(f.Fit(s, Conc));
            return Math.Abs(f.Evaluate(1) - 0.12);
        }
        double none = Err(FitWeightMode.None), invY = Err(FitWeightMode.InvY), invY2 = Err(FitWeightMode.InvYSquared);
        Assert.True(none > invY && invY > invY2, $"{none} {invY} {invY2}");
    }

    // Out of reach: the base search gives NaN, log/power models clamp to the standards, linear extrapolates.
    [Theory]
    [InlineData("4pl", new[] { 0.1, 1.5, 10, 2.0 }, 5.0, double.NaN)]
    [InlineData("semilog10", new[] { 0.2, 0.5 }, 9.0, 100.0)]
    [InlineData("power", new[] { 0.05, 0.8 }, 1000.0, 100.0)]
    [InlineData("linear", new[] { 0.1, 0.02 }, 5.0, 245.0)]
    [InlineData("point2point", new[] { 0.1, 0.12, 0.15, 0.2, 0.3, 0.6, 1.1, 2.1 }, 5.0, double.NaN)]
    public void Invert_outside_the_curve(string key, double[] p, double signal, double expected)
    {
        Assert.Equal(expected, Fitted(key, p).Invert(signal), 6);
    }

    [Theory]
    [InlineData("4-PL", "4PL")]
    public void Factory_normalises_case_hyphens_and_spaces(string name, string fitter)
    {
        Assert.Equal(fitter, CurveFitterFactory.Create(name).Name);
    }

    [Fact]
    public void Factory_refuses_unknown_names_listing_the_keys()
    {
        var ex = Assert.Throws<ArgumentException>(() => CurveFitterFactory.Create("Cubic Spline"));
        Assert.Contains("cubic_spline", ex.Message);
    }
}
