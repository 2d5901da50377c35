/*
 * Turns a Dock side into a rotation angle in degrees for a one-way binding: left gives 270, right
 * gives 90, and top and bottom give 0.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace VRKneeboardLib.Controls
{
    public class TabRotationAngleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Unboxing throws if the bound value is null or not a Dock.
            Dock dock = (Dock)value;
            switch (dock)
            {
                case Dock.Top:
                case Dock.Bottom:
                    return 0d;

                case Dock.Left:
                    return 270d;

                case Dock.Right:
                    return 90d;

                default:
                    // Values outside the named Dock members fall back to no rotation.
                    return 0d;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
