using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace VRKneeboardLib
{
    /// <summary>
    /// Enum converter whose text for a member is its [Description], so combo boxes and bindings
    /// show "Next Page" rather than PAGE_DOWN. The text is read back to the member the same way.
    /// Members without a Description keep their name.
    /// </summary>
    public class EnumDescriptionTypeConverter : EnumConverter
    {
        public EnumDescriptionTypeConverter(Type type) : base(type)
        {
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value != null && value.GetType() == EnumType)
            {
                FieldInfo fi = EnumType.GetField(value.ToString());
                DescriptionAttribute attr = fi?.GetCustomAttribute<DescriptionAttribute>();
                if (attr != null)
                {
                    return attr.Description;
                }
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string text)
            {
                foreach (FieldInfo fi in EnumType.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    if (fi.GetCustomAttribute<DescriptionAttribute>()?.Description == text)
                    {
                        return fi.GetValue(null);
                    }
                }
            }
            return base.ConvertFrom(context, culture, value);
        }
    }
}
