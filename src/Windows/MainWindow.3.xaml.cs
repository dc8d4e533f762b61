/*
 * Gates the main window's tabs and overlay elements on the local licence state, and turns the
 * joystick, puck, button and image controls into overlay calls and saved settings. Licence
 * start-up runs InitializeLicenseFromLocal, which fills _settings and _licenseModules before
 * UpdateLicenseUI, ApplyLicenseToTabs and ApplyLicenseOverlayVisibility read them. Each control
 * handler pushes its value to _overlay and then writes the same value into _cfg, saved through
 * SettingsStore. The shared _suspendOverlayUpdates flag lets InitJoystickSlidersFromConfig fill
 * the controls from _cfg without the handlers that check it writing those values back. Showing the
 * overlay reapplies buttons, settings, click blocking and licence gating in a fixed order.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace AccessibleGameControls.Windows;

/// <summary>
/// License UI gating:
/// - Free mode (not activated): General, Profiles, Outputs and About stay accessible; Joysticks/Croix/Boutons
///   tabs are disabled and their elements are hidden from the overlay.
/// - Activated: each paid section is gated on its own module from LicenseService.
/// </summary>
public partial class MainWindow : Window
{
    // ----------------------- License tab gating (UI only) -----------------------
    private void ApplyLicenseToTabs()
    {
        // Any exception is logged and not rethrown, so a failure part-way leaves the tabs as far
        // as the gating had got.
        try
        {
            // Returns without changing anything while the named tab controls are still null.
            if (TabGeneral is null || TabAbout is null) return;

            // Read from _settings.IsActivated, which InitializeLicenseFromLocal sets from the
            // local licence status before calling this method.
            bool licensed = _settings.IsActivated;

            // Tabs that are always accessible (never blocked)
            if (TabGeneral != null)
            {
                // The free tabs are forced visible and enabled on every call, so an earlier gating
                // state can never leave them disabled.
                TabGeneral.Visibility = Visibility.Visible;
                TabGeneral.IsEnabled = true;
            }
            if (TabProfiles != null) { TabProfiles.Visibility = Visibility.Visible; TabProfiles.IsEnabled = true; }
            if (TabOutputs != null) { TabOutputs.Visibility = Visibility.Visible; TabOutputs.IsEnabled = true; }
            if (TabAbout != null) { TabAbout.Visibility = Visibility.Visible; TabAbout.IsEnabled = true; }

            // Premium tabs
            if (TabJoysticks != null) TabJoysticks.Visibility = Visibility.Visible;
            // Premium tabs are made visible in both modes; free mode locks them by disabling them
            // rather than hiding them.
            if (TabDPad != null) TabDPad.Visibility = Visibility.Visible;
            if (TabButtons != null) TabButtons.Visibility = Visibility.Visible;

            // Free mode path: only the three premium tabs are disabled; the free tabs keep the
            // state set above.
            if (!licensed)
            {
                // Free mode: Joysticks, Croix and Boutons locked entirely.
                if (TabJoysticks != null) TabJoysticks.IsEnabled = false;
                if (TabDPad != null) TabDPad.IsEnabled = false;
                if (TabButtons != null) TabButtons.IsEnabled = false;

                // If the tab being disabled is the selected one, the selection moves to General so
                // the user is not left inside a locked tab.
                if (Tabs != null && Tabs.SelectedItem is TabItem sel &&
                    (sel == TabJoysticks || sel == TabDPad || sel == TabButtons))
                {
                    Tabs.SelectedItem = TabGeneral;
                }
            }
            else
            {
                // Licensed: each paid tab gated on its own module (LicenseService).
                SetTabNoLock(TabJoysticks, "joysticks");
                // These module names are the same strings ApplyLicenseOverlayVisibility passes to
                // LicenseHasModule; the tab and overlay gating stay in step only while both use
                // the same spelling.
                SetTabNoLock(TabDPad, "croix");
                SetTabNoLock(TabButtons, "boutons");

                // After per-module gating, a selected tab whose Visibility is no longer Visible
                // (hidden or collapsed) hands the selection back to General.
                if (Tabs != null && Tabs.SelectedItem is TabItem selected &&
                    selected.Visibility != Visibility.Visible)
                {
                    Tabs.SelectedItem = TabGeneral;
                }
            }
        }
        catch (Exception ex)
        {
            // The log entry names the method, so failures here can be told apart from those in
            // InitializeLicenseFromLocal.
            Logger.Error(ex, "MainWindow." + nameof(ApplyLicenseToTabs));
        }
    }

    /// <summary>
    /// Hides paid overlay elements the licence does not cover. It never shows joysticks or buttons;
    /// only the D-pad is set in both directions.
    /// </summary>
    private void ApplyLicenseOverlayVisibility()
    {
        // With no overlay window there is nothing to hide.
        if (_overlay is null) return;

        // Each module flag is read once, up front, and used by the steps below.
        bool hasJoystick = LicenseHasModule("joysticks");
        bool hasDpad = LicenseHasModule("croix");
        bool hasButtons = LicenseHasModule("boutons");

        // Free mode (or a key missing that module) must NEVER leave a paid element rendered
        // in the overlay, even if the last save happened while it was licensed.
        if (!hasJoystick)
        {
            // Every overlay call has its own try, so one failing element does not stop the others
            // from being hidden.
            try { _overlay.ApplyJoystickVisibility("Both", false); } catch { }
            // The single-joystick control is collapsed in its own step, apart from the left/right
            // call above.
            try { _overlay.SingleJoystick.Visibility = Visibility.Collapsed; } catch { }
        }
        try
        {
            // Visible only when both the module is licensed and the saved D-pad setting wants it.
            // Example: hasDpad true with DPad.Visible false gives hidden; hasDpad false gives
            // hidden whatever the setting.
            bool wantDpad = hasDpad && _cfg.DPad.Visible;
            _overlay.SetDPadVisible(wantDpad);
        }
        catch { }
        // Buttons are hidden only when the module is missing; when it is licensed their visibility
        // stays as ApplyButtonChanges last set it.
        if (!hasButtons)
        {
            try { _overlay.ApplyButtonVisibility(false); } catch { }
        }
    }

    private void InitializeLicenseFromLocal()
    {
        try
        {
            // Returns a tuple of the activation flag and the stored key.
            var (active, lic) = Services.LicenseService.GetLocalStatus();
            // Copied into _settings because ApplyLicenseToTabs reads IsActivated from there.
            _settings.IsActivated = active;
            _settings.LicenseKey = lic;

            // UI: affiche la clé connue localement (sans déclencher de serveur)
            if (TxtLicenseKey != null && !string.IsNullOrWhiteSpace(lic))
                TxtLicenseKey.Text = lic;

            // Par module
            _licenseModules = Services.LicenseService.GetLocalModules();

            // Order matters: status and modules are loaded first, then the licence card, tabs and
            // overlay are refreshed from them.
            UpdateLicenseUI();
            ApplyLicenseToTabs();
            ApplyLicenseOverlayVisibility();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "MainWindow." + nameof(InitializeLicenseFromLocal));
        }
    }

    // Determine target for joystick sliders (single joystick section)
    private string CurrentJoystickTarget()
    {
        // The target comes from the selected item's Tag. Trimmed and matched case-insensitively: "
        // right " gives "Right". Any other non-empty tag, an empty tag or no selection gives
        // "Both".
        var tagStr = (CmbJoystickTarget?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string;
        tagStr = tagStr?.Trim();
        if (!string.IsNullOrWhiteSpace(tagStr))
        {
            if (string.Equals(tagStr, "Left", StringComparison.OrdinalIgnoreCase)) return "Left";
            if (string.Equals(tagStr, "Right", StringComparison.OrdinalIgnoreCase)) return "Right";
            return "Both";
        }
        return "Both";
    }

    /// <summary>
    /// Same idea as CurrentJoystickTarget, but as the enum and with a second chance: when the Tag
    /// is missing or not one of Left/Right/Both, the item's displayed text is checked instead.
    /// </summary>
    private Services.JoystickTarget CurrentJoystickTargetEnum()
    {
        if (CmbJoystickTarget?.SelectedItem is System.Windows.Controls.ComboBoxItem item && item.Tag is string t)
        {
            t = t.Trim();
            if (!string.IsNullOrWhiteSpace(t))
            {
                if (string.Equals(t, "Left", StringComparison.OrdinalIgnoreCase)) return Services.JoystickTarget.Left;
                if (string.Equals(t, "Right", StringComparison.OrdinalIgnoreCase)) return Services.JoystickTarget.Right;
                if (string.Equals(t, "Both", StringComparison.OrdinalIgnoreCase)) return Services.JoystickTarget.Both;
            }
        }

        // The displayed content is lower-cased and searched for French or English words. Example:
        // "Joystick gauche" gives Left. "gauche"/"left" is tested first, so text holding both
        // words goes to Left.
        string content = ((CmbJoystickTarget?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? string.Empty).Trim().ToLowerInvariant();

        if (content.Contains("gauche") || content.Contains("left")) return Services.JoystickTarget.Left;
        if (content.Contains("droit") || content.Contains("right")) return Services.JoystickTarget.Right;
        return Services.JoystickTarget.Both;
    }

    private static string LegacyTargetString(Services.JoystickTarget t)
    {
        // Turns the enum into the strings the overlay's Apply* methods take; every value other
        // than Left and Right, Both included, becomes "Both".
        return t switch { Services.JoystickTarget.Right => "Right", Services.JoystickTarget.Left => "Left", _ => "Both" };
    }

    // Init sliders from current config for the visible section
    private void InitJoystickSlidersFromConfig()
    {
        // The previous flag is saved and restored in finally, so a caller that had already
        // suspended updates is not un-suspended by this method.
        bool savedSuspend = _suspendOverlayUpdates;
        _suspendOverlayUpdates = true;
        try
        {
            // Prefer the dedicated LEFT joystick config for size/opacity controls.
            var leftCfg = _cfg?.LeftJoystick;
            // Only a positive saved size is applied, clamped to 80..320: 400 shows as 320, and 0
            // leaves the slider where it was.
            if (SldJoySize != null && leftCfg != null && leftCfg.Size > 0)
                SldJoySize.Value = Math.Clamp(leftCfg.Size, 80, 320);
            // Opacity is clamped to 0.2..1.0; a zero or negative value leaves the slider
            // unchanged.
            if (SldJoyOpacity != null && leftCfg != null && leftCfg.Opacity > 0)
                SldJoyOpacity.Value = Math.Clamp(leftCfg.Opacity, 0.2, 1.0);

            var mapL = leftCfg?.Mapping;
            // The config holds the dead zone as a fraction and the slider shows percent: 0.25
            // gives 25, and 0.8 gives 80, clamped to 60.
            if (SldJoyDead != null && mapL != null)
                SldJoyDead.Value = Math.Clamp(mapL.Deadzone * 100.0, 0, 60);
            // Sensitivity is shown clamped to 0.5..2.0, a narrower range than the 0.1..3.0 that
            // ApplyJoystickDeadzoneSensitivity accepts.
            if (SldJoySens != null && mapL != null)
                SldJoySens.Value = Math.Clamp(mapL.Sensitivity, 0.5, 2.0);
            if (ChkJoyDiag != null && mapL != null) ChkJoyDiag.IsChecked = mapL.AllowDiagonals;
            // Labels are formatted from the clamped slider values, not the raw config. The casts
            // truncate: opacity 0.657 shows as "65 %".
            if (LblJoySize != null && SldJoySize != null) LblJoySize.Text = $"{(int)SldJoySize.Value} px";
            if (LblJoyOpacity != null && SldJoyOpacity != null) LblJoyOpacity.Text = $"{(int)(SldJoyOpacity.Value * 100)} %";
            if (LblJoyDead != null && SldJoyDead != null) LblJoyDead.Text = $"{(int)SldJoyDead.Value} %";
            // Two decimals: a sensitivity of 1.5 shows as "1.50".
            if (LblJoySens != null && SldJoySens != null) LblJoySens.Text = $"{SldJoySens.Value:F2}";
            // Without a left joystick config, lock shows unchecked and visibility shows checked.
            if (ChkJoyLock != null) ChkJoyLock.IsChecked = _cfg?.LeftJoystick?.Locked ?? false;
            if (TogJoyVisible != null) TogJoyVisible.IsChecked = _cfg?.LeftJoystick?.Visible ?? true;

            // Shows the stored image id, or the localized no-image label when none is set.
            if (TxtPuckImageName != null) TxtPuckImageName.Text = string.IsNullOrWhiteSpace(_cfg?.LeftJoystick?.PuckImageFile) ? Services.LocalizationService.Get("Lbl.NoImage") : _cfg.LeftJoystick.PuckImageFile;
            if (TxtJoyImageName != null) TxtJoyImageName.Text = string.IsNullOrWhiteSpace(_cfg?.LeftJoystick?.ImageFile) ? Services.LocalizationService.Get("Lbl.NoImage") : _cfg.LeftJoystick.ImageFile;
            if (CmbPuckShape != null)
            {
                // Selects the first item whose Tag matches the saved shape, ignoring case. With no
                // match the selection is left as it was. The selection change fires while updates
                // are suspended, so CmbPuckShape_SelectionChanged returns without saving.
                string shape = _cfg?.LeftJoystick?.PuckShape ?? "Circle";
                foreach (var it in CmbPuckShape.Items)
                {
                    if (it is System.Windows.Controls.ComboBoxItem cbi && string.Equals(cbi.Tag?.ToString(), shape, StringComparison.OrdinalIgnoreCase))
                    {
                        cbi.IsSelected = true;
                        break;
                    }
                }
            }
        }
        catch { }
        finally { _suspendOverlayUpdates = savedSuspend; }
    }

    // Apply deadzone/sensitivity directly to overlay and config for the visible section
    private void ApplyJoystickDeadzoneSensitivity()
    {
        // Skipped while InitJoystickSlidersFromConfig is filling the controls, so loading does not
        // write the same values back.
        if (_suspendOverlayUpdates) return;
        try
        {
            // Slider percent becomes a fraction clamped to 0..0.9, with 30 % used when the slider
            // is missing. Example: 45 gives 0.45.
            double dead = Math.Clamp((SldJoyDead?.Value ?? 30) / 100.0, 0.0, 0.9);
            // Sensitivity is clamped to 0.1..3.0 and defaults to 1.0 without a slider.
            double sens = Math.Clamp((SldJoySens?.Value ?? 1.0), 0.1, 3.0);
            // Store the same normalized values in BOTH configs (global per-module settings).
            if (_cfg?.LeftJoystick?.Mapping != null) { _cfg.LeftJoystick.Mapping.Deadzone = dead; _cfg.LeftJoystick.Mapping.Sensitivity = sens; }
            // The right joystick gets the same values as the left, so both sides always share one
            // dead zone and sensitivity.
            if (_cfg?.RightJoystick?.Mapping != null) { _cfg.RightJoystick.Mapping.Deadzone = dead; _cfg.RightJoystick.Mapping.Sensitivity = sens; }
            // Makes sure an overlay exists before the values are pushed to it.
            EnsureOverlayExists();
            // Overlay failures are swallowed, so the config is still saved below.
            try { _overlay?.ApplyJoystickDeadzoneSensitivity(dead, sens); } catch { }
            // Debounced: dragging a slider must not hit the disk on every tick.
            Services.SettingsStore.SaveDebounced(_cfg);
        }
        catch { }
    }

    private void ChkJoyDiag_Changed(object sender, RoutedEventArgs e)
    {
        // Ignored during slider initialisation for the same reason as the dead zone handler.
        if (_suspendOverlayUpdates) return;
        // Like the dead zone and sensitivity, diagonals are one setting for every joystick.
        bool diag = ChkJoyDiag.IsChecked == true;
        // Written to both mappings so that left and right never disagree.
        _cfg.LeftJoystick.Mapping.AllowDiagonals = diag;
        _cfg.RightJoystick.Mapping.AllowDiagonals = diag;
        EnsureOverlayExists();
        // Each side's whole mapping object is pushed to the overlay, not just the diagonal flag.
        try { _overlay?.ApplyJoystickMapping("Left", _cfg.LeftJoystick.Mapping); _overlay?.ApplyJoystickMapping("Right", _cfg.RightJoystick.Mapping); } catch { }
        // The single joystick keeps its own diagonal flag and is updated separately.
        try { if (_overlay?.SingleJoystick != null) _overlay.SingleJoystick.AllowDiagonals = diag; } catch { }
        // Debounced save, the same as the dead zone and sensitivity path.
        Services.SettingsStore.SaveDebounced(_cfg);
    }

    // Apply the joystick size/opacity/target/lock to the overlay immediately
    private void ApplyJoystickChanges()
    {
        // Does nothing without an overlay or while updates are suspended; the config is then left
        // unchanged as well.
        if (_overlay is null) return;
        if (_suspendOverlayUpdates) return;
        // The lock state is read once and used by whichever of the three paths below runs.
        bool locked = ChkJoyLock.IsChecked == true;

        // Single-joystick mode: the size comes from the saved left joystick config, not the
        // slider, while opacity and lock come from the controls. Only lock and opacity are written
        // to the SingleJoystick config.
        if (_cfg.SingleJoystickMode)
        {
            _overlay.SetSingleJoystickSize(_cfg.LeftJoystick.Size);
            _overlay.SetSingleJoystickOpacity(SldJoyOpacity.Value);
            _overlay.SetSingleJoystickLock(locked);
            _cfg.SingleJoystick.Locked = locked;
            _cfg.SingleJoystick.Opacity = SldJoyOpacity.Value;
            // Keep visibility independent from zone-target controls.
            _overlay.LeftJoystick.Visibility = Visibility.Collapsed;
            _overlay.RightJoystick.Visibility = Visibility.Collapsed;
            // An immediate, not debounced, save; the return keeps the zone and normal paths from
            // also running.
            Services.SettingsStore.Save(_cfg);
            return;
        }

        // Both branches persist size, opacity, lock and the Visible flag per target.
        if (_cfg.ZoneMode)
        {
            // Zone mode: the enum is resolved with its Content fallback, then turned into the
            // overlay's target string.
            string t = LegacyTargetString(CurrentJoystickTargetEnum());
            _overlay.ApplyJoystickSize(t, SldJoySize.Value);
            _overlay.ApplyJoystickOpacity(t, SldJoyOpacity.Value);
            _overlay.ApplyJoystickLock(t, locked);
            // The visibility toggle is applied to the overlay and also stored per target below.
            bool desikVisible = TogJoyVisible.IsChecked == true;
            _overlay.ApplyJoystickVisibility(t, desikVisible);

            // Save config
            var ht = CurrentJoystickTargetEnum();
            // Left and Right each update one config; Both, or any other value, writes the same
            // four values into both.
            if (ht == Services.JoystickTarget.Left)
            {
                _cfg.LeftJoystick.Size = SldJoySize.Value;
                _cfg.LeftJoystick.Opacity = SldJoyOpacity.Value;
                _cfg.LeftJoystick.Locked = locked;
                _cfg.LeftJoystick.Visible = desikVisible;
            }
            else if (ht == Services.JoystickTarget.Right)
            {
                _cfg.RightJoystick.Size = SldJoySize.Value;
                _cfg.RightJoystick.Opacity = SldJoyOpacity.Value;
                _cfg.RightJoystick.Locked = locked;
                _cfg.RightJoystick.Visible = desikVisible;
            }
            else
            {
                _cfg.LeftJoystick.Size = SldJoySize.Value; _cfg.LeftJoystick.Opacity = SldJoyOpacity.Value; _cfg.LeftJoystick.Locked = locked; _cfg.LeftJoystick.Visible = desikVisible;
                _cfg.RightJoystick.Size = SldJoySize.Value; _cfg.RightJoystick.Opacity = SldJoyOpacity.Value; _cfg.RightJoystick.Locked = locked; _cfg.RightJoystick.Visible = desikVisible;
            }
            // Saved right away rather than debounced.
            Services.SettingsStore.Save(_cfg);

            return;
        }

        // Normal mode does the same as zone mode but applies visibility before lock; saving
        // follows the same Left/Right/Both split.
        Services.JoystickTarget target = CurrentJoystickTargetEnum();
        string legacyTarget = LegacyTargetString(target);
        bool visible = TogJoyVisible.IsChecked == true;
        _overlay.ApplyJoystickSize(legacyTarget, SldJoySize.Value);
        _overlay.ApplyJoystickOpacity(legacyTarget, SldJoyOpacity.Value);
        _overlay.ApplyJoystickVisibility(legacyTarget, visible);
        _overlay.ApplyJoystickLock(legacyTarget, locked);

        // Save config
        if (target == Services.JoystickTarget.Left)
        {
            _cfg.LeftJoystick.Size = SldJoySize.Value;
            _cfg.LeftJoystick.Opacity = SldJoyOpacity.Value;
            _cfg.LeftJoystick.Locked = locked;
            _cfg.LeftJoystick.Visible = visible;
        }
        else if (target == Services.JoystickTarget.Right)
        {
            _cfg.RightJoystick.Size = SldJoySize.Value;
            _cfg.RightJoystick.Opacity = SldJoyOpacity.Value;
            _cfg.RightJoystick.Locked = locked;
            _cfg.RightJoystick.Visible = visible;
        }
        else
        {
            _cfg.LeftJoystick.Size = SldJoySize.Value; _cfg.LeftJoystick.Opacity = SldJoyOpacity.Value; _cfg.LeftJoystick.Locked = locked; _cfg.LeftJoystick.Visible = visible;
            _cfg.RightJoystick.Size = SldJoySize.Value; _cfg.RightJoystick.Opacity = SldJoyOpacity.Value; _cfg.RightJoystick.Locked = locked; _cfg.RightJoystick.Visible = visible;
        }
        // Immediate save, the same as the other two paths.
        Services.SettingsStore.Save(_cfg);
    }

    private void BtnPuckImagePick_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The file picker opens in the image gallery folder and accepts only existing PNG,
            // JPEG or BMP files.
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp",
                CheckFileExists = true,
                InitialDirectory = Services.ImageStore.GalleryDir
            };
            // Cancelling the dialog changes nothing.
            if (dlg.ShowDialog() != true) return;
            // The picked file is imported into the gallery. A null id ends the handler with no
            // change to the overlay or config.
            string? guid = Services.ImageStore.ImportImage(dlg.FileName);
            if (guid is null) return;
            // Apply to overlay (render from gallery GUID)
            EnsureOverlayExists();
            string target = LegacyTargetString(CurrentJoystickTargetEnum());
            // The overlay gets the full file path, while the config below stores only the id,
            // which GetFullPath turns back into a path.
            _overlay.ApplyJoystickPuckImage(target, Services.ImageStore.GetFullPath(guid));
            // Save in config (GUID)
            var ht = CurrentJoystickTargetEnum();
            // Left or Right sets one joystick; Both sets the same id on both.
            if (ht == Services.JoystickTarget.Left) _cfg.LeftJoystick.PuckImageFile = guid!;
            else if (ht == Services.JoystickTarget.Right) _cfg.RightJoystick.PuckImageFile = guid!;
            else { _cfg.LeftJoystick.PuckImageFile = guid!; _cfg.RightJoystick.PuckImageFile = guid!; }
            Services.SettingsStore.SaveDebounced(_cfg);
            // The text box shows the gallery id, not the picked file name.
            if (TxtPuckImageName != null) TxtPuckImageName.Text = guid!;
        }
        catch (Exception ex) { Logger.Error(ex, nameof(BtnPuckImagePick_Click) + " failed"); }
    }

    /// <summary>
    /// Same flow as the puck picker, but for the joystick base image and its ImageFile setting.
    /// </summary>
    private void BtnJoyImagePick_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp",
                CheckFileExists = true,
                InitialDirectory = Services.ImageStore.GalleryDir
            };
            if (dlg.ShowDialog() != true) return;
            string? guid = Services.ImageStore.ImportImage(dlg.FileName);
            if (guid is null) return;
            EnsureOverlayExists();
            string target = LegacyTargetString(CurrentJoystickTargetEnum());
            _overlay.ApplyJoystickBaseImage(target, Services.ImageStore.GetFullPath(guid));
            var ht = CurrentJoystickTargetEnum();
            if (ht == Services.JoystickTarget.Left) _cfg.LeftJoystick.ImageFile = guid!;
            else if (ht == Services.JoystickTarget.Right) _cfg.RightJoystick.ImageFile = guid!;
            else { _cfg.LeftJoystick.ImageFile = guid!; _cfg.RightJoystick.ImageFile = guid!; }
            Services.SettingsStore.SaveDebounced(_cfg);
            if (TxtJoyImageName != null) TxtJoyImageName.Text = guid!;
        }
        catch (Exception ex) { Logger.Error(ex, nameof(BtnJoyImagePick_Click) + " failed"); }
    }

    /// <summary>
    /// Passing null clears the base image on the overlay; the config entries for the target are set
    /// to null to match.
    /// </summary>
    private void BtnJoyImageClear_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            EnsureOverlayExists();
            string target = LegacyTargetString(CurrentJoystickTargetEnum());
            _overlay.ApplyJoystickBaseImage(target, null);
            var ht = CurrentJoystickTargetEnum();
            if (ht == Services.JoystickTarget.Left) _cfg.LeftJoystick.ImageFile = null;
            else if (ht == Services.JoystickTarget.Right) _cfg.RightJoystick.ImageFile = null;
            else { _cfg.LeftJoystick.ImageFile = null; _cfg.RightJoystick.ImageFile = null; }
            Services.SettingsStore.SaveDebounced(_cfg);
            if (TxtJoyImageName != null) TxtJoyImageName.Text = Services.LocalizationService.Get("Lbl.NoImage");
        }
        catch (Exception ex) { Logger.Error(ex, nameof(BtnJoyImageClear_Click) + " failed"); }
    }

    /// <summary>
    /// Mirrors BtnJoyImageClear_Click for the puck image.
    /// </summary>
    private void BtnPuckImageClear_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            EnsureOverlayExists();
            string target = LegacyTargetString(CurrentJoystickTargetEnum());
            _overlay.ApplyJoystickPuckImage(target, null);
            var ht = CurrentJoystickTargetEnum();
            if (ht == Services.JoystickTarget.Left) _cfg.LeftJoystick.PuckImageFile = null;
            else if (ht == Services.JoystickTarget.Right) _cfg.RightJoystick.PuckImageFile = null;
            else { _cfg.LeftJoystick.PuckImageFile = null; _cfg.RightJoystick.PuckImageFile = null; }
            Services.SettingsStore.SaveDebounced(_cfg);
            if (TxtPuckImageName != null) TxtPuckImageName.Text = Services.LocalizationService.Get("Lbl.NoImage");
        }
        catch (Exception ex) { Logger.Error(ex, nameof(BtnPuckImageClear_Click) + " failed"); }
    }

    /// <summary>
    /// Returns early during initialisation, so selecting the saved shape on load does not re-save
    /// it.
    /// </summary>
    private void CmbPuckShape_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suspendOverlayUpdates) return;
        try
        {
            // An item without a Tag, or no selection, falls back to "Circle".
            string shape = (CmbPuckShape?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "Circle";
            EnsureOverlayExists();
            string target = LegacyTargetString(CurrentJoystickTargetEnum());
            // Uses the null-conditional form, so a missing overlay skips the visual update but the
            // shape is still stored.
            _overlay?.ApplyJoystickPuckShape(target, shape);
            var ht = CurrentJoystickTargetEnum();
            if (ht == Services.JoystickTarget.Left) _cfg.LeftJoystick.PuckShape = shape;
            else if (ht == Services.JoystickTarget.Right) _cfg.RightJoystick.PuckShape = shape;
            else { _cfg.LeftJoystick.PuckShape = shape; _cfg.RightJoystick.PuckShape = shape; }
            Services.SettingsStore.SaveDebounced(_cfg);
        }
        catch (Exception ex) { Logger.Error(ex, nameof(CmbPuckShape_SelectionChanged) + " failed"); }
    }

    /// <summary>
    /// Button indexes are 1-based; if CurrentButtonIndex throws, button 1 is used.
    /// </summary>
    private void BtnBtnImagePick_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            int idx = 1;
            try
            {
                idx = CurrentButtonIndex();
            }
            catch
            {
                idx = 1;
            }

            if (_cfg?.Buttons == null) return;
            // Out-of-range indexes stop the handler before the dialog opens. Example: with 3
            // buttons, index 4 returns at once.
            if (idx < 1 || idx > _cfg.Buttons.Count) return;

            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp",
                CheckFileExists = true,
                InitialDirectory = Services.ImageStore.GalleryDir
            };
            if (dlg.ShowDialog() != true) return;
            string? guid = Services.ImageStore.ImportImage(dlg.FileName);
            if (guid is null) return;
            EnsureOverlayExists();
            _overlay?.ApplyButtonImage(idx, Services.ImageStore.GetFullPath(guid));
            // The 1-based index maps to the 0-based list slot: button 1 is Buttons[0].
            _cfg.Buttons[idx - 1].ImageFile = guid!;
            // Immediate save, unlike the joystick image handlers, which debounce.
            Services.SettingsStore.Save(_cfg);
            if (TxtBtnImageName != null)
                TxtBtnImageName.Text = guid!;
        }
        catch (Exception ex) { Logger.Error(ex, nameof(BtnBtnImagePick_Click) + " failed"); }
    }

    /// <summary>
    /// Same index handling as the picker; clearing sets the button's image to null on the overlay
    /// and in the config.
    /// </summary>
    private void BtnBtnImageClear_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            int idx = 1;
            try
            {
                idx = CurrentButtonIndex();
            }
            catch
            {
                idx = 1;
            }

            if (_cfg?.Buttons == null) return;
            if (idx < 1 || idx > _cfg.Buttons.Count) return;

            EnsureOverlayExists();
            _overlay?.ApplyButtonImage(idx, null);
            _cfg.Buttons[idx - 1].ImageFile = null;
            Services.SettingsStore.Save(_cfg);
            if (TxtBtnImageName != null)
                TxtBtnImageName.Text = Services.LocalizationService.Get("Lbl.NoImage");
        }
        catch (Exception ex) { Logger.Error(ex, nameof(BtnBtnImageClear_Click) + " failed"); }
    }

    /// <summary>
    /// A shape change goes through ApplyButtonChanges, which also reapplies and saves every other
    /// button control for the current index.
    /// </summary>
    private void CmbBtnShape_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try { EnsureOverlayExists(); ApplyButtonChanges(); } catch { }
    }

    /// <summary>
    /// Pushes every button control to the overlay for the current button, then stores the same
    /// values in its config entry.
    /// </summary>
    private void ApplyButtonChanges()
    {
        if (_overlay is null) return;
        if (_suspendOverlayUpdates) return;
        int idx = 1;
        try { idx = CurrentButtonIndex(); } catch { idx = 1; }
        // Fallbacks of 80 px and 0.6 opacity when the sliders do not exist.
        double size = SldBtnSize != null ? SldBtnSize.Value : 80;
        double opacity = SldBtnOpacity != null ? SldBtnOpacity.Value : 0.6;
        // Visible unless the toggle is explicitly false, so a null or indeterminate state counts
        // as visible; locked only when explicitly checked.
        bool visible = TogBtnVisible?.IsChecked != false;
        bool locked = ChkBtnLock?.IsChecked == true;
        // An item without a Tag, or no selection, falls back to "Rounded".
        string shape = (CmbBtnShape?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "Rounded";

        // Each overlay call is guarded on its own, so one failure does not skip the rest.
        try { _overlay?.ApplyButtonSize(idx, size); } catch { }
        try { _overlay?.ApplyButtonOpacity(idx, opacity); } catch { }
        try { _overlay?.ApplyButtonVisibility(idx, visible); } catch { }
        try { _overlay?.ApplyButtonLock(idx, locked); } catch { }
        try { _overlay?.ApplyButtonShape(idx, shape); } catch { }

        try
        {
            // The config is written only for an index within 1..Count. The overlay calls above
            // still run with an out-of-range index.
            if (_cfg != null && _cfg.Buttons != null && _cfg.Buttons.Count >= idx && idx >= 1)
            {
                var bc = _cfg.Buttons[idx - 1];
                bc.Size = size;
                bc.Opacity = opacity;
                bc.Visible = visible;
                bc.Locked = locked;
                bc.Shape = shape;
                Services.SettingsStore.Save(_cfg);
            }
        }
        catch { }
    }

    /// <summary>
    /// Runs its work through Dispatcher.Invoke, so it can be called from another thread; the caller
    /// waits until the UI thread has finished.
    /// </summary>
    public void HighlightOverlaysExternally()
    {
        try
        {
            Dispatcher.Invoke(() =>
            {
                EnsureOverlayExists();
                if (_overlay is null) return;
                // A hidden overlay is first shown through the Show button handler, so the full
                // setup in that handler runs before highlighting.
                if (!_overlay.IsVisible)
                    BtnShowOverlay_Click(this, new RoutedEventArgs());
                _overlay.HighlightAllOverlays();
            });
        }
        catch (Exception ex)
        {
            Logger.Error(ex, nameof(HighlightOverlaysExternally) + " failed");
        }
    }

    private void BtnShowOverlay_Click(object sender, RoutedEventArgs e)
    {
        EnsureOverlayExists();
        if (_overlay is null) return;
        // Brought to the front as topmost and activated.
        _overlay.Show();
        _overlay.Topmost = true;
        _overlay.Activate();
        // The joysticks come from the saved settings (ApplySettingsToOverlay below), not from
        // the sliders, so Show overlay leaves every saved joystick value as it is.
        ApplyButtonChanges();
        // Button functions are applied right after the button appearance.
        ApplyButtonFunction();
        // Rattrapage: apply every setting to the overlay.
        ApplySettingsToOverlay();
        // Overlay events are hooked after the settings have been applied.
        HookOverlayEvents();
        // The saved click blocking needs the shown window's handle.
        _overlay.SetBlockClicksEnabled(_cfg.BlockClicksOverOverlay);
        // Aggressive blocking and button numbers are applied from saved settings after click
        // blocking.
        _overlay.SetAggressiveBlock(_cfg.AggressiveBlockClicks);
        _overlay.SetShowButtonNumbers(_cfg.ShowButtonNumbers);
        // Setting the toggle can fire its handler, which may run ApplyButtonChanges, so the
        // licence gating for allowed modules comes last.
        if (TogBtnVisible != null) TogBtnVisible.IsChecked = true;
        ApplyLicenseOverlayVisibility();
    }

    private void BtnHideOverlay_Click(object sender, RoutedEventArgs e)
    {
        // Everything the overlay holds is released before hiding, so no input stays pressed while
        // the overlay is hidden.
        _overlay?.ForceReleaseAll();
        // Both calls are skipped when no overlay exists.
        _overlay?.Hide();
    }

    /// <summary>Mask a license key for display: each dash-separated chunk is replaced by '•'
    /// except the first and last (KEY-••••-••••-LAST), so the full key never sits in plain
    /// sight in the card. A key with fewer than three chunks keeps only its last four
    /// characters visible.</summary>
    private static string MaskLicenseKey(string? key)
    {
        // A null or blank key gives an empty string.
        if (string.IsNullOrWhiteSpace(key)) return string.Empty;
        // Split on '-' after trimming. Example: "AB-CDE-FG" gives "AB-•••-FG", with each middle
        // chunk keeping its length.
        var parts = key.Trim().Split('-');
        if (parts.Length >= 3)
        {
            for (int i = 1; i < parts.Length - 1; i++)
                parts[i] = new string('•', parts[i].Length);
            return string.Join("-", parts);
        }
        var k = key.Trim();
        // Keys with fewer than three chunks are treated as one string: "ABCDEFGH" gives
        // "••••EFGH", and "AB-CD" (5 characters) gives "•B-CD". Keys of four characters or fewer
        // are returned unmasked.
        return k.Length <= 4 ? k : new string('•', k.Length - 4) + k[^4..];
    }
}
