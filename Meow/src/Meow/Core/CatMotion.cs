/*
 * Turns a time in seconds into pupil offsets and lid openness by cutting the time into 2.6 s
 * passes and easing the eyes within each one.
 */
namespace Meow.Core;

/// <summary>
/// Where the cat's pupils sit at a moment in its idle cycle. A pure function: the caller
/// keeps the clock, so the motion can be tested without a window, a timer or real time
/// passing.
///
/// Each pass the eyes read across from one side to the other, turn back, and rest on the
/// side they started from, while their height steps from pass to pass; every third pass
/// the cat blinks during the rest.
/// </summary>
public static class CatMotion
{
    /// <summary>
    /// How long one pass around the cycle takes, in seconds.
    /// </summary>
    public const double Line = 2.6;

    // How long the eyes take to read across, and to turn back, within one pass.
    private const double Reading = 1.7, Returning = 0.3;

    // How far the pupils swing to either side.
    private const double Reach = 26;
    // How far the pupils drop or rise from one pass to the next.
    private const double Drop = 9;
    // How long a blink lasts, and how far the lid is open at its deepest.
    private const double Blink = 0.1;

    // How long after turning back the blink starts.
    private const double BlinkAfterReturn = 0.15;

    /// <summary>
    /// The pupils' offset and lid openness at <paramref name="t"/> seconds into the cycle.
    /// <paramref name="still"/> holds the eyes open and centred.
    /// </summary>
    public static Eyes At(double t, bool still = false)
    {
        if (still)
        {
            return new Eyes(0, 0, 1);
        }

        t = Math.Max(0, t);
        // pass counts whole cycles and at is the time inside the current one; for example t = 6.0
        // gives pass 2 and at ≈ 0.8.
        int pass = (int)(t / Line);
        double at = t - pass * Line;

        // The height steps through -Drop, 0 and +Drop from pass to pass; onward is the
        // height of the pass that follows.
        int state = pass % 3;
        // For pass 2, state 2 gives to = +9 and onward = -9, which is the height pass 3 starts at,
        // so the height joins up across passes.
        double to = (state - 1) * Drop;
        double onward = ((state + 1) % 3 - 1) * Drop;

        // Reading sweeps Dx from -26 to +26; at 0.8 s, Ease(0.47) ≈ 0.44 puts Dx near -3.
        if (at < Reading)
        {
            return new Eyes(-Reach + 2 * Reach * Ease(at / Reading), to, 1);
        }

        if (at < Reading + Returning)
        {
            double f = Ease((at - Reading) / Returning);
            return new Eyes(Reach - 2 * Reach * f, to + (onward - to) * f, 1);
        }

        // The rest runs from 2.0 s to the end of the pass. On state-2 passes the blink spans 2.15
        // to 2.25 s, with the lid closing linearly to 0.1 at its midpoint and reopening to 1.
        double open = 1;
        double since = at - Reading - Returning - BlinkAfterReturn;
        if (state == 2 && since >= 0 && since < Blink)
        {
            open = Blink + 0.9 * Math.Abs(since - 0.05) / 0.05;
        }
        return new Eyes(-Reach, onward, open);
    }

    /// <summary>
    /// Quadratic ease-in-out, slow at both ends: Ease(0) = 0, Ease(0.25) = 0.125, Ease(0.5) = 0.5,
    /// Ease(1) = 1.
    /// </summary>
    private static double Ease(double x) => x < 0.5 ? 2 * x * x : 1 - Math.Pow(-2 * x + 2, 2) / 2;

    /// <summary>Where each pupil sits and how open its lid is, in one frame.</summary>
    public readonly record struct Eyes(double Dx, double Dy, double Open);
}
