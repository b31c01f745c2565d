/*
 * Stands in for ComponentArt's DateTimeTypeConverter: lets XAML set DateTime properties from text,
 * read in the invariant culture ("2012-03-31", "03/31/2012 14:00"), and writes them back the same
 * way.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace ComponentArt.Win.DataVisualization.Utils
{
    public class DateTimeTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            var text = value as string;
            if (text != null)
            {
                return DateTime.Parse(text, CultureInfo.InvariantCulture);
            }
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is DateTime)
            {
                return ((DateTime)value).ToString(CultureInfo.InvariantCulture);
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
