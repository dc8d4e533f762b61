/*
 * Places the application in the Windows notification area with a NotifyIcon. Its context menu
 * offers Options, overlay highlighting, a language submenu, a profile submenu and Quit, each wired
 * to callbacks passed to the constructor. The constructor builds the menu once and subscribes to
 * LocalizationService.CultureChanged, which rebuilds the tooltip and menu on the WPF dispatcher in
 * the new language. The profile submenu is refilled from SettingsStore each time the menu opens.
 * Dispose unsubscribes, then hides and releases the icon.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;   // NotifyIcon (WinForms)
using System.Windows.Resources;
using System.Windows.Threading;

namespace AccessibleGameControls.Services;

    public sealed class TrayService : IDisposable
    {
        private readonly NotifyIcon _icon;
        private readonly Action _showOptions;
        private readonly Action _highlightAll;
        private readonly Action _quit;
        /// <summary>
        /// If _changeLanguage is null, the menu changes the language itself. If the profile
        /// callbacks are null, profile items do nothing when clicked and none is checked.
        /// </summary>
        private readonly Action<string>? _changeLanguage;
        private readonly Action<string>? _loadProfile;
        private readonly Func<string?>? _getActiveProfile;
        /// <summary>
        /// Kept in a field so Dispose can detach the same delegate that was attached.
        /// </summary>
        private readonly EventHandler _onCultureChanged;

        /// <summary>
        /// Returns the localized string, or the fallback when the lookup returns null or empty or
        /// throws, so menu items still get a label.
        /// </summary>
        private static string L(string key, string fallback)
        {
            try
            {
                var s = LocalizationService.Get(key);
                return string.IsNullOrEmpty(s) ? fallback : s;
            }
            catch { return fallback; }
        }

        // Load the application icon for the tray. Order: embedded app resource ->
        // associated file of the running exe -> generic system fallback.
        private static Icon LoadAppIcon()
        {
            // 1) Embedded app resource (robust, independent of the host filename)
            try
            {
                var info = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/AccessibleGameControls;component/Assets/App.ico", UriKind.Absolute));
                if (info?.Stream != null)
                    return new Icon(info.Stream);
            }
            catch { }

            // 2) Fallback: associated file of the current exe
            try
            {
                // MainModule can be null or can throw. Both cases fall through to the generic
                // system icon.
                var exe = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrEmpty(exe))
                {
                    var assoc = System.Drawing.Icon.ExtractAssociatedIcon(exe);
                    if (assoc != null) return assoc;
                }
            }
            catch { }

            // 3) Last resort
            return System.Drawing.SystemIcons.Application;
        }
        // Load a flag image for the given language code (resources must exist in Assets/Flags/{culture}.png)
        private static readonly Dictionary<string, System.Drawing.Image?> _flagCache = new();
        /// <summary>
        /// Results are cached per language code, including a null result when no flag resource
        /// exists, so each code is looked up only once. Codes not in the switch use the en-US flag.
        /// </summary>
        private static System.Drawing.Image? LoadFlagImage(string langCode)
        {
            try
            {
                if (_flagCache.TryGetValue(langCode, out var cached)) return cached;
                // map UI code -> culture name
                string cultureName = langCode switch
                {
                    "fr" => "fr-FR",
                    "en" => "en-US",
                    "es" => "es-ES",
                    "zh" => "zh-CN",
                    "hi" => "hi-IN",
                    "ar" => "ar-SA",
                    _ => "en-US"
                };

                System.Drawing.Image? flag = null;
                var info = System.Windows.Application.GetResourceStream(
                    new Uri($"pack://application:,,,/AccessibleGameControls;component/Assets/Flags/{cultureName}.png", UriKind.Absolute));
                if (info?.Stream != null)
                {
                    using var stream = info.Stream;
                    // Copy to a MemoryStream to avoid holding a file lock on the pack stream
                    var ms = new System.IO.MemoryStream();
                    stream.CopyTo(ms);
                    ms.Position = 0;
                    flag = System.Drawing.Image.FromStream(ms);
                }
                _flagCache[langCode] = flag;
                return flag;
            }
            catch { return null; }
        }

    /// <summary>
    /// showOptions, highlightAll and quit are called without null checks by the menu items and the
    /// double-click handler.
    /// </summary>
    public TrayService(Action showOptions, Action highlightAll, Action quit,
                       Action<string>? changeLanguage = null, Action<string>? loadProfile = null,
                       Func<string?>? getActiveProfile = null)
        {
            _showOptions   = showOptions;
            _highlightAll  = highlightAll;
            _quit          = quit;
            _changeLanguage = changeLanguage;
            _loadProfile    = loadProfile;
            _getActiveProfile = getActiveProfile;

            // After the culture changes, rebuild the tray menu (tray texts are NOT
            // themselves LocalizationSource-bound, so they must be refreshed manually).
            _onCultureChanged = (_, __) =>
            {
                // The CultureChanged event can be fired from a non-UI thread (XAML markup
                // post-reload). Always rebuild on the UI dispatcher to avoid
                // "The calling thread cannot access this object because a different thread owns it".
                try { System.Windows.Application.Current?.Dispatcher?.BeginInvoke(new Action(RefreshContent), DispatcherPriority.ApplicationIdle); } catch { }
            };
            LocalizationService.CultureChanged += _onCultureChanged;

            // Visible is set here, so the icon appears as soon as the service is constructed.
            _icon = new NotifyIcon
            {
                Text    = L("App.Name", "AccessibleGameControls"),
                Icon    = LoadAppIcon(),
                Visible = true
            };

            // Double-click on the icon opens Options
            _icon.MouseDoubleClick += (_, e) =>
            {
                // Only a left-button double-click opens Options.
                if (e?.Button == System.Windows.Forms.MouseButtons.Left) _showOptions();
            };

            BuildContextMenu();
        }

        /// <summary>
        /// Creates a new menu on every call and reads each label through L at that moment, so a
        /// language change needs a full rebuild. A failure is logged and leaves the previous menu
        /// in place.
        /// </summary>
        private void BuildContextMenu()
        {
            try
            {
                var menu = new ContextMenuStrip();

                var itemOptions = new ToolStripMenuItem(L("Btn.Options", "Options"));
                itemOptions.Click += (_, __) => _showOptions();
                menu.Items.Add(itemOptions);

                // Tries Tray.HighlightAll first, then Btn.HighlightAll, then the built-in French
                // text.
                var itemHighlight = new ToolStripMenuItem(L("Tray.HighlightAll", L("Btn.HighlightAll", "Surligner les overlays")));
                itemHighlight.Click += (_, __) => _highlightAll();
                menu.Items.Add(itemHighlight);

                // Language submenu
                var miLang = new ToolStripMenuItem(L("Lbl.Language", "Langue"));
                void AddLang(string labelKey, string langCode)
                {
                    // If the key has no translation, the label falls back to the upper-cased code,
                    // for example "FR".
                    var item = new ToolStripMenuItem(L(labelKey, langCode.ToUpperInvariant()));
                    item.Image = LoadFlagImage(langCode);
                    item.Click += (_, __) =>
                    {
                        try
                        {
                            // With a callback, the owner handles the change. Otherwise this code
                            // applies the language dictionary, switches LocalizationService, and
                            // saves the language into settings freshly loaded from disk through
                            // the debounced path.
                            if (_changeLanguage != null)
                                _changeLanguage(langCode);
                            else
                            {
                                ResourceHelper.ApplyLanguageDictionary(langCode);
                                LocalizationService.SetLanguage(langCode);
                                var s = SettingsStore.Load();
                                s.Language = langCode;
                                SettingsStore.SaveDebounced(s);
                            }
                        }
                        catch (Exception ex) { Logger.Error(ex, "Tray: change language failed"); }
                    };
                    miLang.DropDownItems.Add(item);
                }

                AddLang("Lbl.Fran_ais", "fr");
                AddLang("Lbl.English", "en");
                AddLang("Lbl.Espa_ol", "es");
                AddLang("Lbl.Chinese", "zh");
                AddLang("Lbl.Hindi", "hi");
                AddLang("Lbl.Arabic", "ar");
                menu.Items.Add(miLang);

                // ----- Profiles submenu (dynamic, built when the menu opens) -----
                var miProfiles = new ToolStripMenuItem(L("Tray.Profiles", "Profils"));
                menu.Items.Add(miProfiles);

                // Clears the submenu, then refills it, so repeated openings never accumulate
                // duplicate items.
                void RefreshProfilesSubmenu()
                {
                    miProfiles.DropDownItems.Clear();
                    List<string> profiles;
                    try { profiles = SettingsStore.ListProfiles(); } catch { profiles = new List<string>(); }

                    // When there are no profiles, or listing fails, a single disabled placeholder
                    // item is shown.
                    if (profiles == null || profiles.Count == 0)
                    {
                        var empty = new ToolStripMenuItem(L("Tray.NoProfiles", "(aucun profil)"));
                        empty.Enabled = false;
                        miProfiles.DropDownItems.Add(empty);
                        return;
                    }

                    string? active = null;
                    try { active = _getActiveProfile?.Invoke(); } catch { }

                    foreach (var p in profiles)
                    {
                        // The active profile is matched case-sensitively against the file-derived
                        // name, so "race" does not check "Race".
                        var item = new ToolStripMenuItem(p)
                        {
                            Checked = !string.IsNullOrEmpty(active) && string.Equals(p, active, StringComparison.Ordinal)
                        };
                        var captured = p;
                        item.Click += (_, __) =>
                        {
                            try { _loadProfile?.Invoke(captured); }
                            catch (Exception ex) { Logger.Error(ex, "Tray: load profile failed"); }
                        };
                        miProfiles.DropDownItems.Add(item);
                    }
                }
                // Refresh right when the tray menu is about to open
                menu.Opening += (_, __) => { try { RefreshProfilesSubmenu(); } catch { } };
                menu.Items.Add(new ToolStripSeparator());
                var itemQuit = new ToolStripMenuItem(L("Btn.Quit", "Quitter"));
                itemQuit.Click += (_, __) => _quit();
                menu.Items.Add(itemQuit);

                // The menu it replaces is disposed with its items.
                var previous = _icon.ContextMenuStrip;
                // The new menu is assigned before the old one is disposed, so the icon never
                // refers to a disposed menu.
                _icon.ContextMenuStrip = menu;
                previous?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Tray: BuildContextMenu failed");
            }
        }

        /// <summary>
        /// Unsubscribing first stops later culture changes from queuing rebuilds. Hiding the icon
        /// before disposing removes it from the notification area.
        /// </summary>
        public void Dispose()
        {
            LocalizationService.CultureChanged -= _onCultureChanged;
            try { _icon.Visible = false; } catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); }
            try { _icon.Dispose();       } catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); }
        }

        /// <summary>
        /// Runs on the UI dispatcher after a culture change. It updates the tooltip and replaces
        /// the whole menu so every label is read again, and it swallows any failure.
        /// </summary>
        private void RefreshContent()
        {
            try
            {
                _icon.Text = L("App.Name", "AccessibleGameControls");
                BuildContextMenu();
            }
            catch { }
        }
    }
