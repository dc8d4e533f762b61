/*
 * Builds the main window's appearance and key pickers. It reads and selects the theme combo box
 * and swaps the application's theme resource dictionary at run time, applying the configured theme
 * once when the window loads. It also fills the keyboard and gamepad key lists from one shared
 * catalog, so that every list shows the same entries. ApplyTheme removes earlier theme
 * dictionaries before adding the new one, and then redraws the overlay joystick zones so that they
 * pick up the new resources.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace AccessibleGameControls.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Reads the theme key from the selected combo item. A non-blank Tag wins. Otherwise the item's
    /// text, trimmed and lowercased, is matched against French and English names, so "Sombre" gives
    /// "Dark". Unknown text, no selection or any exception gives "Light".
    /// </summary>
    private string ThemeFromCombo()
    {
        try
        {
            var sel = CmbTheme.SelectedItem as ComboBoxItem;
            var tag = sel?.Tag as string ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(tag)) return tag;
            // With no selection, sel is null and text becomes "", which falls through to the
            // "Light" default.
            var text = sel?.Content?.ToString()?.Trim().ToLowerInvariant() ?? "";
            return text switch
            {
                "clair" or "light" or "white" or "blanc"                         => "Light",
                "gris" or "dark" or "sombre" or "gray"                           => "Dark",
                "vert" or "green"                                                => "Green",
                "rose" or "pink"                                                 => "Pink",
                "violet" or "purple"                                             => "Purple",
                "orange"                                                         => "Orange",
                "bleu" or "blue"                                                 => "Blue",
                "rouge" or "red"                                                 => "Red",
                _ => "Light"
            };
        }
        catch { return "Light"; }
    }

    /// <summary>
    /// Selects the first combo item whose Tag or displayed text matches the normalized key,
    /// ignoring case. If nothing matches, the current selection is left unchanged.
    /// </summary>
    private void SelectComboForTheme(string themeKeyOrLabel)
    {
        // Normalization runs before the null check on CmbTheme, so it is called even when there is
        // no combo to update.
        themeKeyOrLabel = NormalizeThemeKey(themeKeyOrLabel);
        if (CmbTheme == null) return;
        foreach (var obj in CmbTheme.Items)
        {
            if (obj is not ComboBoxItem cb) continue;
            var tag = cb.Tag as string;
            // The Tag is checked before the label of the same item, and the first matching item
            // ends the search.
            if (!string.IsNullOrWhiteSpace(tag) && string.Equals(tag, themeKeyOrLabel, StringComparison.OrdinalIgnoreCase))
            { CmbTheme.SelectedItem = cb; return; }

            var label = cb.Content?.ToString();
            if (!string.IsNullOrWhiteSpace(label) && string.Equals(label, themeKeyOrLabel, StringComparison.OrdinalIgnoreCase))
            { CmbTheme.SelectedItem = cb; return; }
        }
    }

    /// <summary>
    /// Loaded can fire more than once for a window. The flag limits the configured theme to the
    /// first time.
    /// </summary>
    private void OnMainWindowLoaded_ApplyThemeOnce(object sender, RoutedEventArgs e)
    {
        if (_themeAppliedOnLoad) return;
        // The flag is set before Apply runs, so a theme that throws is not retried on a later
        // Loaded; the exception is swallowed.
        _themeAppliedOnLoad = true;
        try
        {
            Services.ThemeService.Apply(_cfg.Theme, false);
        }
        catch { }
    }

    /// <summary>
    /// Replaces the active theme dictionary with the one named by themeName, which may be an
    /// English or French name. A null name becomes "Dark", and any name not listed here, including
    /// an empty one, also loads Dark.xaml.
    /// </summary>
    private void ApplyTheme(string themeName)
    {
        var app = System.Windows.Application.Current;
        var merged = app.Resources.MergedDictionaries;

        // Retirer d’abord les thèmes déjà appliqués (référence /Themes/...)
        for (int i = merged.Count - 1; i >= 0; i--)
        {
            // The loop walks backwards so that RemoveAt does not shift the entries not yet
            // checked. Any merged dictionary whose Source contains "/Themes/" counts as a theme,
            // so only one remains after the Add below.
            var src = merged[i].Source?.OriginalString ?? string.Empty;
            if (src.IndexOf("/Themes/", StringComparison.OrdinalIgnoreCase) >= 0)
                merged.RemoveAt(i);
        }

        var comp = "/AccessibleGameControls;component/Themes/";
        // This is the fallback for every name that matches none of the branches below. For
        // example, " Rouge " is trimmed to "Rouge" and loads Rouge.xaml, while "Yellow" loads
        // Dark.xaml.
        var uri = comp + "Dark.xaml";

        // Matching below uses the trimmed key.
        var key = themeName?.Trim() ?? "Dark";

        // Thèmes clairs
        if (string.Equals(key, "Light", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(key, "Clair", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(key, "Blanc", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(key, "White", StringComparison.OrdinalIgnoreCase))
        {
            uri = comp + "Light.xaml";
        }
        // Thèmes foncés
        else if (string.Equals(key, "Dark", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(key, "Gris", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(key, "Sombre", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(key, "Gray", StringComparison.OrdinalIgnoreCase))
        {
            uri = comp + "Dark.xaml";
        }
        else if (string.Equals(key, "Green", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(key, "Vert",  StringComparison.OrdinalIgnoreCase))                uri = comp + "Vert.xaml";
        else if (string.Equals(key, "Pink",  StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(key, "Rose",  StringComparison.OrdinalIgnoreCase))                uri = comp + "Rose.xaml";
        else if (string.Equals(key, "Purple", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(key, "Violet", StringComparison.OrdinalIgnoreCase))               uri = comp + "Violet.xaml";
        else if (string.Equals(key, "Orange", StringComparison.OrdinalIgnoreCase))               uri = comp + "Orange.xaml";
        else if (string.Equals(key, "Blue",  StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(key, "Bleu",  StringComparison.OrdinalIgnoreCase))                uri = comp + "Bleu.xaml";
        else if (string.Equals(key, "Red",   StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(key, "Rouge", StringComparison.OrdinalIgnoreCase))                uri = comp + "Rouge.xaml";
        else if (string.Equals(key, "HighContrast", StringComparison.OrdinalIgnoreCase))
        {
            uri = comp + "HighContrast.xaml";
        }

        // Adding the new dictionary after the old ones are removed means its resources are the
        // ones resolved afterwards.
        merged.Add(new ResourceDictionary { Source = new Uri(uri, UriKind.RelativeOrAbsolute) });

        // Redessiner les zones après le changement de thème
        try
        {
            // Joystick zones are drawn from the current resources, so they are redrawn here. Any
            // overlay or joystick that is null is skipped.
            _overlay?.LeftJoystick?.DrawZones();
            _overlay?.RightJoystick?.DrawZones();
            _overlay?.SingleJoystick?.DrawZones();
        }
        catch { }
    }

    /// <summary>
    /// Rebuilds every keyboard key list from the same entries, in a fixed order: letters, digits,
    /// navigation keys, numpad, F1 to F12, then symbols. The navigation names come from
    /// LocalizedKeyLabel.
    /// </summary>
    private void PopulateKeyCatalog(string lang)
    {
        if (CmbKeyCatalog == null) return;
        // The left list is required, while the right, macro and webcam lists may be missing, so
        // they are cleared and filled with null checks. The webcam handlers are held meanwhile,
        // so refilling never writes a key into the current zone.
        _webLoading = true;
        CmbKeyCatalog.Items.Clear();
        CmbKeyCatalogRight?.Items.Clear();
        CmbMacroKey?.Items.Clear();
        CmbWebcamKey?.Items.Clear();

        // Each entry pairs the displayed text with the key name stored in Tag. Only the display
        // text differs between languages.
        var entries = new List<(string Display, string KeyName)>();

        // A–Z, then 0–9 (letters and digits are not localized)
        for (char c = 'A'; c <= 'Z'; c++) entries.Add((c.ToString(), c.ToString()));
        for (char d = '0'; d <= '9'; d++) entries.Add((d.ToString(), d.ToString()));

        // Navigation / editing
        entries.Add((LocalizedKeyLabel("Key.Left"), "Left"));
        entries.Add((LocalizedKeyLabel("Key.Right"), "Right"));
        entries.Add((LocalizedKeyLabel("Key.Up"), "Up"));
        entries.Add((LocalizedKeyLabel("Key.Down"), "Down"));
        entries.Add((LocalizedKeyLabel("Key.Space"), "Space"));
        entries.Add((LocalizedKeyLabel("Key.Enter"), "Enter"));
        entries.Add((LocalizedKeyLabel("Key.Tab"), "Tab"));
        entries.Add((LocalizedKeyLabel("Key.LeftCtrl"), "LeftCtrl"));
        entries.Add((LocalizedKeyLabel("Key.RightCtrl"), "RightCtrl"));
        entries.Add((LocalizedKeyLabel("Key.LeftShift"), "LeftShift"));
        entries.Add((LocalizedKeyLabel("Key.RightShift"), "RightShift"));
        entries.Add((LocalizedKeyLabel("Key.LeftAlt"), "LeftAlt"));
        entries.Add((LocalizedKeyLabel("Key.RightAlt"), "RightAlt"));
        entries.Add((LocalizedKeyLabel("Key.Esc"), "Esc"));
        entries.Add((LocalizedKeyLabel("Key.Backspace"), "Backspace"));
        entries.Add((LocalizedKeyLabel("Key.Delete"), "Delete"));
        entries.Add((LocalizedKeyLabel("Key.Insert"), "Insert"));
        entries.Add((LocalizedKeyLabel("Key.Home"), "Home"));
        entries.Add((LocalizedKeyLabel("Key.End"), "End"));
        entries.Add((LocalizedKeyLabel("Key.PageUp"), "PageUp"));
        entries.Add((LocalizedKeyLabel("Key.PageDown"), "PageDown"));
        entries.Add((LocalizedKeyLabel("Key.CapsLock"), "CapsLock"));
        entries.Add((LocalizedKeyLabel("Key.PrintScreen"), "PrintScreen"));
        entries.Add((LocalizedKeyLabel("Key.ScrollLock"), "ScrollLock"));
        entries.Add((LocalizedKeyLabel("Key.Pause"), "Pause"));
        // The displayed "Key.Menu" label is stored under the key name "Apps".
        entries.Add((LocalizedKeyLabel("Key.Menu"), "Apps"));
        entries.Add((LocalizedKeyLabel("Key.Windows"), "Windows"));

        // Numpad
        for (int i = 0; i <= 9; i++) entries.Add(($"Numpad {i}", $"Numpad{i}"));
        entries.Add(("Numpad +", "NumpadAdd"));
        entries.Add(("Numpad -", "NumpadSubtract"));
        entries.Add(("Numpad *", "NumpadMultiply"));
        entries.Add(("Numpad /", "NumpadDivide"));
        entries.Add(("Numpad .", "NumpadDecimal"));

        // F1–F12
        for (int f = 1; f <= 12; f++) entries.Add(($"F{f}", $"F{f}"));

        // OEM symbols
        entries.Add(("-", "Minus"));
        entries.Add(("=", "Equals"));
        entries.Add(("[", "LeftBracket"));
        entries.Add(("]", "RightBracket"));
        entries.Add((";", "Semicolon"));
        entries.Add(("'", "Quote"));
        entries.Add((",", "Comma"));
        entries.Add((".", "Period"));
        entries.Add(("/", "Slash"));
        entries.Add(("\\", "Backslash"));
        entries.Add(("~", "Tilde"));

        // Duplicate key names are skipped, ignoring case, so each key name appears at most once
        // per list.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in entries)
        {
            if (!seen.Add(e.KeyName)) continue;
            var vk = Services.KeyboardSimulator.VkFromName(e.KeyName);
            // A name the keyboard simulator cannot map, shown by a result of 0, is left out of
            // every list, so no list offers a key that cannot be sent.
            if (vk == 0) continue;
            // Each list gets its own ComboBoxItem, because a WPF element can belong to only one
            // items control at a time.
            var left = new ComboBoxItem { Content = e.Display, Tag = e.KeyName };
            CmbKeyCatalog.Items.Add(left);
            CmbKeyCatalogRight?.Items.Add(new ComboBoxItem { Content = e.Display, Tag = e.KeyName });
            CmbMacroKey?.Items.Add(new ComboBoxItem { Content = e.Display, Tag = e.KeyName });
            CmbWebcamKey?.Items.Add(new ComboBoxItem { Content = e.Display, Tag = e.KeyName });
        }
        _webLoading = false;
        // The current zone's saved key is shown again in the refilled list.
        if (CmbWebcamKey != null) ChargerZoneDansControles();

        // Toujours inclure les entrées manettes
        PopulatePadCatalog();
    }

    /// <summary>
    /// Fills the gamepad button lists with the same twelve entries. Each Tag has the "Pad." prefix,
    /// which lets it share selection code with keyboard names without clashing. CmbPadCatalog is
    /// required, and the right and macro lists are optional.
    /// </summary>
    private void PopulatePadCatalog()
    {
        try
        {
            if (CmbPadCatalog == null) return;
            CmbPadCatalog.Items.Clear();
            CmbPadCatalogRight?.Items.Clear();
            CmbMacroPad?.Items.Clear();
            // The entries are listed as shoulder buttons, triggers and stick clicks after the face
            // buttons, and that order is the order shown in the lists.
            var entries = new[]
            {
                ("🎮 A", "Pad.A"), ("🎮 B", "Pad.B"), ("🎮 X", "Pad.X"), ("🎮 Y", "Pad.Y"),
                ("🎮 LB", "Pad.LB"), ("🎮 RB", "Pad.RB"), ("🎮 LT", "Pad.LT"), ("🎮 RT", "Pad.RT"),
                ("🎮 Start", "Pad.Start"), ("🎮 Back", "Pad.Back"), ("🎮 L3", "Pad.L3"), ("🎮 R3", "Pad.R3"),
            };
            foreach (var e in entries)
            {
                CmbPadCatalog.Items.Add(new ComboBoxItem { Content = e.Item1, Tag = e.Item2 });
                CmbPadCatalogRight?.Items.Add(new ComboBoxItem { Content = e.Item1, Tag = e.Item2 });
                CmbMacroPad?.Items.Add(new ComboBoxItem { Content = e.Item1, Tag = e.Item2 });
            }
        }
        catch (Exception ex)
        {
            // A failure is logged, not thrown, so a key catalog refresh still completes; the pad
            // lists may then be left partly filled.
            Logger.Error(ex, "MainWindow.PopulatePadCatalog");
        }
    }
}
