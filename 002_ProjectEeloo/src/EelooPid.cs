/*
 * A clamped PID controller, called once per tick with the current error and time step. It keeps
 * the integral, the last error and a flag for whether a last error exists between calls.
 */
namespace ProjectEeloo
{
    // A PID controller with anti-windup: the integral only grows while the
    // output stays within its limits.
    public sealed class EelooPid
    {
        readonly double kp, ki, kd, min, max;

        public EelooPid(double kp, double ki, double kd, double min, double max)
        {
            this.kp = kp; this.ki = ki; this.kd = kd; this.min = min; this.max = max;
        }

        double integral;
        double lastError;
        bool hasLast;

        public double Update(double error, double dt)
        {
            if (double.IsNaN(error) || double.IsInfinity(error) ||
                double.IsNaN(dt) || double.IsInfinity(dt))
                return Clamp(ki * integral);   // leave the state unchanged

            // A zero or negative dt returns the proportional and integral terms without touching
            // any state, so the tick neither integrates nor disturbs the next derivative.
            if (dt <= 0)
                return Clamp(kp * error + ki * integral);

            // The first valid call has no previous error, so its derivative is zero rather than a
            // jump from an assumed zero.
            double derivative = hasLast ? (error - lastError) / dt : 0.0;
            lastError = error;
            hasLast = true;

            double trial = integral + error * dt;
            double unclamped = kp * error + ki * trial + kd * derivative;
            if (unclamped <= max && unclamped >= min)
                integral = trial;
            // else: anti-windup - HOLD the integral

            return Clamp(kp * error + ki * integral + kd * derivative);
        }

        double Clamp(double v) { return v < min ? min : (v > max ? max : v); }
    }
}
