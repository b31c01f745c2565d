/*
 * Wraps Newtonsoft.Json for generic serialization and for filling an existing object from the host
 * data's DataContext string. It also converts WPF points, sizes and rectangles into integer
 * records that serialize with lowercase property names. Serialize and ToJsonRect are also called
 * as extension methods.
 */
using System;
using System.Web;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Windows;

namespace Velrania.Rendering.Common
{
    public static class JsonHelper
    {
        static JsonHelper()
        {
        }

        public static string Serialize<T>(this T obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        public static T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Populates the caller's object in place and returns that same instance. A null or empty
        /// DataContext returns null and leaves o untouched.
        /// </summary>
        public static object DeserializeToObject(InterDomainData idd, object o)
        {
            // We're trying to deserialize json to a class
            var dataContextValue = idd.DataContext;

            if (string.IsNullOrEmpty(dataContextValue))
                return null;

            JsonConvert.PopulateObject(dataContextValue, o);

            return o;
        }

        /// <summary>
        /// Serializes a DateTime object to a JSON string
        /// </summary>
        /// <param name="dt">The DateTime object that is to be serialized</param>
        /// <returns>A JSON string.</returns>
        public static string ToJsonString(DateTime dt)
        {
            return JsonConvert.SerializeObject(dt);
        }

        #region Custom Data Contracts

        /// <summary>
        /// Math.Round uses banker's rounding by default, so halves go to the even integer before
        /// the cast to int: 2.5 becomes 2 and 3.5 becomes 4.
        /// </summary>
        public static JsonPoint ToJsonPoint(Point point)
        {
            return new JsonPoint
            {
                X = (int)Math.Round(point.X),
                Y = (int)Math.Round(point.Y)
            };
        }

        public static JsonSize ToJsonSize(Size size)
        {
            return new JsonSize
            {
                Width = (int)Math.Round(size.Width),
                Height = (int)Math.Round(size.Height)
            };
        }

        /// <summary>
        /// Each field is rounded on its own, so X plus Width can differ by one from the rounded
        /// right edge. X 0.5 and Width 0.5 give 0 and 0, while the original right edge of 1.0
        /// rounds to 1.
        /// </summary>
        public static JsonRect ToJsonRect(this Rect rect)
        {
            return new JsonRect
            {
                X = (int)Math.Round(rect.X),
                Y = (int)Math.Round(rect.Y),
                Width = (int)Math.Round(rect.Width),
                Height = (int)Math.Round(rect.Height),
            };
        }
       

        #endregion
    }

    /// <summary>
    /// Serializes as an object with "x" and "y"; JsonSize and JsonRect follow the same lowercase
    /// naming.
    /// </summary>
    [JsonObject]
    public class JsonPoint
    {
        [JsonProperty("x")]
        public int X
        {
            get;
            set;
        }

        [JsonProperty("y")]
        public int Y
        {
            get;
            set;
        }
    }

    [JsonObject]
    public class JsonSize
    {
        [JsonProperty("width")]
        public int Width
        {
            get;
            set;
        }

        [JsonProperty("height")]
        public int Height
        {
            get;
            set;
        }
    }

    [JsonObject]
    public class JsonRect
    {
        [JsonProperty("x")]
        public int X
        {
            get;
            set;
        }

        [JsonProperty("y")]
        public int Y
        {
            get;
            set;
        }

        [JsonProperty("width")]
        public int Width
        {
            get;
            set;
        }

        [JsonProperty("height")]
        public int Height
        {
            get;
            set;
        }
    }
}
