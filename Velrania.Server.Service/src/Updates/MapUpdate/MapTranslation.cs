/*
 * Remaps points from one rectangle into the matching spot of another, so a region of source data
 * can be shifted and scaled before projection. MapLayer runs a chain of these in order on every
 * point it outputs.
 */
using System;

namespace Velrania.Server.Service.Updates.MapUpdate
{
    /// <summary>
    /// Moves points that lie inside one rectangle into the matching position of another rectangle.
    /// </summary>
    public class MapTranslation
    {
        #region Properties (2) 

        /// <summary>
        /// Gets/sets the rectangle whose points are translated.
        /// </summary>
        public Rect FromBoundingBox { get; set; }

        /// <summary>
        /// Gets/sets the rectangle the points are translated into.
        /// </summary>
        public Rect ToBoundingBox { get; set; }

        #endregion Properties 

        #region Constructors (1) 

        /// <summary>
        /// Initializes a new instance of the MapTranslation class.
        /// </summary>
        public MapTranslation()
        {

        }

        #endregion Constructors 

        #region Methods (1) 

        /// <summary>
        /// Translates a point if it lies inside FromBoundingBox.
        /// </summary>
        /// <param name="p">The point to translate.</param>
        /// <returns>The translated point, or the given point if it lies outside FromBoundingBox.</returns>
        public Point Translate(Point p)
        {
            var from = this.FromBoundingBox;
            var to = this.ToBoundingBox;
            // Edges count as inside. A point outside is returned as the same instance, not a copy.
            if (!from.Contains(p))
                return p;

            // Keeps the point's relative position. With From (0,0,10,10) and To (100,200,20,40),
            // point (5,5) maps to x = 100 + 5/10*20 = 110 and y = 200 + 5/10*40 = 220. A From box
            // of zero width or height gives 0/0 and NaN here.
            double x = to.X + (p.X - from.X) / from.Width * to.Width;
            double y = to.Y + (p.Y - from.Y) / from.Height * to.Height;
            return new Point(x, y);
        }

        #endregion Methods 
    }
}
