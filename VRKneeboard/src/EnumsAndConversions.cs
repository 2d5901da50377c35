/*
 * Setting enums whose members carry display names, plus two WPF binding converters.
 * ComparisonConverter connects a radio-button-style bool to one enum value, and NotEmptyConverter
 * turns a string into a bool.
 */
using System;
using VRKneeboardLib;

namespace VRKneeboard
{
    [System.ComponentModel.TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum VRMode
    {
        [System.ComponentModel.Description("SteamVR")]
        SteamVR,
        [System.ComponentModel.Description("OculusVR")]
        OculusVR,
        [System.ComponentModel.Description("Off")]
        Off
    }

    [System.ComponentModel.TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum SuperSamplingRatio
    {
        /// <summary>
        /// Each value is the ratio times ten, so SS1_5X = 15 means 1.5x.
        /// </summary>
        [System.ComponentModel.Description("1x")]
        SS1X = 10,
        [System.ComponentModel.Description("1.5x")]
        SS1_5X = 15,
        [System.ComponentModel.Description("2x")]
        SS2X = 20,
        [System.ComponentModel.Description("3x")]
        SS3X = 30,
        [System.ComponentModel.Description("4x")]
        SS4X = 40
    }

}

namespace VRKneeboard.Controls
{

    /// <summary>
    /// Converts to true when the bound value equals ConverterParameter. The parameter must have the
    /// same type: the string "Off" does not equal VRMode.Off.
    /// </summary>
    public class ComparisonConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            return (value == null ? (bool?)null : value.Equals(parameter));
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // Unchecking returns DoNothing, so only a true value writes the parameter back to the
            // source.
            if (value == null || !value.Equals(true))
            {
                return System.Windows.Data.Binding.DoNothing;
            }
            return parameter;
        }
    }

    public class NotEmptyConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // Null or non-string input gives false, and "" gives false; any other string gives
            // true.
            string text = value as string;
            if (text == null)
            {
                return false;
            }
            return text.Length > 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // One-way only; a TwoWay binding that writes back throws here.
            throw new NotSupportedException();
        }
    }

}
