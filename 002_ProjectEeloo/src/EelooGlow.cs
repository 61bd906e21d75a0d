namespace ProjectEeloo
{
    // Temperature-to-glow mapping for re-entry heating: below ~500 C nothing
    // glows, then the color ramps through dull red, orange and yellow to white.
    public static class EelooGlow
    {
        const double GlowStartC = 500.0;
        const double GlowFullC = 1400.0;

        public static void ColorForTemp(double tempC, out double r, out double g, out double b)
        {
            // t is 0 at 500 C and 1 at 1400 C, clamped outside that range.
            double t = System.Math.Max(0.0, System.Math.Min(1.0, (tempC - GlowStartC)
                                                                 / (GlowFullC - GlowStartC)));
            double blackbody = System.Math.Pow(t, 1.5);
            double warmth = t * t;
            r = blackbody;
            // Green rises with t so the hue shifts from red toward yellow. At t = 1 the colour is
            // (1, 0.65, 0.15).
            g = blackbody * (0.15 + 0.5 * t);
            b = blackbody * 0.15 * warmth;
        }
    }
}
