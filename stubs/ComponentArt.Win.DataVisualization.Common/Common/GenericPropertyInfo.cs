/*
 * Stands in for ComponentArt's GenericPropertyInfo: a property accessor bound by name only. It
 * reads and writes the named value of a DynamicInstance, or the public instance property of that
 * name on a CLR object, binding to each new runtime type as it meets it, so one accessor serves
 * rows of different types. PropertyType is the type of the property last bound.
 */
using System;
using System.Reflection;
using ComponentArt.Win.DataVisualization.Data;

namespace ComponentArt.Win.DataVisualization.Common
{
    public class GenericPropertyInfo
    {
        private Type boundType;
        private PropertyInfo boundProperty;
        private bool fixedType;

        public GenericPropertyInfo(string propertyName)
        {
            PropertyName = propertyName;
        }

        internal GenericPropertyInfo(string propertyName, Type propertyType)
            : this(propertyName)
        {
            PropertyType = propertyType;
            fixedType = true;
        }

        public string PropertyName { get; private set; }

        public Type PropertyType { get; private set; }

        public object GetValue(object obj)
        {
            var instance = obj as DynamicInstance;
            if (instance != null)
                return instance.GetValue(Find(instance));
            return Bind(obj.GetType()).GetValue(obj, null);
        }

        public void SetValue(object obj, object value)
        {
            var instance = obj as DynamicInstance;
            if (instance != null)
                instance.SetValue(Find(instance), value);
            else
                Bind(obj.GetType()).SetValue(obj, value, null);
        }

        public bool CanGetValue(object obj)
        {
            if (obj == null)
                return false;
            var instance = obj as DynamicInstance;
            if (instance != null)
                return instance.DynamicType.GetPropertyInfo(PropertyName) != null;
            var property = obj.GetType().GetProperty(PropertyName, BindingFlags.Public | BindingFlags.Instance);
            return property != null && property.CanRead;
        }

        private DynamicPropertyInfo Find(DynamicInstance instance)
        {
            var property = instance.DynamicType.GetPropertyInfo(PropertyName);
            if (property == null)
                throw new ArgumentException("Dynamic instance has no property '" + PropertyName + "'.");
            if (!fixedType)
                PropertyType = property.PropertyType;
            return property;
        }

        private PropertyInfo Bind(Type type)
        {
            if (type != boundType)
            {
                var property = type.GetProperty(PropertyName, BindingFlags.Public | BindingFlags.Instance);
                if (property == null)
                    throw new ArgumentException("Type '" + type.Name + "' has no property '" + PropertyName + "'.");
                boundType = type;
                boundProperty = property;
                if (!fixedType)
                    PropertyType = property.PropertyType;
            }
            return boundProperty;
        }
    }
}
