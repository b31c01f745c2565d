/*
 * Describes one score-card column: the kind of delta cell it draws, the numeric value and
 * comparison fields that feed it, its orientation, title, visibility and number format. The static
 * lists give the allowed choices as display strings, but the stored properties are plain strings
 * that are not checked against those lists. Each settable property raises PropertyChanged through
 * RaisePropertyChanged only when its value actually changes. DesiredWidth and the StringFormat
 * fallback are recomputed from ColumnType on every read.
 */
using ComponentArt.Win.DataVisualization.Utils;
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using ComponentArt.Win.DataVisualization.Common;
using System.Linq;

namespace Velrania.Gallery
{
    /// <summary>
    /// Definition of a column of a <see cref="ScoreCard"/>
    /// </summary>
    public class ScoreCardColumnDefinition : INotifyPropertyChanged
    {
        /// <summary>
        /// Supported column types
        /// </summary>
        public static Collection<string> ColumnTypes
        {
            // Built anew on every read, so a caller that edits the returned collection changes
            // nothing for later readers. The default column type below is one of these entries.
            get { return new Collection<string>() { "Delta Arrow", "Delta Indicator", "Delta Background", "Delta Foreground", "Progress Bar" }; }
        }

        /// <summary>
        /// Additional value orientations supported<para />
        /// In some cases value of some columns (for example top speed of a car) higher is better, while in other cases (for example: cost) it is worse.
        /// </summary>
        public static Collection<string> ValueOrientations
        {
            // Also rebuilt on every read. Its first entry, "Higher is Good", becomes the
            // orientation of every new definition.
            get { return new Collection<string>() { "Higher is Good", "Lower is Good" }; }
        }

        private string _columnType = "Delta Indicator";

        /// <summary>
        /// Column type<para />
        /// See <see cref="ScoreCardColumnDefinition.ColumnTypes"/> for a list of supported types
        /// </summary>
        public string ColumnType
        {
            get { return _columnType; }
            // Ordinal string comparison decides whether to notify. Any string is accepted,
            // including one that is not in ColumnTypes.
            set { if (_columnType != value) { _columnType = value; RaisePropertyChanged("ColumnType"); } }
        }

        private string _comparisonField;

        /// <summary>
        /// Comparison field - must be numeric - must always be set - and must be set to the column this column will be compares to
        /// </summary>
        public string ComparisonField
        {
            get { return _comparisonField; }
            set { if (_comparisonField != value) { _comparisonField = value; RaisePropertyChanged("ComparisonField"); } }
        }

        /// <summary>
        /// A desired width in DIPs for a column with this setup
        /// </summary>
        public double DesiredWidth
        {
            // Delta Background, Delta Foreground and "Value" get 110 DIPs and every other type
            // gets 60; for example, the default "Delta Indicator" gives 60. Because it is
            // computed, it raises no PropertyChanged of its own, so listeners must re-read it when
            // ColumnType changes.
            get { return (ColumnType == "Delta Background" || ColumnType == "Delta Foreground" || ColumnType == "Value") ? 110 : 60; }
        }

        /// <summary>
        /// Visible by default; hiding a column changes this flag and leaves the definition in
        /// place.
        /// </summary>
        private bool _isVisible = true;


        /// <summary>
        /// True to show this column, false to hide it. Default: true
        /// </summary>
        public bool IsVisible
        {
            get { return _isVisible; }
            set { if (_isVisible != value) { _isVisible = value; RaisePropertyChanged("IsVisible"); } }
        }

        /// <summary>
        /// List of fields that can be set to <see cref="ScoreCardColumnDefinition.ComparisonField"/><para />
        /// It is a comparison with the <see cref="ScoreCardColumnDefinition.ValueField"/>
        /// </summary>
        public List<string> NumericFields { get; set; }

        /// <summary>
        /// Null or empty means no explicit format was chosen, and the getter then falls back to a
        /// default based on the column type.
        /// </summary>
        private string _stringFormat;

        /// <summary>
        /// String format to use for this column's cells
        /// </summary>
        public string StringFormat
        {
            get
            {
                if (string.IsNullOrEmpty(_stringFormat))
                {
                    // The fallback depends on type: Delta Background, Delta Foreground and "Value"
                    // yield the Currency format name, and all others yield the Default name. So
                    // clearing the format on a Delta Arrow column reads back as
                    // NumberFormat.Default.ToString().
                    return (ColumnType == "Delta Background" || ColumnType == "Delta Foreground" || ColumnType == "Value") ? NumberFormat.Currency.ToString() : NumberFormat.Default.ToString();
                }
                else
                {
                    return _stringFormat;
                }
            }
            // The setter compares against the stored field, not the fallback. Setting the same
            // text the fallback already returns still stores it and raises a change, and setting
            // null or empty brings back the type-based fallback.
            set { if (_stringFormat != value) { _stringFormat = value; RaisePropertyChanged("StringFormat"); } }
        }

        /// <summary>
        /// Supported string formats
        /// </summary>
        public static string[] StringFormats
        {
            get
            {
                // A new array on every read, built from the same ToString calls as the
                // StringFormat fallback, so both fallback values always appear in it.
                return new string[]
                {
                    NumberFormat.Default.ToString(),
                    NumberFormat.Currency.ToString(),
                    NumberFormat.Percent.ToString(),
                    NumberFormat.PercentNormalized.ToString(),
                    NumberFormat.PercentPlusMinus.ToString(),
                    NumberFormat.PercentPlusMinusNormalized.ToString()
                };
            }
        }

        private string _valueField;
        /// <summary>
        /// Value field - must be numeric - must always be set - and must be set to the column this column will be compares to
        /// </summary>
        public string ValueField
        {
            get { return _valueField; }
            set { if (_valueField != value) { _valueField = value; RaisePropertyChanged("ValueField"); } }
        }

        /// <summary>
        /// This field initializer runs for each instance and reads the static list, so a new
        /// definition starts at "Higher is Good".
        /// </summary>
        private string _valueOrientation = ValueOrientations.FirstOrDefault();

        /// <summary>
        /// Value orientation - whether a higher value of this columns numbers is more desirable compared to a lower value<para /><para />
        /// See <see cref="ScoreCardColumnDefinition.ValueOrientations"/> for the supporetd orientations
        /// </summary>
        public string ValueOrientation
        {
            get { return _valueOrientation; }
            // Stored as one of the ValueOrientations strings, not as the ValueOrientation enum.
            // The setter does not check the value against that list.
            set { if (_valueOrientation != value) { _valueOrientation = value; RaisePropertyChanged("ValueOrientation"); } }
        }

        private string _title;

        /// <summary>
        /// The *title* of the column
        /// </summary>
        public string Title
        {
            get { return _title; }
            set { if (_title != value) { _title = value; RaisePropertyChanged("Title"); } }
        }


        #region ----- INotifyPropertyChanged Implementation -----

        /// <summary>
        /// PropertyChanged
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Internaly called when <see cref="PropertyChanged"/> is raised for a specific property
        /// </summary>
        /// <param name="propertyName">The name of the property which value has changed</param>
        protected void RaisePropertyChanged(string propertyName)
        {
            // Copying the delegate to a local before the null test keeps the test and the call on
            // the same delegate, even if a subscriber is removed on another thread in between.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
