/*
 * Reads a rendering request from a memory-mapped view and writes the interdomain data back into
 * it. The request is a series of length-prefixed blocks, each a 4-byte unsigned length followed by
 * that many bytes, read in a fixed order. A single flag byte sits between the third and fourth
 * blocks. The response is one such block at offset 0 holding the serialized Idd, so whatever
 * writes the request must use this exact layout.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO.MemoryMappedFiles;
using Velrania.Rendering.Common;

namespace Velrania.Rendering.Viewer
{
    class RenderResponse
    {
        /// <summary>
        /// Size in bytes of each length prefix read with ReadUInt32 or written as a uint.
        /// </summary>
        private const int UIntLength = 4;

        /// <summary>
        /// Not filled by ReadRequestFromAccessor.
        /// </summary>
        public string Guid { get; set; }
        public string Definition { get; set; }
        public string Data { get; set; }
        public string DataSources { get; set; }
        public bool IsDataPersonalized { get; set; }
        public InterDomainData Idd { get; set; }
        public IDictionary<string, IDictionary<string, byte[]>> Assets { get; set; }

        public void ReadRequestFromAccessor(MemoryMappedViewAccessor accessor)
        {
            // offset moves past every prefix and payload, so each read starts where the previous
            // block ended; for example, a 10-byte Definition puts the Data length prefix at offset
            // 14.
            int offset = 0;
            UTF8Encoding encoding = new UTF8Encoding();
          
            // Get the length of the file.
            var length = accessor.ReadUInt32(offset);
            offset += UIntLength;
            byte[] bytes = new byte[length];
            accessor.ReadArray<byte>(offset, bytes, 0, bytes.Length);
            Definition = encoding.GetString(bytes);
            offset += bytes.Length;

            length = accessor.ReadUInt32(offset);
            offset += UIntLength;
            bytes = new byte[length];
            accessor.ReadArray<byte>(offset, bytes, 0, bytes.Length);
            Data = encoding.GetString(bytes);
            offset += bytes.Length;

            length = accessor.ReadUInt32(offset);
            offset += UIntLength;
            bytes = new byte[length];
            accessor.ReadArray<byte>(offset, bytes, 0, bytes.Length);
            DataSources = encoding.GetString(bytes);
            offset += bytes.Length;

            byte isPersonalizedBit = 0;
            accessor.Read(offset, out isPersonalizedBit);
            // Any nonzero byte counts as true.
            IsDataPersonalized = Convert.ToBoolean(isPersonalizedBit);
            offset++;

            length = accessor.ReadUInt32(offset);
            offset += UIntLength;
            bytes = new byte[length];
            accessor.ReadArray<byte>(offset, bytes, 0, bytes.Length);
            // The last two blocks hold binary-serialized objects rather than UTF-8 text.
            Idd = BinarySerializer.Deserialize<InterDomainData>(bytes);

            offset += bytes.Length;

            length = accessor.ReadUInt32(offset);
            offset += UIntLength;
            bytes = new byte[length];
            accessor.ReadArray<byte>(offset, bytes, 0, bytes.Length);
            Assets = BinarySerializer.Deserialize<IDictionary<string, IDictionary<string, byte[]>>>(bytes);
            offset += bytes.Length;
        }

        /// <summary>
        /// Only Idd is written back, starting at offset 0, so it overwrites the start of whatever
        /// the view held.
        /// </summary>
        public void WriteResponseToAccessor(MemoryMappedViewAccessor accessor)
        {
            try
            {
                var serialized = BinarySerializer.Serialize(Idd);
                accessor.Write(0, (uint)serialized.Length);
                accessor.WriteArray<byte>(UIntLength, serialized, 0, serialized.Length);
            }
            catch (Exception ex)
            {
                // Set data length to an index the renderer knows is an error condition.
                accessor.Write(0, (uint)0);
                throw (ex);
            }
        }
    }
}
