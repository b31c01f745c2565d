/*
 * One score-card row, held as a list of DeltaDataItem entries; each entry carries its own value,
 * comparison, format and status rule.
 */
using System.Collections.Generic;
using ComponentArt.Win.DataVisualization.Utils;
using ComponentArt.Win.DataVisualization.Common;
using System.Windows.Media.Effects;
using Velrania.Runtime;


namespace Velrania.Gallery
{
    /// <summary>
    /// A score-card item<para />
    /// This item mimics one row in the <see cref="ComponentArt.Win.DataVisualization.DataGrids.DataGrid"/><para />
    /// that is inside the <see cref="ScoreCard"/> widow/page
    /// </summary>
    public class ScoreCardItem
    {
        /// <summary>
        /// Created with the row and exposed read-only, so it is never null; a row is filled by
        /// adding items to it.
        /// </summary>
        private List<DeltaDataItem> _data = new List<DeltaDataItem>();

        /// <summary>
        /// Data
        /// </summary>
        public List<DeltaDataItem> Data
        {
            get { return _data; }
        }
    }
}
