/*
 * Pairs an image name with its bytes; InterDomainData carries a list of these.
 */
using System;

namespace Velrania.Rendering.Common
{
    [Serializable]
    public class DashboardImage
    {
        public DashboardImage()
        {
        }

        public DashboardImage(string name, byte[] data)
        {
            this.Name = name;
            this.Data = data;
        }
        
        public string Name
        {
            get;
            set;
        }

        public byte[] Data
        {
            get;
            set;
        }

        /// <summary>
        /// Reports 0 rather than throwing when Data is null.
        /// </summary>
        public int Length
        {
            get
            {
                if (Data != null)
                    return Data.Length;
                return 0;
            }
        }
    }  
}
