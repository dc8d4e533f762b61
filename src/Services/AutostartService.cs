using System;
using Microsoft.Win32;

namespace AccessibleGameControls.Services
{
    /// <summary>
    /// Lance l'application automatiquement au démarrage de Windows
    /// via la clé HKCU\Software\Microsoft\Windows\CurrentVersion\Run.
    /// </summary>
    public static class AutostartService
    {
        private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string AppName = "AccessibleGameControls";

        /// <summary>Chemin complet de l'exécutable courant.</summary>
        private static string GetCurrentExePath()
        {
            // MainModule can be null or throw depending on process access; a null yields "", which
            // makes the stored value a pair of empty quotes.
            return System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? "";
        }

        /// <summary>Valeur auto-démarrage : chemin de l'exécutable entre guillemets.</summary>
        private static string QuotedCurrentPath()
            => "\"" + GetCurrentExePath() + "\"";

        /// <summary>
        /// Active ou désactive le lancement automatique au démarrage de Windows.
        /// </summary>
        public static void SetAutostart(bool enabled)
        {
            using RegistryKey? key = Registry.CurrentUser.CreateSubKey(RunKey, true);
            // CreateSubKey under HKCU normally succeeds; a null here silently leaves the setting
            // unchanged.
            if (key == null)
            {
                return;
            }

            if (enabled)
            {
                key.SetValue(AppName, QuotedCurrentPath());
            }
            else
            {
                // throwOnMissingValue false makes disabling idempotent when autostart was never
                // on.
                key.DeleteValue(AppName, throwOnMissingValue: false);
            }
        }

        /// <summary>
        /// Indique si le lancement automatique est actuellement activé.
        /// </summary>
        public static bool IsAutostartEnabled()
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey, false);
            if (key == null) return false;
            // Any value under AppName counts as enabled, even one pointing to an old or wrong
            // path.
            return key.GetValue(AppName) != null;
        }

        /// <summary>
        /// Met à jour la valeur si l'exe a bougé (chemins entre guillemets !) — appelée au démarrage.
        /// </summary>
        public static void SyncAutostartPath()
        {
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey, true);
                if (key == null) return;
                var current = key.GetValue(AppName) as string;
                // An absent or blank value means autostart is off; it is not created here, so
                // syncing never turns autostart on.
                if (string.IsNullOrWhiteSpace(current)) return;
                string expected = QuotedCurrentPath();
                // Compared case-insensitively because Windows paths are, so "C:\App" and "c:\app"
                // do not trigger a rewrite.
                if (!string.Equals(current, expected, StringComparison.OrdinalIgnoreCase))
                {
                    key.SetValue(AppName, expected);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, LocalizationService.Get("Msg.Unhandled"));
            }
        }
    }
}
