/*
 * Keeps the app's current language and resolves localized strings for the WPF UI. SetCulture
 * stores the base language code, applies a matching CultureInfo to both the UI and formatting
 * cultures, and raises CultureChanged so listeners can refresh. Get searches the active
 * dictionary, then merged string dictionaries, then application resources, and falls back to the
 * key itself. Format builds on Get.
 */
using System;
using System.IO;

using System.Windows;

namespace AccessibleGameControls.Services
{
    public static class LocalizationService
    {
        private static string _currentLang = "en";

        public static event EventHandler CultureChanged;

        public static void SetLanguage(string twoLetterLanguage)
        {
            SetCulture(twoLetterLanguage);
        }

        public static void SetCulture(string twoLetterLanguage)
        {
            try
            {
                // Only the part before the first hyphen is kept, lowercased, so "zh-TW" becomes
                // "zh". Blank input keeps the previous language.
                if (!string.IsNullOrWhiteSpace(twoLetterLanguage))
                    _currentLang = twoLetterLanguage.Split('-')[0].ToLowerInvariant();

                // Hindi, Chinese and Arabic get a fixed regional culture, so "zh-TW" is applied as
                // "zh-CN". Any other input goes to CultureInfo as given, region included.
                string cultureName = _currentLang switch
                {
                    "hi" => "hi-IN",
                    "zh" => "zh-CN",
                    "ar" => "ar-SA",
                    _ => twoLetterLanguage
                };

                // An invalid culture name throws here and the exception is swallowed. Neither the
                // cultures nor the event change, although _currentLang was already updated.
                var culture = new System.Globalization.CultureInfo(cultureName);
                System.Globalization.CultureInfo.CurrentUICulture = culture;
                System.Globalization.CultureInfo.CurrentCulture = culture;

                // Raised with a null sender, after both cultures are set.
                CultureChanged?.Invoke(null, EventArgs.Empty);
            }
            catch { }
        }

        /// <summary>
        /// Any value other than "0" turns on bracketed missing keys, and an unset variable counts
        /// as "0". SetDebugI18N can change it later.
        /// </summary>
        private static bool _debugI18N =
            (Environment.GetEnvironmentVariable("AGC_DEBUG_I18N") ?? "0") != "0";

        private static string _missingLogPath =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "AccessibleGameControls", "logs", "missing_keys.log");


        /// <summary>
        /// Checked before every other source in Get; null means no active dictionary.
        /// </summary>
        private static ResourceDictionary _active;

        public static void SetActiveDictionary(ResourceDictionary dict)
        {
            _active = dict;
        }

        public static string Get(string key)
        {
            try
            {
                var app = Application.Current;
                if (app != null)
                {
                    // A key present with a null value yields the key itself instead of falling
                    // through.
                    if (_active != null && _active.Contains(key))
                        return _active[key]?.ToString() ?? key;

                    var merged = app.Resources?.MergedDictionaries;
                    if (merged != null && merged.Count > 0)
                    {
                        // Walks merged dictionaries from last to first, so a strings dictionary
                        // added later wins for the same key. Dictionaries not loaded from a
                        // Localization/Strings.*.xaml source are skipped.
                        for (int i = merged.Count - 1; i >= 0; i--)
                        {
                            var d = merged[i];
                            var src = d.Source?.ToString() ?? string.Empty;
                            if (!string.IsNullOrEmpty(src) &&
                                src.Contains("Localization/Strings.", StringComparison.OrdinalIgnoreCase) &&
                                src.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase) &&
                                d.Contains(key))
                                return d[key]?.ToString() ?? key;
                        }
                    }

                    var fromResources = app.TryFindResource(key);
                    if (fromResources != null) return fromResources.ToString() ?? key;
                }
            }
            catch { }

            // Reached when there is no application, no source has the key, or a lookup threw.
            return OnMissing(key);
        }

        public static string Format(string key, params object[] args)
        {
            try
            {
                var fmt = Get(key) ?? key;
                // Placeholders are filled using the UI culture. A format error returns the bare
                // key, not the unformatted text.
                return string.Format(System.Globalization.CultureInfo.CurrentUICulture, fmt, args);
            }
            catch { return key; }
        }

        public static void SetDebugI18N(bool enabled) => _debugI18N = enabled;

        private static void LogMissingKey(string key)
        {
            try
            {
                var dir = Path.GetDirectoryName(_missingLogPath);
                if (string.IsNullOrEmpty(dir)) return;
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                var line = $"{DateTime.Now:u} ; {key}";
                File.AppendAllText(_missingLogPath, line + Environment.NewLine);
            }
            catch { }
        }

        private static string OnMissing(string key)
        {
            // With debugging on, a missing "Key.Tab" shows as "[Key.Tab]".
            if (_debugI18N) return $"[{key}]";
            return key;
        }

        public static void ApplyRtlByLanguage(string lang)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(lang)) return;
                lang = lang.ToLowerInvariant();
                // Prefix match on the lowercased code: "ar-SA" and "he" give right-to-left,
                // anything else left-to-right.
                bool isRtl =
                    lang.StartsWith("ar") || lang.StartsWith("he") ||
                    lang.StartsWith("fa") || lang.StartsWith("ur");

                var app = Application.Current;
                // Only the main window's direction is set. With no application or main window,
                // nothing happens.
                if (app?.MainWindow is FrameworkElement fe)
                    fe.FlowDirection = isRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            }
            catch { }
        }
    }
}
