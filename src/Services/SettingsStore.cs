/*
 * Persists the app settings as indented JSON under the user's roaming application data folder, and
 * keeps named profiles as one JSON file each in a Profiles subfolder. Load and LoadProfile
 * deserialize case-insensitively and fill in missing buttons, joysticks and DPad, so callers can
 * use them without null checks. SaveDebounced merges bursts of saves through a shared
 * DispatcherTimer and a pending-settings field. Every profile path goes through
 * SanitizeProfileName, so saving, loading, deleting and existence checks agree on the file name.
 * Export packs a profile and its referenced images into a zip, and import accepts that zip or a
 * bare JSON file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Windows.Threading;
using AccessibleGameControls;
using System.Linq;

namespace AccessibleGameControls.Services;

    public static class SettingsStore
    {
        /// <summary>
        /// Created on the first SaveDebounced call and reused afterwards. Its ticks run on the
        /// dispatcher of the thread that created it.
        /// </summary>
        private static DispatcherTimer? _saveTimer;
        /// <summary>
        /// Latest settings handed to SaveDebounced. Only this last object is written when the timer
        /// fires, and the ones passed earlier in the burst are dropped.
        /// </summary>
        private static AppSettings? _pending;
        private static string AppDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AccessibleGameControls");

        private static string FilePath => Path.Combine(AppDir, "settings.json");

        /// <summary>Strips characters that can't exist in a file name (incl. '/' and '\\') from a profile name, so it can survive
        /// a round-trip through File.Delete/Exists/OpenRead even on a mid-edited name. Returns empty when nothing is left.</summary>
        public static string SanitizeProfileName(string? name)
        {
            if (name == null) return string.Empty;
            name = name.Trim();
            // Example: "  My/Profile. " is trimmed to "My/Profile.", the slash becomes '_' to give
            // "My_Profile.", and the trailing dot is then stripped, leaving "My_Profile". A name
            // made only of spaces comes out empty.
            foreach (var ch in Path.GetInvalidFileNameChars())
                name = name.Replace(ch, '_');
            // Trailing dots and spaces are removed because Windows does not keep them at the end
            // of a file name, so the name matches the file that is actually stored.
            return name.Trim().TrimEnd('.', ' ');
        }

        public static string ProfilesDir => Path.Combine(AppDir, "Profiles");

        private static void EnsureDir(string path) { if (!Directory.Exists(path)) Directory.CreateDirectory(path); }

    /// <summary>
    /// Returns the saved settings. When the file is missing, holds the JSON literal null or cannot
    /// be read or parsed, it returns new settings with two example buttons instead. Errors are
    /// logged, not thrown.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                var cfg = JsonSerializer.Deserialize<AppSettings>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (cfg is not null)
                {
                    // normalize potentially legacy data
                        cfg.Buttons ??= new List<ButtonConfig>();
                        // Sections absent from older files deserialize as null, and each one is
                        // replaced with a default object.
                        cfg.LeftJoystick  ??= new JoystickConfig();
                        cfg.RightJoystick ??= new JoystickConfig();
                        cfg.DPad          ??= new DPadConfig();
                        cfg.RightJoystick ??= new JoystickConfig();
                    return cfg;
                }
            }
        }
        catch (Exception ex)
        {
            // After logging, control falls through to the default settings below.
            Logger.Error(ex, LocalizationService.Get("Msg.Unhandled"));
        }

        // Default: 2 example buttons
        return new AppSettings
        {
            Buttons =
            {
                new ButtonConfig { Key = "A", Left = 600, Top = 160 },
                new ButtonConfig { Key = "B", Left = 700, Top = 160 }
            }
        };
    }

    /// <summary>
    /// Writes synchronously and creates the folder when needed. Any I/O or serialization error is
    /// logged and swallowed, so the caller is not told that the save failed.
    /// </summary>
    public static void Save(AppSettings cfg)
    {
        try
        {
            EnsureDir(AppDir);
            var json = JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(FilePath, json);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, LocalizationService.Get("Msg.Unhandled"));
        }
    }

        /// <summary>
        /// Each call restarts the 500 ms countdown, so calls at 0, 200 and 400 ms produce a single
        /// Save at about 900 ms with the settings from the last call.
        /// </summary>
        public static void SaveDebounced(AppSettings cfg)
        {
            _pending = cfg;
            if (_saveTimer == null)
                _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _saveTimer.Tick -= OnTick;
            _saveTimer.Tick += OnTick;
            _saveTimer.Stop();
            _saveTimer.Start();

            void OnTick(object? sender, EventArgs e)
            {
                // Stopping the timer first makes it fire once per burst instead of repeating every
                // 500 ms.
                _saveTimer?.Stop();
                if (_pending != null) Save(_pending);
                // do not set _saveTimer = null here
            }
        }

        // ----- Profiles (one JSON file per profile) -----

        public static List<string> ListProfiles()
        {
            // Creates the folder if it is absent, so a first run returns an empty list instead of
            // throwing. Names are file names without ".json", sorted without regard to case.
            EnsureDir(ProfilesDir);
            var list = new List<string>();
            foreach (var f in Directory.GetFiles(ProfilesDir, "*.json"))
                list.Add(Path.GetFileNameWithoutExtension(f));
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        /// <summary>
        /// Sanitizes the name, repairs non-finite numbers in place on the passed settings (so the
        /// caller's object is changed), then overwrites Profiles/&lt;name&gt;.json. Unlike Save,
        /// this method lets errors propagate to the caller.
        /// </summary>
        public static void SaveProfile(AppSettings cfg, string name)
{
    // --- helpers de sanitize ---
    static void FixJoystick(JoystickConfig? j)
    {
        if (j is null) return;
        j.Left    = ff(j.Left);
        j.Top     = ff(j.Top);
        j.Opacity = ff(j.Opacity, 0.8);
        // A non-finite joystick size becomes 220, and a non-finite opacity becomes 0.8.
        j.Size    = ff(j.Size,    220);
    }
    static void FixDPad(DPadConfig? d)
    {
        if (d is null) return;
        d.Left    = ff(d.Left);
        d.Top     = ff(d.Top);
        d.Opacity = ff(d.Opacity, 0.8);
        d.Size    = ff(d.Size,    220);
        // TurboHz is an int, so ff passes it through unchanged. The clamp below keeps it within
        // 1..60: for example, 0 becomes 1 and 120 becomes 60.
        d.TurboHz = (int)ff(d.TurboHz, 12);
        if (d.TurboHz < 1) d.TurboHz = 1;
        if (d.TurboHz > 60) d.TurboHz = 60;
    }
    static void FixButtons(List<ButtonConfig>? buttons)
    {
        if (buttons is null) return;

        foreach (var b in buttons)
        {
            // Null entries are skipped and left in the list.
            if (b is null) continue;
            b.Left    = ff(b.Left);
            b.Top     = ff(b.Top);
            b.Size    = ff(b.Size,   80);
            b.Opacity = ff(b.Opacity,0.8);
            b.TurboHz     = (int)ff(b.TurboHz, 12);
            if (b.TurboHz < 1)  b.TurboHz = 1;
            if (b.TurboHz > 60) b.TurboHz = 60;
        }
    }

    EnsureDir(ProfilesDir);
    // A name made only of spaces is rejected after sanitizing. "<>", however, becomes "__" and is
    // accepted.
    name = SanitizeProfileName(name);
    if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Invalid profile name.", nameof(name));

    // Sanitize values before saving (prevents Infinity / NaN in JSON)
    FixJoystick(cfg.LeftJoystick);
    FixJoystick(cfg.RightJoystick);
    FixDPad(cfg.DPad);
    FixButtons(cfg.Buttons);

    // An existing profile with the same cleaned name is overwritten without warning.
    var path = Path.Combine(ProfilesDir, name + ".json");
    var json = JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true });
    File.WriteAllText(path, json);
}

        /// <summary>
        /// Returns null for a missing file, JSON that is null or invalid, or any I/O error, all
        /// swallowed without logging. Otherwise it fills missing sections the same way Load does.
        /// </summary>
        public static AppSettings? LoadProfile(string name)
        {
            try
            {
                // The same cleaned name that SaveProfile wrote under.
                var path = Path.Combine(ProfilesDir, SanitizeProfileName(name) + ".json");
                if (!File.Exists(path)) return null;
                var json = File.ReadAllText(path);
                var cfg = JsonSerializer.Deserialize<AppSettings>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (cfg != null)
                {
                    cfg.Buttons ??= new List<ButtonConfig>();
                    cfg.LeftJoystick  ??= new JoystickConfig();
                    cfg.RightJoystick ??= new JoystickConfig();
                    cfg.DPad          ??= new DPadConfig();
                    cfg.RightJoystick ??= new JoystickConfig();
                }
                return cfg;
            }
            catch { return null; }
        }

        /// <summary>
        /// A missing file is ignored, and other errors are logged rather than thrown.
        /// </summary>
        public static void DeleteProfile(string name)
        {
            try
            {
                // The same cleaned name that SaveProfile wrote under.
                var path = Path.Combine(ProfilesDir, SanitizeProfileName(name) + ".json");
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, LocalizationService.Get("Msg.Unhandled"));
            }
        }

        /// <summary>
        /// A name that sanitizes to nothing reports false instead of checking for a file named just
        /// ".json".
        /// </summary>
        public static bool ProfileExists(string name)
        {
            var sanitized = SanitizeProfileName(name);
            if (string.IsNullOrWhiteSpace(sanitized)) return false;
            return File.Exists(Path.Combine(ProfilesDir, sanitized + ".json"));
        }

        // ----- Profile transfer (export / import) -----

        private static List<string> CollectImageNames(AppSettings cfg)
        {
            // Collects distinct, non-blank image file names from the buttons, both joysticks' puck
            // and base images, and the DPad. Duplicates are detected with case-sensitive
            // comparison.
            var names = new List<string>();
            void Add(string? n) { if (!string.IsNullOrWhiteSpace(n) && !names.Contains(n!)) names.Add(n!); }

            // Each source is read in its own try block, so one failing source does not drop the
            // others.
            try { if (cfg.Buttons != null) foreach (var b in cfg.Buttons) Add(b?.ImageFile); } catch { }
            try { Add(cfg.LeftJoystick?.PuckImageFile); } catch { }
            try { Add(cfg.RightJoystick?.PuckImageFile); } catch { }
            try { Add(cfg.LeftJoystick?.ImageFile); } catch { }
            try { Add(cfg.RightJoystick?.ImageFile); } catch { }
            try { Add(cfg.DPad?.ImageFile); } catch { }

            return names;
        }

        /// <summary>
        /// Builds a zip holding the profile as profile.json plus each referenced image under
        /// Images/. Images that ImageStore cannot resolve are left out. It throws when the profile
        /// file is missing, and zip or I/O errors propagate to the caller.
        /// </summary>
        public static string ExportProfile(string name, string destinationPath)
        {
            var safe = SanitizeProfileName(name);
            var sourcePath = Path.Combine(ProfilesDir, safe + ".json");
            if (!File.Exists(sourcePath)) throw new FileNotFoundException("Profil introuvable.", sourcePath);

            var cfg = LoadProfile(safe);
            var images = cfg != null ? CollectImageNames(cfg) : new List<string>();

            // ZipArchiveMode.Create opens the file with CreateNew, which fails if the file exists,
            // so any earlier file at the destination is deleted first.
            if (File.Exists(destinationPath)) File.Delete(destinationPath);
            using var zip = ZipFile.Open(destinationPath, ZipArchiveMode.Create);
            // The entry is copied from the stored file as it is, not from the settings loaded
            // above.
            zip.CreateEntryFromFile(sourcePath, "profile.json");
            foreach (var img in images)
            {
                var full = ImageStore.GetFullPath(img);
                if (full != null) zip.CreateEntryFromFile(full, "Images/" + img);
            }

            return destinationPath;
        }

        /// <summary>
        /// Stores a zip from ExportProfile, or a plain JSON file, as a new profile and returns the
        /// new profile's name. It returns null on any failure and logs unexpected exceptions.
        /// </summary>
        public static string? ImportProfile(string sourcePath)
        {
            try
            {
                if (!File.Exists(sourcePath)) return null;

                bool isZip;
                using (var fs = File.OpenRead(sourcePath))
                {
                    // Zip archives start with the bytes "PK". Anything else, including a file
                    // shorter than two bytes where ReadByte returns -1, is read as plain JSON
                    // text.
                    int b0 = fs.ReadByte(), b1 = fs.ReadByte();
                    isZip = b0 == 'P' && b1 == 'K';
                }

                string json;
                var renames = new Dictionary<string, string>();

                if (isZip)
                {
                    using var zip = ZipFile.OpenRead(sourcePath);
                    var entry = zip.GetEntry("profile.json");
                    // A zip without profile.json is rejected before any image is imported.
                    if (entry == null) return null;
                    using (var sr = new StreamReader(entry.Open())) json = sr.ReadToEnd();

                    foreach (var e in zip.Entries)
                    {
                        // Only entries under Images/ with a non-empty file name are taken.
                        // Directory entries have an empty Name, so they are skipped.
                        if (e.FullName.StartsWith("Images/", StringComparison.OrdinalIgnoreCase) &&
                            !string.IsNullOrWhiteSpace(e.Name))
                        {
                            byte[] bytes;
                            using (var ms = new MemoryStream())
                            {
                                using (var es = e.Open()) es.CopyTo(ms);
                                bytes = ms.ToArray();
                            }
                            // ImageStore may store the image under a different name. Each such
                            // change is recorded so the settings can be pointed at the stored
                            // copy.
                            var stored = ImageStore.ImportImageBytes(e.Name, bytes);
                            if (stored != null && !string.Equals(stored, e.Name, StringComparison.Ordinal))
                                renames[e.Name] = stored;
                        }
                    }
                }
                else
                {
                    json = File.ReadAllText(sourcePath);
                }

                AppSettings? settings;
                // Invalid JSON returns null. By this point, images from the zip have already been
                // stored.
                try { settings = JsonSerializer.Deserialize<AppSettings>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
                catch { return null; }
                if (settings == null) return null;

                if (renames.Count > 0)
                {
                    // Example: with the renames {"a.png" → "a (2).png"}, an ImageFile of "a.png"
                    // becomes "a (2).png". Names that were not renamed, including null, are
                    // returned unchanged.
                    static string? Map(string? old, Dictionary<string, string> m) => old != null && m.TryGetValue(old, out var n) ? n : old;

                    try { if (settings.Buttons != null) foreach (var b in settings.Buttons) if (b != null) b.ImageFile = Map(b.ImageFile, renames); } catch { }
                    try { if (settings.LeftJoystick  != null) settings.LeftJoystick.PuckImageFile  = Map(settings.LeftJoystick.PuckImageFile,  renames); } catch { }
                    try { if (settings.RightJoystick != null) settings.RightJoystick.PuckImageFile = Map(settings.RightJoystick.PuckImageFile, renames); } catch { }
                    try { if (settings.LeftJoystick  != null) settings.LeftJoystick.ImageFile  = Map(settings.LeftJoystick.ImageFile,  renames); } catch { }
                    try { if (settings.RightJoystick != null) settings.RightJoystick.ImageFile = Map(settings.RightJoystick.ImageFile, renames); } catch { }
                    try { if (settings.DPad          != null) settings.DPad.ImageFile                 = Map(settings.DPad.ImageFile,                 renames); } catch { }

                    // The JSON is re-serialized only when a name changed. Otherwise the imported
                    // text is written exactly as it was read.
                    json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
                }

                // The profile name comes from the source file name, so "Race.zip" gives "Race". If
                // "Race" exists, the loop tries "Race (2)", then "Race (3)", and so on until a
                // name is free.
                var baseName = SanitizeProfileName(Path.GetFileNameWithoutExtension(sourcePath));
                // This fallback is used when the file name sanitizes to nothing.
                if (string.IsNullOrWhiteSpace(baseName)) baseName = "Profil importé";
                var target = baseName;
                int suffix = 2;
                while (ProfileExists(target)) { target = $"{baseName} ({suffix})"; suffix++; }

                EnsureDir(ProfilesDir);
                File.WriteAllText(Path.Combine(ProfilesDir, target + ".json"), json);
                return target;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ImportProfile failed");
                return null;
            }
        }

        /// <summary>
        /// Returns the fallback for NaN or ±Infinity and the value itself otherwise; for example,
        /// ff(double.NaN, 0.8) is 0.8. System.Text.Json throws on non-finite doubles by default, so
        /// SaveProfile runs positions and sizes through this method.
        /// </summary>
        internal static double ff(double v, double fallback = 0.0) =>
            (double.IsNaN(v) || double.IsInfinity(v)) ? fallback : v;
    }
