using System;
using System.Collections.ObjectModel;

namespace Velrania.Runtime
{
    /// <summary>
    /// IFilterElement interface represents elements that provides a filtered column value.
    /// </summary>
    public interface IFilterElement
    {

        /// <summary>
        /// Gets the string representation of the user selected value represented by this filter.
        /// </summary>
        /// <value>The string repesentation of the user selection.</value>
        string SelectedValueString { get; }

        /// <summary>
        /// Gets or sets the names of the table columns to be filtered by this filter.
        /// </summary>
        /// <value>The name of the table column to be filtered by the filter.</value>
        Collection<string> FilteredTableColumnNames{ get; set;}

        /// <summary>
        /// Gets the type of the filtered column.
        /// </summary>
        /// <value>The type of the filtered column.</value>
        Type FilteredColumnType { get; }
    }
}
