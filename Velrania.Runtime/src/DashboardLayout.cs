/*
 * Plain data holders that describe a dashboard grid: the layout's name, its row and column counts
 * and cell spacing, and a map from each gallery element to its cell position and span. Nothing
 * here checks ranges or overlaps, and the Elements dictionary stays null until it is assigned.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Runtime
{
    /// <summary>
    /// Represents a dashboard layout.
    /// </summary>
    public class DashboardLayout
    {
        /// <summary>
        /// Gets/Sets the name of the layout.
        /// </summary>
        public String Name
        {
            get;
            set;
        }

        /// <summary>
        /// Gets/Sets the number of rows in the layout.
        /// </summary>
        public Int32 RowCount
        {
            get;
            set;
        }

        /// <summary>
        /// Gets/Sets the number of columns in the layout.
        /// </summary>
        public Int32 ColumnCount
        {
            get;
            set;
        }

        /// <summary>
        /// A single spacing value applied between cells; its unit is left to the code that arranges
        /// the grid.
        /// </summary>
        public int CellSpacing
        {
            get;
            set;
        }

        /// <summary>
        /// Gets/Sets the elements and their positions in a layout.
        /// </summary>
        public Dictionary<IGalleryElement, ElementPosition> Elements
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Consisting of a dashboard element/control and its row, column, row span & column span props.
    /// One instace of this class will represent an element in a layout.
    /// </summary>
    public class ElementPosition
    {
        /// <summary>
        /// Gets/Sets the element for which the position will be handled.
        /// </summary>
        public IGalleryElement Element
        {
            // Repeats the dictionary key so a position still identifies its element when handled
            // on its own.
            get;
            set;
        }

        /// <summary>
        /// Gets/Sets the row in which the element is placed.
        /// </summary>
        public Int32 Row
        {
            // Row, Column and the spans are plain integers that default to 0; nothing here checks
            // them against RowCount or ColumnCount.
            get;
            set;
        }

        /// <summary>
        /// Gets/Sets the column in which the element is placed.
        /// </summary>
        public Int32 Column
        {
            get;
            set;
        }

        /// <summary>
        /// Gets/Sets the row span of the element placed in the layout.
        /// </summary>
        public Int32 RowSpan
        {
            get;
            set;
        }

        /// <summary>
        /// Gets/Sets the column span of the element placed in the layout.
        /// </summary>
        public Int32 ColumnSpan
        {
            // Defaults to 0 like RowSpan, so a span of at least 1 must be set explicitly for the
            // element to cover a cell.
            get;
            set;
        }
    }
}
