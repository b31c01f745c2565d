/*
 * Holds the scale of a delta visualization: a full range from Minimum to Maximum, a neutral band
 * from NeutralStart to NeutralEnd, and the orientation that says which side counts as good. Each
 * setter stores its value and raises PropertyChanged with the property name, either when the value
 * differs or, while NotifyAlways is true, on every assignment. The four stops are set
 * independently, and no setter checks their order against the others.
 */
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Data;
using System;
using System.ComponentModel;

namespace Velrania.Gallery
{
    /// <summary>
    /// Range stops of a delta visualization
    /// </summary>
    public class RangeStops : INotifyPropertyChanged
    {
        /// <summary>
        /// The backing fields start at their type defaults: all four stops at 0.0 and the
        /// orientation at the enum's zero value until assigned.
        /// </summary>
        private double minimum;
        private double maximum;
        private double neutralStart;
        private double neutralEnd;
        private ValueOrientation valueOrientation;

        /// <summary>
        /// Constructor
        /// </summary>
        public RangeStops()
        {
            // Off by default, so assigning the current value stays silent.
            NotifyAlways = false;
        }

        /// <summary>
        /// Whether to notify of value changes even when unchanged
        /// </summary>
        public bool NotifyAlways { get; set; }

        /// <summary>
        /// The left-most value of the full range.<para/>
        /// Default Value: 0.0
        /// </summary>
        public double Minimum
        {
            get { return minimum; }
            set
            {
                // With NotifyAlways true, every assignment raises; for example, setting Minimum to
                // 0.0 on a fresh instance still fires Minimum. With it false, that same assignment
                // is silent, because object.Equals(0.0, 0.0) is true.
                if (!object.Equals(minimum, value) || NotifyAlways)
                {
                    minimum = value;
                    OnPropertyChanged("Minimum");
                }
            }
        }

        /// <summary>
        /// The right-most value of the full range.
        /// </summary>
        public double Maximum
        {
            get { return maximum; }
            set
            {
                if (!object.Equals(maximum, value) || NotifyAlways)
                {
                    maximum = value;
                    OnPropertyChanged("Maximum");
                }
            }
        }

        /// <summary>
        /// The left-side value of the neutral range.
        /// </summary>
        public double NeutralStart
        {
            get { return neutralStart; }
            set
            {
                if (!object.Equals(neutralStart, value) || NotifyAlways)
                {
                    neutralStart = value;
                    OnPropertyChanged("NeutralStart");
                }
            }
        }

        /// <summary>
        /// The right-side value of the neutral range.
        /// </summary>
        public double NeutralEnd
        {
            get { return neutralEnd; }
            set
            {
                if (!object.Equals(neutralEnd, value) || NotifyAlways)
                {
                    neutralEnd = value;
                    OnPropertyChanged("NeutralEnd");
                }
            }
        }

        /// <summary>
        /// Controls whether the delta visualization should assume positive values are better than negative (PositiveUp) or the reverse (PositiveDown).<para/>
        /// Default Value: PositiveUp
        /// </summary>
        public ValueOrientation ValueOrientation
        {
            get { return valueOrientation; }
            // Only code in the same assembly can assign the orientation; outside callers can read
            // it and observe its changes.
            internal set
            {
                if (!object.Equals(valueOrientation, value) || NotifyAlways)
                {
                    valueOrientation = value;
                    OnPropertyChanged("ValueOrientation");
                }
            }
        }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Called when a property value changes.
        /// </summary>
        /// <param name="propertyName">name of the changed property</param>
        protected void OnPropertyChanged(string propertyName)
        {
            // The local copy keeps the null check and the call on the same delegate, even if a
            // handler is removed concurrently.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
