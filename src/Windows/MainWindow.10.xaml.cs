/*
 * Part of the main window that converts settings between form controls and config objects. Theme
 * names are normalized, license checks enable tabs, and joystick size, opacity, visibility, lock
 * and overlay position are copied into a JoystickConfig. Direction mappings are written per side
 * while tuning values are kept. Small private structs carry shared values into helpers by
 * reference, so callers fill them before each call.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using AccessibleGameControls.Services;

namespace AccessibleGameControls.Windows
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Maps French or alternate theme names to the canonical English key. Matching ignores
        /// case, but the returned value uses fixed casing; for example "  vert " becomes "Green".
        /// </summary>
        internal static string NormalizeThemeKey(string s)
        {
            // Null, empty or whitespace input comes back as is, untrimmed.
            if (string.IsNullOrWhiteSpace(s)) return s;
            s = s.Trim();

            // Normalize common FR/EN synonyms to the canonical EN values used by renderers.
            if (string.Equals(s, "Vert", StringComparison.OrdinalIgnoreCase)) return "Green";
            if (string.Equals(s, "Rose", StringComparison.OrdinalIgnoreCase)) return "Pink";
            if (string.Equals(s, "Violet", StringComparison.OrdinalIgnoreCase)) return "Purple";
            if (string.Equals(s, "Bleu", StringComparison.OrdinalIgnoreCase)) return "Blue";
            if (string.Equals(s, "Rouge", StringComparison.OrdinalIgnoreCase)) return "Red";
            // Three inputs collapse to one key here, so "blanc" and "White" both become "Light".
            if (string.Equals(s, "Clair", StringComparison.OrdinalIgnoreCase) || string.Equals(s, "Blanc", StringComparison.OrdinalIgnoreCase) || string.Equals(s, "White", StringComparison.OrdinalIgnoreCase)) return "Light";
            if (string.Equals(s, "Gris", StringComparison.OrdinalIgnoreCase) || string.Equals(s, "Sombre", StringComparison.OrdinalIgnoreCase) || string.Equals(s, "Gray", StringComparison.OrdinalIgnoreCase)) return "Dark";
            // Unknown names pass through trimmed with their casing kept, so "dark " returns "dark"
            // rather than "Dark".
            return s;
        }

        internal static string LocalizedKeyLabel(string key) => LocalizationService.Get(key);

        /// <summary>
        /// The tab is always shown, and disabled rather than hidden when the license lacks the
        /// module; a null tab is ignored.
        /// </summary>
        private void SetTabNoLock(System.Windows.Controls.TabItem? tab, string moduleCode)
        {
            if (tab is null) return;
            bool ok = LicenseHasModule(moduleCode);
            tab.IsEnabled = ok;
            tab.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Size and opacity come from the sliders, while visibility and lock come from the passed
        /// states rather than the toggles.
        /// </summary>
        private void ApplyJoystickValues(JoystickConfig j, ref MainWindow.JoystickCaptureState a, ref MainWindow.JoystickVisibilityState b) { j.Size = SldJoySize.Value; j.Opacity = SldJoyOpacity.Value; j.Visible = b.visible; j.Locked = a.locked; }
        /// <summary>
        /// Reads every value from the live controls; the position is copied only while an overlay
        /// exists, otherwise Left and Top keep their old values.
        /// </summary>
        private void CaptureJoystickConfig(JoystickConfig j, ref MainWindow.JoystickCaptureState a)
        {
            j.Size = SldJoySize.Value;
            j.Opacity = SldJoyOpacity.Value;
            j.Visible = TogJoyVisible.IsChecked == true;
            j.Locked = ChkJoyLock.IsChecked == true;
            if (_overlay is not null)
            {
                // Capture exact overlay position of the selected side.
                var pos = a.t == JoystickTarget.Right ? _overlay.RightJoystick.GetPosition() : _overlay.LeftJoystick.GetPosition();
                j.Left = pos.Item1; j.Top = pos.Item2;
            }
        }


        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)] private struct JoystickCaptureState { public MainWindow owner; public bool locked; public JoystickTarget t; }
        /// <summary>
        /// Adds name only when on is true and name differs from key ignoring case; parts must
        /// already be a list.
        /// </summary>
        private static void AddPartIfDifferent(bool on, string name, ref MainWindow.PartsState a) { if (on && !string.Equals(a.key, name, StringComparison.OrdinalIgnoreCase)) a.parts.Add(name); }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)] private struct JoystickVisibilityState
        {
            public bool visible;
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)] private struct PartsState
        {
            public string key;
            public List<string> parts;
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)] private struct MappingState
        {
            public string phUp;
            public string phDown;
            public string phLeft;
            public string phRight;
            public JoystickMapping map;
        }

        /// <summary>
        /// True for blank text or for trimmed text equal, ignoring case, to any of the four
        /// placeholders or to fallbackTag, so hint text is never stored as a binding.
        /// </summary>
        private static bool IsPlaceholderOrEmpty(string? v, string fallbackTag, ref MainWindow.MappingState a) { if (string.IsNullOrWhiteSpace(v)) return true; string s = v.Trim(); if (string.Equals(s, a.phUp, StringComparison.OrdinalIgnoreCase)) return true; if (string.Equals(s, a.phDown, StringComparison.OrdinalIgnoreCase)) return true; if (string.Equals(s, a.phLeft, StringComparison.OrdinalIgnoreCase)) return true; if (string.Equals(s, a.phRight, StringComparison.OrdinalIgnoreCase)) return true; if (string.Equals(s, fallbackTag, StringComparison.OrdinalIgnoreCase)) return true; return false; }

        private string ReadTextBoxOrFallback(string name, string fallbackTag, ref MainWindow.MappingState a)
        {
            // A missing or non-TextBox control gives null text and so the fallback, as does any
            // exception. For example, text "  Space " returns "Space".
            try { var tb = this.FindName(name) as TextBox; var v = tb?.Text; return IsPlaceholderOrEmpty(v, fallbackTag, ref a) ? fallbackTag : v!.Trim(); }
            catch { return fallbackTag; }
        }



        /// <summary>The text of a box, trimmed, or the placeholder when the box is blank.</summary>
        private static string FmtOrPH(string? text, string placeholder)
            => string.IsNullOrWhiteSpace(text) ? placeholder : text.Trim();

        /// <summary>
        /// Writes the four directions of map into one side's config, keeping that side's dead
        /// zone, sensitivity and diagonals.
        /// </summary>
        private static void WriteForSide(JoystickConfig side, JoystickMapping map)
        {
            // With no existing mapping, tuning values come from a fresh JoystickMapping's
            // defaults.
            var old = side.Mapping ?? new JoystickMapping();
            // Only map is set; the placeholder fields stay null because ApplyMapping does not read
            // them.
            var a = new MappingState
            {
                map = new JoystickMapping
                {
                    Up = map.Up, Down = map.Down, Left = map.Left, Right = map.Right,
                    Deadzone = old.Deadzone, Sensitivity = old.Sensitivity, AllowDiagonals = old.AllowDiagonals
                }
            };
            ApplyMapping(side, ref a);
        }

        private static void ApplyMapping(JoystickConfig j, ref MainWindow.MappingState a)
        {
            // A null config is skipped; otherwise the state's mapping object replaces the config's
            // mapping.
            if (j is null) return;
            j.Mapping = a.map;
        }
    }
}
