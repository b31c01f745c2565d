/*
 * Presents a GenericTableSource as a computing part. Each source parameter becomes an input point
 * of this part. The finished table is delivered to an input point of the owner, named after the
 * table, where the owner's other parts can connect to it. Evaluate collects the parameter values
 * and starts asynchronous table creation, and Callback later writes the resulting table into that
 * owner point.
 */
using Velrania.Data;
using Parts;
using System.Collections.Generic;

namespace Velrania.Parts
{
    public class GenericTableProvider : ComputingPart
    {
        public GenericTableSource TableSource
        {
            get { return tableSource; }
            // Replacing the source marks the part for re-evaluation. The connection points built
            // from the previous source's parameters are kept as they are.
            set { tableSource = value; NeedsEvaluation = true; }
        }
        //----------------------------------
        GenericTableSource tableSource;
        ConnectionPoint outputPoint;
        ComputingPart owner;

        //----------------------------------
        public GenericTableProvider(GenericTableSource tableSource, ComputingPart owner)
        {
            this.tableSource = tableSource;
            this.owner = owner;
            Id = tableSource.TableName;
            CreateConnectionPoints();
        }

        void CreateConnectionPoints()
        {
            foreach (var param in tableSource.Parameters)
                this.GetOrCreateInputPoint(param.Id);
            // The output point lives on the owner, not on this part, and its Id is the table name.
            outputPoint = owner.GetOrCreateInputPoint(Id);
        }

        public override void Evaluate()
        {
            var parameters = new Dictionary<string, object>();
            foreach (var inputPoint in Inputs)
            {
                // An Undefined input that has an upstream connection means its value has not
                // arrived yet, so no request is made at all. An Undefined input with no connection
                // is passed through to the source as Undefined.
                if (inputPoint.Value == SpecialValue.Undefined)
                {
                    if (inputPoint.InputConnection != null)
                        return;
                    parameters[inputPoint.Id] = inputPoint.Value;
                }
                else
                    parameters[inputPoint.Id] = inputPoint.Value;
            }

            // This method returns immediately. The table arrives later through Callback, and only
            // Callback updates the output.
            tableSource.BeginTableCreation(parameters, Callback);
        }

        public void Callback(ComponentArt.Win.DataVisualization.Data.GenericTable genericTable)
        {
            outputPoint.Value = genericTable;
        }

        /// <summary>
        /// Yields the parameter inputs that have no upstream connection, which are the parameters
        /// still left for a caller to wire.
        /// </summary>
        public IEnumerable<ConnectionPoint> GetFreeInputs()
        {
            foreach (var input in Inputs)
                if (input.InputConnection == null)
                    yield return input;
        }
    }
}
