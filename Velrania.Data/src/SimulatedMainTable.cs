/*
 * Builds one shared, repeatable table of monthly sample rows and loads it into the base table
 * type. The first instance fills a static collection using a fixed-seed generator. Every instance
 * then calls CreateFrom on that same collection. Each row combines a monthly base figure, a
 * quarterly comparison figure and fixed multipliers per filter key, category and metric, with a
 * small random spread on the secondary figures.
 */
using ComponentArt.Win.DataVisualization.Data;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;

namespace Velrania.Data
{
    public class SimulatedMainTable : GenericTableFromIEnumerable, IDataRefreshable, ISelfPopulatingGenericTable
    {
        Random Rnd = new Random();
        private static object thisLock = new object();
        /// <summary>
        /// Built once per process, shared by every instance and guarded by thisLock.
        /// </summary>
        private static Collection<object> fullTable = null;

        /// <summary>
        /// Multipliers by key, category and metric position; key and category indexes wrap modulo
        /// length, so key 5 reuses keyF[0].
        /// </summary>
        double[] keyF = { 1, .4, .2, .6, .7};
        double[] catF = { 1, .8, .4, .6, .2 };
        double[] metF = { 1, .4, .8, .6, .4 };

        /// <summary>
        /// 72 monthly base values, one per date from GenerateDates; PopulateData reads them by date
        /// position.
        /// </summary>
        double[] rawMetric = { 14133, 11067, 11583, 12367, 13783, 15633, 19350, 18233, 15533, 13967, 11633, 12733,
                     22083, 10300, 12383, 18783, 15250, 14433, 17950, 15550, 10933, 11967, 21667, 18767, 22700, 23200, 18600,
                     30683, 28783, 27383, 24133, 20733, 21567, 16667, 13483, 11750, 15900, 25133, 16767, 16867, 17050, 19600,
                     20383, 15033, 11250, 18700, 20700, 19467, 19383, 14717, 16000, 22783, 18450, 12217, 19950, 12583, 25583,
                     30717, 26550, 27017, 38767, 28083, 21217, 33750, 26900, 23800, 15767, 38650, 35700, 41133, 44567, 26983 };

        public SimulatedMainTable()
        {
            RefreshData();
            Attributes["type"] = "Simulated";
        }
        public void RefreshData()
        {
            // The inner test stops a thread that waited on the lock from rebuilding the table. The
            // fixed seed makes every build produce the same numbers.
            if (fullTable == null)
                lock (thisLock)
                    if (fullTable == null)
                    {
                        Rnd = new Random(34512);
                        PopulateData();
                    }

            CreateFrom(fullTable);
        }

        private void PopulateData()
        {
            Collection<DateTime> dates = GenerateDates();
            int nDates = dates.Count;

            double[] metric = rawMetric;
            double[] auxMetric = new double[nDates];
            double rnd = 0;
            for (int i = 0; i < nDates; i++)
            {
                // j is the first month of i's quarter, so i = 4 gives j = 3 and months 3 to 5
                // share the sum of metric[3..5].
                int j = i - i % 3;
                auxMetric[i] = metric[j] + metric[j + 1] + metric[j + 2];
                // A factor is drawn only at a quarter's first month, so all three months of the
                // quarter get the same comparison value.
                if (i % 3 == 0)
                {
                    rnd = Rnd.NextDouble();
                    rnd = 2 * rnd - 1;
                }
                // rnd lies in [-1, 1), so the comparison is the quarter's monthly average moved by
                // up to 20%. For i = 4 that is (12367 + 13783 + 15633) / 3 ≈ 13928, times a factor
                // between 0.8 and 1.2.
                auxMetric[i] = auxMetric[i] / 3 * (1 + rnd * 0.2);
            }

            Collection<object> table = new Collection<object>();
            // Rows are ordered by date, then category, then key, giving 72 × categories × keys
            // items.
            for (int i = 0; i < nDates; i++)
                for (int catX = 0; catX < SimulationValues.Categories.Length; catX++)
                    for (int keyX = 0; keyX < SimulationValues.FilterKeys.Length; keyX++)
                        table.Add(ComputeMainTableItem(dates[i], metric[i], auxMetric[i], keyX, catX));

            fullTable = table;
        }

        private double[] GenerateNormalizedFractal(int nSamples, int setNumber)
        {
            Fractal fractal = new Fractal(setNumber);
            double dt = 1.0 / nSamples;
            double minUtility = double.MaxValue;
            double maxUtility = double.MinValue;

            double[] utility = new double[nSamples];
            double t = 0;
            for (int i = 0; i < nSamples; i++)
            {
                utility[i] = fractal.GetValue(t);

                minUtility = Math.Min(minUtility, utility[i]);
                maxUtility = Math.Max(maxUtility, utility[i]);
            }

            for (int i = 0; i < nSamples; i++)
                utility[i] = (utility[i] - minUtility) / (maxUtility - minUtility);

            return utility;
        }

        private Collection<DateTime> GenerateDates()
        {
            // For current year Y, dates run from 1 January of Y-5 to 1 December of Y. That is 72
            // first-of-month values, matching the length of rawMetric.
            DateTime endOfThisYear = new DateTime(DateTime.Today.Year, 12, 31);
            DateTime startOfPreviousYear = endOfThisYear.AddYears(-5);
            startOfPreviousYear = new DateTime(startOfPreviousYear.Year, 1, 1);

            Collection<DateTime> dates = new Collection<DateTime>();

            for (DateTime date = startOfPreviousYear; date <= endOfThisYear; date = date.AddMonths(1))
                dates.Add(date);

            return dates;
        }

        private MainTableItem ComputeMainTableItem(DateTime date, double mainRandom, double auxRandom, int keyX, int catX)
        {
            double m = mainRandom;
            double a = auxRandom;
            // v scales the whole row; key 1 with category 2 gives .4 × .4 = .16.
            double v = keyF[keyX % keyF.Length] * catF[catX % catF.Length];
            // Each secondary factor is 1.15 minus .3 × [0, 1), which lies in (0.85, 1.15]. Metric1
            // and Comparison1 get no spread.
            double rnd1 = .3;
            double rnd2 = 1.15;

            MainTableItem item = new MainTableItem()
            {
                Date = date,
                Category = SimulationValues.Categories[catX],
                FilterKey = SimulationValues.FilterKeys[keyX],
                Metric1 = m * v,
                Metric2 = m * v * metF[1] * (rnd2 - rnd1 * Rnd.NextDouble()),
                Metric3 = m * v * metF[2] * (rnd2 - rnd1 * Rnd.NextDouble()),
                Metric4 = m * v * metF[3] * (rnd2 - rnd1 * Rnd.NextDouble()),
                Metric5 = m * v * metF[4] * (rnd2 - rnd1 * Rnd.NextDouble()),
                Comparison1 = a * v,
                Comparison2 = a * v * metF[1] * (rnd2 - rnd1 * Rnd.NextDouble()),
                Comparison3 = a * v * metF[2] * (rnd2 - rnd1 * Rnd.NextDouble()),
                Comparison4 = a * v * metF[3] * (rnd2 - rnd1 * Rnd.NextDouble()),
                Comparison5 = a * v * metF[4] * (rnd2 - rnd1 * Rnd.NextDouble())
            };
            return item;
        }
    }
}
