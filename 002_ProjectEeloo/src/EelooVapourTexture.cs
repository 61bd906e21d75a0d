using System;

namespace ProjectEeloo
{
    /// <summary>
    /// The vapour's greyscale texture, none of it touching Unity: a square
    /// of tiling value noise summed over four lattice sizes and sharpened
    /// about its middle.
    /// </summary>
    public static class EelooVapourTexture
    {
        /// <summary>How much the density is sharpened about its middle.</summary>
        const double Contrast = 2.3;

        /// <summary>Where the density's middle lands after sharpening.</summary>
        const double Middle = 0.64;

        /// <summary>
        /// Lattice sizes in the density's weighted sum, coarsest to finest.
        /// </summary>
        static readonly int[] Cells = { 3, 6, 12, 24 };

        /// <summary>
        /// Each lattice size's weight; the sum is divided by their total.
        /// </summary>
        static readonly double[] Weights = { 1.0, 0.55, 0.30, 0.16 };

        /// <summary>
        /// The vapour's density texture.
        /// </summary>
        /// <param name="size">Texture width and height in texels.</param>
        /// <param name="seed">The noise's lattice seed.</param>
        /// <returns>size * size values, 0..255.</returns>
        public static byte[] Density(int size, int seed)
        {
            if (size < 1)
            {
                throw new ArgumentOutOfRangeException("size");
            }
            // Row-major: texel (x, y) is at y × size + x.
            byte[] output = new byte[size * size];
            double totalWeight = 0.0;
            foreach (double w in Weights)
            {
                totalWeight += w;
            }
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // the four octaves' weighted sum
                    double sum = 0.0;
                    for (int octave = 0; octave < Cells.Length; octave++)
                    {
                        // The seed offset of 101 per octave gives each lattice size its own
                        // values.
                        sum += Weights[octave] * Noise(
                            (double)x / size, (double)y / size, Cells[octave],
                            seed + 101 * octave);
                    }
                    // The weights total 2.01, and dividing by them keeps the sum in the noise's
                    // 0..1 range.
                    double density = sum / totalWeight;
                    // sharpened about its middle and clamped to 0..1
                    double shaped = Middle + (density - 0.5) * Contrast;
                    // A density of 0.5 lands at 0.64. Below about 0.222 the value is clamped to 0,
                    // and above about 0.657 it is clamped to 1.
                    double clamped = shaped < 0.0 ? 0.0 : (shaped > 1.0 ? 1.0 : shaped);
                    output[y * size + x] = (byte)(255.0 * clamped + 0.5);
                }
            }
            return output;
        }

        /// <summary>
        /// Value noise on a cells-by-cells lattice, smoothed across with
        /// a cubic Hermite step and wrapped at the lattice edge so the
        /// texture tiles.
        /// </summary>
        static double Noise(double u, double v, int cells, int seed)
        {
            double gridU = u * cells;
            double gridV = v * cells;
            int cellU = (int)Math.Floor(gridU);
            int cellV = (int)Math.Floor(gridV);
            double blendU = Smooth(gridU - cellU);
            double blendV = Smooth(gridV - cellV);
            // u is below 1, so cellU is at most cells - 1 and its neighbour wraps to 0. The corner
            // at u = 1 therefore matches the one at u = 0, and the texture tiles. The %= below
            // changes nothing for u in [0, 1).
            int nextCellU = (cellU + 1) % cells;
            int nextCellV = (cellV + 1) % cells;
            cellU %= cells;
            cellV %= cells;
            // the lattice corners, hashed per octave; the wrap above keeps
            // every corner on the one period, so the texture tiles
            double near = Lerp(Lattice(cellU, cellV, seed), Lattice(nextCellU, cellV, seed), blendU);
            double far = Lerp(Lattice(cellU, nextCellV, seed), Lattice(nextCellU, nextCellV, seed), blendU);
            return Lerp(near, far, blendV);
        }

        /// <summary>Cubic Hermite step between lattice nodes.</summary>
        static double Smooth(double t)
        {
            return t * t * (3.0 - 2.0 * t);
        }

        static double Lerp(double a, double b, double t)
        {
            return a + (b - a) * t;
        }

        /// <summary>An integer hash of a lattice cell and its seed, in [0, 1).</summary>
        static double Lattice(int x, int y, int seed)
        {
            uint hash = (uint)(x * 374761393 + y * 668265263 + seed * 1274126177);
            hash = (hash ^ (hash >> 13)) * 1274126177u;
            hash ^= hash >> 16;
            // The low 24 bits over 2^24 give a value in [0, 1). The uint cast keeps the wrapped
            // bits of the products.
            return (hash & 0xFFFFFF) / 16777216.0;
        }
    }
}
