/*
 * Drives a virtual gamepad through a client library that is loaded at run time and reached only by
 * reflection. Connect loads the assembly, resolves the client, controller, button and axis types
 * plus optional d-pad and slider types into fields, creates the client and controller, invokes the
 * controller's Connect and records the outcome in State and LastError. Every Set method returns
 * without effect unless State is Connected. ResolveValue turns a button, axis, slider or d-pad
 * name into a library value, and FindControllerMethod finds the controller method that takes it,
 * matching by exact parameter types. Disconnect, which Dispose also runs, drops the instances and
 * marks the state Disconnected, so a later Connect must rebuild them.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Runtime.Loader;

namespace AccessibleGameControls.Services
{
    public sealed class GamepadService : IDisposable
    {
        /// <summary>
        /// Set by Connect through TryLoadAssembly; Disconnect clears only the client and controller
        /// instances, so this and the type fields below keep their last resolved values.
        /// </summary>
        private Assembly? _asm;
        // types
        private Type? _tClient;
        /// <summary>
        /// Must have a constructor taking the client instance and a Connect method; it is found by
        /// exact full name first, otherwise by any type whose full name ends with the Targets
        /// suffix.
        /// </summary>
        private Type? _tController;
        private Type? _tBtn;
        private Type? _tAxis;
        private Type? _tDpad;
        /// <summary>
        /// Optional like the d-pad type: when it is null, SetSlider goes straight to SetAxis.
        /// </summary>
        private Type? _tSlider;

        // instances
        private object? _client;
        /// <summary>
        /// The target of every reflected call; it is created with _client as its only constructor
        /// argument.
        /// </summary>
        private object? _controller;

        /// <summary>
        /// NotAvailable when the assembly or a required type is missing, Error when creating or
        /// connecting fails, Connected on success, and Disconnected after Disconnect.
        /// </summary>
        public GamepadConnectionState State { get; private set; }
        /// <summary>
        /// Holds the latest failure message and is not cleared by a later successful Connect.
        /// </summary>
        public string? LastError { get; private set; }

        /// <summary>
        /// Returns true only once the controller's Connect has been invoked without throwing; any
        /// exception from the steps below reaches the outer catch, which sets State to Error and
        /// stores the exception message.
        /// </summary>
        public bool Connect()
        {
            Logger.Info(LocalizationService.Get("Status.GamepadService_Connect_start"));
            try
            {
                // tenter par nom (avec .dll ou sans) puis fichier local
                _asm = TryLoadAssembly("Nefarius.ViGEm.Client")
                       ?? TryLoadAssembly("Nefarius.ViGEm.Client.dll");

                if (_asm == null)
                {
                    Logger.Warn("ViGEm assembly not loaded");
                    LastError = "Client introuvable";
                    State = GamepadConnectionState.NotAvailable;
                    return false;
                }

                // log types trouvés
                try
                {
                    // Listing types can throw when some of them cannot be loaded; only the log
                    // line is lost here, but the unguarded GetTypes fallbacks below would still
                    // throw into the outer catch.
                    var names = string.Join(", ", _asm.GetTypes().Select(t => t.FullName));
                    Logger.Info("Available types: " + names);
                }
                catch { /* ignore */ }

                // Each lookup tries the exact full name first and scans every type only on a miss,
                // using equality of the simple name here, a suffix for the controller and a
                // substring for the button, axis and slider types.
                _tClient = _asm.GetType("Nefarius.ViGEm.Client.ViGEmClient")
                    ?? _asm.GetTypes().FirstOrDefault(t => t.Name == "ViGEmClient");

                _tController = _asm.GetType("Nefarius.ViGEm.Client.Targets.Xbox360Controller")
                    ?? _asm.GetTypes().FirstOrDefault(t => t.FullName?.EndsWith(".Targets.Xbox360Controller", StringComparison.Ordinal) == true);

                _tBtn = _asm.GetType("Nefarius.ViGEm.Client.Targets.Xbox360.Xbox360Button")
                    ?? _asm.GetTypes().FirstOrDefault(t => t.FullName?.Contains("Xbox360Button") == true);

                _tAxis = _asm.GetType("Nefarius.ViGEm.Client.Targets.Xbox360.Xbox360Axis")
                    ?? _asm.GetTypes().FirstOrDefault(t => t.FullName?.Contains("Xbox360Axis") == true);

                // Optional: when it is not found, or the types cannot all be listed, SetDPad falls
                // back to pressing the Up, Down, Left and Right buttons.
                try { _tDpad = _asm.GetTypes().FirstOrDefault(t => t.FullName?.Contains("DPadDirection") == true); } catch { _tDpad = null; }

                _tSlider = _asm.GetType("Nefarius.ViGEm.Client.Targets.Xbox360.Xbox360Slider")
                    ?? _asm.GetTypes().FirstOrDefault(t => t.FullName?.Contains("Xbox360Slider") == true);

                // Only these four types decide success; a missing d-pad or slider type still
                // allows a connection.
                if (_tClient == null || _tController == null || _tBtn == null || _tAxis == null)
                {
                    LastError = "Types ViGEm incomplets";
                    State = GamepadConnectionState.NotAvailable;
                    return false;
                }

                // Needs a public parameterless constructor; without one CreateInstance throws and
                // the outer catch sets State to Error.
                _client = Activator.CreateInstance(_tClient);
                if (_client == null)
                {
                    LastError = LocalizationService.Get("Status.Erreur_d_initialisation_client");
                    State = GamepadConnectionState.Error;
                    return false;
                }

                _controller = Activator.CreateInstance(_tController, args: new object[] { _client });

                var connect = _tController.GetMethod("Connect");
                if (connect == null)
                {
                    LastError = LocalizationService.Get("Status.M_thode_Connect_introuvable");
                    State = GamepadConnectionState.Error;
                    return false;
                }
                // Connect peut lever une exception si le pilote ViGEmBus est absent (traitée plus bas).
                connect.Invoke(_controller, null);

                // AutoSubmitReport : envoi immédiat du rapport à chaque changement d'état.
                try
                {
                    // No method in this class submits reports explicitly, so forcing this property
                    // to true is what lets each Set call take effect on its own. A failure here is
                    // only logged and does not stop the connection.
                    PropertyInfo? autoSubmit = _tController.GetProperty("AutoSubmitReport");
                    if (autoSubmit != null)
                    {
                        var before = autoSubmit.CanRead ? autoSubmit.GetValue(_controller) : "illisible";
                        if (autoSubmit.CanWrite) autoSubmit.SetValue(_controller, true);
                        Logger.Info($"AutoSubmitReport : avant={before}, forcé à true={autoSubmit.CanWrite}");
                    }
                    else
                    {
                        Logger.Info("AutoSubmitReport : propriété absente de cette version de ViGEm");
                    }
                }
                catch (Exception ex) { Logger.LogError(ex, "GamepadService.AutoSubmitReport"); }

                State = GamepadConnectionState.Connected;
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "GamepadService.Connect");
                LastError = ex.Message;
                State = GamepadConnectionState.Error;
                return false;
            }
        }

        /// <summary>
        /// The library call's errors are logged, and the finally block drops both instances and
        /// sets Disconnected even when Disconnect threw; calling it before any Connect just skips
        /// the invoke.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                if (_controller != null)
                {
                    var disconnect = _tController?.GetMethod("Disconnect");
                    disconnect?.Invoke(_controller, null);
                }
            }
            catch (Exception ex) { Logger.LogError(ex, "GamepadService.Disconnect"); }
            finally
            {
                _controller = null;
                _client = null;
                State = GamepadConnectionState.Disconnected;
            }
        }

        // Résout une valeur d'un type d'énumération ou d'une classe statique "instance"
        private object? ResolveValue(Type? targetType, string key)
        {
            // Lookup order: an enum member with the same name, ignoring case; then two passes, the
            // exact name first and a substring second, over public static fields, static
            // properties and nested types; and last a new instance when the key is the type's own
            // name. Any exception is logged and gives null.
            if (targetType == null) return null;

            try
            {
                // enum
                if (targetType.IsEnum)
                {
                    // An enum with no member of that exact name falls through to the field search,
                    // where the substring pass can still match a member whose name only contains
                    // the key.
                    foreach (var n in Enum.GetValues(targetType))
                    {
                        if (string.Equals(n.ToString(), key, StringComparison.OrdinalIgnoreCase))
                            return n;
                    }
                }

                // chercher champs / propriétés statiques
                foreach (var exact in new[] { true, false })
                {
                    foreach (var f in targetType.GetFields(BindingFlags.Public | BindingFlags.Static))
                    {
                        // Only fields of the target type or a subtype count, so unrelated static
                        // constants on the type are skipped.
                        if (!targetType.IsAssignableFrom(f.FieldType)) continue;
                        if (exact ? string.Equals(f.Name, key, StringComparison.OrdinalIgnoreCase) : f.Name.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)
                            return f.GetValue(null);
                    }
                    foreach (var p in targetType.GetProperties(BindingFlags.Public | BindingFlags.Static))
                    {
                        if (!targetType.IsAssignableFrom(p.PropertyType)) continue;
                        if (exact ? string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase) : p.Name.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)
                            return p.GetValue(null);
                    }

                    // chercher dans les types imbriqués (par exemple Xbox360Button.A)
                    foreach (var nested in targetType.GetNestedTypes())
                    {
                        if (!(exact ? string.Equals(nested.Name, key, StringComparison.OrdinalIgnoreCase) : nested.Name.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0))
                            continue;

                        var prop = nested.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                        if (prop != null && targetType.IsAssignableFrom(prop.PropertyType))
                            return prop.GetValue(null);

                        var field = nested.GetField("Instance", BindingFlags.Public | BindingFlags.Static);
                        if (field != null && targetType.IsAssignableFrom(field.FieldType))
                            return field.GetValue(null);

                        // The new instance is returned only when the nested type itself derives
                        // from the target type.
                        var ctor = nested.GetConstructor(Type.EmptyTypes);
                        if (ctor != null)
                        {
                            var inst = ctor.Invoke(null);
                            if (targetType.IsAssignableFrom(nested)) return inst;
                        }
                    }
                }

                // fallback : construire une instance du type
                if (string.Equals(targetType.Name, key, StringComparison.OrdinalIgnoreCase))
                {
                    return Activator.CreateInstance(targetType);
                }
            }
            catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); }

            return null;
        }

        /// <summary>
        /// Looks for a public method with exactly these parameter types on the controller class,
        /// then on each interface it implements; null when the controller type is unknown or
        /// nothing matches.
        /// </summary>
        private MethodInfo? FindControllerMethod(string name, Type[] args)
        {
            if (_tController == null) return null;
            try
            {
                var m = _tController.GetMethod(name, args);
                if (m != null) return m;

                // interfaces
                foreach (var it in _tController.GetInterfaces())
                {
                    // Interface lookup also finds explicitly implemented methods, which GetMethod
                    // on the class does not return as public.
                    m = it.GetMethod(name, args);
                    if (m != null) return m;
                }
            }
            catch (Exception ex) { Logger.Error(ex, "GamepadService.FindControllerMethod"); }
            return null;
        }

        /// <summary>
        /// Unlike SetSlider, exceptions thrown by the invoked library method are not caught here
        /// and reach the caller.
        /// </summary>
        public void SetButton(string buttonName, bool pressed)
        {
            if (State != GamepadConnectionState.Connected || _controller == null || _tBtn == null) return;

            var btnVal = ResolveValue(_tBtn, buttonName);
            if (btnVal == null)
            {
                // A name that does not resolve is retried with the suffix, e.g. "Left" becomes
                // "LeftButton".
                btnVal = ResolveValue(_tBtn, buttonName + "Button");
                if (btnVal == null)
                {
                    Logger.Info("GamepadService.SetButton : nom « " + buttonName + " » INTROUVABLE dans " + _tBtn.FullName);
                    return;
                }
            }

            // A single SetButtonState call is preferred; the PressButton or ReleaseButton pair is
            // used only when it is absent.
            var m = FindControllerMethod("SetButtonState", new[] { _tBtn, typeof(bool) });
            if (m != null)
            {
                m.Invoke(_controller, new object[] { btnVal, pressed });
                return;
            }

            var method = FindControllerMethod(pressed ? "PressButton" : "ReleaseButton", new[] { _tBtn });
            if (method != null)
            {
                method.Invoke(_controller, new object[] { btnVal });
                return;
            }

            // _tController is set whenever State is Connected, because Connect sets Connected only
            // after checking it.
            Logger.Info("GamepadService.SetButton : NI SetButtonState NI Press/ReleaseButton sur " + _tController!.FullName);
        }

        /// <summary>
        /// The short value is passed through unchanged, so its full range from -32768 to 32767
        /// reaches the library.
        /// </summary>
        public void SetAxis(string axisName, short value)
        {
            if (State != GamepadConnectionState.Connected || _controller == null || _tAxis == null) return;

            var axisVal = ResolveValue(_tAxis, axisName);
            if (axisVal == null)
            {
                // The second entry retries with the suffix, e.g. a name X becomes XAxis.
                foreach (var alt in new[] { axisName, axisName + "Axis" })
                {
                    axisVal = ResolveValue(_tAxis, alt);
                    if (axisVal != null) break;
                }
                if (axisVal == null)
                {
                    Logger.Info("GamepadService.SetAxis : nom « " + axisName + " » INTROUVABLE dans " + _tAxis.FullName);
                    return;
                }
            }

            var m = FindControllerMethod("SetAxisValue", new[] { _tAxis, typeof(short) });
            if (m == null)
            {
                Logger.Info("GamepadService.SetAxis : méthode SetAxisValue INTROUVABLE sur " + _tController!.FullName);
                return;
            }

            m.Invoke(_controller, new object[] { axisVal, value });
        }

        /// <summary>
        /// Uses SetSliderValue when the slider type, the value and the method all resolve;
        /// otherwise, after logging a missing method, it falls back to SetAxis with the byte
        /// widened to short, keeping its number, so 255 is sent as 255. Exceptions are logged.
        /// </summary>
        public void SetSlider(string sliderName, byte value)
        {
            if (State != GamepadConnectionState.Connected || _controller == null) return;
            try
            {
                if (_tSlider != null)
                {
                    var sliderVal = ResolveValue(_tSlider, sliderName);
                    if (sliderVal != null)
                    {
                        var m = FindControllerMethod("SetSliderValue", new[] { _tSlider, typeof(byte) });
                        if (m != null)
                        {
                            m.Invoke(_controller, new object[] { sliderVal, value });
                            return;
                        }
                        else
                        {
                            Logger.Info("GamepadService.SetSlider : méthode SetSliderValue INTROUVABLE sur " + _tController!.FullName);
                        }
                    }
                }

                // fallback : utiliser axis si slider absent
                SetAxis(sliderName, value);
            }
            catch (Exception ex) { Logger.LogError(ex, "GamepadService.SetSlider"); }
        }

        /// <summary>
        /// With a d-pad type and a SetDPadDirection or SetDPad method, only that method is used,
        /// and a name it cannot resolve returns without touching any button. Otherwise the four
        /// direction buttons are released first, so moving from Up to Down never leaves Up held,
        /// and then each button whose lowercase name the direction contains is pressed: "UpLeft"
        /// presses Up and Left, while "None" releases all four.
        /// </summary>
        public void SetDPad(string directionName)
        {
            if (State != GamepadConnectionState.Connected || _controller == null) return;

            if (_tDpad != null)
            {
                var method = FindControllerMethod("SetDPadDirection", new[] { _tDpad }) ?? FindControllerMethod("SetDPad", new[] { _tDpad });
                if (method != null)
                {
                    var val = ResolveValue(_tDpad, directionName);
                    if (val == null) return;
                    method.Invoke(_controller, new object[] { val });
                    return;
                }
            }

            var dir = directionName.ToLowerInvariant();

            SetButton("Up", false);
            SetButton("Down", false);
            SetButton("Left", false);
            SetButton("Right", false);

            if (dir.Contains("up")) SetButton("Up", true);
            if (dir.Contains("down")) SetButton("Down", true);
            if (dir.Contains("left")) SetButton("Left", true);
            if (dir.Contains("right")) SetButton("Right", true);
        }

        /// <summary>
        /// A negative duration is clamped to 0, and Task.Delay(0) completes at once, so the press
        /// and release go out back to back; the release still runs if the delay throws, because
        /// that exception is caught.
        /// </summary>
        public async Task PulseButtonAsync(string buttonName, int milliseconds)
        {
            if (milliseconds < 0) milliseconds = 0;
            SetButton(buttonName, true);
            try { await Task.Delay(milliseconds); } catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); }
            SetButton(buttonName, false);
        }

        /// <summary>
        /// Tries in turn an assembly already loaded whose file name without extension matches,
        /// Assembly.Load with the name, a file in the application folder with ".dll" added when
        /// missing, loaded into the default context, and Assembly.LoadFrom on the name as given;
        /// null when all fail.
        /// </summary>
        private static Assembly? TryLoadAssembly(string name)
        {
            // 1) déjà chargée ?
            try
            {
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        // Dynamic assemblies have no file location and are skipped; both sides
                        // lose their extension, e.g. "X.dll" matches a loaded assembly at
                        // "...\X.dll".
                        if (!a.IsDynamic && string.Equals(Path.GetFileNameWithoutExtension(a.Location), Path.GetFileNameWithoutExtension(name), StringComparison.OrdinalIgnoreCase))
                            return a;
                    }
                    catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); }
                }
            }
            catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); }

            // 2) Assembly.Load(name)
            try { return Assembly.Load(name); } catch { }

            // 3) charger depuis le dossier de l'app avec ou sans .dll
            try
            {
                var baseDir = AppContext.BaseDirectory;
                var tryName = name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? name : name + ".dll";
                var path = Path.Combine(baseDir, tryName);
                if (File.Exists(path))
                {
                    return AssemblyLoadContext.Default.LoadFromAssemblyPath(path);
                }
            }
            catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); }

            // Last resort, resolving the name as a path; any failure ends the search with null.
            try { return Assembly.LoadFrom(name); } catch { return null; }
        }

        /// <summary>
        /// Only the instances are dropped; the loaded assembly and resolved types stay.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }
    }
}
