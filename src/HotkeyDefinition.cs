/*
 * Converts global hotkeys between three forms: combo text such as "Ctrl+Alt+S", Win32 modifier
 * bits plus a virtual-key code, and WinForms key events. TryParse reads combo text, while FromKeys
 * builds a definition from a key press captured in the settings dialog. Both use the same name and
 * code tables, so a definition built either way comes back from ToComboString in one canonical
 * spelling. The settings dialog saves that canonical text and later compares against it, so the
 * output order of the modifiers is fixed rather than copied from the input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows.Forms;

namespace TalbeRa
{
    /// <summary>
    /// Hotkey definition parsed from a textual combo like "Ctrl+Alt+S" or "Win+F11".
    /// Modifiers map to MOD_xxx bits; the final token maps to a virtual key (VK_xxx).
    /// </summary>
    internal sealed class HotkeyDefinition
    {
        /// <summary>MOD_ALT modifier flag.</summary>
        public const uint ModAlt = 0x0001;
        /// <summary>MOD_CONTROL modifier flag.</summary>
        public const uint ModControl = 0x0002;
        /// <summary>MOD_SHIFT modifier flag.</summary>
        public const uint ModShift = 0x0004;
        /// <summary>MOD_WIN modifier flag.</summary>
        public const uint ModWin = 0x0008;

        /// <summary>
        /// Modifiers is an OR of the Mod* flags above. VirtualKey is the code passed to
        /// registration, and KeyName is its canonical display name from TryMapKeyName or
        /// TryMapVirtualKeyToName.
        /// </summary>
        public uint Modifiers;
        public uint VirtualKey;
        public string KeyName;

        /// <summary>
        /// Modifiers are written in the fixed order Ctrl, Alt, Shift, Win whatever the parsed
        /// order, so "shift+ctrl+s" comes back as "Ctrl+Shift+S"; a null KeyName leaves only the
        /// prefix, such as "Ctrl+".
        /// </summary>
        public string ToComboString()
        {
            var sb = new StringBuilder();
            sb.Append(FormatModifiers(Modifiers));
            sb.Append(KeyName == null ? string.Empty : KeyName);
            return sb.ToString();
        }

        /// <summary>
        /// Each prefix keeps its trailing '+', so the result is either empty or ends in '+', ready
        /// for a key name; the settings dialog also shows it alone, followed by an ellipsis, as a
        /// preview of held modifiers.
        /// </summary>
        public static string FormatModifiers(uint modifiers)
        {
            var sb = new StringBuilder();
            if ((modifiers & ModControl) != 0) sb.Append("Ctrl+");
            if ((modifiers & ModAlt) != 0) sb.Append("Alt+");
            if ((modifiers & ModShift) != 0) sb.Append("Shift+");
            if ((modifiers & ModWin) != 0) sb.Append("Win+");
            return sb.ToString();
        }

        /// <summary>
        /// Parse "Ctrl+Alt+S" style text (case-insensitive). Returns false with error set.
        /// Requires at least one modifier and exactly one non-modifier key (last token).
        /// </summary>
        public static bool TryParse(string text, out HotkeyDefinition definition, out string error)
        {
            definition = null;
            error = null;
            if (string.IsNullOrEmpty(text) || text.Trim().Length == 0)
            {
                error = "快捷键为空";
                return false;
            }

            // Empty entries are kept so that a doubled, leading or trailing '+' yields an empty
            // token and is rejected below; as a result '+' itself can never be the key.
            string[] raw = text.Split(new[] { '+' }, StringSplitOptions.None);
            var tokens = new List<string>();
            for (int i = 0; i < raw.Length; i++)
            {
                string t = (raw[i] ?? string.Empty).Trim();
                if (t.Length == 0)
                {
                    error = "快捷键格式非法";
                    return false;
                }
                tokens.Add(t);
            }
            // With at least two tokens, every token before the last must be a modifier name or
            // parsing fails, so a successful parse always carries a nonzero modifier set.
            if (tokens.Count < 2)
            {
                error = "至少需要一个修饰键 + 一个普通键";
                return false;
            }

            uint modifiers = 0;
            uint vk = 0;
            string normalizedKey = null;
            for (int i = 0; i < tokens.Count; i++)
            {
                string token = tokens[i].Trim();
                string lower = token.ToLowerInvariant();
                bool isLast = i == tokens.Count - 1;
                if (!isLast)
                {
                    // Modifier names are matched case-insensitively, and repeating one sets the
                    // same bit again, so "Ctrl+Ctrl+S" yields just ModControl; an unknown name
                    // fails with the original token quoted in the error.
                    if (lower == "ctrl" || lower == "control") modifiers |= ModControl;
                    else if (lower == "alt") modifiers |= ModAlt;
                    else if (lower == "shift") modifiers |= ModShift;
                    else if (lower == "win" || lower == "windows") modifiers |= ModWin;
                    else
                    {
                        error = "不支持的修饰键: " + tokens[i];
                        return false;
                    }
                }
                else
                {
                    // The last token is the key; a modifier name in this position, as in
                    // "Ctrl+Alt", is in none of the key tables and fails.
                    if (!TryMapKeyName(token, out vk, out normalizedKey))
                    {
                        error = "不支持的按键: " + tokens[i];
                        return false;
                    }
                }
            }

            if (modifiers == 0)
            {
                error = "至少需要一个修饰键（Ctrl/Alt/Shift/Win）";
                return false;
            }

            definition = new HotkeyDefinition();
            definition.Modifiers = modifiers;
            definition.VirtualKey = vk;
            definition.KeyName = normalizedKey;
            return true;
        }

        /// <summary>
        /// Index-aligned pair: name i maps to code i in both directions, so entries must be added
        /// or removed together and at the same position.
        /// </summary>
        private static readonly string[] SpecialKeyNames = new[] { "Space", "Up", "Down", "Left", "Right", "Home", "End", "PageUp", "PageDown", "Insert", "Delete" };
        private static readonly uint[] SpecialKeyCodes = new uint[] { 0x20, 0x26, 0x28, 0x25, 0x27, 0x24, 0x23, 0x21, 0x22, 0x2D, 0x2E };

        /// <summary>Map a display key name to Win32 virtual key. F1..F24 and A..Z and 0..9 and special keys.</summary>
        public static bool TryMapKeyName(string name, out uint virtualKey, out string canonicalName)
        {
            virtualKey = 0;
            canonicalName = null;
            if (string.IsNullOrEmpty(name)) return false;

            string trimmed = name.Trim();
            if (trimmed.Length == 0) return false;

            // Upper-casing makes "s" and "S" equal; a single letter or digit uses its upper-case
            // ASCII code as the virtual key, e.g. "s" becomes 0x53 named "S".
            string upper = trimmed.ToUpperInvariant();
            if (upper.Length == 1)
            {
                char c = upper[0];
                if (c >= 'A' && c <= 'Z')
                {
                    virtualKey = c;
                    canonicalName = c.ToString();
                    return true;
                }
                if (c >= '0' && c <= '9')
                {
                    virtualKey = c;
                    canonicalName = c.ToString();
                    return true;
                }
            }

            int fNum;
            // F1 to F24 are consecutive codes from 0x70: "f11" gives 0x70 + 10 = 0x7A. The number
            // is reparsed, so "F05" normalizes to "F5", while "F0" or "F25" fall through to the
            // table and fail.
            if (upper.Length >= 2 && upper[0] == 'F' && int.TryParse(upper.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out fNum) && fNum >= 1 && fNum <= 24)
            {
                virtualKey = (uint)(0x70 + (fNum - 1)); // VK_F1..VK_F24
                canonicalName = "F" + fNum.ToString(CultureInfo.InvariantCulture);
                return true;
            }

            // Names are compared case-insensitively against the trimmed input, but the canonical
            // name comes from the table, so "pageup" becomes "PageUp".
            for (int i = 0; i < SpecialKeyNames.Length; i++)
            {
                if (string.Equals(SpecialKeyNames[i], trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    virtualKey = SpecialKeyCodes[i];
                    canonicalName = SpecialKeyNames[i];
                    return true;
                }
            }
            return false;
        }

        /// <summary>Reverse-map a Win32 virtual key to a display name. Returns false if unknown/unrecognized.</summary>
        public static bool TryMapVirtualKeyToName(uint virtualKey, out string keyName)
        {
            // Inverse of TryMapKeyName over the same ranges and table; e.g. 0x7A gives "F" + (0x7A
            // - 0x70 + 1) = "F11".
            keyName = null;
            if (virtualKey >= 0x41 && virtualKey <= 0x5A)
            {
                keyName = ((char)virtualKey).ToString();
                return true;
            }
            if (virtualKey >= 0x30 && virtualKey <= 0x39)
            {
                keyName = ((char)virtualKey).ToString();
                return true;
            }
            if (virtualKey >= 0x70 && virtualKey <= 0x70 + 23)
            {
                keyName = "F" + ((int)(virtualKey - 0x70) + 1).ToString(CultureInfo.InvariantCulture);
                return true;
            }
            for (int i = 0; i < SpecialKeyCodes.Length; i++)
            {
                if (SpecialKeyCodes[i] == virtualKey)
                {
                    keyName = SpecialKeyNames[i];
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True only for the Ctrl, Shift, Alt and Win key codes themselves, i.e. a press that
        /// carries no main key yet.
        /// </summary>
        public static bool IsModifierKey(Keys keyCode)
        {
            switch (keyCode)
            {
                case Keys.ControlKey:
                case Keys.LControlKey:
                case Keys.RControlKey:
                case Keys.ShiftKey:
                case Keys.LShiftKey:
                case Keys.RShiftKey:
                case Keys.Menu: // Alt
                case Keys.LMenu:
                case Keys.RMenu:
                case Keys.LWin:
                case Keys.RWin:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Build modifier bits from a Keys value plus current Win key state probe.</summary>
        public static uint ModifiersFromKeyData(Keys keyData, bool winDown)
        {
            // Ctrl, Alt and Shift come from the modifier flags carried in keyData; the Win key has
            // no such flag, so its state must be supplied by the caller.
            uint mod = 0;
            if ((keyData & Keys.Control) != 0) mod |= ModControl;
            if ((keyData & Keys.Alt) != 0) mod |= ModAlt;
            if ((keyData & Keys.Shift) != 0) mod |= ModShift;
            if (winDown) mod |= ModWin;
            return mod;
        }

        /// <summary>
        /// Build HotkeyDefinition from a pressed key event. Returns null if the key itself is unsupported.
        /// Requires at least one modifier (Ctrl/Alt/Shift/Win); if no modifier, caller should ignore.
        /// </summary>
        public static HotkeyDefinition FromKeys(Keys keyData, bool winDown)
        {
            // Masking with Keys.KeyCode strips the modifier flags, and the rest is used directly
            // as the virtual key; keys outside the tables, such as Enter or Tab, yield null.
            Keys keyOnly = keyData & Keys.KeyCode;
            uint vk = (uint)keyOnly;
            string name;
            if (!TryMapVirtualKeyToName(vk, out name))
            {
                return null;
            }
            // Unlike TryParse, this accepts zero modifiers, so a bare letter still produces a
            // definition and the caller has to reject it.
            var def = new HotkeyDefinition();
            def.Modifiers = ModifiersFromKeyData(keyData, winDown);
            def.VirtualKey = vk;
            def.KeyName = name;
            return def;
        }
    }
}
