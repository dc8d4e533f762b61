/*
 * Manages the main window's profile actions (save, load, delete, open folder, export, import,
 * duplicate), window chrome, panic release, joystick glyph visibility, a daily license recheck,
 * window placement and D-pad settings. Most handlers follow one path: read the controls, write the
 * values into the shared _cfg settings object, persist it through SettingsStore (Save at once or
 * SaveDebounced), then push the values to the overlay window. EnsureOverlayExists lazily builds
 * _overlay from _cfg, and handlers that touch the overlay call it first. Profile handlers report
 * results through ProfileStatus with localized text, while the other handlers log failures through
 * Logger.
 */
using System.Windows;
using System.Windows.Controls;
using System;
using System.Windows.Input;
using System.Drawing;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using AccessibleGameControls.Services;
using System.IO;
using System.Text.Json;

namespace AccessibleGameControls.Windows;

public partial class MainWindow
{
    /// <summary>
    /// The name is checked twice. A name that is not blank but becomes blank after
    /// SanitizeProfileName is rejected with the same empty-name message.
    /// </summary>
    private void BtnProfileSave_Click(object sender, RoutedEventArgs e)
    {
        var name = TxtProfileName?.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(name))
        {
            ProfileStatus(LocalizationService.Get("ProfileNameEmpty"));
            return;
        }
        var safe = SettingsStore.SanitizeProfileName(name);
        if (string.IsNullOrWhiteSpace(safe))
        {
            ProfileStatus(LocalizationService.Get("ProfileNameEmpty"));
            return;
        }
        try
        {
            // The overlay is created before the sync step, so the sync that follows always runs
            // against an existing overlay.
            EnsureOverlayExists();
            SyncCfgFromOverlayForProfile();
            // Assure la cohérence de la liste des mappings selon ButtonCount
            _cfg.Buttons ??= new List<ButtonConfig>();
            while (_cfg.Buttons.Count < _cfg.ButtonCount) _cfg.Buttons.Add(new ButtonConfig());
            // The sanitized name is used for saving, for list selection and for the active label,
            // so all three point at the same stored entry.
            SettingsStore.SaveProfile(_cfg, safe);
            RefreshProfiles();
            SelectProfileInList(safe);
            SetActiveProfile(safe);
            ProfileStatus(LocalizationService.Get("Msg_Profil_enregistr"));
        }
        catch (Exception ex)
        {
            // Any failure in sync, save or refresh is shown in the status line rather than raised.
            // Steps that ran before the failure, such as a completed save, are not undone.
            ProfileStatus(LocalizationService.Get("Msg.ErrorPrefix") + ex.Message);
        }
    }

    private void BtnProfileLoad_Click(object sender, RoutedEventArgs e)
    {
        // The target comes from CurrentProfileTarget. When nothing is resolved, only a prompt is
        // shown.
        var name = CurrentProfileTarget();
        if (string.IsNullOrWhiteSpace(name))
        {
            ProfileStatus(LocalizationService.Get("Msg_S_lectionne_un_profil"));
            return;
        }
        LoadProfileByName(name);
    }

    /// <summary>
    /// Charge un profil par nom et l'applique à l'UI + settings.
    /// Retourne true si le profil existait, false sinon.
    /// </summary>
    public bool LoadProfileByName(string name)
    {
        // A missing profile yields null. In that case the method returns false and leaves _cfg and
        // the UI untouched.
        var loaded = SettingsStore.LoadProfile(name);
        if (loaded == null)
        {
            ProfileStatus(LocalizationService.Get("Msg_Profil_introuvable"));
            return false;
        }
        // Conserve l'état "bienvenue" déjà vu (sinon le premier démarrage pourrait ré-afficher la fenêtre)
        loaded.HasSeenWelcome = (_cfg?.HasSeenWelcome ?? false) || loaded.HasSeenWelcome;
        // The whole settings object is replaced. The steps that follow then rebuild the overlay if
        // needed, refresh the controls, outputs, overlay and license visibility from the new _cfg,
        // and finally save it so the loaded profile becomes the current settings.
        _cfg = loaded;
        EnsureOverlayExists();
        RestoreSavedSettingsToUI();
        ApplyUIFromSettings();
        ApplyOutputsUiFromSettings_Ext();
        ApplySettingsToOverlay();
        ApplyLicenseOverlayVisibility();
        // Saving immediately, not debounced, makes the next start use this profile's settings even
        // if the app closes right away.
        SettingsStore.Save(_cfg);
        if (TxtProfileName != null) TxtProfileName.Text = name;
        SelectProfileInList(name);
        SetActiveProfile(name);
        ProfileStatus(LocalizationService.Get("Msg_Profil_charg"));
        return true;
    }

    /// <summary>
    /// Version publique pour charger sans UI.
    /// Marshal sur le thread UI si nécessaire.
    /// </summary>
    public void LoadProfileExternally(string name)
    {
        try
        {
            // Dispatcher.Invoke runs the load synchronously on the UI thread and blocks the caller
            // until it finishes. The true/false result is discarded, so callers cannot tell
            // whether the profile existed, although the status line still reports it.
            _ = Dispatcher.Invoke(() => LoadProfileByName(name));
        }
        catch (Exception ex)
        {
            // Exceptions thrown by the load, or by the dispatch itself, are logged here and not
            // passed to the caller.
            Logger.Error(ex, "LoadProfileExternally failed");
        }
    }

    /// <summary>Profil actif (nom affiché à côté) ou null.</summary>
    public string? ActiveProfileName { get; private set; }

    /// <summary>
    /// The profile is deleted by name. The active-profile label is cleared only when its text
    /// matches the deleted name exactly, case included.
    /// </summary>
    private void BtnProfileDelete_Click(object sender, RoutedEventArgs e)
    {
        var name = CurrentProfileTarget();
        if (string.IsNullOrWhiteSpace(name))
        {
            ProfileStatus(LocalizationService.Get("Msg_S_lectionne_un_profil"));
            return;
        }
        SettingsStore.DeleteProfile(name);
        RefreshProfiles();
        if (TxtActiveProfile != null && string.Equals(TxtActiveProfile.Text, name, StringComparison.Ordinal))
            SetActiveProfile(null);
        ProfileStatus(LocalizationService.Get("Msg_Profil_supprim"));
    }

    private void BtnProfileOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The folder is created first so that Explorer always opens an existing directory. The
            // process handle is released at once and the app does not wait for Explorer.
            Directory.CreateDirectory(SettingsStore.ProfilesDir);
            System.Diagnostics.Process.Start("explorer.exe", SettingsStore.ProfilesDir)?.Dispose();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "MainWindow handler failed");
        }
    }

    private void BtnProfileExport_Click(object sender, RoutedEventArgs e)
    {
        var name = CurrentProfileTarget();
        if (string.IsNullOrWhiteSpace(name))
        {
            ProfileStatus(LocalizationService.Get("Msg_S_lectionne_un_profil"));
            return;
        }
        // Existence is checked before the dialog opens, so the user is never asked for a
        // destination for a profile that is not there.
        if (!SettingsStore.ProfileExists(name))
        {
            ProfileStatus(LocalizationService.Get("Msg_Profil_introuvable"));
            return;
        }
        try
        {
            // The suggested file name is the sanitized profile name plus .agcprofile. AddExtension
            // appends the selected filter's extension when the user types a name without one.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                FileName = SettingsStore.SanitizeProfileName(name) + ".agcprofile",
                Filter = "Profil AccessibleGameControls (*.agcprofile)|*.agcprofile|JSON (*.json)|*.json|" + LocalizationService.Get("Lbl.TousLesFichiers") + " (*.*)|*.*",
                AddExtension = true
            };
            // ShowDialog returns a nullable bool, and only true proceeds. Cancelling leaves the
            // status line unchanged.
            if (dlg.ShowDialog() == true)
            {
                SettingsStore.ExportProfile(name, dlg.FileName);
                ProfileStatus(LocalizationService.Get("Msg_Profil_export"));
            }
        }
        catch (Exception ex)
        {
            ProfileStatus(LocalizationService.Get("Msg.ErrorPrefix") + ex.Message);
        }
    }

    private void BtnProfileImport_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Profil AccessibleGameControls (*.agcprofile;*.json)|*.agcprofile;*.json|" + LocalizationService.Get("Lbl.TousLesFichiers") + " (*.*)|*.*",
                CheckFileExists = true
            };
            if (dlg.ShowDialog() == true)
            {
                // ImportProfile returns the stored profile name, or null for a file it rejects.
                // The imported profile is selected and its name put in the text box, but it is
                // neither loaded nor made active.
                var imported = SettingsStore.ImportProfile(dlg.FileName);
                if (imported == null)
                {
                    ProfileStatus(LocalizationService.Get("Msg_Profil_import_invalide"));
                    return;
                }
                RefreshProfiles();
                SelectProfileInList(imported);
                if (TxtProfileName != null) TxtProfileName.Text = imported;
                ProfileStatus(LocalizationService.Get("Msg_Profil_import") + " (" + imported + ")");
            }
        }
        catch (Exception ex)
        {
            ProfileStatus(LocalizationService.Get("Msg.ErrorPrefix") + ex.Message);
        }
    }

    private void BtnProfileDuplicate_Click(object sender, RoutedEventArgs e)
    {
        var name = CurrentProfileTarget();
        if (string.IsNullOrWhiteSpace(name))
        {
            ProfileStatus(LocalizationService.Get("Msg_S_lectionne_un_profil"));
            return;
        }
        // The source is loaded before any name is chosen, so a stale list entry reports "not
        // found" instead of creating an empty copy.
        var loaded = SettingsStore.LoadProfile(name);
        if (loaded == null)
        {
            ProfileStatus(LocalizationService.Get("Msg_Profil_introuvable"));
            return;
        }
        try
        {
            var suffix = LocalizationService.Get("Lbl.SuffixeCopie");
            // A free name is found by counting up. For source "Race" and a copy suffix S, the
            // candidates are "Race S", then "Race S (2)", then "Race S (3)", and so on, until
            // ProfileExists returns false.
            var baseName = name + " " + suffix;
            var newName = baseName;
            var i = 2;
            while (SettingsStore.ProfileExists(newName))
                newName = baseName + " (" + i++ + ")";
            SettingsStore.SaveProfile(loaded, newName);
            RefreshProfiles();
            // The list selection uses the sanitized form of the new name, as the save handler
            // does.
            SelectProfileInList(SettingsStore.SanitizeProfileName(newName));
            ProfileStatus(LocalizationService.Get("Msg_Profil_dupliqu"));
        }
        catch (Exception ex)
        {
            ProfileStatus(LocalizationService.Get("Msg.ErrorPrefix") + ex.Message);
        }
    }

    private void BtnPanicRelease_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Held inputs are released at three levels in turn: the overlay's virtual buttons
            // (skipped if no overlay exists), simulated keyboard keys, then the output router. The
            // message box blocks until the user dismisses it.
            _overlay?.ForceReleaseAll();
            KeyboardSimulator.ReleaseAll();
            OutputRouter.NeutralizeAll();
            System.Windows.MessageBox.Show(LocalizationService.Get("Msg_Toutes_les_touches_ont_t_rel_ch_"));
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "MainWindow handler failed");
        }
    }

    private void BannerHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // A double click toggles between maximized and normal. Any other click starts a window
            // drag. DragMove throws when the left button is no longer down, and those exceptions
            // are silently ignored here.
            if (e.ClickCount == 2)
            {
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            }
            else DragMove();
        }
        catch { }
    }

    private void BtnMin_Click(object sender, RoutedEventArgs e)
    {
        try { WindowState = WindowState.Minimized; } catch (Exception ex) { Logger.Error(ex, "MainWindow handler failed"); }
    }

    private void BtnMax_Click(object sender, RoutedEventArgs e)
    {
        try { WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; } catch (Exception ex) { Logger.Error(ex, "MainWindow handler failed"); }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        try { Close(); } catch (Exception ex) { Logger.Error(ex, "MainWindow handler failed"); }
    }

    private void ChkJoyGlyph_Changed(object sender, RoutedEventArgs e)
    {
        try
        {
            EnsureOverlayExists();
            // The joystick target comes from the selected item's Tag. Any value other than Left or
            // Right, compared case-insensitively after trimming, becomes Both, including a missing
            // Tag. For example, "right " is trimmed and matches Right.
            var selected = ((CmbJoystickTarget?.SelectedItem as ComboBoxItem)?.Tag as string)?.Trim() ?? "Both";
            if (!string.Equals(selected, "Left", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(selected, "Right", StringComparison.OrdinalIgnoreCase))
                selected = "Both";
            var visible = ChkJoyGlyph.IsChecked == true;

            // Appliquer immédiatement
            _overlay?.SetJoystickGlyphVisible(selected, visible);

            // Mémoriser par pad (Left/Right ou les deux)
            if (string.Equals(selected, "Left", StringComparison.OrdinalIgnoreCase))
                _cfg.ShowGlyphLeft = visible;
            else if (string.Equals(selected, "Right", StringComparison.OrdinalIgnoreCase))
                _cfg.ShowGlyphRight = visible;
            else
            {
                _cfg.ShowGlyphLeft = visible;
                _cfg.ShowGlyphRight = visible;
            }

            // The debounced save keeps frequent toggles from writing the settings file on every
            // click.
            SettingsStore.SaveDebounced(_cfg);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "MainWindow handler failed");
        }
    }

    private void StartLicenseValidationTimer()
    {
        try
        {
            // Any previous timer is stopped before a new one is created, so repeated calls leave
            // only one timer ticking. The first tick comes 24 hours after start, not immediately.
            _licenseTimer?.Stop();
            _licenseTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(24) };
            _licenseTimer.Tick += async (_, __) =>
            {
                try
                {
                    var local = LicenseService.GetLocalStatus();
                    // The recheck is skipped while the second item of the local status is blank.
                    if (string.IsNullOrWhiteSpace(local.Item2))
                        return;
                    // Validation runs on the thread pool so the UI thread is not blocked during
                    // the network call. The refresh from the local status is marshalled back
                    // with Dispatcher.Invoke.
                    await System.Threading.Tasks.Task.Run(async () =>
                    {
                        // Validation errors are ignored, and the refresh from local status still
                        // runs afterward on the UI thread.
                        try { await LicenseService.ValidateAsync(); } catch { }
                        try { Dispatcher.Invoke(InitializeLicenseFromLocal); } catch { }
                    });
                }
                catch { }
            };
            _licenseTimer.Start();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "StartLicenseValidationTimer failed");
        }
    }

    private void SaveWindowPlacement()
    {
        try
        {
            // The position is stored only while the window is not maximized. This keeps the
            // normal-window position from being overwritten by maximized coordinates. The save is
            // immediate.
            _cfg.WindowMaximized = WindowState == WindowState.Maximized;
            if (!_cfg.WindowMaximized)
            {
                _cfg.WindowLeft = Left;
                _cfg.WindowTop = Top;
            }
            SettingsStore.Save(_cfg);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "MainWindow handler failed");
        }
    }

    private void RestoreWindowPlacement()
    {
        try
        {
            if (_cfg.WindowMaximized)
            {
                WindowState = WindowState.Maximized;
            }
            else
            {
                // The saved position is clamped to the virtual screen, leaving at least 60 units
                // reachable. With a virtual screen at left 0 and width 1920, the maximum Left is
                // 1860: a saved Left of 2500 becomes 1860, and -300 becomes 0.
                var screenMinX = SystemParameters.VirtualScreenLeft;
                var screenMinY = SystemParameters.VirtualScreenTop;
                var maxX = screenMinX + SystemParameters.VirtualScreenWidth - 60;
                var maxY = screenMinY + SystemParameters.VirtualScreenHeight - 60;
                Left = Math.Clamp(_cfg.WindowLeft, screenMinX, maxX);
                Top = Math.Clamp(_cfg.WindowTop, screenMinY, maxY);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "MainWindow handler failed");
        }
    }

    private void ApplyDPadFromUI()
    {
        // While _suspendOverlayUpdates is set, D-pad changes are neither stored nor sent to the
        // overlay.
        if (_suspendOverlayUpdates) return;
        try
        {
            // Missing controls or tags fall back to defaults: 4 directions, the Arrows profile, 12
            // Hz, opacity 0.8, size 160, visible, and a 1.0 second dwell delay.
            var dirsTag = (CmbDpadDirections.SelectedItem as ComboBoxItem)?.Tag as string;
            var dirs = string.IsNullOrWhiteSpace(dirsTag) ? "4" : dirsTag!;
            var profile = (CmbDpadProfile.SelectedItem as ComboBoxItem)?.Tag as string ?? "Arrows";
            var maintain = ChkDpadMaintain?.IsChecked == true;
            var turbo = ChkDpadTurbo?.IsChecked == true;
            // The cast truncates the slider value, so 12.7 becomes 12 Hz.
            var turboHz = (int)(SldTurboHz?.Value ?? 12);
            var opacity = SldDpadOpacity?.Value ?? 0.8;
            var size = SldDpadSize?.Value ?? 160;
            var visible = TogDpadVisible?.IsChecked ?? true;
            var locked = ChkDpadLocked?.IsChecked == true;
            var dwell = ChkDpadDwell?.IsChecked == true;
            var dwellDelay = SldDpadDwellDelay?.Value ?? 1.0;

            _cfg.DPad.DirectionMode = dirs;
            _cfg.DPad.Profile = profile;
            _cfg.DPad.Maintain = maintain;
            _cfg.DPad.TurboEnabled = turbo;
            _cfg.DPad.TurboHz = turboHz;
            _cfg.DPad.Opacity = opacity;
            _cfg.DPad.Size = size;
            _cfg.DPad.Visible = visible;
            _cfg.DPad.Locked = locked;
            _cfg.DPad.DwellMode = dwell;
            _cfg.DPad.DwellDelay = dwellDelay;
            // The settings are stored before the overlay is touched. A failure while applying to
            // the overlay still leaves the new values queued for saving.
            SettingsStore.SaveDebounced(_cfg);

            // The overlay is created here if needed. The setters below then apply the same values
            // that were just written to _cfg.DPad.
            EnsureOverlayExists();
            _overlay!.SetDPadDirectionsMode(dirs);
            _overlay!.ApplyDPadMaintainTurbo(maintain, turbo, turboHz);
            _overlay!.ApplyDPadDwell(dwell, dwellDelay);
            _overlay!.ApplyDPadProfile(profile);
            _overlay!.SetDPadOpacity(opacity);
            _overlay!.SetDPadSize(size);
            _overlay!.SetDPadVisible(visible);
            _overlay!.SetDPadLocked(locked);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "MainWindow handler failed");
        }
    }

    private void CmbDpadDirections_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyDPadFromUI();
    }
    private void CmbDpadProfile_SelectionChanged(object sender, SelectionChangedEventArgs e) => ApplyDPadFromUI();
    private void ChkDpadMaintain_Checked(object sender, RoutedEventArgs e) => ApplyDPadFromUI();
    private void ChkDpadMaintain_Unchecked(object sender, RoutedEventArgs e) => ApplyDPadFromUI();
    private void ChkDpadTurbo_Checked(object sender, RoutedEventArgs e) => ApplyDPadFromUI();
    private void ChkDpadTurbo_Unchecked(object sender, RoutedEventArgs e) => ApplyDPadFromUI();

    /// <summary>
    /// The delay sub-panel is shown only while dwell is checked. A failure toggling it does not
    /// prevent the settings from being applied.
    /// </summary>
    private void ChkDpadDwell_Changed(object sender, RoutedEventArgs e)
    {
        // Afficher/masquer le sous-panneau du délai de pause
        try
        {
            var on = ChkDpadDwell?.IsChecked == true;
            if (PnlDpadDwellDelay != null) PnlDpadDwellDelay.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        }
        catch { }
        ApplyDPadFromUI();
    }
    private void SldDpadDwellDelay_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        try
        {
            // Rounding affects only the label: 1.26 shows as "1.3 s" with the current culture's
            // decimal separator. ApplyDPadFromUI reads the unrounded slider value into the
            // settings.
            var v = Math.Round(SldDpadDwellDelay?.Value ?? 1.0, 1);
            if (LblDpadDwellDelay != null) LblDpadDwellDelay.Text = $"{v:F1} s";
        }
        catch { }
        ApplyDPadFromUI();
    }
    private void SldDpadOpacity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => ApplyDPadFromUI();
    private void SldDpadSize_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => ApplyDPadFromUI();
    private void TogDpadVisible_Checked(object sender, RoutedEventArgs e) => ApplyDPadFromUI();
    private void TogDpadVisible_Unchecked(object sender, RoutedEventArgs e) => ApplyDPadFromUI();
    private void ChkDpadLocked_Checked(object sender, RoutedEventArgs e) => ApplyDPadFromUI();
    private void ChkDpadLocked_Unchecked(object sender, RoutedEventArgs e) => ApplyDPadFromUI();

    private void UpdatePadUi()
    {
    try
    {
        if (TxtPadStatus != null)
        {
            // Each connection state gets its own text and colour. Any state not listed falls to
            // the gray "disconnected" display.
            switch (_pad.State)
            {
                case GamepadConnectionState.Connected:
                    TxtPadStatus.Text = LocalizationService.Get("Status.Connected");
                    TxtPadStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.ForestGreen);
                    break;
                case GamepadConnectionState.NotAvailable:
                    TxtPadStatus.Text = LocalizationService.Get("Lbl.NotAvailable");
                    TxtPadStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.OrangeRed);
                    break;
                case GamepadConnectionState.Error:
                    TxtPadStatus.Text = LocalizationService.Get("Status.Error");
                    TxtPadStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.OrangeRed);
                    break;
                default:
                    TxtPadStatus.Text = LocalizationService.Get("Status.Disconnected");
                    TxtPadStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);
                    break;
            }
        }
        // Connect is enabled only when not connected, and Disconnect only when connected. A
        // failure in UpdateEffectiveOutput is swallowed so the Disconnect button is still updated.
        if (BtnPadConnect != null)
            BtnPadConnect.IsEnabled = _pad.State != GamepadConnectionState.Connected;
        try { UpdateEffectiveOutput(); } catch { }
        if (BtnPadDisconnect != null)
            BtnPadDisconnect.IsEnabled = _pad.State == GamepadConnectionState.Connected;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "MainWindow handler failed");
        }
    }
    private void CmbJoyProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            // A missing selection or Tag falls back to Arrows. The choice is saved (debounced),
            // the dependent controls are refreshed, and then the profile is applied.
            var prof = (CmbJoyProfile?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Arrows";
            _cfg.JoystickProfile = prof;
            SettingsStore.SaveDebounced(_cfg);
            UpdateJoyProfileUIFromSelection();
            ApplyJoyProfileNow();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "MainWindow handler failed");
        }
    }
    private string InjectionModeFromCombo()
    {
        try
        {
            // The item's Tag wins when it is not blank. Otherwise the lower-cased content text is
            // matched by substring, in order: "compat", then "scan", then the legacy words. For
            // example, "Scancode mode" gives Scancode, and text containing both "compat" and
            // "scan" gives Compat. Anything else, or any exception, gives Compat.
            var item = CmbInjectionMode.SelectedItem as ComboBoxItem;
            var tag = item?.Tag as string ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(tag)) return tag;
            var t = (item?.Content?.ToString() ?? "").Trim().ToLowerInvariant();
            if (t.Contains("compat")) return "Compat";
            if (t.Contains("scan")) return "Scancode";
            if (t.Contains("legacy") || t.Contains("hérité") || t.Contains("heredado")) return "Legacy";
            return "Compat";
        }
        catch { return "Compat"; }
    }

    private void NormalizeInitialJoystickPositions()
    {
        try
        {
            var l = _cfg.LeftJoystick.Left;
            var lt = _cfg.LeftJoystick.Top;
            var r = _cfg.RightJoystick.Left;
            var rt = _cfg.RightJoystick.Top;
            // If the two joysticks lie less than 120 apart on both axes, the right one is moved
            // 560 to the right of the left one at the same Top. Left (100,300) and right (150,320)
            // give dx 50 and dy 20, so the right joystick moves to (660,300). A gap of exactly 120
            // on either axis leaves them in place.
            var dx = Math.Abs(l - r);
            var dy = Math.Abs(lt - rt);
            var threshold = 120.0;
            if (dx < threshold && dy < threshold)
            {
                _cfg.RightJoystick.Left = l + 560;
                _cfg.RightJoystick.Top = lt;
                if (_overlay is not null)
                {
                    _overlay.RightJoystick.SetPosition(_cfg.RightJoystick.Left, _cfg.RightJoystick.Top);
                }
                SettingsStore.SaveDebounced(_cfg);
            }
        }
        catch { }
    }

    private void EnsureOverlayExists()
    {
        // An existing overlay is reused as is, so later _cfg changes reach it only through the
        // explicit setters.
        if (_overlay is not null) return;
        try
        {
            // _overlay is assigned before configuration, so the steps below, including
            // NormalizeInitialJoystickPositions, see the new window. Each step has its own try so
            // one failure does not skip the rest.
            _overlay = new OverlayWindow();
            try { _overlay.SetButtonCount(_cfg.ButtonCount); } catch { }
            // Appliquer tailles/opacité/lock aux boutons virtuels
            try
            {
                int bi = 0;
                foreach (var vb in _overlay.AllButtons())
                {
                    // Overlay buttons beyond the length of _cfg.Buttons keep their defaults. Size
                    // is floored at 24, and opacity is clamped to the range 0.05 to 1.0. For
                    // example, Size 10 becomes 24 and Opacity 0 becomes 0.05.
                    if (bi < _cfg.Buttons.Count)
                    {
                        var bc = _cfg.Buttons[bi];
                        vb.Width = Math.Max(24, bc.Size);
                        vb.Height = Math.Max(24, bc.Size);
                        vb.Opacity = Math.Max(0.05, Math.Min(1.0, bc.Opacity));
                        vb.IsLocked = bc.Locked;
                    }
                    bi++;
                }
            }
            catch { }
            // Hooks de l'overlay
            try
            {
                HookOverlayEvents();
                try { _overlay.SetDPadVisible(_cfg.DPad.Visible); } catch { }
            }
            catch { }
            // D-Pad
            try
            {
                _overlay.SetDPadPosition(_cfg.DPad.Left, _cfg.DPad.Top);
                _overlay.SetDPadSize(_cfg.DPad.Size);
                _overlay.SetDPadOpacity(_cfg.DPad.Opacity);
                _overlay.SetDPadDirectionsMode(_cfg.DPad.DirectionMode ?? "4");
                _overlay.ApplyDPadMaintainTurbo(_cfg.DPad.Maintain, _cfg.DPad.TurboEnabled, _cfg.DPad.TurboHz);
                // A dwell delay of zero or less is replaced with 1.0 second. A missing direction
                // mode becomes 4, and a missing profile becomes Arrows before normalization.
                _overlay.ApplyDPadDwell(_cfg.DPad.DwellMode, _cfg.DPad.DwellDelay > 0 ? _cfg.DPad.DwellDelay : 1.0);
                _overlay.ApplyDPadProfile(NormalizeDPadProfileTag(_cfg.DPad.Profile ?? "Arrows"));
                _overlay.SetDPadLocked(_cfg.DPad.Locked);
            }
            catch { }
            // Joysticks
            try { _overlay.LeftJoystick.SetPosition(_cfg.LeftJoystick.Left, _cfg.LeftJoystick.Top); } catch { }
            try { _overlay.RightJoystick.SetPosition(_cfg.RightJoystick.Left, _cfg.RightJoystick.Top); } catch { }
            try { _overlay.LeftJoystick.UpdatePuckGlyph(); _overlay.RightJoystick.UpdatePuckGlyph(); } catch { }
            // Normaliser après hooks/Positions
            try { NormalizeInitialJoystickPositions(); } catch { }
            // This call is outside the inner try blocks. An exception here reaches the outer
            // catch, which discards the new overlay so that the next call builds it again.
            ApplyLicenseOverlayVisibility();
        }
        catch { _overlay = null; }
    }

    // Boutons
    private void CmbKeyCatalog_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Any non-null selection triggers the save-mapping handler with a fresh RoutedEventArgs.
        var item = CmbKeyCatalog?.SelectedItem as ComboBoxItem;
        if (item is null) return;
        var val = (item.Tag ?? item.Content)?.ToString();
        if (val is null) val = string.Empty;
        SaveButtonMapping_Click(this, new RoutedEventArgs());
    }
    private void HighlightAll_Click(object sender, RoutedEventArgs e)
    {
        // The overlay is created if needed, so highlighting works even before the overlay has been
        // shown.
        EnsureOverlayExists();
        _overlay?.HighlightAllButtons();
    }

    private void ApplyJoyMap_Click(object sender, RoutedEventArgs e)
    {
        // The two steps are guarded separately, so the joystick profile is still applied when the
        // joystick changes fail.
        try { ApplyJoystickChanges(); } catch { }
        try { ApplyJoyProfileNow(); } catch { }
    }
}
