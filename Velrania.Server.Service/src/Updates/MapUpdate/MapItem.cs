/*
 * Defines the geometry types used by the shape-file converter. A MapItem holds either one Point or
 * a list of point rings, plus attribute values keyed by field name. Rect and Point are plain
 * mutable types holding doubles. MapLayer creates items while parsing shape data, fills Point or
 * Points directly through the internal fields, and later writes MetaData from the attribute table.
 * Rect treats Y as growing downward, so Top is Y and Bottom is Y + Height.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velrania.Server.Service.Updates.MapUpdate
{
    /// <summary>
    /// Represents a shape in the file.
    /// </summary>
    public class MapItem
    {
        #region Fields (5) 

        /// <summary>
        /// Rings of a Line or Area item, each of at least two points when parsed from a file. Null
        /// for Point items.
        /// </summary>
        internal List<List<Point>> Points;
        /// <summary>
        /// Location of a Point item. Null for Line and Area items, which use Points instead.
        /// </summary>
        internal Point Point;

        private MapItemType _itemType;
        /// <summary>
        /// Created on first read of MetaData, so an item with no matching attribute record still
        /// returns an empty dictionary rather than null.
        /// </summary>
        private Dictionary<string, object> _metaData;
        private MapLayer _layer;

        #endregion Fields 

        #region Properties (3) 

        /// <summary>
        /// Gets the item type for this map item.
        /// </summary>
        public MapItemType ItemType
        {
            get { return _itemType; }
        }

        /// <summary>
        /// Gets the meta data attached to this map item.  Contains information pulled from the DBF file, like the state name.
        /// </summary>
        public Dictionary<string, object> MetaData
        {
            get
            {
                if (_metaData == null)
                    _metaData = new Dictionary<string, object>();
                return _metaData;
            }
        }

        /// <summary>
        /// Gets the MapLayer object this item belongs to.
        /// </summary>
        public MapLayer OwningLayer
        {
            get { return _layer; }
        }

        #endregion Properties 

        #region Constructors (1) 

        /// <summary>
        /// Initializes a new instance of the MapItem class.
        /// </summary>
        /// <param name="owningLayer">The MapLayer object this item belongs to.</param>
        /// <param name="itemType">The MapItemType of this item.</param>
        public MapItem(MapLayer owningLayer, MapItemType itemType)
        {
            // The owning layer is needed later to compute areas and bounds for this item's rings.
            _layer = owningLayer;
            _itemType = itemType;
        }

        #endregion Constructors 

        #region Methods (1) 

        /// <summary>
        /// Gets the Rect that contains the largest polygon that this map item defines.  This works only for Lines and Areas.
        /// </summary>
        /// <returns>Returns the Rect in mercator coordinates.</returns>
        public Rect GetLargestPolygonBoundingRectangle()
        {
            //re-evaluate my point(s) for my owning layer
            if (Points != null)
                return OwningLayer.GetBoundingRectangle(OwningLayer.GetLargestPolygon(Points), true);
            else if (Point != null)
            {
                Point p1 = Point;
                return new Rect(p1.X, p1.Y, 0, 0);
            }
            else
                return null;
        }

        #endregion Methods 
    }

    /// <summary>
    /// A Rectangle definition.
    /// </summary>
    public class Rect
    {
        #region Properties (8) 

        /// <summary>
        /// Gets a double defining the bottom of the rectangle.
        /// </summary>
        public double Bottom
        {
            // Y grows downward here, so Bottom is the larger coordinate whenever Height is
            // positive.
            get { return this.Y + this.Height; }
        }

        /// <summary>
        /// Gets a double defining the top of the rectangle.
        /// </summary>
        public double Top
        {
            get { return this.Y; }
        }

        /// <summary>
        /// Gets a double defining the left of the rectangle.
        /// </summary>
        public double Left
        {
            get { return X; }
        }

        /// <summary>
        /// Gets a double defining the right of the rectangle.
        /// </summary>
        public double Right
        {
            get { return X + Width; }
        }

        /// <summary>
        /// Gets/sets a double that represents the height of this Rect.
        /// </summary>
        public double Height { get; set; }

        /// <summary>
        /// Gets/sets a double that represents the width of this Rect.
        /// </summary>
        public double Width { get; set; }

        /// <summary>
        /// Gets/sets a double representing the X of the upper left position of this Rect.
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// Gets/sets a double representing the Y of the upper left position of this Rect.
        /// </summary>
        public double Y { get; set; }

        #endregion Properties 

        #region Constructors (3) 

        /// <summary>
        /// Initializes a new instance of the Rect class.
        /// </summary>
        public Rect()
        {

        }

        /// <summary>
        /// Initializes a new instance of the Rect class.
        /// </summary>
        /// <param name="p1">A Point instance defining the upper left of the new Rect.</param>
        /// <param name="p2">A Point instance defining the lower right of the new Rect.</param>
        public Rect(Point p1, Point p2)
        {
            // Orders the corners so Width and Height are never negative. For example, (5,8) and
            // (2,3) give X=2, Y=3, Width=3, Height=5.
            X = Math.Min(p1.X, p2.X);
            Y = Math.Min(p1.Y, p2.Y);
            Width = Math.Abs(p2.X - p1.X);
            Height = Math.Abs(p2.Y - p1.Y);
        }

        /// <summary>
        /// Initializes a new instance of the Rect class.
        /// </summary>
        /// <param name="x">The X position of the Rect.</param>
        /// <param name="y">The Y position of the Rect.</param>
        /// <param name="w">The width of the Rect.</param>
        /// <param name="h">The height of the Rect.</param>
        public Rect(double x, double y, double w, double h)
        {
            // Stores the values as given. Unlike the two-point constructor, a negative width or
            // height is not corrected.
            X = x;
            Y = y;
            Width = w;
            Height = h;
        }

        #endregion Constructors 

        #region Methods (2) 

        /// <summary>
        /// Check if a point is contained in the Rect.
        /// </summary>
        /// <param name="p">A Point instance on the canvas.</param>
        public bool Contains(Point p)
        {
            // Edges count as inside, so a zero-size Rect contains exactly its own corner point.
            // Any NaN coordinate makes every comparison false, so Contains returns false.
            return p.X >= this.Left && p.X <= this.Right &&
                   p.Y >= this.Top && p.Y <= this.Bottom;
        }

        /// <summary>
        /// Gets the resultant Rectangle that contains both this instance and the passed-in point.
        /// </summary>
        /// <param name="p">A Point instance to grow the current Rect by.</param>
        /// <returns>Returns this Rect after it was grown.</returns>
        public Rect Union(Point p)
        {
            //make an adjustment to the left/right
            if (p.X < X)
            {
                Width += X - p.X;
                X = p.X;
            }
            else if (p.X > this.Right)
                Width = p.X - X;

            //make an adjustment to the top/bottom
            if (p.Y < Y)
            {
                Height += Y - p.Y;
                Y = p.Y;
            }
            else if (p.Y > this.Bottom)
                Height = p.Y - Y;

            // Union changes this instance in place and returns it, so every holder of the same
            // Rect sees the growth. A point to the right grows Width to p.X - X: Rect (0,0,2,2)
            // with point (5,1) ends with Width 5. MapProjection's box building relies on this
            // in-place change.
            return this;
        }

        #endregion Methods 
    }

    /// <summary>
    /// A point definition.
    /// </summary>
    public class Point
    {
        #region Properties (2) 

        /// <summary>
        /// Gets/sets a double representing the X of the Point.
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// Gets/sets a double representing the Y of the Point.
        /// </summary>
        public double Y { get; set; }

        #endregion Properties 

        #region Constructors (2) 

        /// <summary>
        /// Initializes a new instance of the Point class.
        /// </summary>
        public Point()
        {

        }

        /// <summary>
        /// Initializes a new instance of the Point class.
        /// </summary>
        /// <param name="x">The X of the new Point object.</param>
        /// <param name="y">The Y of the new Point object.</param>
        public Point(double x, double y)
        {
            // Point is a mutable reference type, so two variables can share one instance.
            // MapTranslation, for example, hands back the caller's own point when it does not move
            // it.
            X = x;
            Y = y;
        }

        #endregion Constructors 
    }
}
