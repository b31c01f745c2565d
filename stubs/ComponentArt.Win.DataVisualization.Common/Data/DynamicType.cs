/*
 * Stands in for ComponentArt's run-time row types: DynamicType (an ordered list of named, typed
 * properties), DynamicPropertyInfo (one of them) and DynamicInstance (a row of that type, also
 * reachable through C# dynamic). Unset values read as null; values are stored as given.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using ComponentArt.Win.DataVisualization.Common;

namespace ComponentArt.Win.DataVisualization.Data
{
    public class DynamicType
    {
        private readonly List<DynamicPropertyInfo> properties = new List<DynamicPropertyInfo>();
        private readonly Dictionary<string, DynamicPropertyInfo> propertiesByName = new Dictionary<string, DynamicPropertyInfo>();

        public DynamicType()
        {
        }

        public DynamicType(string[] names, Type[] types)
        {
            for (int i = 0; i < names.Length; i++)
                AddProperty(names[i], types[i]);
        }

        public int NumberOfProperties
        {
            get { return properties.Count; }
        }

        /// <summary>
        /// Throws ArgumentException when the name is already taken.
        /// </summary>
        public DynamicPropertyInfo AddProperty(string name, Type type)
        {
            var property = new DynamicPropertyInfo(name, type, properties.Count);
            propertiesByName.Add(name, property);
            properties.Add(property);
            return property;
        }

        /// <summary>
        /// The properties in the order they were added.
        /// </summary>
        public GenericPropertyInfo[] GetProperties()
        {
            return properties.ToArray<GenericPropertyInfo>();
        }

        public DynamicPropertyInfo GetPropertyInfo(string name)
        {
            DynamicPropertyInfo property;
            propertiesByName.TryGetValue(name, out property);
            return property;
        }

        public DynamicInstance CreateInstance()
        {
            return new DynamicInstance(this);
        }
    }

    public class DynamicPropertyInfo : GenericPropertyInfo
    {
        internal DynamicPropertyInfo(string name, Type type, int index)
            : base(name, type)
        {
            Index = index;
        }

        internal int Index { get; private set; }
    }

    public class DynamicInstance : DynamicObject
    {
        private object[] values;

        public DynamicInstance(DynamicType dynamicType)
        {
            DynamicType = dynamicType;
            values = new object[dynamicType.NumberOfProperties];
        }

        public DynamicType DynamicType { get; private set; }

        public DynamicPropertyInfo GetPropertyInfo(string name)
        {
            return DynamicType.GetPropertyInfo(name);
        }

        internal object GetValue(DynamicPropertyInfo property)
        {
            return property.Index < values.Length ? values[property.Index] : null;
        }

        internal void SetValue(DynamicPropertyInfo property, object value)
        {
            // The type may have gained properties after this instance was made.
            if (property.Index >= values.Length)
                Array.Resize(ref values, DynamicType.NumberOfProperties);
            values[property.Index] = value;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            var property = DynamicType.GetPropertyInfo(binder.Name);
            result = property == null ? null : GetValue(property);
            return property != null;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            var property = DynamicType.GetPropertyInfo(binder.Name);
            if (property != null)
                SetValue(property, value);
            return property != null;
        }

        public override IEnumerable<string> GetDynamicMemberNames()
        {
            return DynamicType.GetProperties().Select(p => p.PropertyName);
        }
    }
}
