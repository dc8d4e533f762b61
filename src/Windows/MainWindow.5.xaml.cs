/*
 * Connects the settings window's controls to the on-screen overlay and to the saved configuration
 * `_cfg`. Most handlers follow the same path: read a control, write the matching `_cfg` field,
 * push the value to `_overlay`, then call `SettingsStore.Save` or `SaveDebounced`.
 * `ApplySettingsToUI` fills the controls from `_cfg` with `_suspendOverlayUpdates` raised, so the
 * handlers that fire during the fill skip their writes. `ApplySettingsToOverlay` pushes the whole
 * saved layout (D-Pad, joysticks, zone mode, webcam and per-button state) onto the overlay. The
 * helpers at the end make sure the webcam zone list always has a current zone before the UI reads
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AccessibleGameControls.Services;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using WinFormsScreen = System.Windows.Forms.Screen;
using WindowsIoPath = System.IO.Path;


namespace AccessibleGameControls.Windows
{
    public partial class MainWindow : Window
    {
        // Retourne l’index 1..25 du bouton sélectionné ; tolère "10 (A)"
        private int CurrentButtonIndex()
        {
            // With no selection or a null combo the result is 1. The tag is tried first: a
            // two-token tag such as "Btn 7" gives 7 from its second token, and a bare "7" parses
            // whole. Any other tag, such as "10 (A)", falls through to SelectedIndex + 1. The
            // value is not clamped here, so callers that index `_cfg.Buttons` check or rely on the
            // range themselves.
            if (CmbButtonTarget?.SelectedItem is ComboBoxItem item)
            {
                if (item.Tag is string tagStr)
                {
                    var parts = tagStr.Split(' ');
                    if (parts.Length == 2 && int.TryParse(parts[1], out var num)) return num;
                    if (int.TryParse(tagStr, out var num2)) return num2;
                }
                var idx = CmbButtonTarget.SelectedIndex;
                if (idx >= 0) return idx + 1;
            }
            return 1;
        }

        private void ApplyButtonFunction()
        {
            // While `ApplySettingsToUI` is filling controls, this handler chain would otherwise
            // write half-loaded values back into the overlay and the config.
            if (_suspendOverlayUpdates) return;
            if (_overlay == null) return;
            int btn = CurrentButtonIndex();

            bool maintain = ChkBtnMaintain?.IsChecked ?? false;
            bool turbo    = ChkBtnTurbo?.IsChecked ?? false;
            // A missing slider gives 12. The cast truncates (12.9 becomes 12), and the clamp keeps
            // the rate in 2..30, so 45 becomes 30 and 1 becomes 2.
            int hz        = (int)(SldTurboHz?.Value ?? 12);
            hz = Math.Max(2, Math.Min(30, hz));

            // 1) Applique la fonction sur le bon bouton
            _overlay.ApplyButtonFunction(btn, maintain, turbo, hz);

            // 2) Grille : auto-grow
            EnsureButtonsSize(btn);

            // 3) Sauvegarde de la config du bouton
            var cfg = _cfg.Buttons[btn - 1];
            // The config stores the same clamped rate the overlay just received, so a reload
            // reproduces what is on screen.
            cfg.Maintain     = maintain;
            cfg.TurboEnabled = turbo;
            cfg.TurboHz      = hz;
            // Saves immediately with `Save`, unlike the dwell handlers below, which call
            // `SaveDebounced`.
            SettingsStore.Save(_cfg);
        }

        /// <summary>
        /// The delay panel's visibility is updated before the suspend check, so it still follows
        /// the checkbox while `ApplySettingsToUI` fills controls.
        /// </summary>
        private void ChkBtnDwell_Changed(object sender, RoutedEventArgs e)
        {
            // Toujours mettre à jour l'affichage du contrôle quel que soit _suspendOverlayUpdates
            try
            {
                bool dwell = ChkBtnDwell?.IsChecked ?? false;
                if (PnlBtnDwellDelay != null)
                    PnlBtnDwellDelay.Visibility = dwell ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

                if (_suspendOverlayUpdates) return;
                int btn = CurrentButtonIndex();
                double delay = SldBtnDwellDelay?.Value ?? 1.0;
                // `CurrentButtonIndex` is not bounded, so this check keeps an index past the
                // configured buttons from touching the list.
                if (_cfg?.Buttons != null && btn >= 1 && btn <= _cfg.Buttons.Count)
                {
                    _cfg.Buttons[btn - 1].DwellMode = dwell;
                    _cfg.Buttons[btn - 1].DwellDelay = delay;
                    SettingsStore.SaveDebounced(_cfg);
                }

                // The overlay call has its own try, so an overlay failure is swallowed after the
                // config has already been written and saved.
                try { _overlay?.ApplyButtonDwell(btn, dwell, delay); } catch { }
            }
            catch { }
        }

        private void SldBtnDwellDelay_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // update the label always, but persist only when not suspended
            try
            {
                // Rounds to one decimal before both display and storage, e.g. 1.26 shows "1.3 s"
                // and 1.3 is saved and sent to the overlay.
                double v = Math.Round(SldBtnDwellDelay?.Value ?? 1.0, 1);
                if (LblBtnDwellDelay != null) LblBtnDwellDelay.Text = $"{v:F1} s";

                if (_suspendOverlayUpdates) return;
                int btn = CurrentButtonIndex();
                // The current checkbox state is read so the overlay always receives the dwell flag
                // and the delay together.
                bool dwell = ChkBtnDwell?.IsChecked ?? false;
                if (_cfg?.Buttons != null && btn >= 1 && btn <= _cfg.Buttons.Count)
                { _cfg.Buttons[btn - 1].DwellDelay = v; SettingsStore.SaveDebounced(_cfg); }

                try { _overlay?.ApplyButtonDwell(btn, dwell, v); } catch { }
            }
            catch { }
        }

        // ---- Helpers profils D-Pad
        private static string NormalizeDPadProfileTag(string value)
        {
            // Maps any spelling to one of the canonical tags matched against the profile combo's
            // item tags. Input is trimmed and compared case-insensitively, so " wasd " gives
            // "WASD". Empty, null or unrecognised text gives "Arrows".
            if (string.IsNullOrWhiteSpace(value))
                return "Arrows";

            var normalized = value.Trim();

            if (string.Equals(normalized, "ZQSD", StringComparison.OrdinalIgnoreCase))
                return "ZQSD";
            if (string.Equals(normalized, "WASD", StringComparison.OrdinalIgnoreCase))
                return "WASD";
            if (string.Equals(normalized, "Arrows", StringComparison.OrdinalIgnoreCase))
                return "Arrows";
            if (string.Equals(normalized, "Custom", StringComparison.OrdinalIgnoreCase))
                return "Custom";

            // Compat anciens textes FR éventuellement déjà sauvés
            if (string.Equals(normalized, "Flèches directionnelles", StringComparison.OrdinalIgnoreCase))
                return "Arrows";
            if (string.Equals(normalized, "Personnalisé", StringComparison.OrdinalIgnoreCase))
                return "Custom";

            return "Arrows";
        }

        /// <summary>
        /// The previous flag is kept and restored in `finally`, so a call made while updates were
        /// already suspended leaves them suspended, and an exception cannot leave them stuck on.
        /// </summary>
        private void ApplySettingsToUI()
        {
            // Pas d’événements pendant le remplissage de l’UI
            bool old = _suspendOverlayUpdates;
            _suspendOverlayUpdates = true;
            try
            {
                // ----- D-Pad
                try
                {
                    // The D-Pad block has its own try, so a failure there is logged and the
                    // language, button count and turbo label are still filled. A `DirectionMode`
                    // of "8" selects the second item; any other value, null included, selects the
                    // first.
                    if (_cfg.DPad != null)
                    {
                        // mode direction (4 ou 8)
                        CmbDpadDirections.SelectedIndex = _cfg.DPad.DirectionMode == "8" ? 1 : 0;

                        // profil clavier
                        foreach (var item in CmbDpadProfile.Items)
                        {
                            if (item is ComboBoxItem cbi)
                            {
                                var tag = cbi.Tag?.ToString();
                                // The saved profile is normalised before comparison, so a stored
                                // French label selects the matching canonical item. If no tag
                                // matches, the current selection is left as it was.
                                if (string.Equals(tag, NormalizeDPadProfileTag(_cfg.DPad.Profile ?? "Arrows"), StringComparison.OrdinalIgnoreCase))
                                {
                                    cbi.IsSelected = true;
                                    break;
                                }
                            }
                        }

                        // checkboxes / sliders
                        ChkDpadMaintain.IsChecked = _cfg.DPad.Maintain;
                        ChkDpadTurbo.IsChecked    = _cfg.DPad.TurboEnabled;
                        SldDpadOpacity.Value      = _cfg.DPad.Opacity;
                        SldDpadSize.Value         = _cfg.DPad.Size;
                        if (TogDpadVisible != null) TogDpadVisible.IsChecked = _cfg.DPad.Visible;
                        ChkDpadLocked.IsChecked   = _cfg.DPad.Locked;

                        // dwell delay (per-control)
                        double dwellDelay = _cfg.DPad.DwellDelay > 0 ? _cfg.DPad.DwellDelay : 1.0;
                        // A stored delay of zero or less is shown as 1.0, but the config value
                        // itself is not changed here.
                        if (ChkDpadDwell != null) ChkDpadDwell.IsChecked = _cfg.DPad.DwellMode;
                        if (SldDpadDwellDelay != null) SldDpadDwellDelay.Value = dwellDelay;
                        if (LblDpadDwellDelay != null) LblDpadDwellDelay.Text = $"{dwellDelay:F1} s";
                        if (PnlDpadDwellDelay != null) PnlDpadDwellDelay.Visibility = _cfg.DPad.DwellMode ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
                catch (Exception ex) { Logger.Error(ex, "MainWindow handler failed"); }

                // ----- langue
                CmbLanguage.SelectedIndex = _cfg.Language switch { "fr" => 0, "en" => 1, "es" => 2, "zh" => 3, "hi" => 4, "ar" => 5, _ => 0 };

                // ----- nb boutons
                CmbButtonCount.SelectedIndex = Math.Max(0, Math.Min(_cfg.ButtonCount, 25) - 1);

                // ----- turbo (valeur simple, sans pipes)
                LblTurboHz.Text = ((int)SldTurboHz.Value).ToString();
            }
            finally
            {
                _suspendOverlayUpdates = old;
            }
        }

        /// <summary>
        /// The D-Pad part runs even while updates are suspended; everything after it (button count,
        /// joysticks, zone and webcam UI, per-button state) runs only when not suspended.
        /// </summary>
        private void ApplySettingsToOverlay()
        {
            if (_overlay == null) return;

            // joysticks
            InitJoystickSlidersFromConfig();

            // D-Pad
            try
            {
                // The D-Pad calls sit in one try, so an exception skips the remaining D-Pad
                // setters but not the rest of the method.
                _overlay.SetDPadPosition(_cfg.DPad.Left, _cfg.DPad.Top);
                _overlay.SetDPadSize(_cfg.DPad.Size);
                _overlay.SetDPadOpacity(_cfg.DPad.Opacity);
                // A null direction mode is sent as "4", matching the UI, which treats anything but
                // "8" as four directions.
                _overlay.SetDPadDirectionsMode(_cfg.DPad.DirectionMode ?? "4");
                _overlay.ApplyDPadMaintainTurbo(_cfg.DPad.Maintain, _cfg.DPad.TurboEnabled, _cfg.DPad.TurboHz);
                _overlay.ApplyDPadDwell(_cfg.DPad.DwellMode, _cfg.DPad.DwellDelay > 0 ? _cfg.DPad.DwellDelay : 1.0);
                // Always apply the saved profile at startup (even if not actively used)
                _overlay.ApplyDPadProfile(NormalizeDPadProfileTag(_cfg.DPad.Profile ?? "Arrows"));
                _overlay.SetDPadLocked(_cfg.DPad.Locked);
                _overlay.SetDPadVisible(_cfg.DPad.Visible);
            }
            catch (Exception ex) { Logger.Error(ex, "MainWindow handler failed"); }

            // Suspended: stop after the D-Pad
            if (_suspendOverlayUpdates) return;

            if (_overlay == null) return;

            // The count is pushed before the per-button loop below enumerates `AllButtons`.
            _overlay?.SetButtonCount(_cfg.ButtonCount);

            // s'assurer que l'overlay est bien visible/au premier plan
            if (_overlay != null)
                _overlay.Topmost = true;
            _overlay?.Activate();

            ApplyButtonChanges();

            // 2 joysticks normaux (skip if in single joystick mode)
            if (!_cfg.SingleJoystickMode)
            {
                // In single-joystick mode the two regular sticks keep whatever they had; only the
                // unified stick is applied below.
                LeftJoystickApply();
                try { _overlay.ApplyJoystickMapping("Left", _cfg.LeftJoystick.Mapping); } catch { }

                RightJoystickApply();
                try { _overlay.ApplyJoystickMapping("Right", _cfg.RightJoystick.Mapping); } catch { }
            }

            // Unified single joystick
            ApplySingleJoystickFromConfig();

            // Zone mode + webcam UI (one-shot on first display)
            try { RestoreZoneModeUI(); } catch { }
            // Each restore has its own try, so a failing zone-mode restore does not block the
            // webcam UI or the button loop.
            try { RestoreWebcamUI(); } catch { }

            // Boutons
            int idx = 0;
            // Overlay buttons are paired with config entries by position: the nth button takes
            // `_cfg.Buttons[n]`. Buttons beyond the config list are left untouched, and `idx`
            // still advances on that path to keep the pairing in step.
            foreach (var b in _overlay.AllButtons())
            {
                if (idx >= _cfg.Buttons.Count) { idx++; continue; }
                var bc = _cfg.Buttons[idx];
                b.SetPosition(bc.Left, bc.Top);
                // Buttons are kept square: one `Size` value sets both width and height.
                b.Width = b.Height = bc.Size;
                b.Opacity = bc.Opacity;
                b.IsLocked = bc.Locked;
                b.Visibility = bc.Visible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                b.VirtualKeyName = bc.Key;
                try { b.LeftClickMapping = bc.LeftClickMapping; } catch { }
                try { b.RightClickMapping = bc.RightClickMapping; } catch { }
                try { b.BothClickMapping = bc.BothClickMapping; } catch { }
                try
                {
                    b.LeftMacro = bc.LeftMacro;
                    b.RightMacro = bc.RightMacro;
                    b.MacroRepeatWhileHeld = bc.MacroRepeatWhileHeld;
                }
                catch { }
                b.Maintain = bc.Maintain;
                b.TurboEnabled = bc.TurboEnabled;
                b.TurboHz = bc.TurboHz;
                b.DwellMode = bc.DwellMode;
                b.DwellDelay = bc.DwellDelay;
                try { b.SetShape(bc.Shape); } catch { }
                // The stored image file name is resolved through `ImageStore` before loading; the
                // call is wrapped so a bad path does not stop the rest of the button.
                try { b.SetBackgroundImage(ImageStore.GetFullPath(bc.ImageFile)); } catch { }
                idx++;
            }
            // Set only when the whole method completes; an early return for a null overlay or
            // while suspended leaves the flag as it was.
            _overlayHasSettings = true;
        }

        /// <summary>
        /// Applies the left joystick config. The puck shape, puck image and base image from the
        /// left stick config are also sent to `SingleJoystick` when present, so the unified stick
        /// mirrors the left stick's look.
        /// </summary>
        private void LeftJoystickApply()
        {
            if (_overlay == null) return;
            _overlay.LeftJoystick.SetPosition(_cfg.LeftJoystick.Left, _cfg.LeftJoystick.Top);
            _overlay.LeftJoystick.Width  = _cfg.LeftJoystick.Size;
            _overlay.LeftJoystick.Height = _cfg.LeftJoystick.Size;
            _overlay.LeftJoystick.Opacity = _cfg.LeftJoystick.Opacity;
            _overlay.LeftJoystick.IsLocked = _cfg.LeftJoystick.Locked;
            _overlay.LeftJoystick.ShowGlyph = _cfg.ShowGlyphLeft;
            try { _overlay.LeftJoystick.SetPuckShape(_cfg.LeftJoystick.PuckShape); } catch { }
            try { _overlay.SingleJoystick?.SetPuckShape(_cfg.LeftJoystick.PuckShape); } catch { }
            // Apply join1 puck bg to the left joystick and to the single joystick.
            try { _overlay.LeftJoystick.SetPuckBackgroundImage(ImageStore.GetFullPath(_cfg.LeftJoystick.PuckImageFile)); } catch { }
            try { _overlay.SingleJoystick?.SetPuckBackgroundImage(ImageStore.GetFullPath(_cfg.LeftJoystick.PuckImageFile)); } catch { }
            try { _overlay.LeftJoystick.SetBaseBackgroundImage(ImageStore.GetFullPath(_cfg.LeftJoystick.ImageFile)); } catch { }
            try { _overlay.SingleJoystick?.SetBaseBackgroundImage(ImageStore.GetFullPath(_cfg.LeftJoystick.ImageFile)); } catch { }
            // Visibility is set last, after position, size and images are in place.
            _overlay.LeftJoystick.Visibility = _cfg.LeftJoystick.Visible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// The toggle is flipped by hand here. `EnsureOverlayExists` runs before
        /// `ApplyJoystickChanges` so the change has an overlay to act on.
        /// </summary>
        private void TogJoyVisible_BtnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (TogJoyVisible != null)
                    TogJoyVisible.IsChecked = !(TogJoyVisible.IsChecked ?? false);
                EnsureOverlayExists();
                ApplyJoystickChanges();
            }
            catch { }
        }

        // ==== Direction profile dropdown (simple preset selector) ====
        private void CmbZoneProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // With no selection the profile is "Custom", which hits the default case and
                // returns without changing any key.
                var item = CmbZoneProfile?.SelectedItem as ComboBoxItem;
                string profile = item?.Tag?.ToString() ?? "Custom";
                // Presets ONLY relabel the 4 directional letters ({Up,Down,Left,Right} = a game
                // keyboard/pad command). They never imply anything about VK_SPACE / VK_ENTER /
                // VK_ESC / VK_TAB, which stay independent on their own joystick target axis.
                if (_overlay != null)
                {
                    // The target comes from the current Left/Right/Both picker; "Both" satisfies
                    // both `TargetsLeft` and `TargetsRight`, so the same keys are written to each
                    // stick.
                    string t = LegacyTargetString(CurrentJoystickTargetEnum());
                    string up, down, left, right;
                    switch (profile)
                    {
                        case "Arrows": up = "Up"; down = "Down"; left = "Left"; right = "Right"; break;
                        case "ZQSD":   up = "Z";  down = "S";    left = "Q";   right = "D";     break;
                        case "WASD":   up = "W";  down = "S";    left = "A";   right = "D";     break;
                        default: return; // "Custom" -> leave letters untouched
                    }
                    if (TargetsLeft(t))
                    {
                        _overlay.LeftJoystick.VK_Up    = KeyNameToVKLocal(up);
                        _overlay.LeftJoystick.VK_Down  = KeyNameToVKLocal(down);
                        _overlay.LeftJoystick.VK_Left  = KeyNameToVKLocal(left);
                        _overlay.LeftJoystick.VK_Right = KeyNameToVKLocal(right);
                    }
                    if (TargetsRight(t))
                    {
                        _overlay.RightJoystick.VK_Up    = KeyNameToVKLocal(up);
                        _overlay.RightJoystick.VK_Down  = KeyNameToVKLocal(down);
                        _overlay.RightJoystick.VK_Left  = KeyNameToVKLocal(left);
                        _overlay.RightJoystick.VK_Right = KeyNameToVKLocal(right);
                    }
                }
            }
            catch { }
        }
        // Returns the Windows virtual-key code for a key name; a single character maps
        // to its upper-case code, anything else unknown gives 0.
        private static ushort KeyNameToVKLocal(string name)
        {
            // The name is trimmed and upper-cased before matching, so "q" gives 0x51. The fallback
            // uses the raw name: a one-character name such as "x" gives its upper-case code 0x58.
            // A padded " x", a longer unknown name like "F1", or null gives 0.
            return name?.Trim().ToUpperInvariant() switch
            {
                "UP"    => 0x26,  "DOWN"   => 0x28,  "LEFT"  => 0x25,  "RIGHT" => 0x27,
                "W"     => 0x57,  "S"      => 0x53,  "A"     => 0x41,  "D"     => 0x44,
                "Z"     => 0x5A,  "Q"      => 0x51,
                "SPACE" => 0x20,  "ENTER"  => 0x0D,  "ESC"   => 0x1B,
                "TAB"   => 0x09,
                _       => name?.Length == 1 ? (ushort)char.ToUpper(name[0]) : (ushort)0
            };
        }

        /// <summary>
        /// "Both" counts as targeting each side.
        /// </summary>
        private static bool TargetsLeft(string t) => t == "Left" || t == "Both";
        private static bool TargetsRight(string t) => t == "Right" || t == "Both";

        // ==== Zone mode handlers (directional joystick overlay, single-joystick tab) ====

        private void ChkZoneMode_Changed(object sender, RoutedEventArgs e)
        {
            try
            {
                // The options panel follows the checkbox, and the new mode goes to the overlay
                // before the config is saved.
                bool enabled = ChkZoneMode?.IsChecked ?? false;
                _cfg.ZoneMode = enabled;
                if (PnlZoneOptions != null)
                    PnlZoneOptions.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
                ApplyZoneModeToOverlay();
                SettingsStore.SaveDebounced(_cfg);
            }
            catch { }
        }

        private void CmbZoneCount_Changed(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var item = CmbZoneCount?.SelectedItem as ComboBoxItem;
                string s = item?.Tag?.ToString() ?? "4";
                // A tag that is not an integer falls back to 4; an integer tag is stored as-is,
                // with no range check here.
                _cfg.ZoneCount = int.TryParse(s, out var n) ? n : 4;
                ApplyZoneModeToOverlay();
                SettingsStore.SaveDebounced(_cfg);
            }
            catch { }
        }

        private void ChkDwellMode_Changed(object sender, RoutedEventArgs e)
        {
            try
            {
                bool dwell = ChkDwellMode?.IsChecked ?? false;
                _cfg.DwellMode = dwell;
                if (PnlDwellDelay != null)
                    PnlDwellDelay.Visibility = dwell ? Visibility.Visible : Visibility.Collapsed;
                ApplyZoneModeToOverlay();
                SettingsStore.SaveDebounced(_cfg);
            }
            catch { }
        }

        private void SldDwellDelay_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                // Rounded to one decimal, so the label, the overlay and the saved value all agree,
                // e.g. 2.04 becomes 2.0.
                _cfg.DwellDelay = Math.Round(SldDwellDelay.Value, 1);
                if (LblDwellDelay != null) LblDwellDelay.Text = $"{_cfg.DwellDelay:F1} s";
                ApplyZoneModeToOverlay();
                SettingsStore.SaveDebounced(_cfg);
            }
            catch { }
        }

        private void ChkLockMode_Changed(object sender, RoutedEventArgs e)
        {
            try
            {
                _cfg.LockMode = ChkLockMode?.IsChecked ?? false;
                ApplyZoneModeToOverlay();
                SettingsStore.SaveDebounced(_cfg);
            }
            catch { }
        }

        private void ChkPuckDwell_Changed(object sender, RoutedEventArgs e)
        {
            try
            {
                bool dwell = ChkPuckDwell?.IsChecked ?? false;
                // The exclusion runs only when dwell is turned on; turning dwell off leaves the
                // click-grab box as it is.
                _cfg.PuckDwellMode = dwell;
                // Mutuellement exclusif avec Click Grab (mode dwell prime).
                if (dwell && ChkPuckClickGrab != null && (ChkPuckClickGrab.IsChecked ?? false))
                    ChkPuckClickGrab.IsChecked = false;
                if (PnlPuckDwellDelay != null)
                    PnlPuckDwellDelay.Visibility = dwell ? Visibility.Visible : Visibility.Collapsed;
                ApplyPuckDwellToOverlay();
                SettingsStore.SaveDebounced(_cfg);
            }
            catch { }
        }

        private void ChkPuckClickGrab_Changed(object sender, RoutedEventArgs e)
        {
            try
            {
                bool grab = ChkPuckClickGrab?.IsChecked ?? false;
                // As with dwell, only turning grab on clears the other box.
                _cfg.PuckClickGrabMode = grab;
                // Mutuellement exclusif avec Dwell : si le user active grab, off le dwell.
                if (grab && ChkPuckDwell != null && (ChkPuckDwell.IsChecked ?? false))
                    ChkPuckDwell.IsChecked = false;
                ApplyPuckClickGrabToOverlay();
                SettingsStore.SaveDebounced(_cfg);
            }
            catch { }
        }

        private void ApplyPuckClickGrabToOverlay()
        {
            if (_overlay == null) return;
            try
            {
                // The target is recomputed from the picker on each call, so the setting reaches
                // only the stick or sticks currently selected.
                var target = LegacyTargetString(CurrentJoystickTargetEnum());
                _overlay.SetJoystickPuckClickGrab(target, _cfg.PuckClickGrabMode);
            }
            catch { }
        }

        private void SldPuckDwellDelay_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                _cfg.PuckDwellDelay = Math.Round(SldPuckDwellDelay.Value, 1);
                if (LblPuckDwellDelay != null) LblPuckDwellDelay.Text = $"{_cfg.PuckDwellDelay:F1} s";
                ApplyPuckDwellToOverlay();
                SettingsStore.SaveDebounced(_cfg);
            }
            catch { }
        }

        private void ApplyPuckDwellToOverlay()
        {
            if (_overlay == null) return;
            try
            {
                var target = LegacyTargetString(CurrentJoystickTargetEnum());
                // A stored delay of zero or less is sent as 1.0, while `_cfg` keeps the stored
                // value.
                _overlay.SetJoystickPuckDwell(target, _cfg.PuckDwellMode, _cfg.PuckDwellDelay > 0 ? _cfg.PuckDwellDelay : 1.0);
            }
            catch { }
        }

        /// <summary>
        /// Apply _cfg.ZoneMode/ZoneCount/DwellMode/DwellDelay/LockMode to the joystick
        /// overlay control designated by CurrentJoystickTarget (synthetic singleJoystick
        /// in Single mode).
        /// </summary>
        private void ApplyZoneModeToOverlay()
        {
            if (_overlay == null) return;
            try
            {
                // Apply zone mode au joystick designé par le segmented picker Left/Right/Both.
                var target = LegacyTargetString(CurrentJoystickTargetEnum());
                // All five zone values are sent in one call, so any single change from the
                // handlers above re-sends the complete zone state for the target.
                _overlay.SetJoystickZoneMode(target, _cfg.ZoneMode, _cfg.ZoneCount,
                    _cfg.DwellMode, _cfg.DwellDelay, _cfg.LockMode);
            }
            catch { }
        }

        // ==== Webcam helpers ====

        private void GarantirUneZoneWebcam()
        {
            // Keeps the invariant that `WebcamZones` is non-null with at least one entry, creating
            // a default zone when the list is empty.
            if (_cfg.WebcamZones == null) _cfg.WebcamZones = new List<Services.WebcamZoneConfig>();
            if (_cfg.WebcamZones.Count == 0) _cfg.WebcamZones.Add(new Services.WebcamZoneConfig());
        }

        private Services.WebcamZoneConfig ZoneCourante()
        {
            GarantirUneZoneWebcam();
            // An index outside the list (negative, or past the end after zones were removed) is
            // reset to 0 before use.
            if (_webZoneIndex < 0 || _webZoneIndex >= _cfg.WebcamZones.Count) _webZoneIndex = 0;
            return _cfg.WebcamZones[_webZoneIndex];
        }

        /// <summary>Restore webcam zone UI from _cfg (called at start-up and from ApplySettingsToOverlay).</summary>
        private void RestoreWebcamUI()
        {
            // The index is reset to the first zone before the list and the controls are filled, so
            // both show the same zone.
            GarantirUneZoneWebcam();
            _webZoneIndex = 0;
            RemplirListeZonesWebcam();
            ChargerZoneDansControles();

            // Select webcam combobox item matching _cfg.WebcamIndex
            if (CmbWebcamIndex != null)
            {
                foreach (var obj in CmbWebcamIndex.Items)
                {
                    // Items are matched by their displayed text against the numeric index, e.g.
                    // `WebcamIndex` 1 selects the item showing "1". With no match the selection is
                    // unchanged.
                    if (obj is ComboBoxItem cbi && cbi.Content?.ToString() == _cfg.WebcamIndex.ToString())
                    {
                        cbi.IsSelected = true;
                        break;
                    }
                }
            }

            // Setting `IsChecked` here can raise `ChkWebcamEnabled_Changed`, which starts or stops
            // the webcam to match.
            if (ChkWebcamEnabled != null)
                ChkWebcamEnabled.IsChecked = _cfg.WebcamSwitchEnabled;
            // A running service watches the restored zones.
            PousserZonesVersService();
        }

        private void ChkWebcamEnabled_Changed(object sender, RoutedEventArgs e)
        {
            try
            {
                // The flag is written and a save requested before the start or stop call, so the
                // stored setting reflects the user's choice even if starting or stopping throws.
                bool on = ChkWebcamEnabled?.IsChecked ?? false;
                _cfg.WebcamSwitchEnabled = on;
                SettingsStore.SaveDebounced(_cfg);
                if (on) DemarrerWebcam();
                else ArreterWebcam();
            }
            catch { }
        }
    }
}
