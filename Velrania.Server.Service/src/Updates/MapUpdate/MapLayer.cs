/*
 * Parses a shape file and its attribute table into MapItem objects and renders them as a GeoJSON
 * string. Load reads the .shp stream first, appending one item per point, line or polygon record.
 * It then reads the .dbf stream and writes each record's fields into the item of the shape record
 * at the same position, counting from the record total captured before loading. Coordinates can
 * be converted from UTM to longitude and latitude as they are read. At output time each point
 * passes through the MapTranslations in order and then through the MapProjection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Collections.ObjectModel;

namespace Velrania.Server.Service.Updates.MapUpdate
{
    /// <summary>
    /// A layer of the map.  One layer usually represent a single state.
    /// </summary>
    public class MapLayer
    {
        #region Fields (8)

        /// <summary>
        /// The equirectangular class inherits the base Convert, which returns points unchanged.
        /// Output therefore stays in source coordinates until another projection is assigned.
        /// </summary>
        private MapProjection _projection = new EquirectangularMapProjection();
        /// <summary>
        /// Any value of zero or more sends every header corner and shape point through
        /// ConvertUtmToLongLat with this zone, while -1 leaves coordinates as stored. It must be
        /// set before Load to have any effect.
        /// </summary>
        private int _shapeFileUtmZone = -1;

        /// <summary>
        /// One column of the attribute table: its name, its width in bytes within each record, and
        /// a one-letter type code. Only the C and N codes are turned into values.
        /// </summary>
        private struct DbfField
        {
            public string Name;
            public int Length;
            public char Type;
        };

        /// <summary>
        /// These flags coordinate the two download handlers, so that whichever stream completes
        /// second is the one that applies the attribute data.
        /// </summary>
        private bool _shpLoaded = false, _dbfLoaded = false;
        /// <summary>
        /// Holds an attribute stream that arrived before the shape stream, until the shape handler
        /// applies it and clears the field.
        /// </summary>
        private Stream _dbfStream = null;

        private List<MapItem> _items;
        /// <summary>
        /// The item of each shape record read, in record order, with null for a record that gave
        /// no item, so that attribute rows pair with their own record.
        /// </summary>
        private List<MapItem> _records = new List<MapItem>();
        /// <summary>
        /// Each translation runs on the output of the previous one, so an earlier translation can
        /// move a point into or out of a later one's source box.
        /// </summary>
        private ObservableCollection<MapTranslation> _mapTranslations;

        #endregion Fields 

        #region Properties (9)

        /// <summary>
        /// Gets/sets the default coordinate bounds of the layer.  This can be changed by modifying the VisibleCoordinateBounds property of the MapControl owning the MapLayer.
        /// </summary>
        public Rect CoordinateBoundingBox { get; set; }

        /// <summary>
        /// Gets/sets the key in the MetaData collection of a MapItem to match with the DataObjectPropertyName property of a MapDataBinding to tell the MapControl which DataObject to associate with the map item.
        /// </summary>
        public string DataBindingMetaDataKey { get; set; }

        /// <summary>
        /// Gets/sets the PropertyName of the Items DataSource to tell the MapControl which DataObject to return in a query.
        /// </summary>
        public string DataBindingItemPropertyName { get; set; }

        /// <summary>
        /// Gets/sets the Y path relative to the context of the data object bound to this layer.
        /// </summary>
        public string ItemPointYPath { get; set; }

        /// <summary>
        /// Gets a list containing the shapes that make up this MapLayer.
        /// </summary>
        public List<MapItem> Items
        {
            get
            {
                if (_items == null)
                    _items = new List<MapItem>();
                return _items;
            }
        }

        /// <summary>
        /// Gets/sets the field name to be used as a label in the MapItems for this MapLayer.
        /// </summary>
        public string LabelField { get; set; }

        /// <summary>
        /// Gets/sets the MapProjection value that this shape file uses.  The Miller projection is recommended for whole earth maps.
        /// The Albers projection is recommended for maps of the US and some nearby territories.
        /// </summary>
        public MapProjection MapProjection
        {
            get { return _projection; }
            set { _projection = value; }
        }

        /// <summary>
        /// Gets a list that can have multiple MapTranslation instances that are evaluated in order before the corrdinate is put through the map projection.
        /// </summary>
        public ObservableCollection<MapTranslation> MapTranslations
        {
            get
            {
                if (_mapTranslations == null)
                    _mapTranslations = new ObservableCollection<MapTranslation>();
                return _mapTranslations;
            }
        }

        /// <summary>
        /// Gets/sets the UTM zone that was used for defining this shapefile, or -1 if the shapefile was not projected in UTM.
        /// </summary>
        public int ShapeFileUtmZone
        {
            get { return _shapeFileUtmZone; }
            set { _shapeFileUtmZone = value; }
        }

        #endregion Properties 

        #region Constructors (1)

        /// <summary>
        /// Initializes a new instance of the MapLayer class.
        /// </summary>
        public MapLayer()
        {

        }

        #endregion Constructors 

        #region Methods (24)

        /// <summary>
        /// Manually adds a new MapItem to the layer.
        /// </summary>
        /// <param name="item">The Point, Line, or Area.</param>
        /// <param name="pointCollections">A list of list of points.</param>
        public void AddItem(MapItem item, List<List<Point>> pointCollections)
        {
            // Only Line and Area items take ring lists, and any other type throws before anything
            // is added. The list reference itself is stored on the item.
            if (item.ItemType == MapItemType.Line || item.ItemType == MapItemType.Area)
            {
                item.Points = pointCollections;
                Items.Add(item);
            }
            else
                throw new Exception("An item of type " + item.ItemType.ToString() + " can't be defined by a list of PointCollections.");
        }

        /// <summary>
        /// Manually adds a new MapItem to the layer.
        /// </summary>
        /// <param name="item">The Point, Line, or Area.</param>
        /// <param name="p">The (single?) point.</param>
        public void AddItem(MapItem item, Point p)
        {
            // Counterpart of the ring overload. Only Point items take a single point, and anything
            // else throws before the item is added.
            if (item.ItemType == MapItemType.Point)
            {
                item.Point = p;
                Items.Add(item);
            }
            else
                throw new Exception("An item of type " + item.ItemType.ToString() + " can't be defined by a point.");
        }

        /// <summary>
        /// Loads the shapefile from the given streams.
        /// </summary>
        /// <param name="shpStream">The .shp shapefile</param>
        /// <param name="dbfStream">The associated .dbf meta data file.</param>
        public void Load(Stream shpStream, Stream dbfStream)
        {
            // Captured before LoadShp so that attribute record 0 lands on the first new shape
            // record. With 10 records already read and 5 more read, the rows map to records 10
            // through 14.
            int indexOffset = _records.Count;
            LoadShp(shpStream);            
            LoadDbf(dbfStream, indexOffset);
        }

        private void ShpDownloader_OpenReadCompleted(object sender, System.Net.OpenReadCompletedEventArgs e)
        {
            int indexOffset = _records.Count;
            LoadShp(e.Result);
            e.Result.Dispose();
            // An attribute stream that finished downloading first was parked in _dbfStream. It is
            // applied now against the items this load added, and the field is then released.
            if (!_dbfLoaded && _dbfStream != null)
            {
                OnDbfReady(_dbfStream, indexOffset);
                _dbfStream = null;
            }
            _shpLoaded = true;
        }

        private void ShpDownloader_DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            
        }

        private void DbfDownloader_OpenReadCompleted(object sender, System.Net.OpenReadCompletedEventArgs e)
        {
            // A failed attribute download is ignored, leaving the items without metadata.
            if (e.Error != null)
            {
                return;
            }
            // The record offset travels in UserState. If the shapes are not loaded yet, the stream
            // is parked instead, and the shape handler later uses its own captured offset rather
            // than UserState.
            if (_shpLoaded)
                OnDbfReady(e.Result, Convert.ToInt32(e.UserState));
            else
                _dbfStream = e.Result;
        }

        private void DbfDownloader_DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            
        }

        private void OnDbfReady(Stream dbfStream, int itemOffset)
        {
            // Applies the attribute rows from the offset onward, then sets _dbfLoaded, which stops
            // the shape handler from applying a parked stream a second time.
            LoadDbf(dbfStream, itemOffset);
            dbfStream.Dispose();
            for (int i = itemOffset; i < Items.Count; i++)
            {
                MapItem item = Items[i];                
            }
            _dbfLoaded = true;
        }

        private void LoadDbf(Stream stream, int itemOffset)
        {
            // Reads the fixed 32-byte table header. Only two values from it are used: the record
            // count at offset 4 and the per-record byte length at offset 10.
            byte[] header = new byte[32];
            ReadRecord(stream, 32).CopyTo(header, 0);

            int noRecords = GetLittleEndianInt32(header, 4);
            int recordLength = BitConverter.ToUInt16(header, 10);

            var fields = new List<DbfField>();
            byte[] desc = new byte[32];

            // Field descriptors are 32 bytes each, and the list ends at a 0x0D byte or at the end
            // of the stream. Reading one byte first lets the loop stop at the terminator without
            // reading on into the first record.
            while (true)
            {
                if (stream.Read(desc, 0, 1) <= 0)
                    break;
                if (desc[0] == 0x0d)
                    break;
                ReadRecord(stream, 31).CopyTo(desc, 1);

                // The name is at most 10 bytes and ends at the first zero byte. Each byte becomes
                // one char.
                string name = "";
                for (int j = 0; j < 10; j++)
                    if (desc[j] != 0)
                        name += (char)desc[j];
                    else
                        break;

                // The type code is at byte 11 and the width at byte 16 of the descriptor. Because
                // the width is a single byte, a field is at most 255 bytes wide.
                char type = (char)desc[0xB];

                int fieldLength = desc[0x10];
                fields.Add(new DbfField()
                {
                    Name = name,
                    Length = fieldLength,
                    Type = type
                });
            }

            // Every record is read even when no item matches it, which keeps the stream position
            // aligned. Reading stops early only when a read returns nothing.
            for (int index = 0; index < noRecords; index++)
            {
                byte[] record = ReadRecord(stream, recordLength);
                if (record.Length == 0 && recordLength > 0)
                    break;

                // Records pair with shape records by position after the offset. A record beyond
                // the shape records, or on one that gave no item, is read but not applied.
                MapItem item = _records.Count > (itemOffset + index) ? _records[itemOffset + index] : null;
                if (item != null)
                {
                    // Field data starts at byte 1 of the record, and each field follows the
                    // previous one, so offsets add up from the declared widths. With widths 10 and
                    // 5, the second field occupies bytes 11 to 15.
                    int inc = 1;
                    foreach (DbfField field in fields)
                    {
                        object value = null;
                        string svalue = "";

                        // Stops at the field width, the end of the record or the first zero byte,
                        // whichever comes first. Padding spaces are then trimmed.
                        for (int i = inc; i < inc + field.Length && i < record.Length; ++i)
                            if (record[i] != '\0')
                                svalue += (char)record[i];
                            else
                                break;
                        svalue = svalue.Trim();

                        // C fields stay strings. N fields become a double when they contain a
                        // decimal point and an int otherwise, so "42" gives 42 and "4.5" gives
                        // 4.5. Blank N fields and every other type code store null, and a whole
                        // number outside the int range throws.
                        switch (field.Type)
                        {
                            case 'C': value = svalue; break;
                            case 'N': value = svalue.Length > 0 ? (svalue.Contains(".") ? Convert.ToDouble(svalue, System.Globalization.CultureInfo.InvariantCulture) : (object)Convert.ToInt32(svalue, System.Globalization.CultureInfo.InvariantCulture)) : null; break;
                        }

                        // A repeated field name overwrites the earlier value for that item.
                        item.MetaData[field.Name] = value;

                        inc += field.Length;
                    }
                }
            }
        }

        private void LoadShp(Stream stream)
        {
            // The 100-byte file header supplies the overall bounding box as four doubles at
            // offsets 36 through 60, read in the machine's byte order.
            byte[] header = new byte[100];
            stream.Read(header, 0, 100);

            double xmin = BitConverter.ToDouble(header, 36);
            double ymin = BitConverter.ToDouble(header, 44);
            double xmax = BitConverter.ToDouble(header, 52);
            double ymax = BitConverter.ToDouble(header, 60);

            Point first = new Point(xmin, ymin);
            Point second = new Point(xmax, ymax);
            // The header corners go through the same UTM conversion as the shape points, so the
            // box matches the converted data.
            if (ShapeFileUtmZone >= 0)
            {
                first = ConvertUtmToLongLat(first, ShapeFileUtmZone);
                second = ConvertUtmToLongLat(second, ShapeFileUtmZone);
            }

            Rect boundingBox = new Rect(first, second);
            // The box is set only when none exists yet, so a box assigned before loading, or kept
            // from an earlier file, is left as it is.
            if (boundingBox != this.CoordinateBoundingBox && this.CoordinateBoundingBox == null)
                this.CoordinateBoundingBox = boundingBox;

            while (true)
            {
                // Each record starts with an 8-byte header of two big-endian ints, the second
                // giving the content length in 16-bit words.
                byte[] recordHeader = new byte[8];
                int bytes = stream.Read(recordHeader, 0, 8);
                if (bytes <= 0)
                    break;
                int recordNumber = GetBigEndianInt32(recordHeader, 0);
                int contentWords = GetBigEndianInt32(recordHeader, 4);
                // A length under 2 words cannot hold the shape type, and the upper bound keeps the
                // doubling from overflowing. Either case ends parsing of the whole file, as does a
                // truncated record. For example, 10 words means 20 content bytes.
                if (contentWords < 2 || contentWords > int.MaxValue / 2)
                    break;
                int contentLength = contentWords * 2;
                byte[] record = ReadRecord(stream, contentLength);
                if (record.Length < contentLength)
                    break;

                // Shape type 1 becomes a Point item, 3 a Line and 5 an Area. Any other type is
                // read and skipped without adding an item.
                int shapeType = GetLittleEndianInt32(record, 0);

                MapItem mapItem = null;
                switch (shapeType)
                {
                    case 1:
                        // A point record needs 20 bytes: the 4-byte type plus two doubles.
                        if (record.Length < 20)
                            break;
                        mapItem = new MapItem(this, MapItemType.Point);
                        mapItem.Point = LoadPoint(record);
                        break;
                    case 3:
                        mapItem = new MapItem(this, MapItemType.Line);
                        mapItem.Points = LoadPoly(record);
                        break;
                    case 5:
                        mapItem = new MapItem(this, MapItemType.Area);
                        mapItem.Points = LoadPoly(record);
                        break;
                }

                // Every record holds its place in _records, which the attribute records are later
                // matched against; items are appended in record order.
                _records.Add(mapItem);
                if (mapItem != null)
                    Items.Add(mapItem);
            }
        }

        private static byte[] ReadRecord(Stream stream, int length)
        {
            // Loops because Stream.Read may return fewer bytes than requested. The result is
            // shorter than length only when the stream ends first.
            var buffer = new MemoryStream();
            byte[] chunk = new byte[4096];
            while (buffer.Length < length)
            {
                int read = stream.Read(chunk, 0, (int)Math.Min(chunk.Length, length - buffer.Length));
                if (read <= 0)
                    break;
                buffer.Write(chunk, 0, read);
            }
            return buffer.ToArray();
        }

        internal double GetArea(List<Point> points)
        {
            return GetArea(points, false);
        }

        internal double GetArea(List<Point> points, bool convertToPixels)
        {
            // Shoelace formula over the ring, with the last point joined back to the first, and
            // the absolute value makes the result independent of winding. For the unit square
            // (0,0),(1,0),(1,1),(0,1), the terms are 0, 1, 1 and 0, summing to 2, which is halved
            // to 1.
            if (points == null || points.Count == 0)
                return 0;

            double area = 0;
            int n = points.Count;
            for (int q = 0; q < n; q++)
            {
                var p = (q + 1) % n;
                area += points[q].X * points[p].Y;
                area -= points[q].Y * points[p].X;
            }
            area /= 2.0;
            return (area < 0 ? -area : area);
        }

        internal Point GetCenterOfMass(List<Point> points)
        {
            // Null gives a point at the origin, and a single point returns that same instance.
            if (points == null)
                return new Point();
            else if (points.Count == 1)
                return points[0];

            //https://en.wikipedia.org/wiki/Centroid
            double area = GetArea(points);
            double x = 0, y = 0;
            int j = points.Count - 1;
            // Pairs each vertex with the previous one, starting with the first and last, to
            // accumulate the centroid sums. These sums are then divided by six times the area.
            for (int i = 0; i < points.Count; j = i++)
            {
                Point p0 = points[i], p1 = points[j];

                double tmp = p0.X * p1.Y - p1.X * p0.Y;
                x += (p0.X + p1.X) * tmp;
                y += (p0.Y + p1.Y) * tmp;
            }

            Point ret = new Point(x / (area * 6.0), y / (area * 6.0));

            // The centroid is used only when it falls inside the middle 40 percent of the ring's
            // bounds: for bounds from 0 to 10 on both axes, that is 3 to 7. Otherwise the plain
            // average of the vertices is returned, including when a zero area turns the division
            // into NaN or infinity.
            var bb = this.GetBoundingRectangle(points);
            bb = new Rect(bb.Left + bb.Width * 0.3, bb.Top + bb.Height * 0.3,
                          bb.Width * 0.4, bb.Height * 0.4);

            if (bb.Contains(ret))
                return ret;
            else
            {
                ret = new Point();
                for (int i = 0; i < points.Count; i++)
                {
                    ret.X += points[i].X;
                    ret.Y += points[i].Y;
                }
                return new Point(ret.X / points.Count, ret.Y / points.Count);
            }
        }

        internal double GetDistance(Point p1, Point p2)
        {
            return Math.Sqrt(Math.Pow((p2.X - p1.X), 2) + Math.Pow((p2.Y - p1.Y), 2));
        }

        internal Rect GetBoundingRectangle(List<Point> points)
        {
            return GetBoundingRectangle(points, false);
        }

        internal Rect GetBoundingRectangle(List<Point> points, bool convertToPixels)
        {
            // Bounds are taken over all points and handed to the two-point Rect constructor, which
            // orders the corners. A null list skips the loop and leaves the starting extremes in
            // place.
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            if (points != null)
            {
                foreach (var p in points)
                {
                    minX = Math.Min(minX, p.X);
                    minY = Math.Min(minY, p.Y);
                    maxX = Math.Max(maxX, p.X);
                    maxY = Math.Max(maxY, p.Y);
                }
            }
            return new Rect(new Point(minX, minY), new Point(maxX, maxY));
        }

        internal List<Point> GetLargestPolygon(List<List<Point>> pointCollections)
        {
            // A single ring is returned without computing its area. An empty list throws at the
            // index lookup that follows.
            if (pointCollections.Count == 1)
                return pointCollections[0];
            double largestArea = 0;
            // The first ring is the default, so it wins when every area is zero. A later ring must
            // be strictly larger to replace an earlier one.
            var largestPolygon = pointCollections[0];
            foreach (var points in pointCollections)
            {
                double area = GetArea(points);
                if (area > largestArea)
                {
                    largestArea = area;
                    largestPolygon = points;
                }
            }
            return largestPolygon;
        }

        private static int GetLittleEndianInt32(byte[] buffer, int offset)
        {
            // Shape and attribute integers are read through these helpers so the result does not
            // depend on the machine's byte order. The other-order path reverses a copied 4-byte
            // slice.
            if (BitConverter.IsLittleEndian)
            {
                return BitConverter.ToInt32(buffer, offset);
            }
            else // big-endian
            {
                byte[] newBuffer = new byte[4];
                Array.Copy(buffer, offset, newBuffer, 0, 4);
                Array.Reverse(newBuffer, 0, 4);
                return BitConverter.ToInt32(newBuffer, 0);
            }
        }

        private static int GetBigEndianInt32(byte[] buffer, int offset)
        {
            // Mirror of the little-endian helper: on little-endian machines the four bytes are
            // reversed before conversion.
            if (!BitConverter.IsLittleEndian)
            {
                return BitConverter.ToInt32(buffer, offset);
            }
            else // little-endian
            {
                byte[] newBuffer = new byte[4];
                Array.Copy(buffer, offset, newBuffer, 0, 4);
                Array.Reverse(newBuffer, 0, 4);
                return BitConverter.ToInt32(newBuffer, 0);
            }
        }

        private Point LoadPoint(byte[] record)
        {
            // X and Y follow the 4-byte shape type as doubles in machine byte order.
            double x = BitConverter.ToDouble(record, 4);
            double y = BitConverter.ToDouble(record, 12);
            var p = new Point(x, y);
            if (ShapeFileUtmZone >= 0)
                p = ConvertUtmToLongLat(p, ShapeFileUtmZone);
            return p;
        }

        private List<List<Point>> LoadPoly(byte[] record)
        {
            var pointCollections = new List<List<Point>>();

            const int STRIDE = 16;

            // After the 4-byte shape type, bytes 4 to 35 are skipped. The part and point counts
            // sit at bytes 36 and 40, so the part start indexes begin at byte 44.
            int parts_start = 44;
            if (record.Length < parts_start)
            {
                return pointCollections;
            }

            int num_parts = GetLittleEndianInt32(record, 4 * 9);
            int num_points = GetLittleEndianInt32(record, 4 * 10);
            // The record must be exactly 44 bytes plus 4 per part and 16 per point, computed in
            // long so large counts cannot overflow; otherwise the shape yields no rings. For
            // example, 1 part and 5 points need 44 + 4 + 80 = 128 bytes.
            if (num_parts < 0 || num_points < 0 ||
                parts_start + 4L * num_parts + (long)num_points * STRIDE != record.Length)
            {
                return pointCollections;
            }
            int points_start = parts_start + 4 * num_parts;

            int[] indexes = new int[num_parts];
            for (int i = 0; i < num_parts; ++i)
                indexes[i] = GetLittleEndianInt32(record, parts_start + 4 * i);

            for (int part = 0; part < num_parts; ++part)
            {
                var pointCollection = new List<Point>();
                // Each part runs from its start index to the next part's start, capped at the
                // point count, and the last part runs to the end. Negative starts are clamped to
                // 0. With starts 0 and 3 and 5 points, the parts get points 0 to 2 and 3 to 4.
                int here = Math.Max(indexes[part], 0);
                while (part + 1 < num_parts ? here < Math.Min(indexes[part + 1], num_points) : here < num_points)
                {
                    int pt = points_start + here * STRIDE;
                    if (pt + STRIDE <= record.Length)
                    {
                        var p = new Point(BitConverter.ToDouble(record, pt),
                                   BitConverter.ToDouble(record, pt + STRIDE / 2));
                        if (ShapeFileUtmZone >= 0)
                            p = ConvertUtmToLongLat(p, ShapeFileUtmZone);
                        pointCollection.Add(p);
                    }

                    here++;
                }

                // Rings with fewer than two points are dropped, so a part whose start is not below
                // the next part's start contributes nothing.
                if (pointCollection.Count >= 2)
                    pointCollections.Add(pointCollection);
            }
            
            return pointCollections;
        }

        private Velrania.Server.Service.Updates.MapUpdate.Point ConvertUtmToLongLat(Velrania.Server.Service.Updates.MapUpdate.Point p, int zoneNumber)
        {
            var x = p.X;
            var y = p.Y;

            // Converts a UTM coordinate to longitude and latitude through a series expansion.
            // Longitude is returned as X and latitude as Y, both in degrees.
            double n = (1 - Math.Sqrt(0.99330562)) / (1 + Math.Sqrt(0.99330562));

            x -= 500000;
            double k0 = 0.9996;

            if (zoneNumber < 0)
                y -= 10000000;

            // Central meridian of the zone in degrees, which the computed offset is added to. Zone
            // 33 gives 32*6 - 180 + 3 = 15.
            double lambdac = (zoneNumber - 1) * 6 - 180 + 3;
            double r = y / k0;
            double a1 = r / 6367449.145945056;
            double a2 = a1 + (3 * n / 2 - 27 * n * n * n / 32) * Math.Sin(2 * a1) + (21 * n * n / 16 - 55 * n * n * n * n / 32) * Math.Sin(4 * a1) + 151 * n * n * n / 96 * Math.Sin(6 * a1);
            double s_ = 6378137.0 / Math.Sqrt(1 - 0.00669438 * Math.Sin(a2) * Math.Sin(a2));
            double tot = Math.Tan(a2) * Math.Tan(a2);
            double t = 0.006739496752268451 * Math.Cos(a2) * Math.Cos(a2);
            double r_ = 6335439.32722994 / (Math.Pow(1 - 0.00669438 * Math.Sin(a2) * Math.Sin(a2), 1.5));
            double d = x / (s_ * 0.9996);
            double fact1 = s_ * Math.Tan(a2) / r_;
            // Multiplying by 57.29577957855229 turns radians into degrees, for latitude here and
            // for the longitude offset below.
            double phi = (a2 - fact1 * (d * d / 2 - (5 + 3 * tot + 10 * t - 4 * t * t - 0.06065547077041606) * d * d * d * d / 24 + (61 + 90 * tot + 298 * t + 45 * tot * tot - 1.6983531815716497 - 3 * t * t) * d * d * d * d * d * d / 720)) * 57.29577957855229;
            double lambda = (d - (1 + 2 * tot + t) * d * d * d / 6 + (5 - 2 * t + 28 * tot - 3 * t * t + 0.05391597401814761 + 24 * tot * tot) * d * d * d * d * d / 120) / Math.Cos(a2);
            lambda = lambdac + lambda * 57.29577957855229;

            return new Velrania.Server.Service.Updates.MapUpdate.Point(lambda, phi);
        }

        /// <summary>
        /// Translates the data into screen coordinates given the map projection and MapTranslations collection used by this layer.
        /// </summary>
        /// <param name="p">A point in data coordinates.</param>
        /// <returns>Returns a point in the provided projection.</returns>
        public Point ConvertPointForMap(Point p)
        {
            // Works on a copy, so the stored item point itself is not handed to translations or
            // projections.
            var ret = new Point(p.X, p.Y);
            foreach (var mapt in this.MapTranslations)
                ret = mapt.Translate(ret);
            // Without a coordinate box, the translated point is returned unprojected. The
            // Convert(Rect) call fills the projection's cached box for this rectangle.
            if (this.CoordinateBoundingBox != null)
            {
                this.MapProjection.Convert(this.CoordinateBoundingBox);
                ret = this.MapProjection.Convert(ret);
            }

            return ret;
        }

        public string GetGeoJSON()
        {
            System.Text.StringBuilder stringBuffer = new System.Text.StringBuilder();

            // Numbers are formatted with the invariant culture, so the decimal separator is always
            // a period whatever the server's locale.
            stringBuffer.Append("{ \"type\": \"FeatureCollection\"");
            
            if (this.CoordinateBoundingBox != null)
            {
                // The bbox is the projected coordinate box, with min and max taken per axis so
                // that projections that flip an axis still list the lower values first.
                var r = this.MapProjection.Convert(this.CoordinateBoundingBox);
                stringBuffer.Append(", \"bbox\": " + 
                    String.Format(System.Globalization.CultureInfo.InvariantCulture, "[{0},{1},{2},{3}]", 
                     Math.Min(r.Left, r.Right), Math.Min(r.Top, r.Bottom), 
                     Math.Max(r.Left, r.Right), Math.Max(r.Top, r.Bottom)));
            }

            stringBuffer.Append(", \"features\": [");
            bool featureComma = false;
            foreach (var item in this.Items)
            {
                if (featureComma)
                    stringBuffer.Append(", ");
                stringBuffer.Append("{ \"type\": \"Feature\", \"geometry\": {");
                // Only Area items receive a geometry. Point and Line items are written with an
                // empty geometry object but still carry their properties.
                if (item.ItemType == MapItemType.Area)
                {
                    stringBuffer.Append("\"type\": \"MultiPolygon\", \"coordinates\": [");
                    bool polyComma = false;
                    // Each ring is emitted as its own one-ring polygon inside the MultiPolygon, so
                    // inner rings are not nested under an outer ring.
                    foreach (var plist in item.Points)
                    {
                        if (polyComma)
                            stringBuffer.Append(", ");
                        stringBuffer.Append("[[");

                        bool pointComma = false;
                        foreach (var p in plist)
                        {
                            // Every point goes through the translations and the projection one at
                            // a time.
                            var proj = this.ConvertPointForMap(p);
                            if (pointComma)
                                stringBuffer.Append(",");
                            stringBuffer.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "[{0},{1}]", proj.X, proj.Y);
                            pointComma = true;
                        }
                        stringBuffer.Append("]]");
                        polyComma = true;
                    }
                    stringBuffer.Append("]");
                }
                stringBuffer.Append("}, \"properties\": {");
                bool metaComma = false;
                foreach (var metaKey in item.MetaData)
                {
                    if (metaComma)
                        stringBuffer.Append(", ");
                    // Every property value is written as a JSON string, so numbers from N fields
                    // appear quoted and a null value becomes an empty string.
                    stringBuffer.Append(Newtonsoft.Json.JsonConvert.ToString(metaKey.Key) + ": " + Newtonsoft.Json.JsonConvert.ToString(Convert.ToString(metaKey.Value, System.Globalization.CultureInfo.InvariantCulture)));
                    metaComma = true;
                }
                stringBuffer.Append("} }");
                featureComma = true;
            }

            stringBuffer.Append("] }");

            return stringBuffer.ToString();
        }

        #endregion Methods 
    }
}
