using System.Globalization;

namespace PTM2.Converters
{
    public class InverserBoolConverter : IValueConverter
    {
        // Convert bool value into opposite value and pass it to view
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null becomes false, so null binds as true.
            bool bValue = System.Convert.ToBoolean(value);
            return !bValue;
        }

        // don't convert anything
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
