/*
 * Turns a stored key name into the text shown to the user. Gamepad names get a controller icon,
 * and "VK_" and "Key." prefixes are stripped before an uppercase copy is looked up in Map, whose
 * values are resource keys resolved through LocalizationService.Get. Names with no entry come back
 * as written once the prefixes are removed.
 */
using System;
using System.Collections.Generic;

namespace AccessibleGameControls.Services
{
    public static class KeyNameLocalizer
    {
        public static string LocalizeDisplay(string canonical)
        {
            // Null, empty or blank input is returned unchanged, so null stays null.
            if (string.IsNullOrWhiteSpace(canonical)) return canonical;

            string name = canonical.Trim();

            // Gamepad names skip all later steps: "Pad.A" becomes the controller icon, a space and
            // "A".
            if (name.StartsWith("Pad.", StringComparison.OrdinalIgnoreCase))
                return "🎮 " + name.Substring(4);

            // Both prefixes are removed in this order, so "VK_Key.Up" also reduces to "Up".
            if (name.StartsWith("VK_", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(3);
            if (name.StartsWith("Key.", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(4);

            // The uppercase copy is used only for lookups and checks, and the returned text keeps
            // the caller's casing, so "Key.a" comes back as "a".
            string key = name.ToUpperInvariant();

            // Example: "VK_RETURN" reduces to "RETURN", which maps to "Key.Enter", and the
            // localized string for that resource key is returned.
            if (Map.TryGetValue(key, out var loKey))
                return LocalizationService.Get(loKey);

            // Function keys such as "F12" are returned as written, since "12" parses as an
            // integer.
            if (key.Length >= 2 && key[0] == 'F' && int.TryParse(key.Substring(1), out _))
                return name;

            if (key.StartsWith("NUMPAD"))
            {
                // Six characters cover "NUMPAD", so "NUMPAD5" leaves "5".
                var rest = key.Substring(6);
                if (int.TryParse(rest, out _))
                    return name;
            }

            if (key.Length == 1 && char.IsLetterOrDigit(key[0]))
                return name;

            return name;
        }

        /// <summary>
        /// Virtual-key names and common abbreviations point to one resource key each. For example,
        /// "PRIOR", "PAGEUP" and "PGUP" all give "Key.PageUp".
        /// </summary>
        private static readonly Dictionary<string, string> Map = new(StringComparer.OrdinalIgnoreCase)
        {
            ["SPACE"] = "Key.Space",
            ["RETURN"] = "Key.Enter",
            ["ENTER"] = "Key.Enter",
            ["TAB"] = "Key.Tab",
            ["ESC"] = "Key.Esc",
            ["ESCAPE"] = "Key.Esc",
            ["LEFT"] = "Key.Left",
            ["RIGHT"] = "Key.Right",
            ["UP"] = "Key.Up",
            ["DOWN"] = "Key.Down",
            ["HOME"] = "Key.Home",
            ["END"] = "Key.End",
            ["PRIOR"] = "Key.PageUp",
            ["PAGEUP"] = "Key.PageUp",
            ["PGUP"] = "Key.PageUp",
            ["NEXT"] = "Key.PageDown",
            ["PAGEDOWN"] = "Key.PageDown",
            ["PGDN"] = "Key.PageDown",
            ["INSERT"] = "Key.Insert",
            ["INS"] = "Key.Insert",
            ["DELETE"] = "Key.Delete",
            ["DEL"] = "Key.Delete",
            ["BACK"] = "Key.Backspace",
            ["BACKSPACE"] = "Key.Backspace",
            ["CAPITAL"] = "Key.CapsLock",
            ["CAPSLOCK"] = "Key.CapsLock",
            ["NUMLOCK"] = "Key.NumLock",
            ["SCROLL"] = "Key.ScrollLock",
            ["SCROLLLOCK"] = "Key.ScrollLock",
            ["SNAPSHOT"] = "Key.PrintScreen",
            ["PRINTSCREEN"] = "Key.PrintScreen",
            ["PRTSC"] = "Key.PrintScreen",
            ["PAUSE"] = "Key.Pause",
            ["BREAK"] = "Key.Pause",

            ["LSHIFT"] = "Key.LeftShift",
            ["RSHIFT"] = "Key.RightShift",
            ["LCONTROL"] = "Key.LeftCtrl",
            ["LCTRL"] = "Key.LeftCtrl",
            ["RCONTROL"] = "Key.RightCtrl",
            ["RCTRL"] = "Key.RightCtrl",
            ["LMENU"] = "Key.LeftAlt",
            ["LALT"] = "Key.LeftAlt",
            ["RMENU"] = "Key.RightAlt",
            ["RALT"] = "Key.RightAlt",
            ["LWIN"] = "Key.Windows",
            ["RWIN"] = "Key.Windows",
            ["WIN"] = "Key.Windows",
            ["WINDOWS"] = "Key.Windows",
            ["APPS"] = "Key.Menu",
            ["APPSKEY"] = "Key.Menu",
            ["APPLICAT"] = "Key.Menu",
        };
    }
}
