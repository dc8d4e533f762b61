/*
 * Runs the webcam motion switch inside the main window, and also restores the zone, dwell and puck
 * options and handles the single-joystick controls. DemarrerWebcam builds a WebcamSwitchService
 * from _cfg and forwards its preview, motion, status and trigger events to the UI thread. A
 * trigger runs the matching zone's key or mouse action. The zone editor keeps the selected entry
 * of _cfg.WebcamZones in step with the sliders, text boxes and combo boxes. Shared state is
 * _webcam, the selected index _webZoneIndex, _webLoading (mutes change handlers while controls are
 * filled by code) and _webSyncEnCours (stops text boxes being parsed back while they are
 * rewritten). A typical edit updates the zone, refreshes the boxes, pushes the zones to a running
 * service, then calls SettingsStore.SaveDebounced.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AccessibleGameControls.Services;
using Forms = System.Windows.Forms;

namespace AccessibleGameControls.Windows
{
    public partial class MainWindow : Window
    {
        // ============================================================
        // WEBCAM SWITCH
        // ============================================================

        private void DemarrerWebcam()
        {
            try
            {
                // Any previous service is disposed first, so a restart never leaves two services
                // running with handlers still attached.
                ArreterWebcam();
                _webcam = new WebcamSwitchService();
                _webcam.CameraIndex = _cfg.WebcamIndex;
                _webcam.PreviewZoneIndex = _webZoneIndex;
                // The camera index, preview zone and zones are all set before Start, so the
                // service begins with the current configuration.
                _webcam.SetZones(_cfg.WebcamZones);
                // Each handler posts its work with Dispatcher.BeginInvoke, so it can touch
                // controls no matter which thread raises the event.
                _webcam.PreviewReady += bmp => Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        var bi = new BitmapImage();
                        using var ms = new MemoryStream(bmp);
                        bi.BeginInit();
                        // OnLoad decodes the whole image during EndInit, so the MemoryStream can
                        // be disposed when the lambda ends. Freeze makes the bitmap immutable.
                        bi.CacheOption = BitmapCacheOption.OnLoad;
                        bi.StreamSource = ms;
                        bi.EndInit();
                        bi.Freeze();
                        if (ImgWebcamPreview != null) ImgWebcamPreview.Source = bi;
                    }
                    catch { }
                });
                // The motion ratio is scaled by 2000 and capped at 100. For example, 0.02 gives 40
                // and anything from 0.05 up fills the bar.
                _webcam.MotionLevel += ratio => Dispatcher.BeginInvoke(() =>
                {
                    if (PbWebcamMotion != null) PbWebcamMotion.Value = Math.Min(100, ratio * 100 * 20);
                });
                _webcam.StatusChanged += msg => Dispatcher.BeginInvoke(() => { if (TxtWebcamStatus != null) TxtWebcamStatus.Text = msg; });
                // The index received is a position in _cfg.WebcamZones. ExecuterActionZone checks
                // it again against the current list.
                _webcam.Triggered += idx => Dispatcher.BeginInvoke(() =>
                {
                    ExecuterActionZone(idx);
                    FlashVoyantWebcam();
                });
                _webcam.PreviewEnabled = true;
                _webcam.Start();
            }
            catch (Exception ex) { Logger.Error(ex, "DemarrerWebcam"); }
        }

        private void ArreterWebcam()
        {
            // Exceptions from Dispose are swallowed, so stopping always clears the field and
            // resets the motion bar.
            try { _webcam?.Dispose(); } catch { }
            _webcam = null;
            if (PbWebcamMotion != null) PbWebcamMotion.Value = 0;
        }

        private void PousserZonesVersService()
        {
            // When the service is not running nothing is sent; DemarrerWebcam picks up the zones
            // from _cfg on its next start.
            if (_webcam == null) return;
            _webcam.PreviewZoneIndex = _webZoneIndex;   // la zone sélectionnée dans le liste
            _webcam.SetZones(_cfg.WebcamZones);          // toutes les zones
        }

        private void ExecuterActionZone(int index)
        {
            try
            {
                // The index can be stale if zones were removed after the service raised the event,
                // so out-of-range values are ignored.
                if (_cfg.WebcamZones == null || index < 0 || index >= _cfg.WebcamZones.Count) return;
                var z = _cfg.WebcamZones[index];
                // A null ActionType counts as "mouse"; only the exact value "key" sends a
                // keystroke.
                if ((z.ActionType ?? "mouse") == "key")
                {
                    // A null key name falls back to "Space". A code of 0 is treated as unknown,
                    // and nothing is sent.
                    ushort vk = KeyboardSimulator.VkFromName(z.Key ?? "Space");
                    // The key is pressed and released at once, giving a single tap per trigger.
                    if (vk != 0) { KeyboardSimulator.KeyDown(vk); KeyboardSimulator.KeyUp(vk); }
                }
                else
                {
                    // MouseAction is passed as stored, without a default.
                    MouseSimulator.Do(z.MouseAction);
                }
            }
            catch { }
        }

        private void FlashVoyantWebcam()
        {
            try
            {
                if (DotWebcamTrigger == null) return;
                // The dot turns lime green for 250 ms and then goes back to grey. Each trigger
                // starts its own timer, so when triggers overlap the first timer's tick ends the
                // flash.
                DotWebcamTrigger.Fill = Brushes.LimeGreen;
                var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                t.Tick += (_, __) =>
                {
                    // Stopping inside Tick makes the timer fire only once.
                    t.Stop();
                    if (DotWebcamTrigger != null)
                        DotWebcamTrigger.Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x66, 0x66, 0x66));
                };
                t.Start();
            }
            catch { }
        }

        private void CmbWebcamIndex_Changed(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // The camera number is read from the selected item's Content text; a missing or
                // non-numeric value gives camera 0.
                var sel = (CmbWebcamIndex?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "0";
                _cfg.WebcamIndex = int.TryParse(sel, out var n) ? n : 0;
                SettingsStore.SaveDebounced(_cfg);
                // The camera is reopened only if it is already running; otherwise the new index is
                // used at the next start.
                if (_webcam != null) DemarrerWebcam();   // réouvre la webcam choisie
            }
            catch { }
        }

        private void WebcamZone_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // While ChargerZoneDansControles fills the sliders, this guard stops those
            // programmatic changes being written back into the zone.
            if (_webLoading) return;
            try
            {
                var z = ZoneCourante();
                if (z == null) return;
                // Values are rounded to 3 decimals; for example, a slider at 0.12345 is stored as
                // 0.123.
                if (SldWebZoneX != null) z.X = Math.Round(SldWebZoneX.Value, 3);
                if (SldWebZoneY != null) z.Y = Math.Round(SldWebZoneY.Value, 3);
                if (SldWebZoneW != null) z.W = Math.Round(SldWebZoneW.Value, 3);
                if (SldWebZoneH != null) z.H = Math.Round(SldWebZoneH.Value, 3);
                RafraichirCasesWebcam();
                PousserZonesVersService();
                SettingsStore.SaveDebounced(_cfg);
            }
            catch { }
        }

        private void WebcamSensitivity_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_webLoading) return;
            try
            {
                var z = ZoneCourante();
                if (z == null) return;
                // The sensitivity is stored as a whole number; it is 50 if the slider is missing.
                z.Sensitivity = (int)Math.Round(SldWebSensitivity?.Value ?? 50);
                RafraichirCasesWebcam();
                PousserZonesVersService();
                SettingsStore.SaveDebounced(_cfg);
            }
            catch { }
        }

        private void WebcamCooldown_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_webLoading) return;
            try
            {
                var z = ZoneCourante();
                if (z == null) return;
                // The cooldown is stored in whole milliseconds; it is 800 if the slider is
                // missing.
                z.CooldownMs = (int)Math.Round(SldWebCooldown?.Value ?? 800);
                RafraichirCasesWebcam();
                PousserZonesVersService();
                SettingsStore.SaveDebounced(_cfg);
            }
            catch { }
        }

        /// <summary>
        /// Rewrites the text boxes from the sliders. While the flag is set, ValiderCaseWebcam
        /// returns at once, so text written here is not parsed back into the sliders.
        /// </summary>
        private void RafraichirCasesWebcam()
        {
            if (_webSyncEnCours) return;
            _webSyncEnCours = true;
            try
            {
                // Fractions are shown as whole percentages; for example, 0.237 is shown as 24.
                if (TxtWebZoneX != null) TxtWebZoneX.Text = ((int)Math.Round((SldWebZoneX?.Value ?? 0) * 100)).ToString();
                if (TxtWebZoneY != null) TxtWebZoneY.Text = ((int)Math.Round((SldWebZoneY?.Value ?? 0) * 100)).ToString();
                if (TxtWebZoneW != null) TxtWebZoneW.Text = ((int)Math.Round((SldWebZoneW?.Value ?? 0) * 100)).ToString();
                if (TxtWebZoneH != null) TxtWebZoneH.Text = ((int)Math.Round((SldWebZoneH?.Value ?? 0) * 100)).ToString();
                if (TxtWebSensitivity != null) TxtWebSensitivity.Text = ((int)Math.Round(SldWebSensitivity?.Value ?? 50)).ToString();
                if (TxtWebCooldown != null) TxtWebCooldown.Text = ((int)Math.Round(SldWebCooldown?.Value ?? 800)).ToString();
            }
            finally { _webSyncEnCours = false; }
        }

        private void WebNumeric_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter commits the box. Focus is then cleared so the caret leaves the field.
            if (e.Key != Key.Enter) return;
            ValiderCaseWebcam(sender as System.Windows.Controls.TextBox);
            try { Keyboard.ClearFocus(); } catch { }
        }

        private void WebNumeric_Changed(object sender, RoutedEventArgs e)
        {
            // Any other routed event wired here commits the box the same way as Enter.
            ValiderCaseWebcam(sender as System.Windows.Controls.TextBox);
        }

        /// <summary>
        /// Case éditable : on lit la saisie, on clamp la valeur dans la plage
        /// du slider correspondant, on l'applique, puis on remet la case au
        /// format normalisé.
        /// Plages respectées :
        ///  - X, Y : 0..100 % ; W, H : 5..100 % (entier, affiché sans %)
        ///  - Sensibilité : 1..100
        ///  - Cooldown : 200..2500 ms (affiché sans 'ms')
        /// </summary>
        private void ValiderCaseWebcam(System.Windows.Controls.TextBox? tb)
        {
            if (tb == null || _webSyncEnCours) return;
            // Strip des unités d'affichage % et ms
            var raw = (tb.Text ?? "").Replace("%", "").Replace("ms", "").Trim().Replace(',', '.');
            // Commas were turned into dots and the invariant culture is used, so "12,5" and "12.5"
            // both read as 12.5.
            if (!double.TryParse(raw,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out var v))
            {
                RafraichirCasesWebcam(); // restore valeur précédente
                return;
            }

            try
            {
                // Percentages are divided by 100 before clamping. Typing 150 in W gives 1.5,
                // clamped to 1; typing 2 gives 0.02, raised to 0.05. Only the slider is set here;
                // nothing in this method writes to the zone.
                if (tb == TxtWebZoneX && SldWebZoneX != null)        SldWebZoneX.Value = Borne(v / 100.0, 0, 1);
                else if (tb == TxtWebZoneY && SldWebZoneY != null)   SldWebZoneY.Value = Borne(v / 100.0, 0, 1);
                else if (tb == TxtWebZoneW && SldWebZoneW != null)   SldWebZoneW.Value = Borne(v / 100.0, 0.05, 1);
                else if (tb == TxtWebZoneH && SldWebZoneH != null)   SldWebZoneH.Value = Borne(v / 100.0, 0.05, 1);
                else if (tb == TxtWebSensitivity && SldWebSensitivity != null)
                    SldWebSensitivity.Value = Borne(v, 1, 100);
                else if (tb == TxtWebCooldown && SldWebCooldown != null)
                    SldWebCooldown.Value = Borne(v, 200, 2500);
            }
            catch { }

            RafraichirCasesWebcam(); // force le format normalisé
        }

        /// <summary>
        /// Clamps v to the range min to max; values already inside the range are returned
        /// unchanged.
        /// </summary>
        private static double Borne(double v, double min, double max) =>
            v < min ? min : (v > max ? max : v);

        private void RemplirListeZonesWebcam()
        {
            if (LstWebZones == null) return;
            // The flag is set first, so setting SelectedIndex below does not run
            // LstWebZones_Changed.
            _webLoading = true;
            try
            {
                GarantirUneZoneWebcam();
                LstWebZones.Items.Clear();
                // Items are labelled with 1-based numbers, such as "1. Zone 1", while
                // _webZoneIndex stays 0-based.
                for (int i = 0; i < _cfg.WebcamZones.Count; i++)
                    LstWebZones.Items.Add($"{i + 1}. {_cfg.WebcamZones[i].Name}");
                // The selected index is pulled back into range, for example after a removal. If
                // the list is empty, Count-1 gives -1, which the next line raises to 0.
                if (_webZoneIndex >= _cfg.WebcamZones.Count) _webZoneIndex = _cfg.WebcamZones.Count - 1;
                if (_webZoneIndex < 0) _webZoneIndex = 0;
                LstWebZones.SelectedIndex = _webZoneIndex;
            }
            finally { _webLoading = false; }
        }

        private void ChargerZoneDansControles()
        {
            var z = ZoneCourante();
            if (z == null) return;
            // Under _webLoading the slider and combo handlers return early, so loading a zone does
            // not modify it or save it.
            _webLoading = true;
            try
            {
                if (SldWebZoneX != null) SldWebZoneX.Value = z.X;
                if (SldWebZoneY != null) SldWebZoneY.Value = z.Y;
                if (SldWebZoneW != null) SldWebZoneW.Value = z.W;
                if (SldWebZoneH != null) SldWebZoneH.Value = z.H;
                if (SldWebSensitivity != null) SldWebSensitivity.Value = z.Sensitivity;
                if (SldWebCooldown != null) SldWebCooldown.Value = z.CooldownMs;
                if (TxtWebZoneName != null) TxtWebZoneName.Text = z.Name;

                // Items are matched by their Tag against the zone's values, with nulls read as
                // "mouse", "left" and "Space". If no tag matches, the earlier selection stays.
                if (CmbWebActionType != null)
                    foreach (var o in CmbWebActionType.Items)
                        if (o is ComboBoxItem ci && (ci.Tag?.ToString() ?? "") == (z.ActionType ?? "mouse"))
                        { ci.IsSelected = true; break; }
                if (CmbWebMouseAction != null)
                    foreach (var o in CmbWebMouseAction.Items)
                        if (o is ComboBoxItem ci && (ci.Tag?.ToString() ?? "") == (z.MouseAction ?? "left"))
                        { ci.IsSelected = true; break; }
                if (CmbWebcamKey != null)
                    foreach (var o in CmbWebcamKey.Items)
                        if (o is ComboBoxItem ci && (ci.Tag?.ToString() ?? "") == (z.Key ?? "Space"))
                        { ci.IsSelected = true; break; }
                MajVisibiliteActionWebcam(z.ActionType ?? "mouse");
            }
            finally { _webLoading = false; }
            // Runs after the flag is cleared so the boxes show the values just loaded into the
            // sliders.
            RafraichirCasesWebcam();
        }

        private void MajVisibiliteActionWebcam(string type)
        {
            // The mouse combo is shown for any type other than "key"; the key combo is shown only
            // for "key".
            bool isKey = type == "key";
            if (CmbWebMouseAction != null) CmbWebMouseAction.Visibility = isKey ? Visibility.Collapsed : Visibility.Visible;
            if (CmbWebcamKey != null) CmbWebcamKey.Visibility = isKey ? Visibility.Visible : Visibility.Collapsed;
        }

        // ----- Events UI zones -----

        private void LstWebZones_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_webLoading) return;
            try
            {
                // A SelectedIndex of -1, which occurs while the list is cleared, is ignored.
                if (LstWebZones == null || LstWebZones.SelectedIndex < 0) return;
                _webZoneIndex = LstWebZones.SelectedIndex;
                ChargerZoneDansControles();
                // The service's preview follows the selected zone.
                if (_webcam != null) _webcam.PreviewZoneIndex = _webZoneIndex;
            }
            catch { }
        }

        private void BtnWebZoneAdd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A new zone is named from the count before it is added; for example, with 3 zones
                // it becomes "Zone 4". It becomes the selected zone.
                GarantirUneZoneWebcam();
                var z = new WebcamZoneConfig { Name = "Zone " + (_cfg.WebcamZones.Count + 1) };
                _cfg.WebcamZones.Add(z);
                _webZoneIndex = _cfg.WebcamZones.Count - 1;
                RemplirListeZonesWebcam();
                ChargerZoneDansControles();
                PousserZonesVersService();
                SettingsStore.SaveDebounced(_cfg);
            }
            catch { }
        }

        private void BtnWebZoneRemove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // At least one zone always remains; removing the last one is refused.
                if (_cfg.WebcamZones == null || _cfg.WebcamZones.Count <= 1) return;
                if (_webZoneIndex < 0 || _webZoneIndex >= _cfg.WebcamZones.Count) return;
                _cfg.WebcamZones.RemoveAt(_webZoneIndex);
                // Removing the final entry moves the selection to the new last zone; for example,
                // index 2 of 3 becomes index 1.
                if (_webZoneIndex >= _cfg.WebcamZones.Count) _webZoneIndex = _cfg.WebcamZones.Count - 1;
                RemplirListeZonesWebcam();
                ChargerZoneDansControles();
                // Removal shifts the positions of later zones, so the service receives the whole
                // list again.
                PousserZonesVersService();
                SettingsStore.SaveDebounced(_cfg);
            }
            catch { }
        }

        private void TxtWebZoneName_Changed(object sender, RoutedEventArgs e)
        {
            if (_webLoading) return;
            try
            {
                var z = ZoneCourante();
                if (z == null) return;
                // A blank name is replaced by "Zone n", where n is the zone's 1-based position.
                z.Name = TxtWebZoneName?.Text?.Trim() ?? "";
                if (string.IsNullOrEmpty(z.Name)) z.Name = "Zone " + (_webZoneIndex + 1);
                // The list is rebuilt so the new name appears; the zones are not pushed to the
                // service.
                RemplirListeZonesWebcam();
                SettingsStore.SaveDebounced(_cfg);
            }
            catch { }
        }

        private void TxtWebZoneName_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            // Enter reuses the same commit logic as the other event, then clears focus.
            TxtWebZoneName_Changed(sender, e);
            try { Keyboard.ClearFocus(); } catch { }
        }

        private void CmbWebActionType_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_webLoading) return;
            try
            {
                var z = ZoneCourante();
                if (z == null) return;
                // Action changes are not pushed to the service, because ExecuterActionZone reads
                // the action from _cfg on each trigger.
                z.ActionType = (CmbWebActionType?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "mouse";
                MajVisibiliteActionWebcam(z.ActionType);
                SettingsStore.SaveDebounced(_cfg);
            }
            catch { }
        }

        private void CmbWebMouseAction_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_webLoading) return;
            try
            {
                var z = ZoneCourante();
                if (z == null) return;
                z.MouseAction = (CmbWebMouseAction?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "left";
                SettingsStore.SaveDebounced(_cfg);
            }
            catch { }
        }

        private void CmbWebcamKey_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_webLoading) return;
            try
            {
                var z = ZoneCourante();
                if (z == null) return;
                z.Key = (CmbWebcamKey?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Space";
                SettingsStore.SaveDebounced(_cfg);
            }
            catch { }
        }

        /// <summary>
        /// Copies the saved zone, dwell and puck settings into the controls and applies the active
        /// modes to the overlay.
        /// </summary>
        private void RestoreZoneModeUI()
        {
            try
            {
                if (ChkZoneMode != null) ChkZoneMode.IsChecked = _cfg.ZoneMode;
                if (ChkDwellMode != null) ChkDwellMode.IsChecked = _cfg.DwellMode;
                if (ChkLockMode != null) ChkLockMode.IsChecked = _cfg.LockMode;
                if (SldDwellDelay != null) SldDwellDelay.Value = _cfg.DwellDelay;
                // The delay is shown with one decimal in the current culture, such as "1.5 s" or
                // "1,5 s".
                if (LblDwellDelay != null) LblDwellDelay.Text = $"{_cfg.DwellDelay:F1} s";
                if (PnlZoneOptions != null) PnlZoneOptions.Visibility = _cfg.ZoneMode ? Visibility.Visible : Visibility.Collapsed;
                if (PnlDwellDelay != null) PnlDwellDelay.Visibility = _cfg.DwellMode ? Visibility.Visible : Visibility.Collapsed;
                if (CmbZoneCount != null)
                {
                    // The zone count is matched by comparing each item's Tag with the number as a
                    // string.
                    foreach (var o in CmbZoneCount.Items)
                        if (o is ComboBoxItem ci && (ci.Tag?.ToString() ?? "") == _cfg.ZoneCount.ToString())
                        { ci.IsSelected = true; break; }
                }
                // The overlay is only updated when zone mode is on; otherwise it is left
                // unchanged.
                if (_cfg.ZoneMode) ApplyZoneModeToOverlay();

                // === Puck : restore mode temps de maintien ===
                var puckDelay = _cfg.PuckDwellDelay > 0 ? _cfg.PuckDwellDelay : 1.0;
                if (ChkPuckDwell != null) ChkPuckDwell.IsChecked = _cfg.PuckDwellMode;
                if (SldPuckDwellDelay != null) SldPuckDwellDelay.Value = puckDelay;
                if (LblPuckDwellDelay != null) LblPuckDwellDelay.Text = $"{puckDelay:F1} s";
                if (PnlPuckDwellDelay != null) PnlPuckDwellDelay.Visibility = _cfg.PuckDwellMode ? Visibility.Visible : Visibility.Collapsed;
                if (_cfg.PuckDwellMode) ApplyPuckDwellToOverlay();

                // === Puck : restore mode clic-collant ===
                // Incompatible avec le dwell puck : on force dwell à false
                // si clic-collant est actif au chargement de la config.
                if (_cfg.PuckClickGrabMode && _cfg.PuckDwellMode)
                {
                    // The conflict is settled in _cfg itself, but it is not saved here.
                    _cfg.PuckDwellMode = false;
                    if (ChkPuckDwell != null) ChkPuckDwell.IsChecked = false;
                    if (PnlPuckDwellDelay != null) PnlPuckDwellDelay.Visibility = Visibility.Collapsed;
                }
                if (ChkPuckClickGrab != null) ChkPuckClickGrab.IsChecked = _cfg.PuckClickGrabMode;
                // Click-grab is applied only after the puck dwell mode has been cleared, if
                // needed.
                if (_cfg.PuckClickGrabMode) ApplyPuckClickGrabToOverlay();
            }
            catch { }
        }

        /// <summary>
        /// Active/désactive le mode single joystick sur l'overlay et bascule
        /// la visibilité du panneau d'options.
        /// </summary>
        private void ChkSingleJoystick_Changed(object sender, RoutedEventArgs e)
        {
            // Overlay work and panel visibility are in separate try blocks, so the options panel
            // still updates if the overlay step throws.
            try
            {
                EnsureOverlayExists();
                ApplySingleJoystickMode();
            }
            catch { }
            try
            {
                bool on = ChkSingleJoystick?.IsChecked == true;
                if (PnlSingleJoystickOptions != null)
                    PnlSingleJoystickOptions.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { }
        }

        /// <summary>
        /// Remplit les champs du joystick simple selon le profil choisi.
        /// </summary>
        private void CmbSingleLeftProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // A missing selection or Tag is treated as "Custom".
                var sel = (CmbSingleLeftProfile?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Custom";
                FillSingleJoystickFields(sel, isLeft: true);
            }
            catch { }
        }

        private void CmbSingleRightProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Same as the left profile handler, but it fills the right joystick fields.
                var sel = (CmbSingleRightProfile?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Custom";
                FillSingleJoystickFields(sel, isLeft: false);
            }
            catch { }
        }
    }
}
