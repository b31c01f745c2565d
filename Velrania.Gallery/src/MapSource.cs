/*
 * Describes which map to load: a built-in MapRegion, or Custom together with a path in CustomPath.
 * Both setters store the new value and raise PropertyChanged with the property's name, and neither
 * touches the other property.
 */
using System.ComponentModel;

namespace Velrania.Gallery
{
    /// <summary>
    /// Source of a map. This will be used by UI layers to provide path to any type of map - easily
    /// </summary>
    public class MapSource : INotifyPropertyChanged
    {
        private MapRegion _map;
        /// <summary>
        /// Map
        /// </summary>
        public MapRegion Map
        {
            get { return _map; }

            set
            {
                // Enum values compare by value, so reassigning the current region raises no event.
                if (_map != value)
                {
                    _map = value;
                    // Raised after the field is updated, so handlers that read Map already see the
                    // new region.
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs("Map"));
                }
            }
        }

        private string _customPath;
        /// <summary>
        /// Relevant for <see cref="MapRegion.Custom"/>.<para />
        /// Custom path to a map - could either be a path on the filesystem - a URL - or a Velrania server path
        /// </summary>
        public string CustomPath
        {
            get { return _customPath; }

            set
            {
                // Strings compare by content, so the same path text raises nothing even from a
                // different instance; null and empty count as different values.
                if (_customPath != value)
                {
                    _customPath = value;
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs("CustomPath"));
                }
            }
        }

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Property changed
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion INotifyPropertyChanged Members
    }
}
