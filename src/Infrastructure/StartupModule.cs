using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using AccessibleGameControls.Services;

namespace AccessibleGameControls.Infrastructure;

/// <summary>
/// Initialiseur de démarrage exécuté automatiquement par le CLR
/// avant le Main() de l'application.
/// </summary>
internal static class StartupModule
{
    /// <summary>
    /// Runs before Main, so the check happens even before any UI exists; its message and flag are
    /// discarded here.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        ViGEmRuntimeHelper.EnsureClientPresent(out _);
    }
}
