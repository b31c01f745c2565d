/*
 * Keeps the dashboard's generic tables in an ordered collection and mirrors each one into an input
 * point of the computing engine. The point is named after the table Id. Insert, set, remove and
 * clear write the table, or null, into that point. The name indexer replaces a table with the same
 * Id or appends a new one. Clear and set hold engine evaluation while points change, then restore
 * the previous hold state. The engine is read through the data provider on every access.
 */
using ComponentArt.Win.DataVisualization.Data;
using Velrania.Parts;
using Parts;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Velrania.Runtime
{
    // The dashboard and user widgets need to access individual named generic tables. GenericTableCollection provides
    // both a collection as well as name accessors, 
    public class GenericTableCollection : Collection<GenericTable>
    {
        private DashboardComputingEngine ComputingPart
        {
            get
            {
                // This is null while the data provider has no engine, and InsertItem then drops
                // items silently.
                return dataProvider.ComputingEngine;
            }
        }
        public GenericTable this[string tableName]
        {
            get
            {
                // A linear search that returns the first table whose Id matches, or null when none
                // does.
                foreach (var gtable in this)
                {
                    if (gtable.Id == tableName)
                    {
                        return gtable;
                    }
                }

                return null;
            }
            set
            {
                // Empty names are ignored. An existing Id is replaced in place; otherwise the
                // value is appended. Default time parameters are refreshed only on append.
                if (String.IsNullOrEmpty(tableName)) return;

                for (int i = 0; i < Count; i++)
                {
                    if (this[i].Id == tableName)
                    {
                        SetItem(i, value);
                        return;
                    }
                }

                base.Add(value);

                // update the default time parameter settings
                dataProvider.SetDefaultTimeParams();
            }
        }

        #region Constructor
        public GenericTableCollection(DashboardDataProvider dataProvider)
        {
            this.dataProvider = dataProvider;
        }
        #endregion

        protected override void ClearItems()
        {
            // The previous hold flag is saved so a caller that already held evaluation keeps it
            // after the clear.
            bool holdEvaluationPrev = ComputingPart.HoldEvaluation;
            ComputingPart.HoldEvaluation = true;

            foreach (var gtable in this)
            {
                var cp = ComputingPart.InputPoint(gtable.Id);
                if (cp != null)
                {
                    cp.Value = null;
                }
            }

            // The flag is restored before the items are removed.
            ComputingPart.HoldEvaluation = holdEvaluationPrev;

            base.ClearItems();
        }

        #region Overrides
        /// <summary>
        /// While set, any nested InsertItem, for example one reached from the input point's
        /// value-change handlers, returns without inserting.
        /// </summary>
        bool inserting = false;
        protected override void InsertItem(int index, GenericTable item)
        {
            if (ComputingPart == null)
                return;

            if (inserting)
                return;

            // Items without an Id are dropped, because the Id names their input point.
            if (String.IsNullOrEmpty(item.Id))
                return;

            inserting = true;

            // check if there is a table with this name already.
            var oldTable = this[item.Id];

            // Inserting the same instance again is a no-op.
            if (oldTable != null && oldTable == item)
            {
                inserting = false;
                return;
            }

            var cp = ComputingPart.GetOrCreateInputPoint(item.Id);
            cp.Value = item;

            // The new item goes in first and the old same-Id table is removed afterwards, so Ids
            // stay unique. For example, with [A(x)], inserting B(x) at 1 gives [A, B] and then
            // [B].
            base.InsertItem(index, item);

            if (oldTable != null)
            {
                base.RemoveItem(IndexOf(oldTable));
            }

            inserting = false;
        }

        protected override void RemoveItem(int index)
        {
            // GetOrCreate means a point is created if the table never had one.
            var cp = ComputingPart.GetOrCreateInputPoint(this[index].Id);
            cp.Value = null;
            base.RemoveItem(index);
        }

        protected override void SetItem(int index, GenericTable newTable)
        {
            // Null or unnamed tables are ignored.
            if (newTable == null || String.IsNullOrEmpty(newTable.Id)) return;

            bool holdEvaluationPrev = ComputingPart.HoldEvaluation;
            ComputingPart.HoldEvaluation = true;

            var oldTable = index < Count ? this[index] : null;

            var cp = oldTable != null ? ComputingPart.InputPoint(oldTable.Id) : null;

            if (cp != null)
            {
                // If the new table has a different Id, the old point is cleared and the new table
                // is written to its own point.
                if (oldTable.Id == newTable.Id)
                    cp.Value = newTable;
                else
                {
                    cp.Value = null;
                    ComputingPart.GetOrCreateInputPoint(newTable.Id).Value = newTable;
                }
            }
            else if (newTable != null)
            {
                // When the old table has no point, the new table is written to its own point,
                // which is created if needed.
                var point = ComputingPart.GetOrCreateInputPoint(newTable.Id);
                point.Value = newTable;
            }

            base.SetItem(index, newTable);
            ComputingPart.HoldEvaluation = holdEvaluationPrev;
        }
        #endregion

        #region Ordering

        /// <summary>
        /// Uses the base methods, so input points are not touched. newIndex counts after the
        /// removal: with [A, B, C], MoveItem(0, C) gives [A, B] and then [C, A, B]. An item not in
        /// the collection is ignored.
        /// </summary>
        public void MoveItem(int newIndex, GenericTable item)
        {
            int index = IndexOf(item);
            if (index != -1)
            {
                base.RemoveItem(index);
                base.InsertItem(newIndex, item);
            }
        }
        #endregion

        private DashboardDataProvider dataProvider;
    }
}
