using System;
using System.IO.MemoryMappedFiles;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using System.Collections.Generic;

using NLog;

using Lidgren.Network;

using Velrania.Rendering.Common;
using Velrania.Rendering.Service.ResponseHandlers;

namespace Velrania.Rendering.Service
{
    /// <summary>
    /// Request for renderer proxy pool.
    /// </summary>
    [Serializable]
    public class RenderRequest
    {
        /// <summary>
        /// Gets or sets the definition.
        /// </summary>
        /// <value>
        /// The definition.
        /// </value>
        public XElement Definition { get; set; }

        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        /// <value>
        /// The data.
        /// </value>
        public XElement Data { get; set; }

        /// <summary>
        /// Gets or sets the data sources.
        /// </summary>
        /// <value>
        /// The data sources.
        /// </value>
        public XElement DataSources { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is data personalized.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is data personalized; otherwise, <c>false</c>.
        /// </value>
        public bool IsDataPersonalized { get; set; }

        /// <summary>
        /// Gets or sets the assets.
        /// </summary>
        /// <value>
        /// The assets.
        /// </value>
        public IDictionary<string, IDictionary<string, byte[]>> Assets { get; set; }
        
        /// <summary>
        /// Gets or sets the inter domain data.
        /// </summary>
        /// <value>
        /// The inter domain data.
        /// </value>
        public InterDomainData Idd { get; set; }

        /// <summary>
        /// Gets or sets the key.
        /// </summary>
        /// <value>
        /// The key.
        /// </value>
        public string Key { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier.
        /// </summary>
        /// <value>
        /// The unique identifier.
        /// </value>
        public string Guid { get; set; }

        /// <summary>
        /// Gets or sets the incoming message.
        /// </summary>
        /// <value>
        /// The incoming message.
        /// </value>
        public NetIncomingMessage IncomingMessage { get; set; }

        /// <summary>
        /// Gets or sets the socket event arguments.
        /// </summary>
        /// <value>
        /// The socket event arguments.
        /// </value>
        public SocketAsyncEventArgs SocketEventArgs { get; set; }

        /// <summary>
        /// Gets or sets the response handler.
        /// </summary>
        /// <value>
        /// The response handler.
        /// </value>
        public IResponseHandler ResponseHandler { get; set; }

        /// <summary>
        /// Gets or sets the core object.
        /// </summary>
        /// <value>
        /// The core object.
        /// </value>
        public object CoreObject { get; set; }


        #region internal
        
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="RenderRequest"/> is handled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if handled; otherwise, <c>false</c>.
        /// </value>
        public bool Handled { get; set; }
        
        /// <summary>
        /// Gets or sets the created.
        /// </summary>
        /// <value>
        /// The created.
        /// </value>
        public DateTime Created { get; set; }

        private int UIntLength = 4;

        #endregion internal


        public RenderRequest()
        {
            Handled = false;
            Created = DateTime.Now;
        }
        public RenderRequest(DateTime created)
        {
            Handled = false;
            Created = created;
        }

        /// <summary>
        /// Writes the request to accessor.
        /// </summary>
        /// <param name="accessor">The accessor.</param>
        /// <returns></returns>
        public bool WriteRequestToAccessor(MemoryMappedViewAccessor accessor)
        {
            bool result = false;

            if (Definition == null || Data == null)
            {
                if (Definition == null && Data == null)
                {
                    Idd.Error = new Error("Request Definition and Data are null.");
                }
                else if (Definition == null)
                {
                    Idd.Error = new Error("Request Definition is null.");
                }
                else
                {
                    Idd.Error = new Error("Request Data is null.");
                }

                return result;
            }

            Encoding encoding = new UTF8Encoding();
            byte[] defBytes = encoding.GetBytes(Definition.ToString());
            byte[] dataBytes = encoding.GetBytes(Data.ToString());
            
            byte[] dataSourcesBytes = encoding.GetBytes(DataSources.ToString());
            byte[] iddBytes = BinarySerializer.Serialize(Idd);
            byte[] assetsBytes = BinarySerializer.Serialize(Assets ?? new Dictionary<string, IDictionary<string, byte[]>>());

            int length = defBytes.Length + dataBytes.Length + dataSourcesBytes.Length + 1 + iddBytes.Length + assetsBytes.Length + UIntLength * 5;
            if (length > Properties.Settings.Default.RequestMemoryFileSize * 1024)
            {
                Idd.Error = new Error(string.Format("Request size ({0}) exceeds RequestMemoryFileSize ({1}).", length, Properties.Settings.Default.RequestMemoryFileSize * 1024));
                return result;
            }

            int index = 0;
            accessor.Write(index, (uint)defBytes.Length);
            index += UIntLength;
            accessor.WriteArray(index, defBytes, 0, defBytes.Length);
            index += defBytes.Length;
            accessor.Write(index, (uint)dataBytes.Length);
            index += UIntLength;
            accessor.WriteArray(index, dataBytes, 0, dataBytes.Length);
            index += dataBytes.Length;

            accessor.Write(index, (uint)dataSourcesBytes.Length);
            index += UIntLength;
            accessor.WriteArray(index, dataSourcesBytes, 0, dataSourcesBytes.Length);
            index += dataSourcesBytes.Length;

            accessor.Write(index, Convert.ToByte(IsDataPersonalized));
            index += 1;

            accessor.Write(index, (uint)iddBytes.Length);
            index += UIntLength;
            accessor.WriteArray(index, iddBytes, 0, iddBytes.Length);
            index += iddBytes.Length;

            accessor.Write(index, (uint)assetsBytes.Length);
            index += UIntLength;
            accessor.WriteArray(index, assetsBytes, 0, assetsBytes.Length);
            index += assetsBytes.Length;

            accessor.Flush();

            result = true;
            return result;
        }

        /// <summary>
        /// Reads the response from accessor.
        /// </summary>
        /// <param name="accessor">The accessor.</param>
        public void ReadResponseFromAccessor(MemoryMappedViewAccessor accessor)
        {
            uint length = accessor.ReadUInt32(0);

            if (length != 0)
            {
                byte[] bytes = new byte[length];
                accessor.ReadArray(UIntLength, bytes, 0, bytes.Length);
                InterDomainData idd = BinarySerializer.Deserialize<InterDomainData>(bytes);

                // safety check, just return nothing if they don't match
                if (idd.XamlFile != Idd.XamlFile)
                {
                    Idd.Error = new Error(string.Format("Response does not match request: expected {0}, received {1}.", Idd.XamlFile, idd.XamlFile));
                }
                else
                {
                    Idd = idd;
                }
            }
            else
            {
                Idd.Error = new Error("Response was zero-length.");
            }
        }

        /// <summary>
        /// Clears the response from accessor.
        /// </summary>
        /// <param name="accessor">The accessor.</param>
        public void ClearResponseFromAccessor(MemoryMappedViewAccessor accessor)
        {
            int length = (int)accessor.ReadUInt32(0);

            if (length != 0)
            {
                int clearSize = Math.Min(length + UIntLength, (int)accessor.Capacity);
                byte[] bytes = new byte[clearSize];
                Array.Clear(bytes, 0, clearSize);
                accessor.WriteArray(0, bytes, 0, clearSize);
                accessor.Flush();
                bytes = null;
            }
        }
    }
}
