using Microsoft.Win32;

namespace AccessibleGameControls.Services;

/// <summary>
/// Vérifie si ViGEm Bus (le pilote nécessaire aux manettes virtuelles) est installé.
/// </summary>
public static class ViGEmDetector
{
    /// <summary>
    /// Teste la présence du service ViGEmBus via le registre.
    /// </summary>
    public static bool IsInstalled()
    {
        // Any registry access failure, such as missing rights, is reported as "not installed"
        // rather than thrown.
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\ViGEmBus");
            if (key != null)
                return true;

            // Falls back to ControlSet001 when the CurrentControlSet lookup finds nothing.
            using var key2 = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\ControlSet001\Services\ViGEmBus");
            return key2 != null;
        }
        catch
        {
            return false;
        }
    }
}
