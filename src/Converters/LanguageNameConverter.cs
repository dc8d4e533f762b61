/*
 * Maps the six culture codes offered by the app to each language's own name, after trimming. Any
 * other string comes back trimmed and unchanged, a non-string gives an empty string, and
 * converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace AccessibleGameControls.Converters
{
    public class LanguageNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var raw = (value as string) ?? string.Empty;
            raw = raw.Trim();
            var name = raw switch
            {
                "fr-FR" => "Français",
                "en-US" => "English",
                "es-ES" => "Español",
                "zh-CN" => "中文",
                "hi-IN" => "हिन्दी",
                "ar-SA" => "العربية",
                _ => raw
            };
            return name;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
