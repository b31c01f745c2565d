/*
 * Produces a table of time-stamped rows with one double column per configured variable.
 * GenerateData validates the unit and the time strings. It builds a dynamic row type with Date
 * plus one property per variable name and gets the time level's nodes between start and end. It
 * then fills each row with every variable's value at a position t that runs from 0 on the first
 * node to 1 on the last. Numeric variables trend linearly with fractal noise; the region variable
 * picks random place names.
 */
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Data;
using System;
using System.Collections.ObjectModel;

namespace Velrania.Data
{
    public class TimeDependentTestDataGenerator
    {
        #region Public interface

        public TimeDependentTestDataGenerator()
        {
            this.Variables = new Collection<SimulatedNumericVariable>();
        }

        public Collection<SimulatedNumericVariable> Variables { get; private set; }

        /// <summary>
        /// Each read calls GenerateData again and returns a new table.
        /// </summary>
        public GenericTable GenericTable
        {
            get
            {
                return GenerateData();
            }
        }

        private TimeContext timeContext;
        /// <summary>
        /// Created on first read if none was set. GenerateData builds its own TimeContext and does
        /// not use this one.
        /// </summary>
        public TimeContext TimeContext
        {
            get
            {
                if (timeContext == null)
                    timeContext = new TimeContext();
                return timeContext;
            }
            set { timeContext = value; }
        }
        public TimeUnit TimeUnit { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }

        #endregion Public interface

        #region Implementation details

        /// <summary>
        /// Checks run in this order: TimeUnit, both strings present, then parsing with
        /// DateTime.TryParse under the current culture. The first failure throws.
        /// </summary>
        public GenericTable GenerateData()
        {
            if (TimeUnit == TimeUnit.None)
                throw new Exception("TimeUnit not set on KPIDataSample.");
            if (String.IsNullOrEmpty(StartTime))
                throw new Exception("StartTime not set on KPIDataSample.");
            if (String.IsNullOrEmpty(EndTime))
                throw new Exception("EndTime not set on KPIDataSample.");

            DateTime startTime;
            if (!DateTime.TryParse(StartTime, out startTime))
                throw new Exception("StartTime not valid in KPIDataSample.");

            DateTime endTime;
            if (!DateTime.TryParse(EndTime, out endTime))
                throw new Exception("EndTime not valid in KPIDataSample.");

            DynamicType type = new DynamicType();
            type.AddProperty("Date", typeof(DateTime));
            GenericPropertyInfo dateProperty = new GenericPropertyInfo("Date");
            GenericPropertyInfo[] variableProperties = new GenericPropertyInfo[this.Variables.Count];
            for (int i = 0; i < this.Variables.Count; i++)
            {
                SimulatedNumericVariable variable = this.Variables[i];
                // A variable left at -1 takes its position as set number, so each variable gets a
                // different fractal seed. The change stays on the variable.
                if (variable.SetNumber < 0)
                    variable.SetNumber = i;
                type.AddProperty(variable.VariableName, typeof(double));
                variableProperties[i] = new GenericPropertyInfo(variable.VariableName);
            }

            TimeContext timeContext = new TimeContext();
            TimeLevel timeLevel = timeContext.LevelMap[this.TimeUnit];

            TimeNode[] nodes = timeLevel.GetNodes(timeContext, startTime, endTime);
            int nSamples = nodes.Length;
            // t goes from 0 on the first row to 1 on the last; with 5 nodes it takes the values 0,
            // .25, .5, .75 and 1. With one node dt is infinite, but only t = 0 is used. With no
            // nodes the loop is skipped.
            double dt = 1.0 / (nSamples - 1);
            double t = 0;
            Collection<object> list = new Collection<object>();
            for (int nodeX = 0; nodeX < nSamples; nodeX++)
            {
                object instance = type.CreateInstance();
                // Stamps each row at its node's midpoint, so a 10-day node gets its start plus 5
                // days.
                dateProperty.SetValue(instance, nodes[nodeX].Start + TimeSpan.FromDays((nodes[nodeX].End - nodes[nodeX].Start).TotalDays * 0.5));
                for (int variableX = 0; variableX < this.Variables.Count; variableX++)
                {
                    variableProperties[variableX].SetValue(instance, this.Variables[variableX].Value(t));
                }
                t += dt;
                list.Add(instance);
            }

            GenericTableFromIEnumerable table = new GenericTableFromIEnumerable(list);
            table.InputDataTimeUnit = this.TimeUnit;
            return table;
        }

        #endregion Implementation details
    }

    public class SimulatedVariable
    {
        public string VariableName { get; set; }
    }

    public class SimulatedRegionVariable : SimulatedVariable
    {
        /// <summary>
        /// Unseeded, so the names differ from run to run.
        /// </summary>
        Random random = new Random();

        /// <summary>
        /// 16 entries; Vermont appears twice, so it is drawn with chance 2/16 from this list.
        /// </summary>
        public static string[] States = {
                                            "New York",
                                            "California",
                                            "Florida",
                                            "Oregon",
                                            "Ohio",
                                            "Illinois",
                                            "Utah",
                                            "Colorado",
                                            "Washington",
                                            "Vermont",
                                            "Georgia",
                                            "Virginia",
                                            "Vermont",
                                            "Texas",
                                            "Alaska",
                                            "New Mexico",
                                        };

        /// <summary>
        /// 16 entries; Egypt appears twice.
        /// </summary>
        public static string[] Countries = {
                                               "United States",
                                               "Canada",
                                               "China",
                                               "France",
                                               "Brazil",
                                               "Germany",
                                               "India",
                                               "Japan",
                                               "Egypt",
                                               "Argentina",
                                               "Australia",
                                               "United Kingdom",
                                               "Russia",
                                               "Egypt",
                                               "South Africa",
                                               "Iran",
                                           };

        internal string Value()
        {
            // Next(2) returns 0 or 1, so countries and states are each chosen half the time, and
            // then one entry is picked uniformly.
            if (random.Next(2) != 0)
                return Countries[random.Next(Countries.Length)];
            else
                return States[random.Next(States.Length)];
        }
    }

    public class SimulatedNumericVariable : SimulatedVariable
    {
        /// <summary>
        /// Defaults give a series rising from 40 to 100 with noise scaled by 30. SetNumber -1 marks
        /// it as not set, so GenerateData can assign it.
        /// </summary>
        public SimulatedNumericVariable()
        {
            this.StartingValue = 40;
            this.EndingValue = 100;
            this.Variation = 30;
            this.SetNumber = -1;
        }

        public double StartingValue { get; set; }
        public double EndingValue { get; set; }
        public double Variation { get; set; }

        /// <summary>
        /// Samples Value at evenly spaced t from 0 to 1 inclusive. One sample gives only the value
        /// at 0, and zero samples give an empty array.
        /// </summary>
        public double[] GetValues(int nSamples)
        {
            double dt = 1.0 / (nSamples - 1);
            double[] values = new double[nSamples];
            double t = 0;
            for (int i = 0; i < nSamples; i++)
            {
                values[i] = Value(t);
                t += dt;
            }
            
            return values;

        }

        /// <summary>
        /// Read only when the fractal is created, so changing it after the first Value call has no
        /// effect.
        /// </summary>
        internal int SetNumber { get; set; }
        Fractal fractal;
        /// <summary>
        /// Linear trend plus centred noise. With defaults at t = 0.5 the trend is 0.5 × 100 + 0.5 ×
        /// 40 = 70, plus 30 × (fractal − 0.5).
        /// </summary>
        internal double Value(double t)
        {
            if (fractal == null)
                fractal = new Fractal(SetNumber);
            
            double fractalValue = fractal.GetValue(t);
            return t * this.EndingValue + (1 - t) * this.StartingValue + this.Variation * (fractalValue - 0.5);
        }
    }
}
