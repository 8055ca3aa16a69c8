/*
 * Value converter that maps the strings "part", "drawing" and "assembly" to relative PNG paths
 * under Images. Null input, any target type other than ImageSource, non-string values and any
 * other string all yield null; converting back is not supported.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace TreehouseUI
{
    public class DocumentTypeToImageConverter20 : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }

            if (targetType != typeof(ImageSource))
            {
                return null;
            }

            string valtype = "";
            // A value that is not a string leaves valtype empty, so it falls through to the
            // default case and returns null.
            if (value.GetType() == typeof(System.String))
            {
                valtype = (string)value;
            }
            switch (valtype)
            {
                // Matching is exact and case-sensitive; for example, "Part" returns null.
                case "part":
                    return "Images\\assemblypart20.png";
                case "drawing":
                    return "Images\\drawing20.png";
                case "assembly":
                    return "Images\\assembly20.png";
                default:
                    return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
    }
}
