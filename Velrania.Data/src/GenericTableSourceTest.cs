/*
 * Generates sample monthly rows with Date, Value and Target between a start and an end date. The
 * constructor registers the parameters with their defaults. BeginTableCreation reads the parameter
 * values, using defaults where needed, and shifts both base values by an offset taken from the
 * string parameter's hash. It then builds the table through PopulateTable and calls the callback
 * synchronously. PopulateTable makes one item per month, fills Value and Target from two
 * SimulatedNumericVariable series, and hands the items to CreateTable. Deserialize creates an
 * instance with the defaults and then lays the saved parameters over them.
 */
using ComponentArt.Win.DataVisualization.Data;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using System;
using ComponentArt.Win.DataVisualization.Common;
using System.Collections;

namespace Velrania.Data
{
    public class GenericTableSourceTest : GenericTableSource
    {
        /// <summary>
        /// Each generated month is one instance of this item.
        /// </summary>
        public class GenericTableSourceTestItem
        {
            public DateTime Date { get; set; }
            public double Value { get; set; }
            public double Target { get; set; }
        }

        public GenericTableSourceTest(string tableName)
            : this()
        {
            this.TableName = tableName;
        }

        public GenericTableSourceTest()
        {
            var today = DateTime.Today;

            // If today falls in year Y, the default range runs from January 1 of Y-5 to January 1
            // of Y+1.
            this.AddParameter("StartDate", GenericTableParameterKind.DateTime, new DateTime(today.Year - 5, 1, 1));
            this.AddParameter("EndDate", GenericTableParameterKind.DateTime, new DateTime(today.Year + 1, 1, 1));
            this.AddParameter("StringParam", GenericTableParameterKind.String, "");
            this.AddParameter("TargetValueBase", GenericTableParameterKind.Numeric, (double)120);
            this.AddParameter("MainValueBase", GenericTableParameterKind.Numeric, (double)100);
            // This replaces the earlier TargetValueBase entry with the same values, so five
            // parameters exist in the end.
            this.AddParameter("TargetValueBase", GenericTableParameterKind.Numeric, (double)120);
        }

        public override void BeginTableCreation(System.Collections.Generic.IDictionary<string, object> parameterValues, System.Action<GenericTable> callback)
        {
            // The casts need values of exactly these types; a boxed int given for MainValueBase
            // throws InvalidCastException.
            var startDate = (DateTime)GetParameterValue("StartDate", parameterValues);
            var endDate = (DateTime)GetParameterValue("EndDate", parameterValues);
            var mainBaseValue = (double)GetParameterValue("MainValueBase", parameterValues);
            var targetBaseValue = (double)GetParameterValue("TargetValueBase", parameterValues);
            var stringParam = (string)GetParameterValue("StringParam", parameterValues);

            // The hash may be negative, so the offset lies between -99 and 99 and is added to both
            // bases. A null StringParam throws here.
            double numericOffset = stringParam.GetHashCode() % 100;

            GenericTable table = this.PopulateTable(startDate, endDate, mainBaseValue + numericOffset, targetBaseValue + numericOffset);
            table.Id = this.TableName;

            callback(table);
        }

        private GenericTable PopulateTable(DateTime startDate, DateTime endDate, double mainBaseValue, double targetBaseValue)
        {
            Collection<GenericTableSourceTestItem> months = new Collection<GenericTableSourceTestItem>();

            var iterDate = startDate;
            // The date moves forward before each item is added. With the default range the items
            // run from February of Y-5 to January of Y+1, which is 72 months ending exactly on
            // endDate. If startDate is not before endDate, no items are made.
            while (iterDate < endDate)
            {
                iterDate = iterDate.AddMonths(1);

                var month = new GenericTableSourceTestItem
                {
                    Date = iterDate
                };

                months.Add(month);
            }

            // With a base of 100, the series is set to start at 80, end at 120 and have a
            // Variation of 40.
            double amplitude = 0.4;

            SimulatedNumericVariable mainVariable = new SimulatedNumericVariable
            {
                StartingValue = (1 - (amplitude / (double)2)) * mainBaseValue,
                EndingValue = (1 + (amplitude / (double)2)) * mainBaseValue,
                Variation = amplitude * mainBaseValue
            };

            double[] mainValues = mainVariable.GetValues(months.Count);

            SimulatedNumericVariable targetVariable = new SimulatedNumericVariable
            {
                StartingValue = (1 - (amplitude / (double)2)) * targetBaseValue,
                EndingValue = (1 + (amplitude / (double)2)) * targetBaseValue,
                Variation = amplitude * targetBaseValue
            };

            double[] targetValues = targetVariable.GetValues(months.Count);

            for (int i = 0; i < months.Count; i++)
            {
                months[i].Value = mainValues[i];
                months[i].Target = targetValues[i];
            }

            // The parameter columns added here come from the registered parameters, so they carry
            // the defaults rather than the values passed to BeginTableCreation.
            return this.CreateTable(months);
        }

        public static GenericTableSourceTest Deserialize(XmlElement node)
        {
            if (node.LocalName.ToString() != "GenericTableSourceTest")
            {
                return null;
            }

            // The constructor registers the defaults first, and DeserializeBase then sets
            // TableName and replaces saved parameters by id.
            var ret = new GenericTableSourceTest();
            ret.DeserializeBase(node);

            return ret;
        }

        public override void Serialize(XmlElement parentNode)
        {
            base.Serialize(parentNode);
        }
    }
}
