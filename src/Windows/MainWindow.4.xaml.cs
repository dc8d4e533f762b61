/*
 * Handles the main window's license panel and activation, quitting, adding and removing overlay
 * buttons, saving key and pad mappings, per-button macro editing, and recentring joysticks and
 * buttons. The persisted settings in _cfg, the _overlay window and the _macroUiUpdating flag are
 * shared across these handlers. Most handlers turn the target combo's 0-based selection into a
 * 1-based button number, with no selection meaning button 1, then pad _cfg.Buttons up to
 * ButtonCount before indexing it. Macro edits change the targeted ButtonConfig's step list in
 * place. MacroChanged then saves with a debounce, pushes the lists to the overlay buttons by
 * position and rebuilds the editor UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AccessibleGameControls.Services;
using Forms = System.Windows.Forms;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace AccessibleGameControls.Windows
{
    public partial class MainWindow : Window
    {
                /// <summary>
                /// Syncs the license panel with the activation state and the typed key. For
                /// example, not activated gives an expanded panel, a hidden reveal toggle and a
                /// shown plain key; activated with a key gives a collapsed panel, a visible toggle
                /// and a masked key. Any exception is logged and not rethrown.
                /// </summary>
                private void UpdateLicensePanelUI()
        {
            try
            {
                var active = _settings.IsActivated;
                var hasKey = !string.IsNullOrWhiteSpace(TxtLicenseKey?.Text);

                // PHASE 2 - UX : si la licence est activee, le panneau de clé est plié par defaut
                // (ExpLicense.IsExpanded = false). Cliquer sur l'entete re-deplie pour modifier.
                if (ExpLicense != null)
                {
                    // Expanded only while not activated, so an activated license starts folded.
                    ExpLicense.IsExpanded = !active;
                }

                // Bouton de revelation visible uniquement si la licence est activee et la cle saisie.
                if (BtnToggleKeyVisibility != null)
                {
                    BtnToggleKeyVisibility.Visibility = (active && hasKey) ? Visibility.Visible : Visibility.Collapsed;
                    // Reset to unchecked so the toggle matches the masked state chosen just below
                    // once a key is activated.
                    BtnToggleKeyVisibility.IsChecked = false;
                }

                // Cle masquee / revelee : masquee des l'activation, visible au clic sur le coeur.
                ApplyKeyVisibility(!active || !hasKey);
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex, "UpdateLicensePanelUI failed");
            }
        }

        /// <summary>
        /// Masque / affiche la cle.
        /// </summary>
        private void ApplyKeyVisibility(bool revealed)
        {
            try
            {
                // Exactly one of the plain box and the masked text is visible at a time; revealed
                // picks the plain box.
                if (TxtLicenseKey != null)
                {
                    TxtLicenseKey.Visibility = revealed ? Visibility.Visible : Visibility.Collapsed;
                }
                if (TxtLicenseKeyMasked != null)
                {
                    // Recomputed on every call so the masked text follows whatever key is
                    // currently typed.
                    TxtLicenseKeyMasked.Text = MaskLicenseKey(TxtLicenseKey?.Text);
                    TxtLicenseKeyMasked.Visibility = revealed ? Visibility.Collapsed : Visibility.Visible;
                }
            }
            catch { }
        }

        /// <summary>
        /// An unchecked toggle, or a missing one, counts as not revealed and masks the key.
        /// </summary>
        private void BtnToggleKeyVisibility_Changed(object sender, RoutedEventArgs e)
            => ApplyKeyVisibility(BtnToggleKeyVisibility?.IsChecked == true);
/// <summary>
/// Activates the typed key and records the outcome: IsActivated takes res.ok, and the key is kept
/// only on success. The license UI is refreshed, then one success message or one code-specific
/// failure message is shown.
/// </summary>
private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            var res = await LicenseService.ActivateAsync(TxtLicenseKey.Text);
            _settings.IsActivated = res.ok;
            // On failure the stored key is cleared to null rather than left at its previous value.
            _settings.LicenseKey = res.ok ? TxtLicenseKey.Text : null;
            
            // Validation errors are swallowed so they cannot undo the activation just recorded;
            // modules are then reloaded from local data before the UI refresh.
            if (res.ok) { try { await AccessibleGameControls.Services.LicenseService.ValidateAsync(); } catch {} _licenseModules = LicenseService.GetLocalModules(); UpdateLicenseUI(); }
            else if (string.Equals(res.code, "LIMIT_REACHED", StringComparison.OrdinalIgnoreCase))
            {
                try { System.Windows.MessageBox.Show(LocalizationService.Get("Msg.MachineLimitReached")); } catch {}
            }


            // Runs on both success and failure, so tabs and the selected button's UI follow the
            // new license state.
            UpdateLicenseUI();
            ApplyLicenseToTabs();
            ReloadSelectedButtonUI();
            
            if (res.ok)
            {
                MessageBox.Show((string)FindResource("Msg.ActivationSuccess"));
            }
            else
            {
                string msg;
                // Codes are matched exactly and case-sensitively. Any other code, including null,
                // falls to the invalid-key message; for example "rate_limited" gives
                // Msg.RateLimited, while "Rate_Limited" gives Msg.InvalidKey.
                switch (res.code)
                {
                    case "rate_limited":
                    case "TooManyRequests":
                        msg = "Msg.RateLimited"; break;
                    case "machine_limit_reached":
                    case "LIMIT_REACHED":
                        msg = "Msg.MachineLimitReached"; break;
                    case "license_inactive":
                        msg = "Msg.LicenseInactive"; break;
                    case "invalid_secret":
                        msg = "Msg.ServerHandshake"; break;
                    case "NETWORK_ERROR":
                        msg = "Msg.NetworkError"; break;
                    case "INVALID_RESPONSE":
                        msg = "Msg.ServerBadResponse"; break;
                    default:
                        msg = "Msg.InvalidKey"; break;
                }
                MessageBox.Show((string)FindResource(msg));
            }
        }

        private void Quit_Click(object sender, RoutedEventArgs e)
        {
            // Held buttons are released first, so no simulated input stays pressed after the
            // overlay closes; settings are saved before the window and the app go away.
            _overlay?.ForceReleaseAllButtons();
            SettingsStore.Save(_cfg);
            _overlay?.Close();
            Application.Current.Shutdown();
        }

        // --- Ajout / Retrait boutons (Settings) ---
        private void AddButton_Click(object? sender, RoutedEventArgs e)
        {
            // Makes sure an overlay exists, so the count and visibility calls below have a target.
            EnsureOverlayExists();
            // The count is capped at 25; clicking Add at the cap adds no button, so the last
            // one keeps its settings below.
            bool adding = _cfg.ButtonCount < 25;
            // The count never exceeds 25. For example, 3 becomes 4, and 25 stays 25 with adding
            // false.
            _cfg.ButtonCount = Math.Min(25, _cfg.ButtonCount + 1);
            _overlay?.SetButtonCount(_cfg.ButtonCount);
            if (TogBtnVisible != null) TogBtnVisible.IsChecked = true;
            // Adding a button also forces all buttons visible, and the visibility toggle is
            // checked to match.
            _overlay?.ApplyButtonVisibility(true);
        
            // On ramene l'overlay au premier plan.
            if (_overlay != null) _overlay.Topmost = true;
            _overlay?.Activate();
        // Grows the config list before it is indexed at ButtonCount - 1 just below.
        EnsureButtonsSize(_cfg.ButtonCount);
            if (adding) try
            {
                // Only a newly added button gets default size, opacity, lock and visibility; at
                // the cap the last button keeps its own settings.
                var bc = _cfg.Buttons[_cfg.ButtonCount - 1];
                bc.Size = 80;      // taille par défaut
                bc.Opacity = 0.6; // opacité par défaut
                bc.Locked = false; // déverrouillé par défaut
                bc.Visible = true; // visible par défaut
                // The overlay centres the new button; its config takes that place.
                var added = _overlay?.AllButtons().ElementAtOrDefault(_cfg.ButtonCount - 1);
                // Copies the overlay's chosen position into the config, so a restart restores it;
                // if the overlay has no button at that index, the config position is left as is.
                if (added != null) (bc.Left, bc.Top) = added.GetPosition();
            }
            catch { }
        
            // Re-câbler les events sur le nouvel overlay
            if (_overlay != null) HookOverlayEvents();
        
            // Rendre visibles les boutons s'ils ne le sont pas
            if (TogBtnVisible != null) TogBtnVisible.IsChecked = true;
            _overlay?.ApplyButtonVisibility(true);
        
            // Saved immediately rather than with a debounce, then the combos are rebuilt so they
            // list the new button.
            SettingsStore.Save(_cfg);
            RefreshButtonCombos();
            ApplyLicenseOverlayVisibility();
        
            try
            {
                // Selects the new button only once the rebuilt combo has at least ButtonCount
                // items; otherwise the selection is left alone.
                if (CmbButtonTarget != null && CmbButtonTarget.Items.Count >= _cfg.ButtonCount)
                    CmbButtonTarget.SelectedIndex = _cfg.ButtonCount - 1;
            }
            catch { }
        }

        private void RemoveButton_Click(object? sender, RoutedEventArgs e)
        {
            // The count never drops below 1; removing at 1 leaves a single button.
            _cfg.ButtonCount = Math.Max(1, _cfg.ButtonCount - 1);
            _overlay?.SetButtonCount(_cfg.ButtonCount);
            if (_overlay != null) _overlay.Topmost = true;
            _overlay?.Activate();
            // Overlay changes are applied before the config list is trimmed to ButtonCount.
            ApplyButtonChanges();
            // Configs beyond the count are dropped, so a removed button's settings and mappings
            // are lost, and a later Add starts it from defaults.
            if (_cfg.Buttons.Count > _cfg.ButtonCount)
            _cfg.Buttons.RemoveRange(_cfg.ButtonCount, _cfg.Buttons.Count - _cfg.ButtonCount);
        
            if (_overlay != null) HookOverlayEvents();
            if (TogBtnVisible != null) TogBtnVisible.IsChecked = true;
            _overlay?.ApplyButtonVisibility(true);
            ApplyLicenseOverlayVisibility();
        
        SettingsStore.Save(_cfg);
            RefreshButtonCombos();
        }
        
        // ===== Helpers combo keyboard + ctrl/alt (onglet Boutons) =====
        private static string ComposeChord(string baseKey, bool ctrl, bool alt, bool shift, bool win)
        {
            // A blank base key is returned unchanged, or as an empty string when null, and gets no
            // modifiers.
            if (string.IsNullOrWhiteSpace(baseKey)) return baseKey ?? string.Empty;
            var key = baseKey.Trim(); var parts = new List<string>();
            // Adds a modifier only when its box is set, it isn't already the base key, and it
            // isn't already listed. For example, base "Ctrl" with Ctrl ticked gives "Ctrl", not
            // "Ctrl+Ctrl".
            void add(bool p, string l) { if (p && !key.Equals(l, StringComparison.OrdinalIgnoreCase) && !parts.Any(x => x.Equals(l, StringComparison.OrdinalIgnoreCase))) parts.Add(l); }
            add(ctrl, "Ctrl"); add(alt, "Alt"); add(shift, "Shift"); add(win, "Win");
            // Modifiers always come in Ctrl, Alt, Shift, Win order before the trimmed key; for
            // example, "A" with Ctrl and Shift gives "Ctrl+Shift+A".
            parts.Add(key);
            return string.Join("+", parts);
        }

        // Compose a chord from the shared combo + the MAP modifier checkboxes.
        private string ComposeMapChord(string baseKey)
            => ComposeChord(baseKey, ChkMapCtrl?.IsChecked == true, ChkMapAlt?.IsChecked == true, ChkMapShift?.IsChecked == true, ChkMapWin?.IsChecked == true);
        /// <summary>
        /// Same as the MAP chord but reads the right-click modifier checkboxes.
        /// </summary>
        private string ComposeMapChordRight(string baseKey)
            => ComposeChord(baseKey, ChkMapCtrlRight?.IsChecked == true, ChkMapAltRight?.IsChecked == true, ChkMapShiftRight?.IsChecked == true, ChkMapWinRight?.IsChecked == true);
/// <summary>
/// Same chord rule with the macro tab's modifier checkboxes.
/// </summary>
private string ComposeMacroChord(string baseKey)
            => ComposeChord(baseKey, ChkMacroCtrl?.IsChecked == true, ChkMacroAlt?.IsChecked == true, ChkMacroShift?.IsChecked == true, ChkMacroWin?.IsChecked == true);

        /// <summary>
        /// Returns the selected item's Tag when it is a non-blank string, otherwise its displayed
        /// content. No selection, a non-ComboBoxItem selection, or any exception gives an empty
        /// string.
        /// </summary>
        private static string GetSelectedKeyFromCombo(System.Windows.Controls.ComboBox cmb)
        {
            try
            {
                var item = cmb?.SelectedItem as System.Windows.Controls.ComboBoxItem;
                var tag = item?.Tag as string;
                var disp = item?.Content?.ToString();
                return string.IsNullOrWhiteSpace(tag) ? (disp ?? string.Empty) : tag!;
            }
            catch { return string.Empty; }
        }

        // --- Mapping manuel Gauche/Droite ---
        private void SaveButtonMapping_Click(object? sender, RoutedEventArgs e)
{
    // Stores the composed key chord as the targeted button's left-click mapping, both on the live
    // overlay and in _cfg. An empty key shows a prompt and changes nothing; any other exception is
    // swallowed.
    try
    {
        EnsureOverlayExists();
        var key = ComposeMapChord(GetSelectedKeyFromCombo(CmbKeyCatalog));
        if (string.IsNullOrWhiteSpace(key))
        {
            System.Windows.MessageBox.Show(LocalizationService.Get("Msg_Saisis_une_touche_ex_A_Space_Ent"),
                            "Info");
            return;
        }

        // A combo index of 0 targets button 1, and no selection also means button 1.
        int idx = 1; // which button index (1-based) to target
        if (CmbButtonTarget != null && CmbButtonTarget.SelectedIndex >= 0)
            idx = CmbButtonTarget.SelectedIndex + 1;
        // The overlay is updated first, and a failure there still lets the config change and save
        // go ahead.
        try { _overlay?.ApplyButtonLeftMapping(idx, key); }
        catch { }

        // Pads the list with fresh configs up to ButtonCount so the target index exists; an index
        // past both the list and the count leaves the config unchanged.
        while (_cfg.Buttons.Count < _cfg.ButtonCount)
_cfg.Buttons.Add(new ButtonConfig());if (idx - 1 >= 0 && idx - 1 < _cfg.Buttons.Count)
            _cfg.Buttons[idx - 1].LeftClickMapping = key;
// Saved immediately, not debounced.
SettingsStore.Save(_cfg);
    }
    catch { }
}
        /// <summary>
        /// Stores the pad input as the left-click mapping, the same field the key mapping writes,
        /// so each replaces the other for that button. It uses no modifier checkboxes.
        /// </summary>
        private void SavePadMapping_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                EnsureOverlayExists();
                var pad = GetSelectedKeyFromCombo(CmbPadCatalog);
            if (string.IsNullOrWhiteSpace(pad))
            {
                System.Windows.MessageBox.Show(LocalizationService.Get("Msg_Saisis_une_touche_ex_A_Space_Ent"), "Info");
                return;
            }
            int idx = 1; // which button index (1-based) to target
            if (CmbButtonTarget != null && CmbButtonTarget.SelectedIndex >= 0)
                idx = CmbButtonTarget.SelectedIndex + 1;
            try { _overlay?.ApplyButtonLeftMapping(idx, pad); }
            catch { }
            while (_cfg.Buttons.Count < _cfg.ButtonCount)
_cfg.Buttons.Add(new ButtonConfig());if (idx - 1 >= 0 && idx - 1 < _cfg.Buttons.Count)
                _cfg.Buttons[idx - 1].LeftClickMapping = pad;
SettingsStore.Save(_cfg);
            }
            catch { }
        }

        /// <summary>
        /// Same flow as the left pad mapping but writes the right-click mapping on the overlay and
        /// in RightClickMapping.
        /// </summary>
        private void SavePadRightMapping_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                EnsureOverlayExists();
                var pad = GetSelectedKeyFromCombo(CmbPadCatalogRight);
                if (string.IsNullOrWhiteSpace(pad))
                {
                    System.Windows.MessageBox.Show(LocalizationService.Get("Msg_Saisis_une_touche_ex_A_Space_Ent"), "Info");
                    return;
                }
                int idx = 1; // which button index (1-based) to target
                if (CmbButtonTarget != null && CmbButtonTarget.SelectedIndex >= 0)
                    idx = CmbButtonTarget.SelectedIndex + 1;
                try { _overlay?.ApplyButtonRightMapping(idx, pad); }
                catch { }

                while (_cfg.Buttons.Count < _cfg.ButtonCount)
_cfg.Buttons.Add(new ButtonConfig());if (idx - 1 >= 0 && idx - 1 < _cfg.Buttons.Count)
                    _cfg.Buttons[idx - 1].RightClickMapping = pad;
SettingsStore.Save(_cfg);
            }
            catch { }
        }




        // ===== Macros helpers (config selon le bouton ciblé) =====
        private ButtonConfig? CurrentMacroButtonConfig()
        {
            // Returns the targeted button's config, padding the list up to ButtonCount first.
            // Returns null when the index is still out of range or anything throws.
            try
            {
                int idx = 1; // which button index (1-based) to target
                if (CmbButtonTarget != null && CmbButtonTarget.SelectedIndex >= 0)
                    idx = CmbButtonTarget.SelectedIndex + 1;

                while (_cfg.Buttons.Count < _cfg.ButtonCount)
                    _cfg.Buttons.Add(new ButtonConfig());

                if (idx - 1 >= 0 && idx - 1 < _cfg.Buttons.Count)
                    return _cfg.Buttons[idx - 1];
            }
            catch { }
            return null;
        }

        private bool MacroTargetIsRight()
        {
            try
            {
                // Only a Tag of exactly "Right" selects the right side; any other tag or no
                // selection means left.
                return (CmbMacroTarget?.SelectedItem as ComboBoxItem)?.Tag as string == "Right";
            }
            catch { return false; }
        }

        private List<MacroStep>? CurrentMacroList()
        {
            var bc = CurrentMacroButtonConfig();
            if (bc == null) return null;
            // Creates missing lists for both sides so the caller always gets a list stored in the
            // config, and edits to it change _cfg directly.
            if (bc.LeftMacro == null) bc.LeftMacro = new List<MacroStep>();
            if (bc.RightMacro == null) bc.RightMacro = new List<MacroStep>();
            return MacroTargetIsRight() ? bc.RightMacro : bc.LeftMacro;
        }

        private void RefreshMacroUI()
        {
            try
            {
                // The flag stops the list, combo and checkbox handlers from acting on the changes
                // this rebuild makes.
                _macroUiUpdating = true;
                var bc = CurrentMacroButtonConfig();
                var steps = CurrentMacroList();

                if (LstMacroSteps != null)
                {
                    int sel = LstMacroSteps.SelectedIndex;
                    LstMacroSteps.Items.Clear();
                    if (steps != null)
                    {
                        int n = 1;
                        foreach (var step in steps)
                        {
                            var label = KeyNameLocalizer.LocalizeDisplay(step.Action ?? "");
                            // For example, the second step with HoldMs 50 and PauseAfterMs 100 is
                            // listed as "2.  <label>   (50 ms + 100 ms)".
                            LstMacroSteps.Items.Add($"{n}.  {label}   ({step.HoldMs} ms + {step.PauseAfterMs} ms)");
                            n++;
                        }
                    }
                    // Restores the previous selection only if it still fits. After the last step
                    // is removed, the old index is out of range and nothing is selected.
                    if (sel >= 0 && sel < LstMacroSteps.Items.Count)
                        LstMacroSteps.SelectedIndex = sel;
                }

                if (ChkMacroRepeat != null && bc != null)
                    ChkMacroRepeat.IsChecked = bc.MacroRepeatWhileHeld;

                if (TxtMacroEditing != null)
                {
                    int idx = 1;
                    if (CmbButtonTarget != null && CmbButtonTarget.SelectedIndex >= 0)
                        idx = CmbButtonTarget.SelectedIndex + 1;
                    var side = LocalizationService.Get(MacroTargetIsRight() ? "Lbl.MacroTargetRight" : "Lbl.MacroTargetLeft");
                    TxtMacroEditing.Text = $"{LocalizationService.Get("Lbl.MacroEditing")} {LocalizationService.Get("Lbl.Button")} {idx} — {side}";
                }

                // Runs while the flag is still set, so slider updates inside it don't write back
                // into the step.
                UpdateMacroStepEditPanel();
            }
            catch { }
            finally
            {
                // Always cleared here, even after an exception.
                _macroUiUpdating = false;
            }
        }

        private void BtnMacroLocate_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                EnsureOverlayExists();
                int idx = 1;
                if (CmbButtonTarget != null && CmbButtonTarget.SelectedIndex >= 0)
                    idx = CmbButtonTarget.SelectedIndex + 1;
                // Highlights the targeted button on the overlay so the user can see which one is
                // being edited.
                _overlay?.HighlightButton(idx);
            }
            catch { }
        }

        private void UpdateMacroStepEditPanel()
        {
            try
            {
                var steps = CurrentMacroList();
                int sel = LstMacroSteps?.SelectedIndex ?? -1;
                // The edit panel shows only when the list selection points at an existing step.
                bool hasStep = steps != null && sel >= 0 && sel < steps.Count;

                if (PnlMacroStepEdit != null)
                    PnlMacroStepEdit.Visibility = hasStep ? Visibility.Visible : Visibility.Collapsed;
                if (!hasStep) return;

                var step = steps![sel];
                // Saves and restores the flag rather than clearing it, so a call from inside
                // RefreshMacroUI leaves that flag set.
                bool wasUpdating = _macroUiUpdating;
                _macroUiUpdating = true;
                try
                {
                    // Slider values are clamped to 10–2000 and 0–3000, while the labels show the
                    // raw values. For example, HoldMs 5000 puts the slider at 2000 but shows "5000
                    // ms".
                    if (SldMacroHold != null) SldMacroHold.Value = Math.Clamp(step.HoldMs, 10, 2000);
                    if (SldMacroPause != null) SldMacroPause.Value = Math.Clamp(step.PauseAfterMs, 0, 3000);
                    if (LblMacroHold != null) LblMacroHold.Text = $"{step.HoldMs} ms";
                    if (LblMacroPause != null) LblMacroPause.Text = $"{step.PauseAfterMs} ms";
                }
                finally
                {
                    _macroUiUpdating = wasUpdating;
                }
            }
            catch { }
        }

        private void MacroChanged()
        {
            try
            {
                // Order matters: the debounced save and the push to the overlay use the edited
                // lists, then the UI is rebuilt from them.
                SettingsStore.SaveDebounced(_cfg);
                ApplyMacrosToOverlay();
                RefreshMacroUI();
            }
            catch { }
        }

        private void ApplyMacrosToOverlay()
        {
            try
            {
                if (_overlay == null) return;
                int i = 0;
                // Pairs overlay buttons with configs by position; overlay buttons beyond the
                // config list keep their current macros.
                foreach (var btn in _overlay.AllButtons())
                {
                    if (i < _cfg.Buttons.Count)
                    {
                        var bc = _cfg.Buttons[i];
                        btn.LeftMacro = bc.LeftMacro;
                        btn.RightMacro = bc.RightMacro;
                        btn.MacroRepeatWhileHeld = bc.MacroRepeatWhileHeld;
                    }
                    i++;
                }
            }
            catch { }
        }

        private void CmbMacroTarget_Changed(object? sender, SelectionChangedEventArgs e)
        {
            if (_macroUiUpdating) return;
            // Clears the step selection because an index from the other side's list does not apply
            // to this one.
            if (LstMacroSteps != null) LstMacroSteps.SelectedIndex = -1;
            RefreshMacroUI();
        }

        private void LstMacroSteps_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (_macroUiUpdating) return;
            UpdateMacroStepEditPanel();
        }

        private void BtnMacroAddKey_Click(object? sender, RoutedEventArgs e)
            => MacroAddStep(ComposeMacroChord(GetSelectedKeyFromCombo(CmbMacroKey)));

        /// <summary>
        /// Pad steps take no modifiers, unlike key steps.
        /// </summary>
        private void BtnMacroAddPad_Click(object? sender, RoutedEventArgs e)
            => MacroAddStep(GetSelectedKeyFromCombo(CmbMacroPad));

        private void MacroAddStep(string action)
        {
            try
            {
                // Blank actions are ignored, and so is a missing target button.
                if (string.IsNullOrWhiteSpace(action)) return;
                var steps = CurrentMacroList();
                if (steps == null) return;
                steps.Add(new MacroStep { Action = action });
                MacroChanged();
                if (LstMacroSteps != null)
                    LstMacroSteps.SelectedIndex = LstMacroSteps.Items.Count - 1;
            }
            catch { }
        }

        private void BtnMacroRemove_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                var steps = CurrentMacroList();
                int sel = LstMacroSteps?.SelectedIndex ?? -1;
                if (steps == null || sel < 0 || sel >= steps.Count) return;
                // After the rebuild the same index stays selected if it still exists, which is the
                // step that followed.
                steps.RemoveAt(sel);
                MacroChanged();
            }
            catch { }
        }

        private void BtnMacroUp_Click(object? sender, RoutedEventArgs e) => MacroMoveStep(-1);

        private void BtnMacroDown_Click(object? sender, RoutedEventArgs e) => MacroMoveStep(1);

        private void MacroMoveStep(int delta)
        {
            try
            {
                var steps = CurrentMacroList();
                int sel = LstMacroSteps?.SelectedIndex ?? -1;
                int target = sel + delta;
                // Moves outside the list do nothing; for example, moving the first step up gives
                // target -1 and returns.
                if (steps == null || sel < 0 || sel >= steps.Count || target < 0 || target >= steps.Count) return;
                (steps[sel], steps[target]) = (steps[target], steps[sel]);
                MacroChanged();
                if (LstMacroSteps != null) LstMacroSteps.SelectedIndex = target;
            }
            catch { }
        }

        private void SldMacroHold_Changed(object? sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_macroUiUpdating) return;
            try
            {
                var steps = CurrentMacroList();
                int sel = LstMacroSteps?.SelectedIndex ?? -1;
                if (steps == null || sel < 0 || sel >= steps.Count) return;

                // The slider value is rounded to whole milliseconds and written straight into the
                // selected step.
                steps[sel].HoldMs = (int)Math.Round(SldMacroHold.Value);
                if (LblMacroHold != null) LblMacroHold.Text = $"{steps[sel].HoldMs} ms";

                // Only this step's row is rewritten instead of a full rebuild. Replacing the item
                // can drop the selection, so it is reselected under the flag.
                _macroUiUpdating = true;
                try
                {
                    var label = KeyNameLocalizer.LocalizeDisplay(steps[sel].Action ?? "");
                    LstMacroSteps!.Items[sel] = $"{sel + 1}.  {label}   ({steps[sel].HoldMs} ms + {steps[sel].PauseAfterMs} ms)";
                    LstMacroSteps.SelectedIndex = sel;
                }
                finally
                {
                    _macroUiUpdating = false;
                }

                // A debounced save, so dragging the slider doesn't save on every tick; the overlay
                // still gets each change at once.
                SettingsStore.SaveDebounced(_cfg);
                ApplyMacrosToOverlay();
            }
            catch { }
        }

        /// <summary>
        /// Same as the hold slider, but for the pause after the step.
        /// </summary>
        private void SldMacroPause_Changed(object? sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_macroUiUpdating) return;
            try
            {
                var steps = CurrentMacroList();
                int sel = LstMacroSteps?.SelectedIndex ?? -1;
                if (steps == null || sel < 0 || sel >= steps.Count) return;

                steps[sel].PauseAfterMs = (int)Math.Round(SldMacroPause.Value);
                if (LblMacroPause != null) LblMacroPause.Text = $"{steps[sel].PauseAfterMs} ms";

                _macroUiUpdating = true;
                try
                {
                    var label = KeyNameLocalizer.LocalizeDisplay(steps[sel].Action ?? "");
                    LstMacroSteps!.Items[sel] = $"{sel + 1}.  {label}   ({steps[sel].HoldMs} ms + {steps[sel].PauseAfterMs} ms)";
                    LstMacroSteps.SelectedIndex = sel;
                }
                finally
                {
                    _macroUiUpdating = false;
                }

                SettingsStore.SaveDebounced(_cfg);
                ApplyMacrosToOverlay();
            }
            catch { }
        }

        /// <summary>
        /// The repeat setting belongs to the button, not to a side, so it covers both its left and
        /// right macros.
        /// </summary>
        private void ChkMacroRepeat_Changed(object? sender, RoutedEventArgs e)
        {
            if (_macroUiUpdating) return;
            try
            {
                var bc = CurrentMacroButtonConfig();
                if (bc == null) return;
                bc.MacroRepeatWhileHeld = ChkMacroRepeat?.IsChecked == true;
                SettingsStore.SaveDebounced(_cfg);
                ApplyMacrosToOverlay();
            }
            catch { }
        }

        private void BtnMacroClear_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                var steps = CurrentMacroList();
                // An empty list is left alone, so no save or refresh happens; only the current
                // side's steps are cleared.
                if (steps == null || steps.Count == 0) return;
                steps.Clear();
                MacroChanged();
            }
            catch { }
        }

        // --- Recentrage joystick / bouton ---
        private void RecenterJoy_Click(object? sender, RoutedEventArgs e)
        {
            // Needs an open overlay; without one it shows a message and saves nothing.
            if (_overlay == null)
            {
                System.Windows.MessageBox.Show(LocalizationService.Get("Msg_L_overlay_n_est_pas_ouvert"), "Info");
                return;
            }
            // Any tag other than Left or Right (ignoring case), or no selection, recentres both
            // joysticks.
            var target = ((CmbJoystickTarget?.SelectedItem as ComboBoxItem)?.Tag as string)?.Trim() ?? "Both";
            if (!string.Equals(target, "Left", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(target, "Right", StringComparison.OrdinalIgnoreCase))
                target = "Both";
            // The new positions are then read back from the overlay and saved, so a restart keeps
            // them.
            _overlay.RecenterJoystick(target);
            // The recentred places are saved as a drag saves them.
            if (TargetsLeft(target)) (_cfg.LeftJoystick.Left, _cfg.LeftJoystick.Top) = _overlay.LeftJoystick.GetPosition();
            if (TargetsRight(target)) (_cfg.RightJoystick.Left, _cfg.RightJoystick.Top) = _overlay.RightJoystick.GetPosition();
            SettingsStore.Save(_cfg);
        }

        private void RecenterBtn_Click(object? sender, RoutedEventArgs e)
        {
            if (_overlay == null)
            {
                System.Windows.MessageBox.Show(LocalizationService.Get("Msg_L_overlay_n_est_pas_ouvert"), "Info");
                return;
            }
            // The button number is parsed from the item's Tag, not taken from its index.
            var item = CmbButtonTarget?.SelectedItem as ComboBoxItem;
            if (item != null)
            {
                var tag = item.Tag as string ?? "1";
                int idx = 1;
                var parts = tag.Split(' ', StringSplitOptions.None);
                // Only a tag of two space-separated parts with a number second is used, so "X 3"
                // targets button 3; any other tag targets button 1.
                if (parts.Length == 2 && int.TryParse(parts[1], out var n))
                    idx = n;
                _overlay.RecenterButton(idx);
                SaveRecenteredButton(idx);
                return;
            }
            // With no selected item, button 1 is recentred.
            _overlay.RecenterButton(1);
            SaveRecenteredButton(1);
        }

        // Saves a recentred button's place as a drag saves it.
        private void SaveRecenteredButton(int idx)
        {
            // Nothing is saved if the overlay has no button at this position, which includes idx 0
            // or less.
            var btn = _overlay?.AllButtons().ElementAtOrDefault(idx - 1);
            if (btn == null) return;
            // Grows the config list so index idx - 1 exists before it is written, then saves
            // immediately.
            EnsureButtonsSize(idx);
            (_cfg.Buttons[idx - 1].Left, _cfg.Buttons[idx - 1].Top) = btn.GetPosition();
            SettingsStore.Save(_cfg);
        }
    }
}
