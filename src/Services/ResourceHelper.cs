using System;
using System.Windows;

namespace AccessibleGameControls.Services;

/// <summary>
/// Merges the UI language's string dictionary (Localization/Strings.{lang}.xaml) into the
/// application's resources, in place of the language merged before.
/// </summary>
public static class ResourceHelper
{
    private static readonly string[] Languages = { "fr", "en", "es", "zh", "hi", "ar" };

    /// <summary>A null or unknown language gives fr.</summary>
    public static void ApplyLanguageDictionary(string? lang)
    {
        var code = (lang ?? "fr").Split('-')[0].Trim().ToLowerInvariant();
        if (Array.IndexOf(Languages, code) < 0) code = "fr";

        var merged = Application.Current.Resources.MergedDictionaries;
        for (int i = merged.Count - 1; i >= 0; i--)
        {
            var src = merged[i].Source?.OriginalString ?? string.Empty;
            if (src.Contains("Localization/Strings.", StringComparison.OrdinalIgnoreCase))
                merged.RemoveAt(i);
        }
        merged.Add(new ResourceDictionary { Source = new Uri($"/AccessibleGameControls;component/Localization/Strings.{code}.xaml", UriKind.Relative) });
    }
}
