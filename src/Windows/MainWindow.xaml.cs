/*
 * Part of the main window that drives output-mode selection (keyboard, mouse or XInput), the
 * virtual pad's connect and test buttons, the ViGEm status label, and the property controls for
 * the selected on-screen button. InitOutputsUI hands OutputRouter two delegates, loads the output
 * controls from _cfg, and subscribes the control handlers on its first call only, guarded by
 * _outputsUiInitDone. Each handler writes its change into _cfg, queues SettingsStore.SaveDebounced
 * and calls UpdateEffectiveOutput, which recomputes the mode through GetEffectiveOutput and
 * relabels TxtEffectiveOutput. ReloadSelectedButtonUI copies one button's config into the property
 * controls while _suspendOverlayUpdates is raised.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using Forms = System.Windows.Forms;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using KeyBinding = System.Windows.Input.KeyBinding;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MediaColor = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Size = System.Windows.Size;
using WindowState = System.Windows.WindowState;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;
using Velopack;
using AccessibleGameControls.Services;

namespace AccessibleGameControls.Windows
{
    // MainWindow.xaml.cs
    public partial class MainWindow : Window
    {
        
        // === Outputs phase 1: dynamic label + helpers ===
        private bool _outputsUiInitDone;

        private bool _themeAppliedOnLoad;
        /// <summary>
        /// True only while ReloadSelectedButtonUI is pushing config values into controls; it is
        /// cleared in a finally block, so an exception during the reload cannot leave it set.
        /// </summary>
        private bool _suspendOverlayUpdates;
        private OverlayWindow _overlay;
        // Set once ApplySettingsToOverlay has given the overlay every saved setting.
        private bool _overlayHasSettings;
        private DispatcherTimer _licenseTimer;
        private bool _macroUiUpdating;
        private WebcamSwitchService _webcam;
        private int _webZoneIndex;
        private bool _webLoading;
        private bool _webSyncEnCours;
        
        // === Init Outputs UI ===
        private void InitOutputsUI()
        {
            // Initialize OutputRouter
            OutputRouter.Initialize(
                () => GetEffectiveOutput(),
                () => _pad
            );

            // The lambdas above read GetEffectiveOutput and _pad each time they are invoked, not
            // now. These two calls then run again on every invocation, reloading the auto-follow
            // box and fallback combo from _cfg and refreshing the label.
            ApplyOutputsUiFromSettings_Ext();
            UpdateEffectiveOutput();

            // The two calls above run on every invocation, but the event wiring below must run
            // only once; subscribing again would fire each handler several times per click.
            if (_outputsUiInitDone) return;
            // The flag is set before wiring, so a second call returns here even if wiring logged
            // an error.
            _outputsUiInitDone = true;
            WireOutputsUi_Ext();

            // Everything in this block also runs only on the first call. ApplyUIFromSettings sets
            // CmbOutputMode before its SelectionChanged handler is attached below, so that first
            // selection triggers no save.
            try
            {
                // Apply settings to UI
                ApplyUIFromSettings();
                RefreshViGEmStatus();
                UpdatePadUi();

                // Outputs Mode combo
                if (CmbOutputMode != null)
                {
                    CmbOutputMode.SelectionChanged += (s, e) =>
                    {
                        if (CmbOutputMode.SelectedItem is System.Windows.Controls.ComboBoxItem cbi &&
                            cbi.Tag is string tag)
                        {
                            // Only the tags "Keyboard" and "Mouse" are matched by name; any other
                            // tag, such as "XInput" or an unexpected value, falls to
                            // OutputMode.XInput.
                            _cfg.OutputMode = tag switch
                            {
                                "Keyboard" => OutputMode.Keyboard,
                                "Mouse" => OutputMode.Mouse,
                                _ => OutputMode.XInput
                            };
                            SettingsStore.SaveDebounced(_cfg);
                            // With auto-follow on, GetEffectiveOutput ignores OutputMode, so the
                            // label may not change after this selection.
                            UpdateEffectiveOutput();
                        }
                    };
                }

                // Refresh ViGEm
                if (BtnRefreshViGEm != null)
                {
                    BtnRefreshViGEm.Click += (s, e) => RefreshViGEmStatus();
                }

                // Open Dependencies
                if (BtnOpenDependencies != null)
                {
                    BtnOpenDependencies.Click += (s, e) =>
                    {
                        try { 
                            // UseShellExecute must be true for the shell to open a URL in the
                            // default browser; failures are logged rather than shown.
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo 
                            { 
                                FileName = "https://docs.nefarius.at/projects/ViGEm/", 
                                UseShellExecute = true 
                            }); 
                        }
                        catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); }
                    };
                }

                // Pad Connect/Disconnect buttons
                if (BtnPadConnect != null)
                {
                    BtnPadConnect.Click += (_,__)=>{
                        try {
                            // Connect returning false shows LastError, or the localized fallback
                            // when LastError is null. The finally block refreshes the pad UI
                            // whether Connect succeeds, fails or throws.
                            if (!_pad.Connect())
                            {
                                MessageBox.Show(_pad.LastError ?? LocalizationService.Get("Msg.VirtualPadUnavailable"),
                                                LocalizationService.Get("Title.VirtualPad"), MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                        } finally {
                            UpdatePadUi();
                        }
                    };
                }

                if (BtnPadDisconnect != null)
                {
                    BtnPadDisconnect.Click += (_,__)=>{ 
                        try { 
                            _pad.Disconnect(); 
                        } finally { 
                            UpdatePadUi(); 
                        } 
                    };
                }

                // Test buttons
                if (BtnPadTestA != null)
                {
                    // Awaited inside an async lambda, so the UI thread stays free while the pulse
                    // runs.
                    BtnPadTestA.Click += async (_,__)=>{ 
                        await _pad.PulseButtonAsync("A",120); 
                    };
                }
                if (BtnPadTestB != null)
                {
                    BtnPadTestB.Click += async (_,__)=>{ 
                        await _pad.PulseButtonAsync("B",120); 
                    };
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, LocalizationService.Get("Msg.Unhandled"));
            }
        }

        /// <summary>
        /// Decides which output is really in use. If auto-follow is off, it returns
        /// _cfg.OutputMode. If it is on, it returns XInput when the pad reports Connected and
        /// _cfg.FallbackOutputMode otherwise. For example, with auto-follow on, fallback Mouse and
        /// the pad disconnected, it returns Mouse. Any exception yields _cfg.OutputMode.
        /// </summary>
        private OutputMode GetEffectiveOutput()
        {
            try
            {
                var auto = _cfg.AutoFollowXInput;
                // When the checkbox exists, its live state overrides the saved flag. An
                // indeterminate (null) IsChecked counts as off.
                if (ChkAutoFollow != null) auto = ChkAutoFollow.IsChecked == true;
                if (auto)
                {
                    if (_pad != null && _pad.State == GamepadConnectionState.Connected) return OutputMode.XInput;
                    return _cfg.FallbackOutputMode;
                }
                return _cfg.OutputMode;
            }
            catch { return _cfg.OutputMode; }
        }

        private void UpdateEffectiveOutput()
        {
            try
            {
                var eff = GetEffectiveOutput();
                if (TxtEffectiveOutput != null)
                {
                    var label = eff switch
                    {
                        OutputMode.Keyboard => LocalizationService.Get("Output.Keyboard"),
                        OutputMode.Mouse => LocalizationService.Get("Output.Mouse"),
                        _ => LocalizationService.Get("Output.XInput")
                    };
                    TxtEffectiveOutput.Text = label;
                }
            }
            catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); }
        }

        private void ApplyOutputsUiFromSettings_Ext()
        {
            try
            {
                if (ChkAutoFollow != null) 
                    ChkAutoFollow.IsChecked = _cfg.AutoFollowXInput;
                    
                if (CmbFallback != null)
                {
                    // Combo indexes follow this array: Keyboard is 0 and Mouse is 1. Any other
                    // value, for example XInput, is not found and falls back to 0.
                    var idx = Array.IndexOf(new[] { "Keyboard", "Mouse" }, _cfg.FallbackOutputMode.ToString());
                    if (idx < 0) idx = 0;
                    CmbFallback.SelectedIndex = idx;
                }
                UpdateEffectiveOutput();
            }
            catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); }
        }

        private void WireOutputsUi_Ext()
        {
            try
            {
                if (ChkAutoFollow != null)
                {
                    ChkAutoFollow.Checked += (_,__) => { 
                        _cfg.AutoFollowXInput = true; 
                        SettingsStore.SaveDebounced(_cfg); 
                        UpdateEffectiveOutput(); 
                    };
                    ChkAutoFollow.Unchecked += (_,__) => { 
                        _cfg.AutoFollowXInput = false; 
                        SettingsStore.SaveDebounced(_cfg); 
                        UpdateEffectiveOutput(); 
                    };
                }
                if (CmbFallback != null)
                {
                    CmbFallback.SelectionChanged += (_,__) => {
                        try {
                            var tag = (CmbFallback.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string;
                            if (tag != null) {
                                // Any tag other than "Mouse" becomes Keyboard, so the fallback can
                                // never be XInput. A null tag leaves the config untouched.
                                _cfg.FallbackOutputMode = tag == "Mouse" ? OutputMode.Mouse : OutputMode.Keyboard;
                                SettingsStore.SaveDebounced(_cfg);
                                UpdateEffectiveOutput();
                            }
                        } catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); }
                    };
                }
            }
            catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); }
        }
        
        // === Outputs phase 2: link handler ===
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // e.Handled is set only after the browser launch succeeds. Launch errors are swallowed
            // without logging.
            try
            {
                var info = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(info);
                e.Handled = true;
            }
            catch { }
        }
        
        // === Sync overlay and properties ===
        public void ReloadSelectedButtonUI()
        {
            // Button indexes are 1-based. A failed lookup or an out-of-range value falls back to
            // the first button; for example, index 0 or index 7 with six buttons both load
            // Buttons[0].
            int idx = 1;
            try { idx = CurrentButtonIndex(); } catch { idx = 1; }
            if (_cfg == null || _cfg.Buttons == null) return;
            if (idx < 1 || idx > _cfg.Buttons.Count) idx = 1;
            var cfg = _cfg.Buttons[idx - 1];

            // Raised before any control is touched and cleared in the finally block below.
            _suspendOverlayUpdates = true;
            try
            {
                // Size
                if (SldBtnSize != null)
                    SldBtnSize.Value = (cfg != null && cfg.Size > 0) ? cfg.Size : 80;

                // Shape combo
                if (CmbBtnShape != null)
                {
                    // Matches the combo item whose Tag equals the shape, ignoring case. A null
                    // config uses "Rounded". If no item matches, the current selection is left as
                    // it is.
                    string shape = cfg?.Shape ?? "Rounded";
                    foreach (var it in CmbBtnShape.Items)
                    {
                        var cbi = it as System.Windows.Controls.ComboBoxItem;
                        if (cbi == null) continue;
                        string t = cbi.Tag?.ToString();
                        if (string.Equals(t, shape, System.StringComparison.OrdinalIgnoreCase))
                        {
                            cbi.IsSelected = true; 
                            break;
                        }
                    }
                }

                // Opacity
                if (SldBtnOpacity != null)
                    SldBtnOpacity.Value = (cfg != null && cfg.Opacity > 0) ? cfg.Opacity : 0.60;

                // Image label
                if (TxtBtnImageName != null)
                    TxtBtnImageName.Text = string.IsNullOrWhiteSpace(cfg != null ? cfg.ImageFile : null)
                        ? LocalizationService.Get("Lbl.NoImage")
                        : cfg.ImageFile;

                // Toggles
                if (ChkBtnLock != null) ChkBtnLock.IsChecked = (cfg != null) && cfg.Locked;
                // Visible defaults to true when there is no config, while lock, maintain and turbo
                // default to false.
                if (TogBtnVisible != null) TogBtnVisible.IsChecked = (cfg != null) ? cfg.Visible : true;
                if (ChkBtnMaintain != null) ChkBtnMaintain.IsChecked = (cfg != null) && cfg.Maintain;
                if (ChkBtnTurbo != null) ChkBtnTurbo.IsChecked = (cfg != null) && cfg.TurboEnabled;
                // A turbo rate of zero or less shows the default of 12 instead.
                if (SldTurboHz != null) SldTurboHz.Value = (double)((cfg != null && cfg.TurboHz > 0) ? cfg.TurboHz : 12);

                // Dwell
                bool dwellMode = cfg != null && cfg.DwellMode;
                // A delay of zero or less shows 1.0. The label uses one decimal place, so 2.04 is
                // shown as "2.0 s".
                double dwellDelay = (cfg != null && cfg.DwellDelay > 0) ? cfg.DwellDelay : 1.0;
                if (ChkBtnDwell != null) ChkBtnDwell.IsChecked = dwellMode;
                if (SldBtnDwellDelay != null) SldBtnDwellDelay.Value = dwellDelay;
                if (LblBtnDwellDelay != null) LblBtnDwellDelay.Text = $"{dwellDelay:F1} s";
                // The delay panel is shown only when dwell mode is on for this button.
                if (PnlBtnDwellDelay != null) PnlBtnDwellDelay.Visibility =
                    dwellMode ? Visibility.Visible : Visibility.Collapsed;
            }
            finally
            {
                // Cleared even if a control throws, so later control changes are not left flagged
                // as a reload.
                _suspendOverlayUpdates = false;
            }
        }

        /// <summary>
        /// Kept as a second entry point and behaves exactly like ReloadSelectedButtonUI.
        /// </summary>
        public void RefreshSelectedButtonUI()
        {
            // Alias of ReloadSelectedButtonUI
            ReloadSelectedButtonUI();
        }
        
        // === Outputs phase 1: dynamic label + helpers ===
        private void RefreshViGEmStatus()
        {
            try
            {
                // Green text means installed and orange-red means not detected. If detection
                // throws, the catch shows a grey "unknown" status instead.
                var installed = ViGEmDetector.IsInstalled();
                if (TxtViGEmStatus != null)
                {
                    TxtViGEmStatus.Text = installed ? LocalizationService.Get("Lbl.ViGEmInstalled") : LocalizationService.Get("Lbl.ViGEmNotDetected");
                    TxtViGEmStatus.Foreground = new SolidColorBrush(installed ? System.Windows.Media.Colors.ForestGreen : System.Windows.Media.Colors.OrangeRed);
                }
            }
            catch {
                if (TxtViGEmStatus != null)
                {
                    TxtViGEmStatus.Text = LocalizationService.Get("Status.Unknown");
                    TxtViGEmStatus.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Gray);
                }
            }
        }
        
        private void RefreshImagePlaceholderLabels()
        {
            try
            {
                // The label is replaced with the localized "no image" text only when no file name
                // is stored. A stored name leaves the existing text unchanged. A null _cfg or
                // joystick also counts as no image.
                if (TxtPuckImageName is { } puckText
                    && string.IsNullOrWhiteSpace(_cfg?.LeftJoystick?.PuckImageFile))
                {
                    puckText.Text = LocalizationService.Get("Lbl.NoImage");
                }

                if (TxtJoyImageName is { } joyText
                    && string.IsNullOrWhiteSpace(_cfg?.LeftJoystick?.ImageFile))
                {
                    joyText.Text = LocalizationService.Get("Lbl.NoImage");
                }
            }
            catch { }
        }
        
        private void ApplyUIFromSettings()
        {
            // Combo indexes follow this array's order: Keyboard 0, Mouse 1, XInput 2. A name not
            // in the list selects 0.
            if (CmbOutputMode != null)
            {
                var idx = Array.IndexOf(new[] { "Keyboard", "Mouse", "XInput" }, _cfg.OutputMode.ToString());
                if (idx < 0) idx = 0;
                CmbOutputMode.SelectedIndex = idx;
            }
        }
    }
}
