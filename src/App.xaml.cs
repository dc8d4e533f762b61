using System;
using System.CodeDom.Compiler;
using System.Linq;
using System.Threading;
using System.Windows;

using System.Windows.Threading;
using AccessibleGameControls.Services;
using AccessibleGameControls.Windows;

namespace AccessibleGameControls;

public partial class App : Application
{
    private AppSettings _settings = new();
    private static Mutex? _singleInstanceMutex;
    private TrayService? _tray;
    private bool _isDuplicateCopy;
    public App()
    {
        // Velopack must run before anything else touches the app directory.
        Velopack.VelopackApp.Build().OnFirstRun(v => Services.DriverInstaller.EnsureViGEmBusOnFirstRun()).Run();
        Startup += App_OnStartup_SingleInstance;
        Exit += App_OnExit_SingleInstance;
    }

    private void App_OnStartup_SingleInstance(object? sender, StartupEventArgs e)
    {
        // The Global\ prefix makes the name span all user sessions, so a second copy started in
        // any session sees createdNew as false and shuts itself down.
        _singleInstanceMutex = new Mutex(true, "Global\\AccessibleGameControls_1C9A3F1B-4C3F-47DE-AB7E-6C7F8B8CD7F2", out bool createdNew);
        if (!createdNew)
        {
            // OnStartup opens the main window only in the first copy, so the duplicate copy
            // shuts down here without building a window.
            _isDuplicateCopy = true;
            try
            {
                Shutdown();
            }
            catch
            {
            }
        }
    }

    private void App_OnExit_SingleInstance(object? sender, ExitEventArgs e)
    {
        try
        {
            // ReleaseMutex throws when the calling thread does not own the mutex, as in a
            // duplicate copy that never got ownership; the error is only logged so that Dispose
            // still runs.
            _singleInstanceMutex?.ReleaseMutex();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, LocalizationService.Get("Msg.Unhandled"));
        }
        _singleInstanceMutex?.Dispose();
    }

    private void App_Startup(object sender, StartupEventArgs e)
    {
        // Tray icon needs a dispatcher to exist — create it after the app has started
        Dispatcher.InvokeAsync(() =>
        {
            // Every callback catches its own exceptions, so a tray click made while the main
            // window is missing or closing never reaches the global crash handlers.
            _tray = new TrayService(
                showOptions: () =>
                {
                    try
                    {
                        // MainWindow may still be null if the tray is used before the window
                        // exists, which is why every callback goes through the null checks.
                        if (Current?.MainWindow is { } w)
                        {
                            w.Show();
                            w.Activate();
                        }
                    }
                    catch { }
                },
                highlightAll: () =>
                {
                    try
                    {
                        (Current?.MainWindow as MainWindow)?.HighlightOverlaysExternally();
                    }
                    catch { }
                },
                quit: () => { try { Current?.Shutdown(); } catch { } },
                changeLanguage: lang =>
                {
                    try { (Current?.MainWindow as MainWindow)?.SetLanguageExternally(lang); } catch { }
                },
                loadProfile: name =>
                {
                    try { (Current?.MainWindow as MainWindow)?.LoadProfileExternally(name); } catch { }
                },
                getActiveProfile: () =>
                {
                    // A null result means no window or no profile, and the tray has to handle both
                    // cases the same way.
                    try { return (Current?.MainWindow as MainWindow)?.ActiveProfileName; } catch { return null; }
                });
        });
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Global safety net — catches UI-thread exceptions the window handlers miss,
        // logs them for diagnostics, and releases any simulated keys so an unexpected
        // crash can never leave a key stuck down.
        DispatcherUnhandledException += (s, args) =>
        {
            // Keys are released before logging, so a failing logger can never leave a simulated
            // key held down.
            try { KeyboardSimulator.ReleaseAll(); } catch { }
            try { Logger.Error(args.Exception, "CRASH UI non géré"); } catch { }
        };
        AppDomain.CurrentDomain.UnhandledException += (s, args) =>
        {
            try { KeyboardSimulator.ReleaseAll(); } catch { }
            try { Logger.Error(args.ExceptionObject as Exception ?? new Exception("Unknown fatal error"), "CRASH fatal non géré"); } catch { }
        };

        // Apply the persisted UI language before any window/overlay is created,
        // so every label is translated from the very first frame.
        try { LocalizationService.SetLanguage(SettingsStore.Load().Language ?? "fr"); }
        catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); }

        // Self-healing autostart for portable builds (e.g. extracted to a new folder).
        try { AutostartService.SyncAutostartPath(); }
        catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); }

        // Language and autostart are set before base.OnStartup, but settings are read and the
        // theme is applied after it.
        base.OnStartup(e);
        try
        {
            // Settings are loaded a second time here; the earlier load only supplied the language,
            // and if this load fails, defaults are used.
            _settings = SettingsStore.Load();
        }
        catch
        {
            _settings = new AppSettings();
        }

        // Appliquer toujours le thème choisi par l’utilisateur (clair/sombre), jamais
        // suivre le thème Windows automatiquement.
        try
        {
            // The base theme has to be in place before ThemeService adds accent and contrast on
            // top of it.
            ApplyBaseTheme(_settings.DefaultTheme ?? "Light");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, LocalizationService.Get("Msg.Unhandled"));
        }

        try
        {
            ThemeService.Apply(_settings.Theme, forceReload: true);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, LocalizationService.Get("Msg.Unhandled"));
        }

        try
        {
            // Aggressive blocking is on only when both the aggressive option and the
            // block-over-overlay option are on.
            MouseInterceptor.SetAggressive(_settings.AggressiveBlockClicks && _settings.BlockClicksOverOverlay);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, LocalizationService.Get("Msg.Unhandled"));
        }

        // Quietly verify if a newer release is available (non-blocking).
        UpdateService.CheckInBackgroundAsync();

        // If this run comes from a Velopack update, tell the user what just happened
        // once the app is idle.
        _ = Dispatcher.BeginInvoke(new Action(UpdateNotifier.AnnounceIfJustUpdated), DispatcherPriority.ApplicationIdle);

        // The first copy opens its main window once the theme is in place.
        if (!_isDuplicateCopy) new MainWindow().Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // Settings are loaded fresh from disk and then saved back, so the saved file keeps
            // changes made elsewhere during the session instead of the copy read at startup.
            _settings = SettingsStore.Load();
            SettingsStore.Save(_settings);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, LocalizationService.Get("Msg.Unhandled"));
        }
        try
        {
            // The mouse hook is removed before exit so that clicks do not stay blocked once
            // the app is gone.
            MouseInterceptor.Uninstall();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, LocalizationService.Get("Msg.Unhandled"));
        }
        // The tray icon is removed with the program.
        try { _tray?.Dispose(); } catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); }

        base.OnExit(e);
    }
    /// <summary>
    /// Applies the Light/Dark base theme (persistent user preference), replacing whatever
    /// was there before. 'Auto' and any invalid value always resolve to Light.
    /// Accent and contrast are applied on top by <see cref="ThemeService"/>.
    /// </summary>
    public static void ApplyBaseTheme(string? preference)
    {
        // "Auto", null, and any value other than "Dark" in any letter case all end up as Light.
        string wanted = (preference ?? "Light").Trim();
        if (string.Equals(wanted, "Auto", StringComparison.OrdinalIgnoreCase))
        {
            wanted = "Light";
        }

        // Remove any existing base-theme dictionary first (e.g. the default Light.xaml).
        var existing = Current.Resources.MergedDictionaries
            .Where(d => d.Source != null && (d.Source.OriginalString.Contains("Themes/Light.xaml")
                                             || d.Source.OriginalString.Contains("Themes/Dark.xaml")))
            .ToList();
        // Both theme dictionaries are removed, so applying a theme more than once never leaves
        // Light and Dark merged together.
        foreach (var d in existing) Current.Resources.MergedDictionaries.Remove(d);

        var uri = new Uri(wanted.Equals("Dark", StringComparison.OrdinalIgnoreCase)
            ? "Themes/Dark.xaml"
            : "Themes/Light.xaml", UriKind.Relative);
        // Inserting at index 0 gives the base theme the lowest priority, so dictionaries merged
        // after it override its keys.
        Current.Resources.MergedDictionaries.Insert(0, new ResourceDictionary { Source = uri });
    }
}
