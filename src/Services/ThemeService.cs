/*
 * Switches the application's colour theme. It maps a theme name, English or French, to a packed
 * XAML resource dictionary and replaces every merged dictionary whose source contains "/Themes/"
 * with that one. Null and unrecognised names load the green dictionary. When forceReload is set,
 * it also asks App to switch the base theme: "Dark" for the Dark name and "Light" for every other
 * name.
 */
using System;
using System.Windows;

namespace AccessibleGameControls.Services;

    internal static class ThemeService
    {
        public static void Apply(string? theme, bool forceReload = false)
        {
            // Null becomes Green, and surrounding whitespace is trimmed before the
            // case-insensitive comparisons below.
            string themeName = (theme ?? "Green").Trim();

            // Normalize French theme names first
            if (string.Equals(themeName, "Vert",   StringComparison.OrdinalIgnoreCase)) themeName = "Green";
            if (string.Equals(themeName, "Rose",   StringComparison.OrdinalIgnoreCase)) themeName = "Pink";
            if (string.Equals(themeName, "Violet", StringComparison.OrdinalIgnoreCase)) themeName = "Purple";
            if (string.Equals(themeName, "Bleu",   StringComparison.OrdinalIgnoreCase)) themeName = "Blue";
            if (string.Equals(themeName, "Rouge",  StringComparison.OrdinalIgnoreCase)) themeName = "Red";
            // Both Clair and Blanc map to Light, and Gris maps to Dark. For example, "ROSE"
            // becomes Pink and then loads Rose.xaml.
            if (string.Equals(themeName, "Clair",  StringComparison.OrdinalIgnoreCase) ||
                string.Equals(themeName, "Blanc",  StringComparison.OrdinalIgnoreCase)) themeName = "Light";
            if (string.Equals(themeName, "Gris",   StringComparison.OrdinalIgnoreCase)) themeName = "Dark";

            // Names that match none of the branches below keep this default.
            string source = "/AccessibleGameControls;component/Themes/Vert.xaml"; // default

            if (string.Equals(themeName, "Light", StringComparison.OrdinalIgnoreCase))
                source = "/AccessibleGameControls;component/Themes/Light.xaml";
            else if (string.Equals(themeName, "Dark", StringComparison.OrdinalIgnoreCase))
                source = "/AccessibleGameControls;component/Themes/Dark.xaml";
            else if (string.Equals(themeName, "Green", StringComparison.OrdinalIgnoreCase))
                source = "/AccessibleGameControls;component/Themes/Vert.xaml";
            else if (string.Equals(themeName, "Pink", StringComparison.OrdinalIgnoreCase))
                source = "/AccessibleGameControls;component/Themes/Rose.xaml";
            else if (string.Equals(themeName, "Purple", StringComparison.OrdinalIgnoreCase))
                source = "/AccessibleGameControls;component/Themes/Violet.xaml";
            else if (string.Equals(themeName, "Orange", StringComparison.OrdinalIgnoreCase))
                source = "/AccessibleGameControls;component/Themes/Orange.xaml";
            else if (string.Equals(themeName, "Blue", StringComparison.OrdinalIgnoreCase))
                source = "/AccessibleGameControls;component/Themes/Bleu.xaml";
            else if (string.Equals(themeName, "Red", StringComparison.OrdinalIgnoreCase))
                source = "/AccessibleGameControls;component/Themes/Rouge.xaml";

            var dicts = Application.Current.Resources.MergedDictionaries;

            // Remove previously applied themes
            for (int i = dicts.Count - 1; i >= 0; i--)
            {
                var src = dicts[i].Source?.OriginalString ?? string.Empty;
                if (src.IndexOf("/Themes/", StringComparison.OrdinalIgnoreCase) >= 0)
                    dicts.RemoveAt(i);
            }

            // Added last, so its keys take precedence over those in earlier merged dictionaries.
            dicts.Add(new ResourceDictionary { Source = new Uri(source, UriKind.Relative) });

            // Force base theme swap (Light/Dark) when the user picked a light/dark variant
            if (forceReload)
                App.ApplyBaseTheme(string.Equals(themeName, "Dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Light");
        }
    }
