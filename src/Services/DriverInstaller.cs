using System;
using System.IO;
using System.Diagnostics;
using System.ComponentModel;

namespace AccessibleGameControls.Services
{
    /// <summary>
    /// Installation automatique du pilote ViGEmBus au premier démarrage de l'appli.
    /// L'installateur du pilote est attendu dans le sous-dossier "redist\" du dossier de l'application.
    /// </summary>
    public static class DriverInstaller
    {
        private const string DriverInstallerFileName = "ViGEmBus_1.22.0_x64_x86_arm64.exe";

        /// <summary>
        /// À appeler au démarrage : lance l'installateur du pilote en mode
        /// silencieux avec élévation administrateur (UAC). Non bloquant : l'appli démarre normalement.
        /// </summary>
        public static void EnsureViGEmBusOnFirstRun()
        {
            try
            {
                // Resolved from AppContext.BaseDirectory, not the working directory, so it works
                // whatever folder the app was launched from.
                string installerPath = Path.Combine(AppContext.BaseDirectory, "redist", DriverInstallerFileName);

                if (!File.Exists(installerPath))
                {
                    Logger.Warn("Pilote ViGEmBus : installateur introuvable à l'emplacement attendu (" + installerPath + "). Installation ignorée.");
                    return;
                }

                Logger.Info("Pilote ViGEmBus : premier démarrage détecté → lancement de l'installation du pilote…");

                // UseShellExecute must be true for the "runas" verb to raise the UAC prompt.
                var psi = new ProcessStartInfo
                {
                    FileName = installerPath,
                    Arguments = "/exenoui /qn /norestart",
                    UseShellExecute = true,
                    Verb = "runas"   // elevation UAC demandee pour l'installateur
                };

                // The installer is not awaited, so startup continues while the driver may still be
                // installing; a Connect made right away can still fail.
                Process.Start(psi)?.Dispose();
                Logger.Info("Pilote ViGEmBus : installation lancée (elle se termine en arrière-plan).");
            }
            catch (Win32Exception wex)
            {
                // Annulation du prompt UAC (ou elevation refusee) : l'appli continue.
                Logger.Warn("Pilote ViGEmBus : installation refusée ou annulée par l'utilisateur (UAC). L'appli continue normalement. Détail : " + wex.Message);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Pilote ViGEmBus : échec du lancement de l'installation (sans conséquence : l'appli continue).");
            }
        }
    }
}
