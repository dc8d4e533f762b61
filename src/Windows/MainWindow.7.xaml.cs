/*
 * Keeps the joystick, D-pad, button, language and profile settings in step between the window's
 * controls, the shared config object _cfg and the overlay _overlay. Apply paths read text boxes or
 * _cfg and push the values into the overlay, then save. Restore paths copy _cfg back into the
 * controls. Handlers attached to the overlay write dragged positions back into _cfg and save them
 * at once, and SyncCfgFromOverlayForProfile copies the overlay's live state into _cfg before a
 * profile is stored. The flags _suspendOverlayUpdates and _overlayHasSettings gate some of these
 * transfers.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using AccessibleGameControls.Controls;
using System.Windows.Threading;
using System.Text.Json;
using AccessibleGameControls.Services;
using System.Linq;

namespace AccessibleGameControls.Windows;

public partial class MainWindow
{
    // Remplit les champs du joystick unique selon un profil de touches
    private void FillSingleJoystickFields(string profile, bool isLeft)
    {
        // The profile picks the four key names. For example, "ZQSD" gives up Z, left Q, down S and
        // right D, and "Arrows" gives the arrow key names.
        string left, right, up, down;
        switch (profile)
        {
            case "Arrows":
                left = "Left"; right = "Right"; up = "Up"; down = "Down";
                break;
            case "ZQSD":
                left = "Q"; right = "D"; up = "Z"; down = "S";
                break;
            case "WASD":
                left = "A"; right = "D"; up = "W"; down = "S";
                break;
            // An unknown or empty profile returns before any box is touched, so the boxes keep
            // their current text.
            default:
                return;
        }
        // isLeft chooses which set of four boxes receives the keys. Each box is null-checked on
        // its own, so a missing box is skipped while the others are still filled.
        if (isLeft)
        {
            if (TxtSingleLeftUp != null) TxtSingleLeftUp.Text = up;
            if (TxtSingleLeftDown != null) TxtSingleLeftDown.Text = down;
            if (TxtSingleLeftLeft != null) TxtSingleLeftLeft.Text = left;
            if (TxtSingleLeftRight != null) TxtSingleLeftRight.Text = right;
        }
        else
        {
            if (TxtSingleRightUp != null) TxtSingleRightUp.Text = up;
            if (TxtSingleRightDown != null) TxtSingleRightDown.Text = down;
            if (TxtSingleRightLeft != null) TxtSingleRightLeft.Text = left;
            if (TxtSingleRightRight != null) TxtSingleRightRight.Text = right;
        }
    }

    /// <summary>
    /// Any exception from the apply is caught and dropped, so the click gives no error message.
    /// </summary>
    private void BtnApplySingleJoyMap_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ApplySingleJoystickKeys();
        }
        catch { }
    }

    /// <summary>
    /// Reads the eight single-joystick boxes into _cfg, pushes them to the overlay, then schedules
    /// a debounced save. With no overlay it returns before anything is written, so _cfg keeps its
    /// old keys. Text is trimmed, so " q " becomes "q". A null box falls back to a default such as
    /// "Up" or "W", but an empty box stays an empty string, because ?? only replaces null.
    /// </summary>
    void ApplySingleJoystickKeys()
    {
        if (_overlay == null) return;
        try
        {
            _cfg.SingleJoystickLeftUp = TxtSingleLeftUp?.Text?.Trim() ?? "Up";
            _cfg.SingleJoystickLeftDown = TxtSingleLeftDown?.Text?.Trim() ?? "Down";
            _cfg.SingleJoystickLeftLeft = TxtSingleLeftLeft?.Text?.Trim() ?? "Left";
            _cfg.SingleJoystickLeftRight = TxtSingleLeftRight?.Text?.Trim() ?? "Right";
            _cfg.SingleJoystickRightUp = TxtSingleRightUp?.Text?.Trim() ?? "W";
            _cfg.SingleJoystickRightDown = TxtSingleRightDown?.Text?.Trim() ?? "S";
            _cfg.SingleJoystickRightLeft = TxtSingleRightLeft?.Text?.Trim() ?? "A";
            _cfg.SingleJoystickRightRight = TxtSingleRightRight?.Text?.Trim() ?? "D";
            // _cfg is written first, so the overlay and the saved config receive the same strings.
            // The left keys go through ApplySingleJoystickLeftKeys and the right keys through the
            // ByName variant.
            _overlay.ApplySingleJoystickLeftKeys(_cfg.SingleJoystickLeftUp, _cfg.SingleJoystickLeftDown, _cfg.SingleJoystickLeftLeft, _cfg.SingleJoystickLeftRight);
            _overlay.ApplySingleJoystickRightKeysByName(_cfg.SingleJoystickRightUp, _cfg.SingleJoystickRightDown, _cfg.SingleJoystickRightLeft, _cfg.SingleJoystickRightRight);
            SettingsStore.SaveDebounced(_cfg);
        }
        catch { }
    }

    // Appelé par le bouton ChkSingleJoystick
    private void ApplySingleJoystickMode()
    {
        // Without an overlay, the checkbox state is not recorded in _cfg either.
        if (_overlay == null) return;
        // An indeterminate (null) IsChecked counts as unchecked.
        bool single = ChkSingleJoystick?.IsChecked == true; _cfg.SingleJoystickMode = single;
        _overlay.SetSingleJoystickMode(single);

        // In single mode the saved keys are applied first, then size, opacity, lock and position.
        // The size comes from the LeftJoystick entry, while opacity, lock and position come from
        // the SingleJoystick entry.
        if (single)
        {
            // Appliquer les touches sauvegardées (JSON -> VirtualKeyCodes)
            _overlay.ApplySingleJoystickLeftKeys(
                _cfg.SingleJoystickLeftUp ?? "Up", _cfg.SingleJoystickLeftDown ?? "Down", _cfg.SingleJoystickLeftLeft ?? "Left", _cfg.SingleJoystickLeftRight ?? "Right");
            _overlay.ApplySingleJoystickRightKeysByName(
                _cfg.SingleJoystickRightUp ?? "W", _cfg.SingleJoystickRightDown ?? "S", _cfg.SingleJoystickRightLeft ?? "A", _cfg.SingleJoystickRightRight ?? "D");

            // TAILLE / OPACITÉ / VERROU / POSITION DU JOYSTICK UNIQUE
            _overlay.SetSingleJoystickSize(_cfg.LeftJoystick.Size); _overlay.SetSingleJoystickOpacity(_cfg.SingleJoystick.Opacity);
            _overlay.SetSingleJoystickLock(_cfg.SingleJoystick.Locked);
            _overlay.SetSingleJoystickPosition(_cfg.SingleJoystick.Left, _cfg.SingleJoystick.Top);
        }
        else
        {
            // MODE DEUX JOYSTICKS : RÉAPPLIQUER LE PROFIL LOGIQUE GAUCHE / DROITE
            LeftJoystickApply();  // TOUJOURS RÉAPPLIQUER LE PROFIL LOGIQUE GAUCHE
            // In two-joystick mode both sides are re-applied from _cfg. Visibility is then synced,
            // and the catalogue mapping is re-applied when ZoneMode is on.
            RightJoystickApply(); // TOUJOURS RÉAPPLIQUER LE PROFIL LOGIQUE DROITE
            // Restore joysticks visibility from config, and sync the Show/Hide toggle
            SyncJoyVisibleToggleFromConfig();
            // Si le mode catalogue est actif, réappliquer immédiatement le catalogue aux joysticks gauche/droit
            if (_cfg.ZoneMode) try { ApplyZoneModeToOverlay(); } catch { }
        }

        // RESTAURER UI POUR LA SECTION DU JOYSTICK UNIQUE VISIBLE UNIQUEMENT DANS LE MODE UNIQUE
        try { RestoreSingleJoystickProfileUI(); } catch { }

        // The save comes after the UI restore, so the mode flag set above is persisted whichever
        // branch ran.
        SettingsStore.SaveDebounced(_cfg);
    }

    /// <summary>
    /// Checks TogJoyVisible when either joystick is visible in the config. Saving and restoring the
    /// previous flag, rather than resetting it to false, keeps an outer suspension in force when
    /// this runs inside another suspended update.
    /// </summary>
    private void SyncJoyVisibleToggleFromConfig()
    {
        try
        {
            if (TogJoyVisible == null) return;
            // For example, a hidden left joystick with a visible right one still checks the
            // toggle.
            bool anyVisible = _cfg.LeftJoystick.Visible || _cfg.RightJoystick.Visible;
            // Only the toggle follows the config: its handler must not write the sliders and
            // this value back into the joysticks.
            bool savedSuspend = _suspendOverlayUpdates;
            _suspendOverlayUpdates = true;
            try { TogJoyVisible.IsChecked = anyVisible; }
            finally { _suspendOverlayUpdates = savedSuspend; }
        }
        catch { }
    }

    /// <summary>
    /// Load-time counterpart of ApplySingleJoystickMode. It sets the checkbox from _cfg instead of
    /// reading it. It does not save, and when single mode is off it does not re-apply the
    /// two-joystick layout.
    /// </summary>
    private void ApplySingleJoystickFromConfig()
    {
        if (_overlay == null) return;
        try
        {
            if (ChkSingleJoystick != null) ChkSingleJoystick.IsChecked = _cfg.SingleJoystickMode;
            _overlay.SetSingleJoystickMode(_cfg.SingleJoystickMode);
            if (_cfg.SingleJoystickMode)
            {
                // Appliquer les touches sauvegardées (JSON -> VirtualKeyCodes)
                _overlay.ApplySingleJoystickLeftKeys(
                    _cfg.SingleJoystickLeftUp ?? "Up", _cfg.SingleJoystickLeftDown ?? "Down", _cfg.SingleJoystickLeftLeft ?? "Left", _cfg.SingleJoystickLeftRight ?? "Right");
                _overlay.ApplySingleJoystickRightKeysByName(
                    _cfg.SingleJoystickRightUp ?? "W", _cfg.SingleJoystickRightDown ?? "S", _cfg.SingleJoystickRightLeft ?? "A", _cfg.SingleJoystickRightRight ?? "D");
                _overlay.SetSingleJoystickSize(_cfg.LeftJoystick.Size); _overlay.SetSingleJoystickOpacity(_cfg.SingleJoystick.Opacity);
                _overlay.SetSingleJoystickLock(_cfg.SingleJoystick.Locked);
                _overlay.SetSingleJoystickPosition(_cfg.SingleJoystick.Left, _cfg.SingleJoystick.Top);
                // Restore joystick deadzone, sensitivity and diagonals from LeftJoystick mapping if available
                try
                {
                    // Deadzone, sensitivity and diagonals are copied only when a left mapping exists;
                    // otherwise the single joystick keeps its current values.
                    if (_overlay != null && _overlay.SingleJoystick is not null)
                    {
                        // Deadzone, sensitivity and diagonals for the single joystick come from
                        // the left joystick's mapping, so both share those values.
                        if (_cfg.LeftJoystick?.Mapping != null)
                        {
                            _overlay.SingleJoystick.Deadzone = _cfg.LeftJoystick.Mapping.Deadzone;
                            _overlay.SingleJoystick.Sensitivity = _cfg.LeftJoystick.Mapping.Sensitivity;
                            _overlay.SingleJoystick.AllowDiagonals = _cfg.LeftJoystick.Mapping.AllowDiagonals;
                        }
                    }
                }
                catch { }
            }
            // RESTAURER UI POUR LA SECTION DU JOYSTICK UNIQUE VISIBLE UNIQUEMENT DANS LE MODE UNIQUE
            try { RestoreSingleJoystickProfileUI(); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// Shows the options panel only in single mode, then fills the eight boxes from _cfg. Null
    /// values show the same defaults the apply paths use, so a restore followed by an apply keeps
    /// the text. Each box has its own try, so one failure does not stop the rest.
    /// </summary>
    private void RestoreSingleJoystickProfileUI()
    {
        if (PnlSingleJoystickOptions != null)
            PnlSingleJoystickOptions.Visibility = _cfg.SingleJoystickMode ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // Restaurer les touches des joysticks uniques sauvegardées DANS LE JSON DANS LA FENETRE
        try { if (TxtSingleLeftUp != null) TxtSingleLeftUp.Text = _cfg.SingleJoystickLeftUp ?? "Up"; }
        catch { }
        try { if (TxtSingleLeftDown != null) TxtSingleLeftDown.Text = _cfg.SingleJoystickLeftDown ?? "Down"; }
        catch { }
        try { if (TxtSingleLeftLeft != null) TxtSingleLeftLeft.Text = _cfg.SingleJoystickLeftLeft ?? "Left"; }
        catch { }
        try { if (TxtSingleLeftRight != null) TxtSingleLeftRight.Text = _cfg.SingleJoystickLeftRight ?? "Right"; }
        catch { }
        try { if (TxtSingleRightUp != null) TxtSingleRightUp.Text = _cfg.SingleJoystickRightUp ?? "W"; }
        catch { }
        try { if (TxtSingleRightDown != null) TxtSingleRightDown.Text = _cfg.SingleJoystickRightDown ?? "S"; }
        catch { }
        try { if (TxtSingleRightLeft != null) TxtSingleRightLeft.Text = _cfg.SingleJoystickRightLeft ?? "A"; }
        catch { }
        try { if (TxtSingleRightRight != null) TxtSingleRightRight.Text = _cfg.SingleJoystickRightRight ?? "D"; }
        catch { }
    }

    /// <summary>
    /// Pushes the RightJoystick config into the overlay. The control is sized as a square of Size,
    /// and visibility is applied last. Puck shape and images are each wrapped in a try, so a bad
    /// shape or image file does not block the remaining settings.
    /// </summary>
    private void RightJoystickApply()
    {
        if (_overlay == null) return;
        _overlay.RightJoystick.SetPosition(_cfg.RightJoystick.Left, _cfg.RightJoystick.Top);
        _overlay.RightJoystick.Width = _cfg.RightJoystick.Size; _overlay.RightJoystick.Height = _cfg.RightJoystick.Size;
        _overlay.RightJoystick.Opacity = _cfg.RightJoystick.Opacity;
        _overlay.RightJoystick.IsLocked = _cfg.RightJoystick.Locked; _overlay.RightJoystick.ShowGlyph = _cfg.ShowGlyphRight;
        try { _overlay.RightJoystick.SetPuckShape(_cfg.RightJoystick.PuckShape); } catch { }
        // ImageStore.GetFullPath turns the stored image file name into the path handed to the
        // control.
        try { _overlay.RightJoystick.SetPuckBackgroundImage(ImageStore.GetFullPath(_cfg.RightJoystick.PuckImageFile)); } catch { }
        try { _overlay.RightJoystick.SetBaseBackgroundImage(ImageStore.GetFullPath(_cfg.RightJoystick.ImageFile)); } catch { }
        _overlay.RightJoystick.Visibility = _cfg.RightJoystick.Visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Attaches drag handlers to each overlay control. Each handler reads the control's new
    /// position into _cfg and calls SettingsStore.Save directly, not the debounced save. Each call
    /// of this method adds another set of handlers.
    /// </summary>
    private void HookOverlayEvents()
    {
        if (_overlay == null) return;

        _overlay.LeftJoystick.PositionChanged += (_, __) => {
            var (l, t) = _overlay.LeftJoystick.GetPosition(); _cfg.LeftJoystick.Left = l; _cfg.LeftJoystick.Top = t;
            SettingsStore.Save(_cfg);
        };
        _overlay.RightJoystick.PositionChanged += (_, __) => {
            var (l, t) = _overlay.RightJoystick.GetPosition(); _cfg.RightJoystick.Left = l; _cfg.RightJoystick.Top = t;
            SettingsStore.Save(_cfg);
        };
        // The single joystick's position is read through the overlay's GetSingleJoystickPosition,
        // not through the control itself.
        _overlay.SingleJoystick.PositionChanged += (_, __) => {
            var (l, t) = _overlay.GetSingleJoystickPosition(); _cfg.SingleJoystick.Left = l; _cfg.SingleJoystick.Top = t;
            SettingsStore.Save(_cfg);
        };
        // The D-pad is hooked through the overlay's own helper and reads its position with
        // GetDPadPosition.
        _overlay.HookDPadPositionChanged(new EventHandler((_, __) => {
            var (l, t) = _overlay.GetDPadPosition(); _cfg.DPad.Left = l; _cfg.DPad.Top = t;
            SettingsStore.Save(_cfg);
        }));
        // BOUTONS : assigner des index stables pour CHAQUE bouton puis s'abonner à chacun
        int i = 0; foreach (var btn in _overlay.AllButtons())
        {
            // Each handler needs its own copy of the index. i is declared outside the loop, so
            // capturing it directly would give every handler its final value; with three buttons,
            // all of them would write entry 3.
            int idx = i; // capture
            btn.PositionChanged += (_, __) =>
            {
                // Grows the list before indexing. For example, a drag on index 4 with three
                // entries adds two entries and raises ButtonCount to 5.
                EnsureButtonsSize(idx + 1);
                var (l, t) = btn.GetPosition();
                _cfg.Buttons[idx].Left = l; _cfg.Buttons[idx].Top = t;
                SettingsStore.Save(_cfg);
            };
            i++;
        }
    }

    // S'assurer que la liste et le compteur couvrent au moins 'count' boutons
    private void EnsureButtonsSize(int count)
    {
        while (_cfg.Buttons.Count < count) _cfg.Buttons.Add(new ButtonConfig());
        // ButtonCount is only ever raised here, and the list is never shrunk.
        if (_cfg.ButtonCount < count) _cfg.ButtonCount = count;
    }

    // Rafraîchit les combos des boutons après changement de 'ButtonCount'
    private void RefreshButtonCombos()
    {
        // The count is clamped to 1–25 before it becomes an index. A count of 0 selects index 0,
        // and 30 selects index 24.
        if (CmbButtonCount != null) { int n = _cfg.ButtonCount; if (n < 1) n = 1; if (n > 25) n = 25; CmbButtonCount.SelectedIndex = n - 1; }
        if (CmbButtonTarget != null)
        {
            // The selected index is kept across the rebuild. If it no longer fits, for example
            // index 7 after the count drops to 5, the first item is selected instead. Tag holds
            // the fixed "Button i" text, while Content is localized.
            int keep = CmbButtonTarget.SelectedIndex; CmbButtonTarget.Items.Clear();
            for (int i = 1; i <= _cfg.ButtonCount; i++)
                CmbButtonTarget.Items.Add(new ComboBoxItem { Tag = $"Button {i}", Content = $"{LocalizationService.Get("Lbl.Button")} {i}" });
            if (keep >= 0 && keep < CmbButtonTarget.Items.Count) (CmbButtonTarget.Items[keep] as ComboBoxItem)!.IsSelected = true;
            else if (CmbButtonTarget.Items.Count > 0) (CmbButtonTarget.Items[0] as ComboBoxItem)!.IsSelected = true;
        }
    }

    // -------------------------------------------------------------------
    // Language externe (depuis Menu)
    // -------------------------------------------------------------------
    public void SetLanguageExternally(string lang)
    {
        try
        {
            // A null language is treated as "fr", and any unknown code maps to index 0.
            int idx = (lang ?? "fr").ToLowerInvariant() switch 
            { 
                "fr" => 0, 
                "en" => 1, 
                "es" => 2, 
                "zh" => 3, 
                "hi" => 4, 
                "ar" => 5, 
                _ => 0 
            };
            // Dispatcher.Invoke runs the update synchronously on the window's thread, so this
            // method can be called from another thread.
            Dispatcher.Invoke(() =>
            {
                if (CmbLanguage == null) return;
                // Changing SelectedIndex raises CmbLanguage_SelectionChanged, which saves and
                // refreshes. When the index already matches, no event fires, so the refresh is
                // done here directly from _cfg.Language.
                if (CmbLanguage.SelectedIndex != idx) CmbLanguage.SelectedIndex = idx;
                else
                {
                    PopulateKeyCatalog(_cfg.Language);
                    ResourceHelper.ApplyLanguageDictionary(_cfg.Language);
                    LocalizationService.SetLanguage(_cfg.Language);
                    LocalizationService.ApplyRtlByLanguage(_cfg.Language);
                }
            });
        }
        catch (Exception ex) { Logger.Error(ex, "SetLanguageExternally failed"); }
    }

    /// <summary>
    /// Maps the combo index to a language code. A -1 or out-of-range index falls back to "fr". The
    /// choice is saved at once, then the key catalogue, resource dictionary, localization and
    /// right-to-left layout are refreshed in that order.
    /// </summary>
    private void CmbLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Adapté pour 6 langues
        if (CmbLanguage?.SelectedIndex == 0) _cfg.Language = "fr";
        else if (CmbLanguage?.SelectedIndex == 1) _cfg.Language = "en";
        else if (CmbLanguage?.SelectedIndex == 2) _cfg.Language = "es";
        else if (CmbLanguage?.SelectedIndex == 3) _cfg.Language = "zh";
        else if (CmbLanguage?.SelectedIndex == 4) _cfg.Language = "hi";
        else if (CmbLanguage?.SelectedIndex == 5) _cfg.Language = "ar";
        else
            _cfg.Language = "fr";

        SettingsStore.Save(_cfg);
        // Rafraîchir le catalogue de Clavier et Souris pour changer la langue
        PopulateKeyCatalog(_cfg.Language);
        ResourceHelper.ApplyLanguageDictionary(_cfg.Language);
        LocalizationService.SetLanguage(_cfg.Language);
        LocalizationService.ApplyRtlByLanguage(_cfg.Language);

        // Rafraîchir la case Ajouter / Enlever les glyphes à chaque sélection de la langue
        try
        {
            // In Both mode the glyph box is checked only when both sides show glyphs; left on and
            // right off gives unchecked.
            var target = CurrentJoystickTarget();
            if (target == "Left")
                ChkJoyGlyph.IsChecked = _cfg.ShowGlyphLeft;
            else if (target == "Right")
                ChkJoyGlyph.IsChecked = _cfg.ShowGlyphRight;
            else // Both
                ChkJoyGlyph.IsChecked = _cfg.ShowGlyphLeft && _cfg.ShowGlyphRight;
        }
        catch (Exception ex) { Logger.Error(ex, "MainWindow handler failed"); }

        // Rafraîchir l'overlay pour appliquer immédiatement le changement de langue aux glyphes
        try
        {
            // The overlay is ensured first. The ?. still skips the glyph refresh if _overlay
            // remains null.
            EnsureOverlayExists();
            _overlay?.RefreshJoystickGlyphs();
        }
        catch (Exception ex) { Logger.Error(ex, "MainWindow handler failed"); }
    }

    /// <summary>
    /// Rebuilds the list from SettingsStore.ListProfiles. The previous selection is lost, and
    /// SelectProfileInList can select an entry again by name.
    /// </summary>
    private void RefreshProfiles()
    {
        if (LstProfiles == null) return;
        LstProfiles.Items.Clear();
        foreach (var name in SettingsStore.ListProfiles())
            LstProfiles.Items.Add(new ListBoxItem { Content = name });
    }

    // Copie l'état actuel de l'overlay dans _cfg avant sauvegarde du profil
    private void SyncCfgFromOverlayForProfile()
    {
        // Each group of settings is copied in its own try, so a failure in one group still lets
        // the others reach _cfg. Combo-based values overwrite _cfg only when the selected tag is
        // not blank.
        try
        {
            // Without an overlay that has been given the settings (Show overlay, a profile load)
            // nothing is copied, and the config keeps its last stored values.
            if (_overlay == null || !_overlayHasSettings) return;
            // Gauche (couvre le mode catalogue aussi)
            try { var (l, t) = _overlay.LeftJoystick.GetPosition(); _cfg.LeftJoystick.Left = l; _cfg.LeftJoystick.Top = t; _cfg.LeftJoystick.Size = _overlay.LeftJoystick.Width; _cfg.LeftJoystick.Opacity = _overlay.LeftJoystick.Opacity; _cfg.LeftJoystick.Visible = _overlay.LeftJoystick.Visibility == Visibility.Visible; _cfg.LeftJoystick.Locked = _overlay.LeftJoystick.IsLocked; } catch { }
            // Single cross joystick (if active)
            try
            {
                if (_cfg.SingleJoystickMode && _overlay?.SingleJoystick is not null)
                {
                    // The single joystick's position is copied only while single mode is on;
                    // otherwise the stored position is kept.
                    var (sl, stop2) = _overlay.GetSingleJoystickPosition();
                    _cfg.SingleJoystick.Left = sl;
                    _cfg.SingleJoystick.Top = stop2;
                }
            }
            catch { }
            // Droit
            try { var (l, t) = _overlay.RightJoystick.GetPosition(); _cfg.RightJoystick.Left = l; _cfg.RightJoystick.Top = t; _cfg.RightJoystick.Size = _overlay.RightJoystick.Width; _cfg.RightJoystick.Opacity = _overlay.RightJoystick.Opacity; _cfg.RightJoystick.Visible = _overlay.RightJoystick.Visibility == Visibility.Visible; _cfg.RightJoystick.Locked = _overlay.RightJoystick.IsLocked; } catch { }
            // Profil courant
            try { var p = (CmbJoyProfile?.SelectedItem as ComboBoxItem)?.Tag?.ToString(); if (!string.IsNullOrWhiteSpace(p)) _cfg.JoystickProfile = p; } catch { }
            // D-Pad: position, size, opacity, visible, locked
            try { var (dl, dt) = _overlay.GetDPadPosition(); _cfg.DPad.Left = dl; _cfg.DPad.Top = dt; } catch { }
            // D-pad size and opacity are read from the overlay's OverlaySize and OverlayOpacity,
            // not from the control's Width and Opacity.
            try { _cfg.DPad.Size = _overlay.DPad.OverlaySize; } catch { }
            try { _cfg.DPad.Opacity = _overlay.DPad.OverlayOpacity; } catch { }
            try { _cfg.DPad.Visible = _overlay.DPad.Visibility == Visibility.Visible; } catch { }
            // Force sync DPad locked state from overlay before save
            try { _cfg.DPad.Locked = _overlay.DPad.IsLocked; } catch { }
            // Directions du D-Pad
            try
            {
                // A missing item or blank tag leaves DirectionMode unchanged.
                var d = CmbDpadDirections?.SelectedItem as ComboBoxItem; var dtag = d?.Tag as string;
                if (!string.IsNullOrWhiteSpace(dtag)) _cfg.DPad.DirectionMode = dtag;
            }
            catch { }
            // Profil interne du D-Pad
            try { var dp = CmbDpadProfile?.SelectedItem as ComboBoxItem; var dpp = dp?.Tag as string; if (!string.IsNullOrWhiteSpace(dpp)) _cfg.DPad.Profile = NormalizeDPadProfileTag(dpp); } catch { }
            // Comportement DPad
            try { _cfg.DPad.Maintain = ChkDpadMaintain?.IsChecked == true; _cfg.DPad.TurboEnabled = ChkDpadTurbo?.IsChecked == true; if (SldTurboHz != null) _cfg.DPad.TurboHz = (int)SldTurboHz.Value; } catch { }
            // The previous line truncates TurboHz to an int, so 7.9 becomes 7. The dwell delay
            // keeps the slider's value as is.
            try { _cfg.DPad.DwellMode = ChkDpadDwell?.IsChecked == true; if (SldDpadDwellDelay != null) _cfg.DPad.DwellDelay = SldDpadDwellDelay.Value; } catch { }
            // Boutons virtuels: position, size, opacity, visible, locked
            try
            {
                // S'assurer que _cfg.Buttons a assez d'entrées pour le nombre configuré
                while (_cfg.Buttons.Count < _cfg.ButtonCount) _cfg.Buttons.Add(new ButtonConfig());

                // Overlay buttons are paired with _cfg.Buttons in enumeration order. The list was
                // padded above, so indexing up to ButtonCount cannot run past it. Buttons beyond
                // ButtonCount are not copied, and if the overlay has fewer buttons, the remaining
                // entries keep their old values.
                int idx = 0;
                foreach (var btn in _overlay.AllButtons())
                {
                    if (idx >= _cfg.ButtonCount) break;
                    var cfgBtn = _cfg.Buttons[idx];

                    // Position
                    try { var (l, t) = btn.GetPosition(); cfgBtn.Left = l; cfgBtn.Top = t; } catch { }

                    // Size / Opacity / Visible / Locked
                    try { cfgBtn.Size = btn.Width; } catch { }
                    try { cfgBtn.Opacity = btn.Opacity; } catch { }
                    try { cfgBtn.Visible = btn.Visibility == Visibility.Visible; } catch { }
                    try { cfgBtn.Locked = btn.IsLocked; } catch { }

                    // Mapping key / click mappings / modes
                    try { cfgBtn.Key = btn.VirtualKeyName ?? cfgBtn.Key; } catch { }
                    // ?? keeps the stored mapping when the button reports none, so a null never
                    // erases a saved mapping.
                    try { cfgBtn.LeftClickMapping = btn.LeftClickMapping ?? cfgBtn.LeftClickMapping; } catch { }
                    try { cfgBtn.RightClickMapping = btn.RightClickMapping ?? cfgBtn.RightClickMapping; } catch { }
                    try { cfgBtn.BothClickMapping = btn.BothClickMapping ?? cfgBtn.BothClickMapping; } catch { }
                    try { cfgBtn.Maintain = btn.Maintain; } catch { }
                    try { cfgBtn.TurboEnabled = btn.TurboEnabled; } catch { }
                    try { cfgBtn.TurboHz = btn.TurboHz; } catch { }
                    try { cfgBtn.DwellMode = btn.DwellMode; } catch { }
                    try { cfgBtn.DwellDelay = btn.DwellDelay; } catch { }

                    idx++;
                }
            }
            catch { }
        }
        catch { }
    }

    // Message d'état UI
    private void ProfileStatus(string message)
    {
        // A null message clears the status text instead of failing.
        try { if (TxtProfileStatus != null) TxtProfileStatus.Text = message ?? string.Empty; } catch { }
    }

    // -------------------------------------------------------------------------
    // SynchroProfile
    // -------------------------------------------------------------------------
    private void SetActiveProfile(string? name)
    {
        // A blank name clears ActiveProfileName to null and shows "—" in the label.
        ActiveProfileName = string.IsNullOrWhiteSpace(name) ? null : name;
        try
        {
            if (TxtActiveProfile != null)
                TxtActiveProfile.Text = string.IsNullOrWhiteSpace(name) ? "—" : name;
        }
        catch { }
    }

    /// <summary>
    /// The match is ordinal and case-sensitive, and the first match wins. With no match the current
    /// selection stays as it is.
    /// </summary>
    private void SelectProfileInList(string name)
    {
        try
        {
            if (LstProfiles == null) return;
            foreach (var item in LstProfiles.Items)
            {
                if (item is ListBoxItem lbi && string.Equals(lbi.Content?.ToString(), name, StringComparison.Ordinal))
                {
                    LstProfiles.SelectedItem = lbi;
                    return;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// The list selection wins over the trimmed text box; with "A" selected and "B" typed, "A" is
    /// returned. When both are blank the result is null.
    /// </summary>
    private string? CurrentProfileTarget()
    {
        // From list first
        string? fromList = (LstProfiles?.SelectedItem as ListBoxItem)?.Content?.ToString();
        // Then from box
        string? fromBox = TxtProfileName?.Text?.Trim();
        // Prefer list if both exist
        if (!string.IsNullOrWhiteSpace(fromList)) return fromList;
        if (!string.IsNullOrWhiteSpace(fromBox)) return fromBox;
        return null;
    }

}
