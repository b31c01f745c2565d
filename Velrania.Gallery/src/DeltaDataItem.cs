/*
 * Pairs a value with a comparison value, plus the number format, language and brushes a delta
 * widget needs to draw them. GetStatus classifies the pair as better (1), on par (0) or worse (-1)
 * using ValueOrientation alone. The format, language and brush properties have no effect on the
 * status.
 */
using System;
using ComponentArt.Win.DataVisualization.Charting;
using Velrania.Runtime;
using ComponentArt.Win.DataVisualization.Utils;
using System.Windows.Media;
using ComponentArt.Win.DataVisualization.Common;
using Velrania;

namespace Velrania.Gallery
{
    /// <summary>
    /// Data item for the <see cref="Velrania.Gallery.CrossTabBar"/> as well as the <see cref="Velrania.Gallery.NumberWithDelta"/>
    /// </summary>
    public class DeltaDataItem
    {
        /// <summary>
        /// Value
        /// </summary>
        public double Value { get; set; }

        /// <summary>
        /// Comparison value (for example: Same time last year's value)
        /// </summary>
        public double Comparison { get; set; }

        /// <summary>
        /// This value will be formatted with the provided <see cref="ComponentArt.Win.DataVisualization.Utils.NumberFormat"/><para />
        /// For example, if set to <see cref="ComponentArt.Win.DataVisualization.Utils.NumberFormat.Currency"/>, the number will be shown as a currency "$8819.23"
        /// </summary>
        public NumberFormat NumberFormat { get; set; }

        /// <summary>
        /// Language to be used when formatting strings that are language dependent (for example <see cref="NumberFormat.Currency"/>)
        /// </summary>
        public string Language { get; set; }

        /// <summary>
        /// Brush 
        /// </summary>
        public Brush Brush { get; set; }

        /// <summary>
        /// Foreground. Only used in certain delta visualization modes.
        /// </summary>
        public Brush Foreground { get; set; }

        /// <summary>
        /// Orientation of the values.<para />
        /// For example, in a simple setup, <see cref="Value"/> can be sales this year and <see cref="Comparison"/> sales last year.<para />
        /// In such a case, the <see cref="DeltaDataItem.ValueOrientation"/> should be set to <see cref="ComponentArt.Win.DataVisualization.Common.ValueOrientation.Standard"/>,<para />
        /// as higher <see cref="DeltaDataItem.Value"/> is desired
        /// </summary>
        public ValueOrientation ValueOrientation { get; set; }


        /// <summary>
        /// Get the status of e.g: positive, neutral, negative:<para />
        /// Returns <code>1</code> if the target value is doing better than expected, <code>0</code> for "on par" and <code>-1</code><para />
        /// if this value is worse than expected.
        /// </summary>
        /// <returns></returns>
        public int GetStatus()
        {
            // For PositiveUp, a value above the comparison is better, down to 80% of it is on par,
            // and below that is worse. With Comparison 100: Value 110 gives 1, 85 gives 0 (85 >=
            // 80), and 70 gives -1. With Comparison 0: any positive Value gives 1, exactly 0 gives
            // 0, and any negative Value gives -1.
            if (ValueOrientation == ValueOrientation.Standard)
            {
                if (Value > Comparison)
                {
                    return DeltaGaugeStatus.AheadOfTarget;
                }
                else if (Value >= Comparison * 0.8)
                {
                    // The bound is inclusive: a Value of exactly 80% of Comparison still counts as
                    // on par.
                    return DeltaGaugeStatus.OnTarget;
                }
                else
                    return DeltaGaugeStatus.BehindTarget;
            }

            // Every orientation other than PositiveUp is treated as lower-is-better: below the
            // comparison is better, up to 120% of it is on par, and above that is worse. With
            // Comparison 100: Value 90 gives 1, 115 gives 0 (115 <= 120), and 130 gives -1.
            if (Value < Comparison)
            {
                return DeltaGaugeStatus.AheadOfTarget;
            }
            else if (Value <= Comparison * 1.2)
            {
                // The bound is inclusive: a Value of exactly 120% of Comparison is still on par.
                return DeltaGaugeStatus.OnTarget;
            }
            else
                return DeltaGaugeStatus.BehindTarget;
        }
    }
}
