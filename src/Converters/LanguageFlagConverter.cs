using System;
using System.Globalization;
using System.Reflection;
using System.Windows.Data;

namespace AccessibleGameControls.Converters
{
    public class LanguageFlagConverter : IValueConverter
    {
        // Accepte :
        // - soit une chaine (ex: "fr-FR", "en-US")
        // - soit un objet/record ayant une propriete CultureCode (ex: Language { CultureCode = "fr-FR" })
        private static string MapToCulture(object value)
        {
            // Null and any unrecognized value fall back to en-US, so a flag path is always
            // produced.
            if (value == null) return "en-US";

            // 1) propriete CultureCode si objet
            var prop = value.GetType().GetProperty("CultureCode");
            // Reflection lets any object with a string CultureCode property work, without needing
            // a shared type.
            if (prop != null)
            {
                var cc = prop.GetValue(value) as string;
                if (!string.IsNullOrWhiteSpace(cc)) return cc;
            }

            // 2) chaine brute
            if (value is string s)
            {
                s = s.Trim();

                // Si c'est deja un code culture (xx-YY), on le retourne tel quel
                if (s.Contains("-", StringComparison.Ordinal)) return s;

                var t = s.ToLowerInvariant();
                // The checks are substring tests run in order, so the first match wins. "en" also
                // matches text like "french", but the French test runs first.
                if (t.Contains("fr") || t.Contains("french") || t.Contains("français") || t.Contains("frances")) return "fr-FR";
                if (t.Contains("en") || t.Contains("english") || t.Contains("anglais")) return "en-US";
                if (t.Contains("es") || t.Contains("spanish") || t.Contains("español") || t.Contains("espanol")) return "es-ES";
                if (t.Contains("zh") || t.Contains("chinese") || t.Contains("chinois")) return "zh-CN";
                if (t.Contains("hi") || t.Contains("hindi")) return "hi-IN";
                if (t.Contains("ar") || t.Contains("arabic") || t.Contains("arabe")) return "ar-SA";
            }

            return "en-US";
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Si deja un code culture, on s'en sert direct
            var culture_ = value as string;
            // A non-empty string is used directly, so strings with no hyphen, such as "fr", give
            // "fr.png" without going through MapToCulture.
            if (string.IsNullOrWhiteSpace(culture_))
            {
                culture_ = MapToCulture(value);
            }

            // Detection de l'assembly pour construire le pack URI
            var asmName = Assembly.GetExecutingAssembly().GetName().Name;
            // Returns a URI string, not an image; binding type conversion is expected to resolve
            // it, so the PNG must be a resource in this assembly.
            var uriString = $"pack://application:,,,/{asmName};component/Assets/Flags/{culture_}.png";
            return uriString;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
