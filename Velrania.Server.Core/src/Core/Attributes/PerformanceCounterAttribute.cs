/*
 * Describes one performance counter for a class: an id, name, description, category name and
 * description, and a System.Diagnostics counter type. Every value comes in through the constructor
 * and is exposed only through get-only properties, which is how the attribute satisfies
 * IPerformanceCounterMetadata.
 */
using System;
using System.Diagnostics;
using Velrania.Server.Core.Interfaces;

namespace Velrania.Server.Core.Attributes
{
    /// <summary>
    /// AllowMultiple is false, so a class can declare at most one counter through this attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class PerformanceCounterAttribute : Attribute, IPerformanceCounterMetadata
    {
        private string _id;
        private string _name;
        private string _description;
        private string _categoryname;
        private string _categorydescription;
        private PerformanceCounterType _countertype;


        public string Id
        {
            get { return _id; }
        }

        public string Name
        {
            get { return _name; }
        }

        public string Description
        {
            get { return _description; }
        }

        public string CategoryName
        {
            get { return _categoryname; }
        }

        public string CategoryDescription
        {
            get { return _categorydescription; }
        }

        public PerformanceCounterType CounterType
        {
            get { return _countertype; }
        }


        /// <summary>
        /// Arguments are stored exactly as given, with no null or empty checks.
        /// </summary>
        public PerformanceCounterAttribute
        (
            string id,
            string name,
            string description,
            string categoryname,
            string categorydescription,
            PerformanceCounterType countertype
        )
        {
            _id = id;
            _name = name;
            _description = description;
            _categoryname = categoryname;
            _categorydescription = categorydescription;
            _countertype = countertype;
        }
    }
}
