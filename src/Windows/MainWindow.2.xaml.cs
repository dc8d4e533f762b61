/*
 * Builds the main settings window: the constructor fills the language, button-count and
 * button-target combos, loads saved values into the controls and wires handlers that write changes
 * back to the shared AppSettings object through SettingsStore. Most control handlers call
 * EnsureOverlayExists and then an Apply method, so changing a slider or checkbox creates the
 * overlay on demand and updates it at once. Loaded handlers run the first-start welcome dialog and
 * wire the overlay checkboxes. Closing releases simulated input and stops the licence timer and
 * webcam, and Closed shuts the application down. Licence state comes from the local licence object
 * and the module list checked by LicenseHasModule.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using AccessibleGameControls.Services;
using Microsoft.Win32;
using System.Text.Json;
using WinForms = System.Windows.Forms;
using Settings = AccessibleGameControls.Services.LicenseService.LicenseLocal;

namespace AccessibleGameControls.Windows
{
    public partial class MainWindow : Window
    {
        private readonly GamepadService _pad = new GamepadService();
        /// <summary>
        /// Local licence state; its IsActivated flag decides both the activation label text and
        /// whether LicenseHasModule can ever return true.
        /// </summary>
        private readonly Settings _settings = new Settings();
        /// <summary>
        /// Settings are loaded once, when the window is constructed; every handler below changes
        /// this same object and persists it with Save or SaveDebounced, so they all share one
        /// in-memory copy.
        /// </summary>
        private AppSettings _cfg = SettingsStore.Load();

        /// <summary>
        /// Starts empty, so LicenseHasModule returns false for every code until another method
        /// assigns a module list.
        /// </summary>
        private string[] _licenseModules = Array.Empty<string>();

        public MainWindow()
        {
            // InitializeComponent must run first so the named XAML controls exist; BuildLayout
            // follows before any of them is filled or hooked.
            InitializeComponent();
            BuildLayout();
            try
            {
                // Peupler la liste des langues
                CmbLanguage.ItemsSource = new[] { "fr-FR", "en-US", "es-ES", "zh-CN", "hi-IN", "ar-SA" };
                // Maps the saved two-letter language to its position in the list above, e.g. "es"
                // gives 2 (es-ES); an unrecognised value, including a full code such as "es-ES",
                // falls back to 0, French.
                CmbLanguage.SelectedIndex = _cfg.Language switch
                {
                    "fr" => 0,
                    "en" => 1,
                    "es" => 2,
                    "zh" => 3,
                    "hi" => 4,
                    "ar" => 5,
                    _ => 0
                };

            }
            catch { }

            // Enregistrement d'activation
            try { InitializeLicenseFromLocal(); } catch { }

            // Appliquer le thème une seule fois, après rendu complet
            try { Loaded += OnMainWindowLoaded_ApplyThemeOnce; } catch { }

            // Afficher la version dans l'onglet À propos
            try
            {
                var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                if (TxtAboutVersion != null && ver != null)
                {
                    TxtAboutVersion.Text = $"{ver.Major}.{ver.Minor}.{ver.Build}";
                }
            }
            catch { }

            // Premier démarrage: afficher l'écran de bienvenue
            try
            {
                Loaded += (_, __) =>
                {
                    try
                    {
                        // This handler runs on every Loaded event but returns at once after the
                        // welcome has been seen; the flag is saved before the dialog opens, so a
                        // failure inside the dialog still prevents it from appearing on the next
                        // start.
                        if (_cfg.HasSeenWelcome)
                            return;

                        // Ne montrer qu'une seule fois
                        _cfg.HasSeenWelcome = true;
                        SettingsStore.Save(_cfg);

                        // The dialog starts from the saved language and theme and from the real
                        // autostart state read from AutostartService, not from the checkbox.
                        var dlg = new WelcomeWindow(_cfg.Language, _cfg.Theme, AutostartService.IsAutostartEnabled())
                        {
                            Owner = this
                        };

                        // ShowDialog blocks until the welcome window closes; its choices are then
                        // pushed into the main controls, whose own change handlers save and apply
                        // them.
                        dlg.ShowDialog();

                        // Appliquer la langue choisie côté SettingsView (combo)
                        int wantedIndex = dlg.SelectedLanguage switch
                        {
                            "fr" => 0,
                            "en" => 1,
                            "es" => 2,
                            "zh" => 3,
                            "hi" => 4,
                            "ar" => 5,
                            _ => 0
                        };
                        // Changing the index raises CmbLanguage_SelectionChanged, which the
                        // constructor attaches before Loaded can fire, so the chosen language goes
                        // through the normal path; the inequality check avoids a change when it is
                        // already selected.
                        if (CmbLanguage != null && CmbLanguage.SelectedIndex != wantedIndex)
                            CmbLanguage.SelectedIndex = wantedIndex;

                        // Synchroniser le thème sélectionné dans le ComboBox Thème
                        if (CmbTheme != null)
                        {
                            foreach (var item in CmbTheme.Items)
                            {
                                // Matches on the item's Tag ignoring case, so a dialog theme
                                // "dark" selects an item tagged "Dark"; that selection raises
                                // CmbTheme.SelectionChanged, which saves and applies the theme.
                                if (item is System.Windows.Controls.ComboBoxItem cbi &&
                                    string.Equals(cbi.Tag?.ToString(), dlg.SelectedTheme, StringComparison.OrdinalIgnoreCase))
                                {
                                    cbi.IsSelected = true;
                                    break;
                                }
                            }
                        }

                        // Appliquer l'autostart
                        if (this.ChkAutostart != null)
                            this.ChkAutostart.IsChecked = dlg.AutostartRequested;

                        // The guide reuses the overlay button's click handler, then highlights
                        // every overlay element; _overlay is accessed null-conditionally because
                        // it can still be null here.
                        if (dlg.GuideRequested)
                        {
                            BtnShowOverlay_Click(this, new RoutedEventArgs());
                            _overlay?.HighlightAllOverlays();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure in the welcome flow is logged and the window carries on
                        // loading.
                        Logger.Error(ex, "Welcome screen failed");
                    }
                };
            }
            catch { }

            // Sélection de la cible parmi Droit/Gauche
            try { CmbJoystickTarget.SelectionChanged += (_, __) => {
                // No selection, or an item without a string Tag, yields an empty tag, which is
                // ignored so the saved target is never blanked.
                var tag = (CmbJoystickTarget.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
                if (!string.IsNullOrWhiteSpace(tag))
                {
                    _cfg.JoystickTarget = tag;
                    SettingsStore.SaveDebounced(_cfg);
                }
            }; } catch (Exception ex) { Logger.Error(ex, "MainWindow handler failed"); }

            // Animations UI simples: le TextBlock du titre apparaît
            try
            {
                // Fades the title from transparent to 0.92 opacity over 280 ms; HoldEnd keeps 0.92
                // after the animation ends instead of returning to the XAML value.
                var anim = new System.Windows.Media.Animation.DoubleAnimation(
                    fromValue: 0.0,
                    toValue: 0.92,
                    duration: TimeSpan.FromMilliseconds(280))
                {
                    FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd
                };
                TxtWindowTitle.BeginAnimation(System.Windows.Controls.TextBlock.OpacityProperty, anim);
            }
            catch (Exception ex) { Logger.Error(ex, "MainWindow handler failed"); }
            // Initialise UI/logic for multiple output targets after XAML is ready
            try { InitOutputsUI(); } catch (Exception ex) { Logger.Error(ex, "MainWindow handler failed"); }
            // Réagir à la fin du chargement: s'assurer que l'overlay est créé
            Loaded += (_, __) => {
                try
                {
                    // Each checkbox receives its saved value before its handlers are attached, so
                    // restoring the state neither re-saves settings nor creates the overlay.
                    if (CbBlockClicks != null)
                    {
                        CbBlockClicks.IsChecked = _cfg.BlockClicksOverOverlay;
                        // Enabling a block option creates the overlay if needed so the setting
                        // reaches it; disabling only updates an overlay that already exists.
                        CbBlockClicks.Checked += (s, e) => { _cfg.BlockClicksOverOverlay = true; SettingsStore.SaveDebounced(_cfg); EnsureOverlayExists(); _overlay?.SetBlockClicksEnabled(true); };
                        CbBlockClicks.Unchecked += (s, e) => { _cfg.BlockClicksOverOverlay = false; SettingsStore.SaveDebounced(_cfg); _overlay?.SetBlockClicksEnabled(false); };
                    }
                    // Hook for AggressiveBlockClicks checkbox
                    if (CbAggressiveBlock != null)
                    {
                        CbAggressiveBlock.IsChecked = _cfg.AggressiveBlockClicks;
                        CbAggressiveBlock.Checked += (s, e) => { _cfg.AggressiveBlockClicks = true; SettingsStore.SaveDebounced(_cfg); EnsureOverlayExists(); _overlay?.SetAggressiveBlock(true); };
                        CbAggressiveBlock.Unchecked += (s, e) => { _cfg.AggressiveBlockClicks = false; SettingsStore.SaveDebounced(_cfg); _overlay?.SetAggressiveBlock(false); };
                    }
                    if (ChkShowButtonNumbers != null)
                    {
                        ChkShowButtonNumbers.IsChecked = _cfg.ShowButtonNumbers;
                        ChkShowButtonNumbers.Checked += (s, e) => { _cfg.ShowButtonNumbers = true; SettingsStore.SaveDebounced(_cfg); EnsureOverlayExists(); _overlay?.SetShowButtonNumbers(true); };
                        // Unlike the two block options, the button-number option calls
                        // EnsureOverlayExists on both check and uncheck.
                        ChkShowButtonNumbers.Unchecked += (s, e) => { _cfg.ShowButtonNumbers = false; SettingsStore.SaveDebounced(_cfg); EnsureOverlayExists(); _overlay?.SetShowButtonNumbers(false); };
                    }
                }
                catch (Exception ex) { Logger.Error(ex, "MainWindow handler failed"); }
            };

            // Restauration de la position/taille de la fenêtre
            RestoreWindowPlacement();

            // Sauvegarde en fermeture + arrêt de la webcam proprement
            Closing += (_, __) =>
            {
                // Libère tout appui clavier/souris résiduel avant de fermer
                try { _overlay?.ForceReleaseAll(); } catch { }
                // Simulated keys are released, after the overlay's own release, so no injected key
                // stays pressed once the window is gone.
                try { KeyboardSimulator.ReleaseAll(); } catch { }
                // Each step has its own try, so one failure does not skip the others and the
                // window placement is still saved; the timer and webcam fields are set to null
                // after being stopped.
                try { _licenseTimer?.Stop(); _licenseTimer = null; } catch { }
                try { _webcam?.Dispose(); _webcam = null; } catch { }
                SaveWindowPlacement();
            };
            // Closing the window ends the program as Quit does, so OnExit still saves and removes
            // the mouse hook.
            Closed += (_, __) =>
            {
                // The overlay is closed explicitly before the application shutdown is requested.
                try { _overlay?.Close(); } catch { }
                Application.Current?.Shutdown();
            };

            // Language / Theme hooks
            if (CmbLanguage != null)
                CmbLanguage.SelectionChanged += CmbLanguage_SelectionChanged;
            // Peupler le catalogue de mappages de touches
            PopulateKeyCatalog(_cfg.Language);
            // Re-render la glyph quand la culture change
            try { LocalizationService.CultureChanged += (_, _) => { try { _overlay?.LeftJoystick?.UpdatePuckGlyph(); _overlay?.RightJoystick?.UpdatePuckGlyph(); } catch { } }; } catch { }
            try
            {
                // Second CultureChanged handler; the key from GetLocalStatus only decides whether
                // online validation is attempted, and the status code is not used here.
                LocalizationService.CultureChanged += (_, _) =>
                {
                    try
                    {
                        // Mise à jour live du panneau Licence
                        UpdateLicenseUI();
                        // Re-valider online en arrière-plan pour rafraîchir modules/statut
                        try
                        {
                            var (code, key) = LicenseService.GetLocalStatus();
                            if (!string.IsNullOrWhiteSpace(key))
                            {
                                System.Threading.Tasks.Task.Run(async () =>
                                {
                                    try { await LicenseService.ValidateAsync(); } catch { }
                                    // The validation runs on a pool thread, so the refresh from the
                                    // local status is marshalled back to the dispatcher thread.
                                    try { Dispatcher.Invoke(InitializeLicenseFromLocal); } catch { }
                                });
                            }
                            // The validation timer is started whether or not a local key exists.
                            StartLicenseValidationTimer();
                        }
                        catch { }
                        // ReloadSelectedButtonUI has no try of its own, so if it throws the outer
                        // catch skips every refresh after it.
                        ReloadSelectedButtonUI();
                        // Rafraîchir les combos texte
                        try { RefreshSelectedButtonUI(); } catch { }
                        // Met à jour les items des ComboBox sur changement de langue
                        try { RefreshButtonCombos(); } catch { }
                        try { RefreshViGEmStatus(); } catch { } // MAJ statut ViGEm sur changement de langue
                        try { RefreshImagePlaceholderLabels(); } catch { } // placeholders localisés
                    }
                    catch { }
                };
            }
            catch { }

            // Apply saved language at launch
            ResourceHelper.ApplyLanguageDictionary(_cfg.Language);
            // The saved language is applied after all CultureChanged handlers are attached:
            // resource dictionary, culture, then right-to-left layout, all from the same saved
            // code.
            LocalizationService.SetLanguage(_cfg.Language);
            LocalizationService.ApplyRtlByLanguage(_cfg.Language);

            // Apply saved joystick visuals to checkboxes
            try
            {
                var target = CurrentJoystickTarget();

                // With target Left or Right the glyph box mirrors that side's flag; with any other
                // target (both sides) it is checked only when both sides show the glyph, e.g. Left
                // true and Right false leaves it unchecked.
                if (target == "Left")
                    ChkJoyGlyph.IsChecked = _cfg.ShowGlyphLeft;
                else if (target == "Right")
                    ChkJoyGlyph.IsChecked = _cfg.ShowGlyphRight;
                else // "-" = Les deux
                    ChkJoyGlyph.IsChecked = _cfg.ShowGlyphLeft && _cfg.ShowGlyphRight;
            }
            catch (Exception ex) { Logger.Error(ex, "MainWindow handler failed"); }

            // Theme selection changed from ComboBox
            SelectComboForTheme(_cfg.Theme);
            CmbTheme.SelectionChanged += (_, __) =>
            {
                _cfg.Theme = ThemeFromCombo();
                // DefaultTheme reduces the chosen theme to two values: only a theme named Dark, in
                // any case, gives Dark, and any other theme name gives Light.
                _cfg.DefaultTheme = string.Equals(_cfg.Theme, "Dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Light";
                SettingsStore.SaveDebounced(_cfg);
                ApplyTheme(_cfg.Theme);
            };

            // Initialize injection mode combobox
            if (CmbInjectionMode != null)
            {
                // Saved mode to combo index: Scancode is 1, Legacy is 2, and Compat or any other
                // string is 0.
                int idx = _cfg.InjectionMode == "Scancode" ? 1 : (_cfg.InjectionMode == "Legacy" ? 2 : 0);
                CmbInjectionMode.SelectedIndex = idx;
                // An unknown mode parses as the default, Compat.
                Enum.TryParse(_cfg.InjectionMode, out InjectionMode savedMode);
                // The simulator's mode is set from the saved string here, independently of the
                // index mapping used for the combo.
                KeyboardSimulator.Mode = savedMode;
                CmbInjectionMode.SelectionChanged += (_, __) =>
                {
                    // Index 0 stores Compat and 1 stores Scancode; every other index stores
                    // Legacy.
                    _cfg.InjectionMode = CmbInjectionMode.SelectedIndex == 0 ? "Compat" : (CmbInjectionMode.SelectedIndex == 1 ? "Scancode" : "Legacy");
                    SettingsStore.SaveDebounced(_cfg);
                    // Libérer tout appui en cours pour éviter un relâchement sur le mauvais canal
                    KeyboardSimulator.ReleaseAll();
                    // The just-saved string is parsed back into the enum, so the simulator uses
                    // the same mode name that was stored.
                    Enum.TryParse(_cfg.InjectionMode, out InjectionMode mode);
                    KeyboardSimulator.Mode = mode;
                };
            }

            // Autostart checkbox hook(s)
            if (ChkAutostart != null)
            {
                try
                {
                    // The checkbox is seeded from the real autostart state before its handlers
                    // exist, so seeding does not call SetAutostart.
                    ChkAutostart.IsChecked = AutostartService.IsAutostartEnabled();
                    ChkAutostart.Checked += (_, __) => AutostartService.SetAutostart(true);
                    ChkAutostart.Unchecked += (_, __) => AutostartService.SetAutostart(false);
                }
                catch (Exception ex) { Logger.Error(ex, "MainWindow handler failed"); }
            }

            // Profiles
            RefreshProfiles();

            // -------- Buttons UI --------
            for (int i = 1; i <= 25; i++)
                CmbButtonCount.Items.Add(new ComboBoxItem { Content = i.ToString() });

            // Selecting the second item ("2") happens before the SelectionChanged handler is
            // attached, so it neither saves nor touches the overlay.
            if (CmbButtonCount.Items.Count > 1)
                (CmbButtonCount.Items[1] as ComboBoxItem)!.IsSelected = true;

            // Sélection dans CmbButtonCount (nombre de boutons à afficher)
            if (CmbButtonCount != null)
            {
                CmbButtonCount.SelectionChanged += (_, __) =>
                {
                    // Until an overlay exists the count is only stored; EnsureOverlayExists applies it.
                    if (_overlay == null)
                    {
                        // Without an overlay, a parsed count is stored and saved only when it
                        // differs from the saved one, e.g. picking 4 while 4 is saved does
                        // nothing.
                        if (CmbButtonCount.SelectedItem is ComboBoxItem picked && int.TryParse(picked.Content?.ToString(), out var count) && count != _cfg.ButtonCount)
                        { _cfg.ButtonCount = count; EnsureButtonsSize(count); SettingsStore.Save(_cfg); RefreshButtonCombos(); }
                        return;
                    }

                    // With an overlay the new count is applied live, the overlay events are hooked
                    // again, and the buttons are forced visible.
                    if (CmbButtonCount.SelectedItem is ComboBoxItem item)
                    {
                        if (int.TryParse(item.Content?.ToString(), out var n))
                        {
                            _cfg.ButtonCount = n;

                            // Applique immédiatement le nombre de boutons sur l'overlay
                            _overlay.SetButtonCount(n);

                            // Grossir la taille si on dépasse 9 boutons
                            EnsureButtonsSize(n);

                            // Si l'overlay vient d'être (re)créé, re‑hook ses événements
                            if (_overlay != null) HookOverlayEvents();

                            // AFFICHER: si la case existe (UI prête) on la force à true, puis on applique la visibilité
                            if (TogBtnVisible != null) TogBtnVisible.IsChecked = true;
                            // Setting TogBtnVisible to true can raise its own Checked handler;
                            // visibility is still applied explicitly here, and with no toggle the
                            // buttons count as visible.
                            _overlay.ApplyButtonVisibility(TogBtnVisible == null || TogBtnVisible.IsChecked != false);
                            ApplyLicenseOverlayVisibility();

                            // The count uses a full Save rather than the debounced one, in this
                            // branch and in the no-overlay branch.
                            SettingsStore.Save(_cfg);
                            RefreshButtonCombos();
                            
                        }
                    }
                };
            }


            // Populate button target selector
            if (CmbButtonTarget != null)
            {
                CmbButtonTarget.Items.Clear();
                // Each Tag has the fixed form "Button N" independent of language; only the
                // displayed content uses the localized label.
                for (int i = 1; i <= 25; i++)
                    CmbButtonTarget.Items.Add(new ComboBoxItem { Tag = $"Button {i}", Content = $"{LocalizationService.Get("Lbl.Button")} {i}" });
                // The first button is selected before the SelectionChanged handler below is
                // attached, so no refresh runs for it.
                if (CmbButtonTarget.Items.Count > 0) (CmbButtonTarget.Items[0] as ComboBoxItem)!.IsSelected = true;
            }

            // ---- Joysticks: afficher immédiatement l’overlay et hooker les contrôles ----
            try
            {
                // Size, opacity, visibility and lock changes all create the overlay on demand and
                // reapply the joystick settings through ApplyJoystickChanges.
                if (SldJoySize != null)
                    SldJoySize.ValueChanged += (_, __) => { try { EnsureOverlayExists(); ApplyJoystickChanges(); } catch { } };

                if (SldJoyOpacity != null)
                    SldJoyOpacity.ValueChanged += (_, __) => { try { EnsureOverlayExists(); ApplyJoystickChanges(); } catch { } };

                if (TogJoyVisible != null)
                {
                    TogJoyVisible.Checked += (_, __) => { try { EnsureOverlayExists(); ApplyJoystickChanges(); } catch { } };
                    TogJoyVisible.Unchecked += (_, __) => { try { EnsureOverlayExists(); ApplyJoystickChanges(); } catch { } };
                }

                if (ChkJoyLock != null)
                {
                    ChkJoyLock.Checked += (_, __) => { try { EnsureOverlayExists(); ApplyJoystickChanges(); } catch { } };
                    ChkJoyLock.Unchecked += (_, __) => { try { EnsureOverlayExists(); ApplyJoystickChanges(); } catch { } };
                }
                // List handler to update the UI of size
                try
                {
                    // These are extra handlers, so SldJoySize and SldJoyOpacity each run two: one
                    // updates the overlay, the other only its label.
                    if (SldJoySize != null)
                        SldJoySize.ValueChanged += (_, __) => { try { if (LblJoySize != null) LblJoySize.Text = $"{(int)SldJoySize.Value} px"; } catch { } };
                    // Opacity is a fraction shown as a truncated percentage, e.g. 0.855 shows 85
                    // %.
                    if (SldJoyOpacity != null)
                        SldJoyOpacity.ValueChanged += (_, __) => { try { if (LblJoyOpacity != null) LblJoyOpacity.Text = $"{(int)(SldJoyOpacity.Value * 100)} %"; } catch { } };
                    if (SldJoyDead != null)
                        SldJoyDead.ValueChanged += (_, __) => { try { if (LblJoyDead != null) LblJoyDead.Text = $"{(int)SldJoyDead.Value} %"; ApplyJoystickDeadzoneSensitivity(); } catch { } };
                    // Sensitivity shows two decimals, e.g. 1.5 shows 1.50; dead zone and
                    // sensitivity go through ApplyJoystickDeadzoneSensitivity without calling
                    // EnsureOverlayExists.
                    if (SldJoySens != null)
                        SldJoySens.ValueChanged += (_, __) => { try { if (LblJoySens != null) LblJoySens.Text = $"{SldJoySens.Value:F2}"; ApplyJoystickDeadzoneSensitivity(); } catch { } };
                }
                catch { }
                // Single-joystick mode goes through ApplySingleJoystickMode rather than
                // ApplyJoystickChanges.
                if (ChkSingleJoystick != null)
                {
                    ChkSingleJoystick.Checked += (_, __) => { try { EnsureOverlayExists(); ApplySingleJoystickMode(); } catch { } };
                    ChkSingleJoystick.Unchecked += (_, __) => { try { EnsureOverlayExists(); ApplySingleJoystickMode(); } catch { } };
                }
            }
            catch { }

            // ---- Boutons: idem, appliquer en live et afficher l’overlay ----
            try
            {
                // Size, opacity, lock and visibility go through ApplyButtonChanges, while
                // ChkBtnMaintain, ChkBtnTurbo and the turbo rate go through ApplyButtonFunction.
                if (SldBtnSize != null)
                    SldBtnSize.ValueChanged += (_, __) => { try { EnsureOverlayExists(); ApplyButtonChanges(); } catch { } };

                if (SldBtnOpacity != null)
                    SldBtnOpacity.ValueChanged += (_, __) => { try { EnsureOverlayExists(); ApplyButtonChanges(); } catch { } };

                if (ChkBtnLock != null)
                {
                    ChkBtnLock.Checked += (_, __) => { try { EnsureOverlayExists(); ApplyButtonChanges(); } catch { } };
                    ChkBtnLock.Unchecked += (_, __) => { try { EnsureOverlayExists(); ApplyButtonChanges(); } catch { } };
                }

                if (TogBtnVisible != null)
                {
                    // Écouter les événements Checked et Unchecked
                    TogBtnVisible.Checked += (_, __) => { try { EnsureOverlayExists(); ApplyButtonChanges(); } catch { } };
                    TogBtnVisible.Unchecked += (_, __) => { try { EnsureOverlayExists(); ApplyButtonChanges(); } catch { } };
                }

                if (ChkBtnMaintain != null)
                {
                    ChkBtnMaintain.Checked += (_, __) => { try { EnsureOverlayExists(); ApplyButtonFunction(); } catch { } };
                    ChkBtnMaintain.Unchecked += (_, __) => { try { EnsureOverlayExists(); ApplyButtonFunction(); } catch { } };
                }

                if (ChkBtnTurbo != null)
                {
                    ChkBtnTurbo.Checked += (_, __) => { try { EnsureOverlayExists(); ApplyButtonFunction(); } catch { } };
                    ChkBtnTurbo.Unchecked += (_, __) => { try { EnsureOverlayExists(); ApplyButtonFunction(); } catch { } };
                }

                if (SldTurboHz != null)
                {
                    SldTurboHz.ValueChanged += (_, __) => {
                        try {
                            // The turbo label shows the truncated slider value, e.g. 7.9 shows 7.
                            LblTurboHz.Text = ((int)SldTurboHz.Value).ToString();
                            EnsureOverlayExists();
                            ApplyButtonFunction(); 
                        } catch { } 
                    };
                }

                // Rafraîchir l’UI quand on change la cible
                if (CmbButtonTarget != null)
                {
                    // Changing the target button reloads its settings into the controls, then
                    // rebuilds the macro items for the current mode.
                    CmbButtonTarget.SelectionChanged += (_, __) => { 
                        try { 
                            RefreshSelectedButtonUI();
                            EnsureOverlayExists();

                            // Rafraîchit les items des macros pour le mode actuel
                            RefreshMacroUI(); 
                        } 
                        catch { } 
                    };
                }
            }
            catch { }

            // The window's controls show the saved settings before any handler writes them back.
            try { RestoreSavedSettingsToUI(); } catch (Exception ex) { Logger.Error(ex, "MainWindow handler failed"); }
        }

        /// <summary>
        /// Pushes the saved configuration into the controls in a fixed order: target, general
        /// settings, button combos and the selected button, macros, joystick sliders, zone, webcam
        /// and single-joystick options, then the joystick profile and its direction boxes.
        /// </summary>
        private void RestoreSavedSettingsToUI()
        {
            // The target comes first: the zone and puck options below apply to it.
            SelectByTag(CmbJoystickTarget, _cfg.JoystickTarget);
            ApplySettingsToUI();
            RefreshButtonCombos();
            ReloadSelectedButtonUI();
            RefreshMacroUI();
            InitJoystickSlidersFromConfig();
            RestoreZoneModeUI();
            RestoreWebcamUI();
            RestoreSingleJoystickProfileUI();
            if (ChkSingleJoystick != null) ChkSingleJoystick.IsChecked = _cfg.SingleJoystickMode;
            // The saved mapping fills the direction boxes; choosing the profile here must not
            // rewrite it from the boxes.
            CmbJoyProfile.SelectionChanged -= CmbJoyProfile_SelectionChanged;
            SelectByTag(CmbJoyProfile, _cfg.JoystickProfile);
            // The handler is attached again right away, so later profile changes by the user still
            // reach CmbJoyProfile_SelectionChanged.
            CmbJoyProfile.SelectionChanged += CmbJoyProfile_SelectionChanged;
            // Only the left joystick's mapping fills the direction boxes.
            var map = _cfg.LeftJoystick.Mapping;
            TxtJoyUp.Text = map.Up; TxtJoyDown.Text = map.Down; TxtJoyLeft.Text = map.Left; TxtJoyRight.Text = map.Right;
        }

        /// <summary>
        /// Selects the first item whose string Tag equals the given tag, ignoring case, and stops;
        /// with no match the selection stays as it was, and a null tag matches the first item whose
        /// Tag is null or not a string.
        /// </summary>
        private static void SelectByTag(ComboBox combo, string? tag)
        {
            foreach (var item in combo.Items)
                if (item is ComboBoxItem cbi && string.Equals(cbi.Tag as string, tag, StringComparison.OrdinalIgnoreCase))
                { cbi.IsSelected = true; return; }
        }
        /// <summary>
        /// Rebuilds the licence texts from local state; every exception is swallowed, so callers
        /// such as the language refresh continue.
        /// </summary>
        private void UpdateLicenseUI()
        {
            try
            {
                if (TxtLicense != null)
                    TxtLicense.Text = _settings.IsActivated ? LocalizationService.Get("Lbl.Activated") : LocalizationService.Get("Lbl.NotActivated");
                // Mettre à jour modules et panneau
                UpdateLicensePanelUI();

                if (TxtPCUsage != null)
                {
                    // Compteur usage: afficher seulement si licence activée
                    var (used, total, valid) = LicenseService.GetLocalMachineUsage();
                    // Shows "-" unless the licence is activated and the machine total is positive;
                    // otherwise used over total, e.g. 2 and 5 give "2 / 5". The third returned
                    // value is not used here.
                    if (!_settings.IsActivated || total <= 0)
                        TxtPCUsage.Text = "-";
                    else
                        TxtPCUsage.Text = $"{used} / {total}";
                }
            }
            catch { }
        }

        // Retourne true si le module 'code' est autorisé
        private bool LicenseHasModule(string code)
        {
            if (!_settings.IsActivated) return false; // licence normale requise
            // Activation alone is not enough: a null or empty module list also denies every code.
            if (_licenseModules == null || _licenseModules.Length == 0) return false;
            // The comparison ignores case, so a stored module "ABC" grants a request for "abc".
            return _licenseModules.Any(m => string.Equals(m, code, StringComparison.OrdinalIgnoreCase));
        }
    }
}
