/*
 * Marks a class with a data type name and whether it supports personalization, read back through
 * GetName and GetSupportsPersonalization; a class may carry only one.
 */
using System;

namespace Velrania.Server.Core.Attributes
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class DataTypeAttribute : Attribute
    {
        private string _name;
        private bool _supportspersonalization;

        public string GetName()
        {
            return _name;
        }

        public bool GetSupportsPersonalization()
        {
            return _supportspersonalization;
        }

        /// <summary>
        /// Personalization stays false with this constructor.
        /// </summary>
        public DataTypeAttribute(string name)
        {
            _name = name;
        }

        public DataTypeAttribute(string name, bool supportspersonalization)
        {
            _name = name;
            _supportspersonalization = supportspersonalization;
        }
    }
}
