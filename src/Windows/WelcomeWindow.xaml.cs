/*
 * Collects the first-run choices of language, theme and autostart, applying each language or theme
 * change live as the user makes it. The constructor preselects the current values while
 * _initializing is true, so the selection handlers ignore those changes made by code. The guide
 * and skip buttons set GuideRequested and DialogResult, then close. The caller reads
 * SelectedLanguage, SelectedTheme and AutostartRequested afterward; autostart is only reported
 * here, never applied.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using AccessibleGameControls.Services;

namespace AccessibleGameControls.Windows
{
    /// <summary>
    /// Fenêtre d'accueil premier démarrage : sélecteurs Langue / Thème + Auto-démarrage + Guide rapide.
    /// DialogResult true => afficher le guide rapide.
    /// </summary>
    public partial class WelcomeWindow : Window
    {
        // Code de culture <-> code court
        private static readonly string[] Cultures = { "fr-FR", "en-US", "es-ES", "zh-CN", "hi-IN", "ar-SA" };
        /// <summary>
        /// Parallel to Cultures by index: the combo shows culture codes but the selected index
        /// picks the short code, e.g. index 3 shows "zh-CN" and yields "zh", so both arrays must
        /// keep the same length and order.
        /// </summary>
        private static readonly string[] ShortCodes = { "fr", "en", "es", "zh", "hi", "ar" };

        /// <summary>true si l'utilisateur a cliqué « Démarrer et apprendre les bases ».</summary>
        public bool GuideRequested { get; private set; }
        public string SelectedLanguage { get; private set; } = "fr";
        public string SelectedTheme { get; private set; } = "Light";
        /// <summary>
        /// Read from the checkbox at the moment of access; it is false before InitializeComponent
        /// has created the checkbox.
        /// </summary>
        public bool AutostartRequested => ChkWelcomeAutostart?.IsChecked == true;

        public WelcomeWindow(string currentLanguage, string currentTheme, bool autostartEnabled)
        {
            InitializeComponent();

            // ComboBox langue : codes de culture
            CmbWelcomeLanguage.ItemsSource = Cultures;
            // An unknown or null language selects index 0, e.g. "de" gives -1 and then "fr".
            int idx = Array.IndexOf(ShortCodes, currentLanguage ?? "fr");
            CmbWelcomeLanguage.SelectedIndex = idx >= 0 ? idx : 0;
            // Set here directly because the selection handler ignores changes while _initializing
            // is true.
            SelectedLanguage = ShortCodes[CmbWelcomeLanguage.SelectedIndex];

            // Sélection du thème courant
            foreach (var item in CmbWelcomeTheme.Items)
            {
                // Themes match by Tag, ignoring case; when none matches, the selection made in
                // XAML stays, and with no selection at all the theme becomes "Light".
                if (item is ComboBoxItem c && string.Equals(c.Tag?.ToString(), currentTheme, StringComparison.OrdinalIgnoreCase))
                {
                    c.IsSelected = true;
                    break;
                }
            }
            var selTheme = CmbWelcomeTheme.SelectedItem as ComboBoxItem;
            SelectedTheme = selTheme?.Tag?.ToString() ?? "Light";

            ChkWelcomeAutostart.IsChecked = autostartEnabled;
            _initializing = false;
        }

        /// <summary>
        /// Field initializers run before the constructor body, so this is already true during
        /// InitializeComponent and the preselection above.
        /// </summary>
        private bool _initializing = true;

        /// <summary>
        /// Out-of-range indexes are ignored; a valid one applies the language dictionary, then the
        /// current language, then the reading direction.
        /// </summary>
        private void CmbWelcomeLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_initializing) return;
            try
            {
                int i = CmbWelcomeLanguage.SelectedIndex;
                if (i < 0 || i >= ShortCodes.Length) return;
                SelectedLanguage = ShortCodes[i];
                // Applique en live : dictionnaire de langue, langue courante et sens de lecture
                ResourceHelper.ApplyLanguageDictionary(SelectedLanguage);
                LocalizationService.SetLanguage(SelectedLanguage);
                LocalizationService.ApplyRtlByLanguage(SelectedLanguage);
            }
            catch (Exception ex) { Logger.Error(ex, "Welcome: live language change failed"); }
        }

        private void CmbWelcomeTheme_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_initializing) return;
            try
            {
                var item = CmbWelcomeTheme.SelectedItem as ComboBoxItem;
                string? tag = item?.Tag?.ToString();
                // An item with an empty Tag keeps the previous theme.
                if (string.IsNullOrWhiteSpace(tag)) return;
                SelectedTheme = tag;
                // Applique en live dès la sélection
                ThemeService.Apply(tag, forceReload: false);
            }
            catch (Exception ex) { Logger.Error(ex, "Welcome: live theme change failed"); }
        }

        private void BtnGuide_Click(object sender, RoutedEventArgs e)
        {
            GuideRequested = true;
            // Setting DialogResult throws when the window was not opened with ShowDialog; the
            // catch lets Close still run.
            try { DialogResult = true; } catch { /* fenêtre possiblement non modale selon l'appel */ }
            Close();
        }

        private void BtnSkip_Click(object sender, RoutedEventArgs e)
        {
            GuideRequested = false;
            try { DialogResult = false; } catch { }
            Close();
        }
    }
}
