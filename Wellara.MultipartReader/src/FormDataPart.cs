using System;
using System.Collections.Generic;

namespace Wellara.MultipartReader
{
    /// <summary>
    /// Container for multipart/form-data part
    /// </summary>
    public class FormDataPart
    {

        /// <summary>
        /// Class initialisation
        /// </summary>
        /// <param name="content">Part content as a byte array</param>
        /// <param name="headers">Headers of part</param>
        internal FormDataPart(byte[] content, IDictionary<string, string> headers)
        {
            Content = content;

            if (headers.ContainsKey("Content-Type"))
            {
                ContentType = headers["Content-Type"];
            }

            if (headers.ContainsKey("Content-Disposition"))
            {
                ContentDisposition = headers["Content-Disposition"];
            }
            if (headers.ContainsKey("filename"))
            {
                Filename = headers["filename"];
            }
            if (headers.ContainsKey("name"))
            {
                Name = headers["name"];
            }
        }

        /// <summary>
        /// Content-Disposition header value (if any)
        /// </summary>
        public string ContentDisposition
        {
            get;
            private set;
        }

        /// <summary>
        /// Content-Type header value (if any)
        /// </summary>
        public string ContentType
        {
            get;
            private set;
        }
        
        /// <summary>
        /// File name (for FORM/INPUT element type File)
        /// </summary>
        public string Filename
        {
            get;
            private set;
        }

        /// <summary>
        /// Name attribute of a HTML form of multipart/form-data
        /// </summary>
        public string Name
        {
            get;
            private set;
        }

        /// <summary>
        /// A content of this part as a byte array
        /// </summary>
        public byte[] Content
        {
            get;
            private set;
        }

        /// <summary>
        /// Length of a content array
        /// </summary>
        public int ContentLength
        {
            get
            {
                return Content.Length;
            }
        }
    }
}
