/*
 * Declares the refresh contract and a seeded one-dimensional fractal noise source. A Fractal
 * builds a closed random shape from its Seed once. GetValue then sums finer, smaller copies of
 * that shape, each perturbed by the same seeded generator.
 */
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Data;
using System;
using System.Linq;

namespace Velrania.Data
{
    public interface IDataRefreshable
    {
        void RefreshData();
    }   

    internal class Fractal
    {
        public Fractal()
        {
            this.NIteration = 6;
            this.Volatility = 0.5;
            this.NSegments = 6;
            this.Seed = 5097;
        }

        int seedIncrement = 457;
        public Fractal(int setNumber)
        {
            NIteration = 6;
            Volatility = 0.5;
            NSegments = 6;
            // For example, set 2 gives seed 6011 and set -1 gives 4640.
            Seed = setNumber * seedIncrement + 5097;
        }

        public Fractal GetNext()
        {
            // The seed is advanced before copying, so the original and the copy end up with the
            // same Seed.
            Seed += seedIncrement;
            return new Fractal()
            {
                NIteration = this.NIteration,
                Volatility = this.Volatility,
                NSegments = this.NSegments,
                Seed = this.Seed
            };
        }

        double[] s;
        Random r = new Random();

        public int NIteration { get; set; }
        public int NSegments { get; set; }
        public double Volatility { get; set; }
        public int Seed { get; set; }

        /// <summary>
        /// Each level multiplies u by the segment count, picks segment j, interpolates the shape
        /// there and halves the weight p. With 6 segments and x = 0.3, u = 1.8 and j = 1, weighting
        /// shape[1] by .2 and shape[2] by .8; the next level gives u = 4.8 and j = 4. Each term is
        /// scaled by a random factor in [1 − Volatility/2, 1 + Volatility/2), and the sum is
        /// centred on 0.5.
        /// </summary>
        public double GetValue(double x)
        {
            int np = NSegments;
            // GetShape reseeds r before any draw below, so two new Fractals with the same Seed
            // return the same sequence of values.
            double[] shape = GetShape(np + 1);
            double v = Math.Max(0, Math.Min(1, Volatility));
            double d = 0.5;
            x = x - Math.Floor(x);
            double s = 0;
            double p = 1.0;
            double u = x;
            for (int i = 0; i < NIteration; i++)
            {
                u *= np;
                int j = (int)u;
                j = Math.Max(0, Math.Min(np - 1, j));
                u -= j;
                double w = p * (shape[j] * (1 - u) + shape[j + 1] * (u));
                s += w * (1 + (r.NextDouble() - 0.5) * Volatility);
                p *= d;
            }
            
            return s + 0.5;

        }

        private double[] GetShape(int np)
        {
            // Built once and cached; later calls ignore np, so changing NSegments after first use
            // has no effect.
            if (s == null)
            {
                s = new double[np];

                r = new Random(Seed);
                double st = double.MaxValue;
                double ed = double.MinValue;

                for (int i = 0; i < np - 1; i++)
                {
                    s[i] = r.NextDouble();
                    st = Math.Min(st, s[i]);
                    ed = Math.Max(ed, s[i]);
                }

                // The last point repeats the first so the shape closes, matching the wrap of x in
                // GetValue.
                s[np - 1] = s[0];

                for (int i = 0; i < np; i++)
                {
                    s[i] = -0.25 + 0.5*(s[i] - st) / (ed - st);
                }           
            }
            return s;
        }
    }
   

}
