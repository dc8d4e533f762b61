using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using AccessibleGameControls.Services;
using WinForms = System.Windows.Forms;
using Velopack;

namespace AccessibleGameControls.Windows
{
    public partial class MainWindow : Window
    {
        private void UpdateJoyProfileUIFromSelection()
        {
            try
            {
                // Récupérer le Tag ou le Content (fallback) en gérant les nulls
                string tag = "Custom";
                try
                {
                    var selItem = CmbJoyProfile?.SelectedItem as System.Windows.Controls.ComboBoxItem;
                    string? candidate = selItem?.Tag as string;
                    candidate ??= (selItem?.Content as string) ?? candidate;
                    tag = (candidate ?? "Custom").Trim();
                }
                catch { tag = "Custom"; }

                string up, down, left, right;
                switch (tag)
                {
                    case "Arrows": up = "Up";  down = "Down"; left = "Left"; right = "Right"; break;
                    case "ZQSD":   up = "Z";   down = "S";    left = "Q";    right = "D";     break;
                    case "WASD":   up = "W";   down = "S";    left = "A";    right = "D";     break;
                    default: return;
                }

                try { if (TxtJoyUp is TextBox t1) t1.Text = up; } catch { }
                try { if (TxtJoyDown is TextBox t2) t2.Text = down; } catch { }
                try { if (TxtJoyLeft is TextBox t3) t3.Text = left; } catch { }
                try { if (TxtJoyRight is TextBox t4) t4.Text = right; } catch { }
            }
            catch (Exception ex) { Logger.Error(ex, "MainWindow handler failed"); }
        }

        private void ApplyJoyProfileNow()
        {
            try
            {
                EnsureOverlayExists();

                // With PlaceHolders
                string phUp = LocalizationService.Get("Lbl.Up");
                string phDown = LocalizationService.Get("Lbl.Down");
                string phLeft = LocalizationService.Get("Lbl.Left");
                string phRight = LocalizationService.Get("Lbl.Right");

                string up = FmtOrPH(TxtJoyUp?.Text, phUp);
                string down = FmtOrPH(TxtJoyDown?.Text, phDown);
                string left = FmtOrPH(TxtJoyLeft?.Text, phLeft);
                string right = FmtOrPH(TxtJoyRight?.Text, phRight);

                var map = new JoystickMapping { Up = up, Down = down, Left = left, Right = right };

                var target = LegacyTargetString(CurrentJoystickTargetEnum());
                if (target == "Left")
                    WriteForSide(_cfg.LeftJoystick, map);
                else if (target == "Right")
                    WriteForSide(_cfg.RightJoystick, map);
                else { WriteForSide(_cfg.LeftJoystick, map); WriteForSide(_cfg.RightJoystick, map); }

                // push to overlay immediately
                try { _overlay.ApplyJoystickMapping("Left",  _cfg.LeftJoystick?.Mapping ?? map); } catch { }
                try { _overlay.ApplyJoystickMapping("Right", _cfg.RightJoystick?.Mapping ?? map); } catch { }

                SettingsStore.SaveDebounced(_cfg);
            }
            catch (Exception ex) { Logger.Error(ex, "MainWindow handler failed"); }
        }

        // Enregistre le mapping RIGHT-click pour le bouton actuellement ciblé (CmbButtonTarget)
        private void SaveButtonRightMapping_Click(object sender, RoutedEventArgs e)
        {
            EnsureOverlayExists();

            // reconstruit "Chord" à partir du catalogue + coches
            var chord = ComposeMapChordRight(GetSelectedKeyFromCombo(CmbKeyCatalogRight));
            if (string.IsNullOrWhiteSpace(chord))
            {
                MessageBox.Show(LocalizationService.Get("Msg_Saisis_une_touche_ex_A_Space_Ent"), "Info");
                return;
            }

            // Bouton ciblé (convention 1..N), au pire on retombe sur 1
            int btn = 1;
            if (CmbButtonTarget != null && CmbButtonTarget.SelectedIndex >= 0)
                btn = CmbButtonTarget.SelectedIndex + 1;

            // 1) Appliquer immédiatement en Runtime (si l'overlay est là)
            try { _overlay?.ApplyButtonRightMapping(btn, chord); } catch { }

            // 2) Persister en Settings pour cohérence UI/disque (ne supprime jamais les autres réglages)
            while (_cfg.Buttons.Count < _cfg.ButtonCount)
                _cfg.Buttons.Add(new ButtonConfig());

            if (btn - 1 >= 0 && btn - 1 < _cfg.Buttons.Count)
                _cfg.Buttons[btn - 1].RightClickMapping = chord;

            SettingsStore.Save(_cfg);
        }


        private void CmbKeyCatalogRight_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Pas d'auto-sauvegarde: on attend le clic "Enregistrer"
        }
    }
}
