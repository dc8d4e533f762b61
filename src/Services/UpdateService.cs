using System;
using System.Threading.Tasks;
using Velopack;

namespace AccessibleGameControls.Services
{
    /// <summary>
    /// Mise à jour silencieuse via Velopack. Vérifie le flux de sortie au démarrage,
    /// télécharge en arrière-plan, applique et redémarre sans intervention du joueur.
    /// Aucun serveur à gérer : Velopack lit le dossier très simple du site.
    /// </summary>
    internal static class UpdateService
    {
        // Adresse du dossier hébergé (OVH). Velopack y lit RELEASES +
        // AccessibleGameControls-win-Setup.exe (le setup est ajouté aux releases).
        private const string UpdateUrl = "https://downloads.example/updates/";

        /// <summary>
        /// Every failure is caught and logged, so callers can fire this without awaiting and never
        /// see an exception from the update path.
        /// </summary>
        public static async Task CheckInBackgroundAsync()
        {
            try
            {
                var mgr = new UpdateManager(UpdateUrl);

                // Hors installation Velopack (ex. lancement depuis Visual Studio) :
                // rien à faire, on sort sans faire de bruit.
                if (!mgr.IsInstalled)
                {
                    Logger.Info("Mise à jour : appli non installée par Velopack (mode développement ?) → on ne vérifie rien.");
                    return;
                }

                // A null result means the feed has nothing newer than the installed version; it is
                // not treated as an error.
                var updateInfo = await mgr.CheckForUpdatesAsync();
                if (updateInfo == null)
                {
                    Logger.Info("Mise à jour : l'application est déjà à jour.");
                    return;
                }

                Logger.Info($"Mise à jour : nouvelle version détectée ({updateInfo.TargetFullRelease.Version}). Téléchargement en cours…");

                // Download must finish before applying, because ApplyUpdatesAndRestart uses the
                // package this call fetched.
                await mgr.DownloadUpdatesAsync(updateInfo);

                Logger.Info("Mise à jour : téléchargement terminé. Application immédiate + redémarrage automatique.");

                // Applique et redémarre tout de suite (le joueur ne voit rien :
                // l'appel est silencieux et l'app repart aussitôt).
                mgr.ApplyUpdatesAndRestart(updateInfo);
            }
            catch (Exception ex)
            {
                // Silencieux pour le joueur : un échec de mise à jour ne doit
                // jamais bloquer l'utilisation de l'appli.
                Logger.Error(ex, "Mise à jour : échec silencieux (sans conséquence pour l'utilisateur).");
            }
        }
    }
}
