using System;
using System.IO;

namespace AccessibleGameControls.Services;

/// <summary>
/// Vérifie que les DLL nécessaires aux manettes virtuelles (Nefarius.ViGEm.Client.dll,
/// qui est une bibliothèque managée, et ViGEmClient.dll, qui est un composant natif)
/// sont bien présentes dans le dossier de l'application.
/// Elles y sont normalement déjà livrées avec l'installateur ; cette vérification
/// sert de filet de sécurité si une installation a été incomplètement mise à jour.
/// </summary>
public static class ViGEmRuntimeHelper
{
    /// <summary>
    /// Vérifie la présence des DLL ViGEm dans le dossier de l'application.
    /// </summary>
    public static string EnsureClientPresent(out bool fixedNow)
    {
        // fixedNow is always left false here; this method only checks and never copies or repairs
        // files.
        fixedNow = false;
        try
        {
            var baseDir = AppContext.BaseDirectory;
            string managed = Path.Combine(baseDir, "Nefarius.ViGEm.Client.dll");
            // The native DLL is accepted either under the runtime-specific folder or directly
            // beside the executable.
            string native = Path.Combine(baseDir, "runtimes", "win-x64", "native", "ViGEmClient.dll");
            string nativeAlt = Path.Combine(baseDir, "ViGEmClient.dll");

            bool managedOk = File.Exists(managed);
            bool nativeOk = File.Exists(native) || File.Exists(nativeAlt);

            // An empty string means both dependencies were found; any other value is a localized
            // message for display.
            if (managedOk && nativeOk)
                return string.Empty;

            if (!managedOk && !nativeOk)
                return LocalizationService.Get("Msg.D_pendances_ViGEm_manquantes_biblioth_que_manag_e_ET_DLL_native");
            if (!managedOk)
                return LocalizationService.Get("Msg.Biblioth_que_manag_e_Nefarius_ViGEm_Client_absente");
            return LocalizationService.Get("Msg.DLL_native_ViGEmClient_dll_absente");
        }
        catch (Exception ex)
        {
            // The exception text is appended to the localized prefix as is, with no separator
            // added.
            return LocalizationService.Get("Msg.V_rification_ViGEm_impossible") + ex.Message;
        }
    }
}
