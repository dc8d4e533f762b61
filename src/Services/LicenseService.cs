using System;
using System.IO;

using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace AccessibleGameControls.Services
{
    /// <summary>
    /// ══ SERVICE LICENCE — AccessibleGameControls ══════════════════════
    /// Gère le cycle de vie de la licence côté app :
    /// 1. Appelle /wp-json/agc/v1/license/activate une fois
    ///    → le serveur enregistre l'appareil et retourne status/modules/device_count.
    /// 2. Stocke localement le flag + la clé en DPAPI sous
    ///    %AppData%\AccessibleGameControls\license.json.
    /// 3. Chaque check en ligne (ValidateAsync) relit le serveur : c'est le serveur
    ///    qui tranche. Clé désactivée ⇒ 'disabled' ⇒ on désactive aussi localement.
    /// 4. Si le serveur est injoignable : grâce de 7 jours (24h pour les clés trial),
    ///    puis retour en mode limité.
    /// ═══════════════════════════════════════════════════════════════════
    /// </summary>
    public static class LicenseService
    {
        /// <summary>
        /// Offline grace in days for non-trial keys; trial keys get one day in ValidateAsync.
        /// </summary>
        private const int GraceDays = 7;

        private static readonly HttpClient _http;

        /// <summary>
        /// One client is shared by every call, so default headers are set once here, never per
        /// request.
        /// </summary>
        static LicenseService()
        {
            // Instance statique partagée — pas de `using` pour éviter de la disposer par accident.
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            // On s'annonce toujours comme un client applicatif.
            try
            {
                _http.DefaultRequestHeaders.UserAgent.ParseAdd(
                    "AccessibleGameControls/1.0 (+https://license-server.example)");
                _http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            }
            catch { /* header déjà ajouté par une autre instance partagée */ }
        }

        private static string AppDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AccessibleGameControls");

        private static string LicensePath => Path.Combine(AppDir, "license.json");

        // ── Protection de la licence au repos (DPAPI, portée utilisateur) ──
        // Le fichier au format AGC1 contient le JSON chiffré, encodé en Base64.
        // Le fichier nu-JSON hérité reste lisible et est migré en AGC1 à la lecture.

        /// <summary>Déchiffre une valeur LicenseKey si elle est protégée, sinon la renvoie telle quelle.</summary>
        private static string? Unprotect(string? cipher)
        {
            // Blank input is returned as is, null included.
            if (string.IsNullOrWhiteSpace(cipher)) return cipher;
            try
            {
                byte[] cleartext = ProtectedData.Unprotect(
                    Convert.FromBase64String(cipher), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(cleartext);
            }
            catch
            {
                // Ancien format en clair ou blob illisible : on renvoie tel quel.
                return cipher;
            }
        }

        /// <summary>
        /// Every save writes the whole record encrypted with DPAPI for the current Windows user, so
        /// another account cannot read the file.
        /// </summary>
        private static void SaveLocal(LicenseLocal data)
        {
            try
            {
                // The high-water mark only moves forward; if the stored value is later than now it
                // is kept, so setting the clock back cannot erase it.
                if (!Directory.Exists(AppDir)) Directory.CreateDirectory(AppDir);
                // Horloge monotone : on ne redescend jamais la marque d'horloge vue.
                DateTime highWater = data.HighWaterUtc > DateTime.UtcNow ? data.HighWaterUtc : DateTime.UtcNow;
                data.HighWaterUtc = highWater;
                string json = JsonSerializer.Serialize(data);
                byte[] cleartext = Encoding.UTF8.GetBytes(json);
                byte[] protectedBytes = ProtectedData.Protect(cleartext, null, DataProtectionScope.CurrentUser);
                // The "AGC1:" prefix is what LoadLocal uses to tell this format from old plain
                // JSON.
                File.WriteAllText(LicensePath, "AGC1:" + Convert.ToBase64String(protectedBytes), Encoding.UTF8);
            }
            catch (Exception ex) { Logger.LogError(ex, "LicenseService.SaveLocal"); }
        }
        /// <summary>
        /// Returns null for a missing, empty, unknown-format or unreadable file, so a corrupt file
        /// reads as "not activated".
        /// </summary>
        private static LicenseLocal? LoadLocal()
        {
            try
            {
                if (!File.Exists(LicensePath)) return null;
                var raw = File.ReadAllText(LicensePath, Encoding.UTF8).Trim();
                if (raw.Length == 0) return null;
                if (raw.StartsWith("AGC1:", StringComparison.Ordinal))
                {
                    byte[] protectedBytes = Convert.FromBase64String(raw.Substring(5));
                    byte[] jsonBytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
                    return JsonSerializer.Deserialize<LicenseLocal>(Encoding.UTF8.GetString(jsonBytes));
                }
                // Old plain JSON is read, its key is unwrapped if it was protected on its own, and
                // the file is rewritten in AGC1 on first read.
                if (raw.StartsWith("{", StringComparison.Ordinal))
                {
                    // Migration : ancien fichier en clair → déchiffrement + réécriture en AGC1.
                    var data = JsonSerializer.Deserialize<LicenseLocal>(raw);
                    if (data == null) return null;
                    if (!string.IsNullOrWhiteSpace(data.LicenseKey))
                        data.LicenseKey = Unprotect(data.LicenseKey);
                    SaveLocal(data); // réécrit en AGC1 (chiffrement)
                    Logger.Info("Licence locale migrée vers le format chiffré (AGC1).");
                    return data;
                }
                return null;
            }
            catch (Exception ex) { Logger.LogError(ex, "LicenseService.LoadLocal"); return null; }
        }

        /// <summary>
        /// The 24-hour margin allows small clock corrections; only a clock more than a day behind
        /// the last time seen counts as rolled back.
        /// </summary>
        private static bool ClockRolledBack(LicenseLocal? s)
            => s != null && s.HighWaterUtc > DateTime.UtcNow.AddHours(24);

        /// <summary>URL de base des serveurs de licence AGC.</summary>
        private static string ServerBaseUrl()
        {
            // Surcharge possible via AGC_LICENSE_SERVER, sinon la prod.
            var env = Environment.GetEnvironmentVariable("AGC_LICENSE_SERVER");
            // A trailing slash is removed because CallServerAsync adds "/wp-json/..." after the
            // base.
            if (!string.IsNullOrWhiteSpace(env))
                return env.Trim().TrimEnd('/');
            return "https://license-server.example";
        }

        /// <summary>Clé partagée app/serveur pour les endpoints /license/*.</summary>
        private static string ApiSecret => BuildApiSecret();

        private static string BuildApiSecret()
        {
            return "YOUR_API_SECRET";
        }

        /// <summary>
        /// Extrait le début JSON d'une réponse brute si besoin : on isole le JSON
        /// avant la désérialisation si du texte le précède.
        /// </summary>
        private static string ExtractJson(string text)
        {
            try
            {
                if (string.IsNullOrEmpty(text)) return text;
                int i = text.IndexOf('{');
                // Only text before the first brace is dropped; when no brace is found, IndexOf
                // gives -1 and the text is returned unchanged.
                return i > 0 ? text.Substring(i) : text;
            }
            catch { return text; }
        }

        /// <summary>
        /// Appelle POST /license/{endpoint} avec { secret, license_key, device_id, device_name, app_version }.
        /// Retourne (success, status, message, modules, device_count, machine_limit, limit_reached, license_type).
        /// Sur erreur réseau / parsing : retourne status="NETWORK_ERROR" et le message d'exception.
        /// </summary>
        private static async Task<(bool success, string status, string message, string[] modules,
            int device_count, int machine_limit, bool limit_reached, string license_type)>
            CallServerAsync(string endpoint, string licenseKey)
        {
            // Never sends a request without a key.
            if (string.IsNullOrWhiteSpace(licenseKey))
                return (false, "INVALID_KEY", "Key is empty", Array.Empty<string>(), 0, 0, false, "standard");

            string baseUrl = ServerBaseUrl();
            string url = $"{baseUrl}/wp-json/agc/v1/{endpoint.TrimStart('/')}";

            var body = new
            {
                secret      = ApiSecret,
                license_key = licenseKey,
                device_id   = DeviceId(),
                device_name = DeviceName(),
                app_version = AppVersion()
            };

            try
            {
                var json = JsonSerializer.Serialize(body);
                using var req = new HttpRequestMessage(HttpMethod.Post, url);
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");

                using var resp = await _http.SendAsync(req);
                var raw = await resp.Content.ReadAsStringAsync();
                var text = ExtractJson(raw);

                // On an HTTP error the server's own error code is used if the body carries one;
                // otherwise the status name, such as "NotFound", becomes the code.
                if (!resp.IsSuccessStatusCode)
                {
                    // On essaie de lire le corps d'erreur standardisé du serveur.
                    try
                    {
                        var errResp = JsonSerializer.Deserialize<AgcLicenseResponse>(text);
                        if (errResp != null && !string.IsNullOrWhiteSpace(errResp.error))
                        {
                            return (false, errResp.error, errResp.message ?? $"HTTP {(int)resp.StatusCode}",
                                Array.Empty<string>(), errResp.device_count ?? 0, errResp.machine_limit ?? 0,
                                errResp.limit_reached, errResp.license_type ?? "standard");
                        }
                    }
                    catch { /* pas du JSON standardisé, on tombera sur le message générique */ }
                    // "NotFound" appears in ValidateAsync's hard-fail list, so a 404 with no JSON
                    // body deactivates the licence.
                    return (false, resp.StatusCode.ToString(), $"HTTP {(int)resp.StatusCode}",
                        Array.Empty<string>(), 0, 0, false, "standard");
                }

                AgcLicenseResponse? data = null;
                try
                {
                    data = JsonSerializer.Deserialize<AgcLicenseResponse>(text);
                }
                catch (Exception jex)
                {
                    // Diagnostic : on loggue l'URL finale et le début de la réponse pour
                    // comprendre les échecs de désérialisation.
                    Logger.LogError(jex, "LicenseService.CallServerAsync.Deserialize");
                    try
                    {
                        string finalUrl = resp.RequestMessage?.RequestUri?.ToString() ?? url;
                        string preview = text.Length > 300 ? text.Substring(0, 300) : text;
                        Logger.Info($"Réponse non-JSON du serveur de licences — URL finale : {finalUrl} ; HTTP {(int)resp.StatusCode} ; début de la réponse : {preview}");
                    }
                    catch { /* pas de NRE : le log de diag est best-effort */ }
                }

                // The JSON text "null" or a failed parse both end here.
                if (data == null)
                    return (false, "INVALID_RESPONSE", "Invalid response from server.",
                        Array.Empty<string>(), 0, 0, false, "standard");

                // Success needs both the success flag and status "active"; any other status is a
                // failure even when success is true.
                bool ok = data.success
                       && string.Equals(data.status, "active", StringComparison.OrdinalIgnoreCase);

                // The error field is used before status, so ValidateAsync compares the most
                // specific code against its hard-fail list.
                string status = ok ? "OK" : (data.error ?? data.status ?? "UNKNOWN");
                string message = data.message ?? string.Empty;
                string[] modules = data.modules ?? Array.Empty<string>();
                int deviceCount = data.device_count ?? 0;
                int machineLimit = data.machine_limit ?? 0;
                bool limitReached = data.limit_reached;
                return (ok, status, message, modules, deviceCount, machineLimit, limitReached, data.license_type ?? "standard");
            }
            catch (Exception ex)
            {
                // Timeouts, DNS failures and other exceptions become NETWORK_ERROR, which is not a
                // hard failure and so falls under offline grace.
                Logger.LogError(ex, "LicenseService.CallServerAsync");
                return (false, "NETWORK_ERROR", ex.Message, Array.Empty<string>(), 0, 0, false, "standard");
            }
        }

        // ── Identifiant & nom stables de l'appareil ──────────────────
        // Source canonique : registre HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid.
        // On hash avec le SID utilisateur (concat input) pour avoir 1 device_id
        // par (poste × compte Windows).
        private static string DeviceId()
        {
            // The same machine and Windows account always give the same 64-character hex id, so
            // the server counts them as one device.
            try
            {
                string machineGuid = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                    "MachineGuid", null)?.ToString() ?? "unknown";
                string sid = WindowsIdentity.GetCurrent()?.User?.Value ?? "nosid";
                string raw = machineGuid + "|" + sid + "|win";
                using var sha256 = SHA256.Create();
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(raw));
                return Convert.ToHexString(hash).ToLowerInvariant();
            }
            catch
            {
                // Without the registry value or the SID, each call returns a new random id, so the
                // server may count the same PC again.
                return Guid.NewGuid().ToString("N");
            }
        }

        private static string DeviceName()
        {
            try
            {
                var name = Environment.MachineName;
                return string.IsNullOrWhiteSpace(name) ? "Unknown-PC" : name;
            }
            catch { return "Unknown-PC"; }
        }

        private static string AppVersion()
        {
            try
            {
                var v = typeof(LicenseService).Assembly.GetName().Version?.ToString();
                return string.IsNullOrWhiteSpace(v) ? "0.0.0" : v;
            }
            catch { return "0.0.0"; }
        }

        // ── API publique ─────────────────────────────────────────────
        /// <summary>
        /// Active la licence avec la clé fournie : appel /license/activate, sauvegarde
        /// locale uniquement si le serveur répond success+active. Retourne (ok, code, message).
        /// </summary>
        public static async Task<(bool ok, string code, string message)> ActivateAsync(string licenseKey)
        {
            // An empty key returns before any network call.
            if (string.IsNullOrWhiteSpace(licenseKey))
                return (false, "INVALID_KEY", "Key is empty");

            var (success, status, message, modules, deviceCount, machineLimit, limitReached, licenseType) =
                await CallServerAsync("activate", licenseKey);

            if (!success)
            {
                // A hit machine limit takes priority over the status code, so the UI can show that
                // case on its own.
                if (limitReached)
                    return (false, "LIMIT_REACHED", string.IsNullOrWhiteSpace(message) ? "Machine limit reached" : message);
                return (false, string.IsNullOrEmpty(status) ? "INVALID_KEY" : status, message);
            }

            // Serveur : OK → on enregistre localement les modules + le compteur d'appareils.
            SaveLocal(new LicenseLocal
            {
                IsActivated        = true,
                LicenseKey         = licenseKey,
                LastValidationUtc  = DateTime.UtcNow,
                Modules            = modules,
                DeviceCount        = deviceCount,
                MachineLimit       = machineLimit,
                LimitReached       = limitReached,
                LicenseType        = licenseType
            });

            // Nothing is saved locally unless the server confirmed an active key.
            return (true, "OK", string.IsNullOrWhiteSpace(message) ? "Activated" : message);
        }

        /// <summary>
        /// Lit le flag local rapidement (sans réseau). Si un recul d'horloge est détecté,
        /// retourne false. Sinon true si le flag local est actif et qu'une clé est présente.
        /// </summary>
        public static (bool isActivated, string? key) GetLocalStatus()
        {
            try
            {
                var s = LoadLocal();
                if (s == null) return (false, null);
                bool hasKey = !string.IsNullOrWhiteSpace(s.LicenseKey);
                // A rolled-back clock still returns the key, so the UI can show it while reporting
                // the licence as inactive.
                if (ClockRolledBack(s)) return (false, hasKey ? s.LicenseKey : null);
                return (s.IsActivated && hasKey, hasKey ? s.LicenseKey : null);
            }
            catch (Exception ex) { Logger.LogError(ex, "LicenseService.GetLocalStatus"); return (false, null); }
        }

        public static string[] GetLocalModules()
        {
            try { return LoadLocal()?.Modules ?? Array.Empty<string>(); }
            catch (Exception ex) { Logger.LogError(ex, "LicenseService.GetLocalModules"); return Array.Empty<string>(); }
        }

        /// <summary>(deviceCount, machineLimit, limitReached) sauvegardés localement.</summary>
        public static (int deviceCount, int machineLimit, bool limitReached) GetLocalMachineUsage()
        {
            try
            {
                var s = LoadLocal();
                if (s == null) return (0, 0, false);
                return (s.DeviceCount, s.MachineLimit, s.LimitReached);
            }
            catch (Exception ex) { Logger.LogError(ex, "LicenseService.GetLocalMachineUsage"); return (0, 0, false); }
        }

        /// <summary>
        /// Check en ligne : appel /license/check, met à jour le cache local sur la
        /// base de la réponse serveur (modules + compteurs appareils), arbitre les cas
        /// disabled/inactive franchement. Retourne (isValid, status, message brut).
        /// Grâce 7 jours (24h pour une clé trial) si le serveur ne tranche pas.
        /// </summary>
        public static async Task<(bool isValid, string status, string message)> ValidateAsync()
        {
            var s = LoadLocal();
            // A missing file and an empty key both end here without a network call.
            if (string.IsNullOrWhiteSpace(s?.LicenseKey))
                return (false, "NO_KEY", "No key set");

            var (success, status, message, modules, deviceCount, machineLimit, limitReached, licenseType) =
                await CallServerAsync("check", s!.LicenseKey);

            // Only a successful check resets LastValidationUtc, which restarts the grace window.
            if (success && s != null)
            {
                // Serveur OK → met à jour localement modules + compteurs appareils.
                s.Modules            = modules;
                s.LastValidationUtc  = DateTime.UtcNow;
                s.DeviceCount        = deviceCount;
                s.MachineLimit       = machineLimit;
                s.LimitReached       = limitReached;
                s.LicenseType        = licenseType;
                s.IsActivated        = true;
                SaveLocal(s);
            }
            else if (!success)
            {
                // Distinction « le serveur arbitre franchement » vs « grâce hors-ligne » :
                // seul un refus explicite de clé désactive.
                string[] hardFail = { "disabled", "inactive", "license_inactive", "license_not_found", "NotFound", "license_expired", "expired" };
                // Codes are compared ignoring case, so "NotFound" from an HTTP status matches as
                // well.
                bool hardRejected = false;
                foreach (var hf in hardFail)
                {
                    if (string.Equals(status, hf, StringComparison.OrdinalIgnoreCase))
                    {
                        hardRejected = true;
                        break;
                    }
                }
                if (hardRejected)
                {
                    Logger.Info($"License definitively rejected by server (code={status}) — deactivating locally.");
                    // A hard rejection removes the key too, so the user has to activate again.
                    DeactivateLocal();
                }
                else
                {
                    // Grace counts from the last successful validation: 1 day for trial, 7
                    // otherwise. A check at 6.5 days offline on a standard key still passes.
                    bool withinGrace = s != null && s.IsActivated
                        && (DateTime.UtcNow - s.LastValidationUtc)
                               <= TimeSpan.FromDays(string.Equals(s.LicenseType, "trial", StringComparison.OrdinalIgnoreCase) ? 1 : GraceDays)
                        && !ClockRolledBack(s);
                    if (!withinGrace && s != null && s.IsActivated)
                    {
                        // Grâce expirée (ou recul d'horloge) : licence mise en sommeil, clé conservée.
                        // Le prochain /check réussi la réactive sans ressaisir la clé.
                        string note = ClockRolledBack(s)
                            ? $"Recul d'horloge détecté (dernière date vue : {s.HighWaterUtc:u}) — licence mise en sommeil, clé conservée."
                            : $"Grâce expirée : {(DateTime.UtcNow - s.LastValidationUtc).TotalDays:F0} jours sans validation réussie (dernier échec : {status}) — licence mise en sommeil, clé conservée.";
                        Logger.Info(note);
                        // Only the flag is cleared; the key stays stored so a later successful
                        // check can switch it back on.
                        s.IsActivated = false;
                        SaveLocal(s);
                    }
                    // Grâce valable : on remonte la marque d'horloge mais on laisse IsActivated true.
                    else if (s != null && s.IsActivated) SaveLocal(s);
                }
            }

            // Keeps the returned status from ever being empty.
            if (string.IsNullOrEmpty(status)) status = success ? "OK" : "UNKNOWN";
            return (success, status, message);
        }

        /// <summary>Met le flag local à désactivée (utilisé après réponse serveur 'disabled').</summary>
        public static void DeactivateLocal()
        {
            // Writes a new record rather than editing the old one, so the key, modules and
            // counters are all cleared.
            SaveLocal(new LicenseLocal { IsActivated = false, LicenseKey = null, Modules = null, MachineLimit = 0, DeviceCount = 0, LimitReached = false });
        }

        /// <summary>Contrat émis par les endpoints AGC license (noms de propriétés = noms JSON).</summary>
        private sealed class AgcLicenseResponse
        {
            public bool   success        { get; set; }
            public string? status        { get; set; }
            public string? error         { get; set; }
            public string? message       { get; set; }
            public string[]? modules     { get; set; }
            public int?    machine_limit { get; set; }
            public int?    device_count  { get; set; }
            public bool    limit_reached { get; set; }
            public string? license_type  { get; set; }
            /// <summary>
            /// Parsed from the response, but not copied into the local cache.
            /// </summary>
            public string? expires_at    { get; set; }
        }

        /// <summary>Cache local de la licence + compteur d'appareils et flag de limite.</summary>
        public class LicenseLocal
        {
            public bool     IsActivated        { get; set; }
            public string?  LicenseKey          { get; set; }
            /// <summary>
            /// Defaults to now, so a record without this field starts with a full grace window.
            /// </summary>
            public DateTime LastValidationUtc   { get; set; } = DateTime.UtcNow;
            public string[]? Modules            { get; set; }
            public int      MachineLimit        { get; set; }
            public int      DeviceCount         { get; set; }   // nb d'appareils actifs côté serveur
            public bool     LimitReached        { get; set; }   // true si limite atteinte au dernier appel
            public string?  LicenseType         { get; set; }   // "standard" | "trial" | ...
            /// <summary>Rempart contre le recul d'horloge : plus grande date d'horloge UTC jamais vue.</summary>
            public DateTime HighWaterUtc        { get; set; } = DateTime.MinValue;
        }
    }
}
