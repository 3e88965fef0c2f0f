/*
 * Easing curve that maps normalized animation time to progress along a cubic Bézier. It first
 * solves for the curve parameter t whose x equals the time, then returns y at that t.
 */
using System;
using System.Windows.Media.Animation;

namespace TordaRen.App.Controls.Carousel;

/// <summary>
/// A CSS-style cubic Bézier easing curve through (0,0), (x1,y1), (x2,y2) and (1,1).
/// </summary>
public sealed class CubicBezierEase : IEasingFunction
{
    private const double Epsilon = 1e-6;
    private const int NewtonIterations = 8;

    public static readonly CubicBezierEase EaseInOut = new(0.42, 0, 0.58, 1);
    public static readonly CubicBezierEase Standard = new(0.25, 0.1, 0.25, 1);

    private readonly double _ax;
    private readonly double _bx;
    private readonly double _cx;
    private readonly double _ay;
    private readonly double _by;
    private readonly double _cy;

    public CubicBezierEase(double x1, double y1, double x2, double y2)
    {
        // Power-basis coefficients with x(t) = ((ax·t + bx)·t + cx)·t. For EaseInOut, cx = 1.26,
        // bx = 0.48 − 1.26 = −0.78 and ax = 1 − 1.26 + 0.78 = 0.52, so x(1) = 1.
        _cx = 3 * x1;
        _bx = 3 * (x2 - x1) - _cx;
        _ax = 1 - _cx - _bx;
        _cy = 3 * y1;
        _by = 3 * (y2 - y1) - _cy;
        _ay = 1 - _cy - _by;
    }

    public double Ease(double normalizedTime)
    {
        // Clamping the ends returns exact 0 and 1 and keeps the solver inside [0,1].
        if (normalizedTime <= 0)
        {
            return 0;
        }

        if (normalizedTime >= 1)
        {
            return 1;
        }

        return SampleY(SolveTimeParameter(normalizedTime));
    }

    private double SampleX(double t) => ((_ax * t + _bx) * t + _cx) * t;

    private double SampleY(double t) => ((_ay * t + _by) * t + _cy) * t;

    private double SampleDerivativeX(double t) => (3 * _ax * t + 2 * _bx) * t + _cx;

    private double SolveTimeParameter(double x)
    {
        // Newton's method first; fall back to bisection if it does not converge.
        var t = x;
        // Newton steps start at t = x and stop early when the error is under 1e-6. They also stop
        // on a near-flat slope, where dividing would overshoot.
        for (var i = 0; i < NewtonIterations; i++)
        {
            var error = SampleX(t) - x;
            if (Math.Abs(error) < Epsilon)
            {
                return t;
            }

            var derivative = SampleDerivativeX(t);
            if (Math.Abs(derivative) < Epsilon)
            {
                break;
            }

            t -= error / derivative;
        }

        // The bisection restarts from t = x and narrows [0,1] by the sign of x(t) − x. This relies
        // on x(t) rising over that range, as it does when x1 and x2 lie in [0,1].
        var low = 0.0;
        var high = 1.0;
        t = x;
        while (high - low > Epsilon)
        {
            var sample = SampleX(t);
            if (Math.Abs(sample - x) < Epsilon)
            {
                return t;
            }

            if (sample < x)
            {
                low = t;
            }
            else
            {
                high = t;
            }

            t = (low + high) / 2;
        }

        // Once the bracket is narrower than 1e-6, the last midpoint is returned.
        return t;
    }
}
