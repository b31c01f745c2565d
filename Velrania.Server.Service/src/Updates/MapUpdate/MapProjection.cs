/*
 * Provides the projections that MapLayer applies to coordinates before writing GeoJSON. Each
 * subclass overrides Convert(Point) to map X as longitude and Y as latitude, both in degrees, into
 * planar coordinates. The base class returns the point unchanged, and that is all the
 * equirectangular class does. Convert(Rect) projects a whole box by sampling it, and caches the
 * result for the last box it was given. Parameter setters raise PropertyChanged with the property
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace Velrania.Server.Service.Updates.MapUpdate
{
    /// <summary>
    /// Will hold a base projection type.  Different maps benefit from different projections,
    /// so this allows for an extensible mapping.
    /// </summary>
    public abstract class MapProjection : INotifyPropertyChanged
    {
        #region Fields (2) 

        /// <summary>
        /// The last rectangle passed to Convert(Rect), compared by reference, and its projected
        /// bounds.
        /// </summary>
        private Rect _originalBox, _convertedBox;

        #endregion Fields 

        #region Methods (4) 

        // Public Methods (2) 

        /// <summary>
        /// Converts a point between geographic coordinates into an arbitrary cartesian coordinate system.  This function must be overridden in
        /// projection implementations.
        /// </summary>
        /// <param name="p">A point in geographic coordinates.</param>
        /// <returns>The point in a cartesian system.</returns>
        public virtual Point Convert(Point p)
        {
            return p;
        }

        /// <summary>
        /// Converts a rectangle defined in the cartesian system that result from the calling the Convert(Point) of this projection type on a geographic coordinate rectangle.
        /// </summary>
        /// <param name="r">A rectangle han defines a region on the map after it is transformed with this projection.</param>
        public virtual Rect Convert(Rect r)
        {
            // Rect does not override equality, so this is a reference test. Passing the same
            // instance again returns the cached box even if its fields were changed, while an
            // equal but new instance is recomputed.
            if (r != _originalBox)
            {
                //reset the values
                _originalBox = r;
                _convertedBox = null;

                // Samples a 9 by 9 grid at eighths of the width and height, growing the converted
                // box to cover each projected sample.
                for (int i = 0; i <= 8; i++)
                    for (int j = 0; j <= 8; j++)
                        ExtendRectToIncludePoint(out _convertedBox, _convertedBox,
                            Convert(new Point(r.X + r.Width * i / 8, r.Y + r.Height * j / 8)));
            }
            // Null when no sample projected to a finite point.
            return _convertedBox;
        }

        protected void ExtendRectToIncludePoint(out Rect outRect, Rect inRect, Point p)
        {
            outRect = inRect;
            // Points with a NaN or infinite coordinate are skipped, so they never stretch the box.
            if (!Double.IsInfinity(p.X) && !Double.IsNaN(p.X)
                && !Double.IsInfinity(p.Y) && !Double.IsNaN(p.Y))
            {
                // The first valid point starts a zero-size box. Later points grow that same
                // instance in place through Union, which is why outRect still refers to it.
                if (inRect != null)
                    outRect.Union(p);
                else
                    outRect = new Rect(p.X, p.Y, 0, 0);
            }
        }

        /// <summary>
        /// Handler for property change events.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Handler for property changed events.  Calls the PropertyChanged event if it is set.
        /// </summary>
        /// <param name="e">Event args that are passed to any handler attached to the PropertyChanged event.</param>
        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            _originalBox = null;
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }

        #endregion Methods 
    }

    /// <summary>
    /// The simplest map conversion, keeping both X and Y values constant, maintaining
    /// a fixed lat/long conversion.
    /// </summary>
    public class EquirectangularMapProjection : MapProjection
    {
    }

    /// <summary>
    /// Mercator projection of latitude, y = ln(tan(45° + φ/2)) expressed in degrees, with φ first
    /// limited to the MinLatitude to MaxLatitude range. Latitude 0 gives 0, and any latitude above
    /// 88 is projected as 88 by default.
    /// </summary>
    public class MercatorMapProjection : MapProjection
    {
        #region Fields (2) 

        private double _minAngle = -60;
        private double _maxAngle = 88;

        #endregion Fields 

        #region Properties (2) 

        public double MinLatitude
        {
            get { return _minAngle; }
            set { _minAngle = value; OnPropertyChanged(new PropertyChangedEventArgs("MinLatitude")); }
        }

        public double MaxLatitude
        {
            get { return _maxAngle; }
            set { _maxAngle = value; OnPropertyChanged(new PropertyChangedEventArgs("MaxLatitude")); }
        }

        #endregion Properties 

        #region Methods (1) 

        // Public Methods (1) 

        public override Point Convert(Point p)
        {
            // The clamp keeps the input away from ±90, where the logarithm grows without bound.
            // Longitude passes through unchanged.
            return new Point(p.X, Math.Log(Math.Tan(Math.PI / 4 + Math.Max(MinLatitude, Math.Min(MaxLatitude, p.Y)) * Math.PI / 360)) * 180 / Math.PI);
        }

        #endregion Methods 
    }

    /// <summary>
    /// Miller projection: latitude is scaled by 0.4 before the Mercator formula and the result by
    /// 1.25, which keeps the poles finite. Latitude 0 maps to 0, and longitude passes through
    /// unchanged.
    /// </summary>
    public class MillerMapProjection : MapProjection
    {
        #region Methods (1) 

        // Public Methods (1) 

        public override Point Convert(Point p)
        {
            return new Point(p.X, 1.25 * Math.Log(Math.Tan(Math.PI / 4 + 0.4 * p.Y * Math.PI / 180)) * 180 / Math.PI);
        }

        #endregion Methods 
    }

    /// <summary>
    /// Scales longitude by a factor interpolated from the table in 5-degree steps of absolute
    /// latitude. Latitude passes through unchanged.
    /// </summary>
    public class RobinsonMapProjection : MapProjection
    {
        #region Fields (1) 
        private Dictionary<double, double> _table = new Dictionary<double, double>
        {
            {0, 1},
            {5, 0.9986},
            {10, 0.9954},
            {15, 0.99},
            {20, 0.9822},
            {25, 0.973},
            {30, 0.96},
            {35, 0.9427},
            {40, 0.9216},
            {45, 0.8962},
            {50, 0.8679},
            {55, 0.835},
            {60, 0.7986},
            {65, 0.7597},
            {70, 0.7186},
            {75, 0.6732},
            {80, 0.6213},
            {85, 0.5722},
            {90, 0.5322}
        };
        #endregion Fields 

        #region Methods (1) 

        // Public Methods (1) 

        public override Point Convert(Point p)
        {
            // floor_y is the absolute latitude rounded down to a multiple of 5. For latitude -12:
            // y is 12, the floor is 10, and the factor is 0.9954 + (0.99 - 0.9954) * 2/5 =
            // 0.99324, so longitude 100 becomes 99.324. At exactly 90 no interpolation runs, and
            // above 90 the key is missing and the lookup throws.
            double x = p.X, y = Math.Abs(p.Y), floor_y = y - y % 5;
            double mult = _table[floor_y];
            if (floor_y < 90)
                mult += (_table[floor_y + 5] - mult) * ((y - floor_y) / 5);


            return new Point(x * mult, p.Y);
        }

        #endregion Methods 
    }

    /// <summary>
    /// Bonne projection around StandardParallel, default 45, with the central meridian at longitude
    /// 0.
    /// </summary>
    public class BonneMapProjection : MapProjection
    {
        #region Fields (1) 

        private double _standardParallel = 45;

        #endregion Fields 

        #region Properties (1) 

        public double StandardParallel
        {
            get { return _standardParallel; }
            set { _standardParallel = value; OnPropertyChanged(new PropertyChangedEventArgs("StandardParallel")); }
        }

        #endregion Properties 

        #region Methods (1) 

        // Public Methods (1) 

        public override Point Convert(Point p)
        {
            double phi = p.Y * Math.PI / 180,
                   phi1 = StandardParallel * Math.PI / 180,
                   lambda = p.X * Math.PI / 180;
            // For a point on the standard parallel at longitude 0, cgamma = cot φ1 and xpp = 0, so
            // both x and y come out 0. A standard parallel of 0 makes 1/tan infinite.
            double cgamma = 1 / Math.Tan(phi1) + phi1 - phi;
            double xpp = lambda * Math.Cos(phi) / (cgamma);
            double x = cgamma * Math.Sin(xpp);
            double y = 1 / Math.Tan(phi1) - cgamma * Math.Cos(xpp);
            return new Point(x * 180 / Math.PI, y * 180 / Math.PI);
        }

        #endregion Methods 
    }

    /// <summary>
    /// Albers conic projection with two standard parallels and an origin. The first parallel
    /// defaults to 0 and the second to 60.
    /// </summary>
    public class AlbersMapProjection : MapProjection
    {
        #region Fields (3) 

        private double _firstStandardParallel;
        private double _secondStandardParallel = 60;
        private Point _origin = new Point(0, 0);

        #endregion Fields 

        #region Properties (3) 

        public double FirstStandardParallel
        {
            get { return _firstStandardParallel; }
            set { _firstStandardParallel = value; OnPropertyChanged(new PropertyChangedEventArgs("FirstStandardParallel")); }
        }

        public double SecondStandardParallel
        {
            get { return _secondStandardParallel; }
            set { _secondStandardParallel = value; OnPropertyChanged(new PropertyChangedEventArgs("SecondStandardParallel")); }
        }

        public Point Origin
        {
            get { return _origin; }
            set { _origin = value; OnPropertyChanged(new PropertyChangedEventArgs("Origin")); }
        }

        #endregion Properties 

        #region Methods (1) 

        // Public Methods (1) 

        public override Point Convert(Point p)
        {
            double lambda = p.X * Math.PI / 180,
                      lambda0 = Origin.X * Math.PI / 180,
                      phi = p.Y * Math.PI / 180,
                      phi0 = Origin.Y * Math.PI / 180,
                          phi1 = FirstStandardParallel * Math.PI / 180,
                          phi2 = SecondStandardParallel * Math.PI / 180;

            // n is the mean of the sines of the standard parallels; with the defaults 0 and 60 it
            // is 0.5 * (0 + 0.866) ≈ 0.433. Parallels whose sines cancel give n = 0 and a division
            // by zero in rho.
            double n = 0.5 * (Math.Sin(phi1) + Math.Sin(phi2));
            double thetam = n * (lambda - lambda0);
            double d = Math.Pow(Math.Cos(phi1), 2) + 2 * n * Math.Sin(phi1);
            double rho = Math.Sqrt(d - 2 * n * Math.Sin(phi)) / n;
            double rho0 = Math.Sqrt(d - 2 * n * Math.Sin(phi0)) / n;
            double x = rho * Math.Sin(thetam);
            // The origin maps to (0, 0), because there rho equals rho0 and thetam is 0.
            double y = rho0 - rho * Math.Cos(thetam);
            // Both outputs are scaled by 180/π, so the planar values are in the same degree units
            // the other projections return.
            return new Point(x * 180 / Math.PI, y * 180 / Math.PI);
        }

        #endregion Methods 
    }

    /// <summary>
    /// Lambert conformal conic projection with standard parallels defaulting to 30 and 60 and an
    /// origin at (0, 0).
    /// </summary>
    public class LambertConformalConicMapProjection : MapProjection
    {
        #region Fields (3) 

        private double _firstStandardParallel = 30;
        private double _secondStandardParallel = 60;
        private Point _origin = new Point(0, 0);

        #endregion Fields 

        #region Properties (3) 

        public double FirstStandardParallel
        {
            get { return _firstStandardParallel; }
            set { _firstStandardParallel = value; OnPropertyChanged(new PropertyChangedEventArgs("FirstStandardParallel")); }
        }

        public double SecondStandardParallel
        {
            get { return _secondStandardParallel; }
            set { _secondStandardParallel = value; OnPropertyChanged(new PropertyChangedEventArgs("SecondStandardParallel")); }
        }

        public Point Origin
        {
            get { return _origin; }
            set { _origin = value; OnPropertyChanged(new PropertyChangedEventArgs("Origin")); }
        }

        #endregion Properties 

        #region Methods (1) 

        // Public Methods (1) 

        public override Point Convert(Point p)
        {
            double lambda = p.X * Math.PI / 180,
                          lambda0 = Origin.X * Math.PI / 180,
                          phi = p.Y * Math.PI / 180,
                          phi0 = Origin.Y * Math.PI / 180,
                              phi1 = FirstStandardParallel * Math.PI / 180,
                              phi2 = SecondStandardParallel * Math.PI / 180;

            // Equal standard parallels make both logarithms zero, so n becomes NaN and so does
            // every output.
            double n = Math.Log(Math.Cos(phi1) / Math.Cos(phi2)) / Math.Log(Math.Tan(Math.PI / 4 + phi2 / 2) / Math.Tan(Math.PI / 4 + phi1 / 2));
            double F = Math.Cos(phi1) * Math.Pow(Math.Tan(Math.PI / 4 + phi1 / 2), n) / n;
            double rho = F * Math.Pow(1 / Math.Tan(Math.PI / 4 + phi / 2), n);
            double rho0 = F * Math.Pow(1 / Math.Tan(Math.PI / 4 + phi0 / 2), n);
            double thetam = n * (lambda - lambda0);
            double x = rho * Math.Sin(thetam);
            // As with Albers, the origin maps to (0, 0), since rho equals rho0 and thetam is 0
            // there.
            double y = rho0 - rho * Math.Cos(thetam);
            return new Point(x * 180 / Math.PI, y * 180 / Math.PI);
        }

        #endregion Methods 
    }
}
