using System.IO;

using System.Runtime.Serialization.Formatters.Binary;

namespace Velrania.Rendering.Common
{
    /// <summary>
    /// Serializes/Deserializes managed objects using the <see cref="System.Runtime.Serialization.Formatters.Binary.BinaryFormatter"/>.
    /// </summary>
    public static class BinarySerializer
    {
        /// <summary>
        /// Serializes the given object to a byte array.
        /// </summary>
        /// <param name="o">The object to serialize.</param>
        /// <returns>The serialized object as a byte array.</returns>
        public static byte[] Serialize(object o)
        {
            using (var stream = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(stream, o);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Deserializes the specified bytes to an object.
        /// </summary>
        /// <typeparam name="T">The type of the object</typeparam>
        /// <param name="bytes">The serialized bytes.</param>
        /// <returns>The deserialized object.</returns>
        public static T Deserialize<T>(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes, 0, bytes.Length))
            {
                var formatter = new BinaryFormatter();
                return (T)formatter.Deserialize(stream);
            }
        }
    }
}
