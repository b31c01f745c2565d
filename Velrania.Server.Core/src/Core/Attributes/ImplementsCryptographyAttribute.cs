/*
 * Marks methods with a crypto name. The attribute may be applied several times to one method, and
 * Name can be reassigned after construction.
 */
using System;

namespace Velrania.Server.Core.Attributes
{
    /// <summary>
    /// AllowMultiple lets one method carry several names.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ImplementsCryptographyAttribute : Attribute
    {
        private string _name;

        public ImplementsCryptographyAttribute(string name)
        {
            _name = name;
        }


        public string Name
        {
            get { return _name; }

            set { _name = value; }
        }
    }
}
