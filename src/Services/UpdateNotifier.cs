/*
 * Shows a message once after the application's version changes. It compares the assembly version
 * with the one recorded in a marker text file in the roaming app data folder, then rewrites that
 * file on each call. Nothing is shown when no marker exists yet or when the two versions match.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;

namespace AccessibleGameControls.Services;

    internal static class UpdateNotifier
    {
        private static string AppDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AccessibleGameControls");

        private static string MarkerPath => Path.Combine(AppDir, "derniere_version.txt");

        private static string CurrentVersion
        {
            get
            {
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                return v != null ? $"{v.Major}.{v.Minor}.{v.Build}" : "?";
            }
        }

        public static void AnnounceIfJustUpdated()
        {
            try
            {
                var current = CurrentVersion;
                string? previous = null;
                if (File.Exists(MarkerPath))
                    previous = File.ReadAllText(MarkerPath).Trim();

                Directory.CreateDirectory(AppDir);
                // The marker is written before the comparison, so the message appears only once
                // per version change. If the write fails, the catch block skips the message.
                File.WriteAllText(MarkerPath, current);

                if (previous == null || previous == current) return;

                Logger.Info($"Mise à jour appliquée : {previous} → {current}. Affichage du message de bienvenue.");
                MessageBox.Show(
                    LocalizationService.Format("Msg.UpdateInstalledBody", new object[] { current }),
                    LocalizationService.Get("Msg.UpdateInstalledTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex) { Logger.Error(ex, "Annonce de mise à jour : échec silencieux (sans gravité)."); }
        }
    }
