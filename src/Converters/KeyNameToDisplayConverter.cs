using System;
using System.Globalization;
using System.Windows.Data;
using AccessibleGameControls.Services;

namespace AccessibleGameControls.Converters;

/// <summary>
/// Convertit une constante de touche technique (ex: A_BUTTON, LEFT_SHIFT) en nom
/// lisible pour la langue de l'interface. Ne touche pas au mapping internes.
/// </summary>
public sealed class KeyNameToDisplayConverter : IValueConverter
{
    /// <summary>
    /// A null or non-string value is sent to the localizer as an empty key.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var key = value as string ?? string.Empty;
        return KeyNameLocalizer.LocalizeDisplay(key);
    }

    /// <summary>
    /// Passes the display string back unchanged; it is not turned back into the technical key.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value as string ?? string.Empty;
}
