/*
 * Parses hotkey text such as "Ctrl+Shift+F5" into RegisterHotKey modifier flags and a virtual-key
 * code, and rebuilds a canonical display string. TryParse splits the text on '+' and reads each
 * modifier name case-insensitively. Any other token goes to ParseKey. Normalize runs TryParse and
 * maps the flags and key back to fixed names, in the order Ctrl, Alt, Shift, Win.
 */
using System.Runtime.InteropServices;

namespace NetworkSpeedMonitor.Services;

public static class HotkeyParser
{
    // RegisterHotKey fsModifiers
    public const uint ModAlt = 0x0001;
    public const uint ModControl = 0x0002;
    public const uint ModShift = 0x0004;
    public const uint ModWin = 0x0008;
    public const uint ModNoRepeat = 0x4000;

    /// <summary>"Ctrl+Alt+Shift+T" gibi metni modifier bayraklarına çevirip sanal anahtar koduna ayırıyor.</summary>
    public static bool TryParse(string? text, out uint modifiers, out uint vk)
    {
        modifiers = 0;
        vk = 0;
        // Blank text or text longer than 64 characters fails, and both outputs stay 0.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 64)
            return false;
        uint? key = null;
        // Tokens are trimmed, so "ctrl + t" works; an empty token from "Ctrl++T" or a trailing '+'
        // rejects the whole text.
        foreach (var raw in text.Split('+').Select(p => p.Trim()))
        {
            if (raw.Length == 0)
                return false;
            switch (raw.ToLowerInvariant())
            {
                case "ctrl" or "control":
                    // A repeated modifier, such as "Ctrl+Control+T", fails.
                    if ((modifiers & ModControl) != 0)
                        return false;
                    modifiers |= ModControl;
                    break;
                case "alt":
                    if ((modifiers & ModAlt) != 0)
                        return false;
                    modifiers |= ModAlt;
                    break;
                case "shift":
                    if ((modifiers & ModShift) != 0)
                        return false;
                    modifiers |= ModShift;
                    break;
                case "win" or "windows":
                    if ((modifiers & ModWin) != 0)
                        return false;
                    modifiers |= ModWin;
                    break;
                // Any token that is not a modifier is the key; a second key, as in "Ctrl+A+B",
                // fails.
                default:
                    if (key is not null)
                        return false;
                    key = ParseKey(raw);
                    if (key is null)
                        return false;
                    break;
            }
        }

        // Needs a key plus Ctrl, Alt or Win; "Shift+A" fails while "Win+A" passes.
        if (key is null || (modifiers & (ModControl | ModAlt | ModWin)) == 0)
            return false;
        vk = key.Value;
        return true;
    }

    private static uint? ParseKey(string k)
    {
        if (k.Length == 1)
        {
            // For letters and digits the virtual-key code is the uppercase character code, so "t"
            // gives 0x54.
            var ch = char.ToUpperInvariant(k[0]);
            if (ch is >= 'A' and <= 'Z')
                return ch; // VK_A..VK_Z = 'A'..'Z'
            if (ch is >= '0' and <= '9')
                return ch; // VK_0..VK_9 = '0'..'9'
            return null;
        }

        // "F5" gives 0x70+4 = 0x74; "F0" or "F25" fall through to the name switch and return null.
        if ((k[0] == 'F' || k[0] == 'f') && int.TryParse(k.AsSpan(1), out var n) && n is >= 1 and <= 24)
            return 0x70u + (uint)(n - 1); // VK_F1..VK_F24

        // Names are matched case-insensitively, and several aliases map to one code.
        return k.ToLowerInvariant() switch
        {
            "space" => 0x20,
            "insert" => 0x2D,
            "delete" or "del" => 0x2E,
            "home" => 0x24,
            "end" => 0x23,
            "pageup" or "pgup" => 0x21,
            "pgdn" or "pagedown" => 0x22,
            "up" => 0x26,
            "down" => 0x28,
            "left" => 0x25,
            "right" => 0x27,
            _ => null,
        };
    }

    /// <summary>
    /// Gösterim için temiz metin: "Ctrl+Alt+Shift+T".
    /// </summary>
    public static string? Normalize(string? text)
    {
        // Invalid text yields null, so only parseable hotkeys are displayed.
        if (!TryParse(text, out var mods, out var vk))
            return null;
        var parts = new List<string>();
        if ((mods & ModControl) != 0)
            parts.Add("Ctrl");
        if ((mods & ModAlt) != 0)
            parts.Add("Alt");
        if ((mods & ModShift) != 0)
            parts.Add("Shift");
        if ((mods & ModWin) != 0)
            parts.Add("Win");
        // Reverses ParseKey, so aliases collapse: "pgdn" shows as "PageDown", and 0x74 shows as
        // "F5".
        var key = vk switch
        {
            >= 0x70 and <= 0x87 => "F" + (vk - 0x70 + 1), // VK_F1..VK_F24
            0x20 => "Space",
            0x2D => "Insert",
            0x2E => "Delete",
            0x24 => "Home",
            0x23 => "End",
            0x21 => "PageUp",
            0x22 => "PageDown",
            0x26 => "Up",
            0x28 => "Down",
            0x25 => "Left",
            0x27 => "Right",
            _ => ((char)vk).ToString(), // A-Z and 0-9
        };
        parts.Add(key);
        // "shift+ctrl+t" becomes "Ctrl+Shift+T".
        return string.Join('+', parts);
    }
}
