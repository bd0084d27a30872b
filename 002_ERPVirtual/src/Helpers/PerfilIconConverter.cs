/*
 * Maps a boolean binding value to an icon name: true yields "Crown", anything else yields
 * "Account".
 */
using System.Globalization;
using System.Windows.Data;

namespace ERP.Virtual.Helpers;

public class PerfilIconConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null, false and non-bool values all count as not admin.
        if (value is bool isAdmin && isAdmin)
            return "Crown";

        return "Account";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
