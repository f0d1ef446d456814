namespace WelbeVio;

/// <summary>
/// Текст комбінації, як його складає ComboCapture: частини через «+», наприклад "Ctrl+Alt+K",
/// "Ctrl+MouseL+V", "MouseMiddle", "MouseLR".
/// </summary>
public static class HotkeySpec
{
    static readonly Dictionary<Keys, string> Named = new()
    {
        [Keys.Space] = "Space", [Keys.Enter] = "Enter", [Keys.Tab] = "Tab", [Keys.Escape] = "Esc",
        [Keys.Back] = "Backspace", [Keys.Insert] = "Insert", [Keys.Delete] = "Delete", [Keys.Home] = "Home",
        [Keys.End] = "End", [Keys.PageUp] = "PageUp", [Keys.PageDown] = "PageDown", [Keys.Up] = "Up",
        [Keys.Down] = "Down", [Keys.Left] = "Left", [Keys.Right] = "Right", [Keys.Pause] = "Pause",
        [Keys.PrintScreen] = "PrintScreen", [Keys.OemMinus] = "-", [Keys.Oemplus] = "=", [Keys.Oemcomma] = ",",
        [Keys.OemPeriod] = ".", [Keys.OemQuestion] = "/", [Keys.Oemtilde] = "`", [Keys.OemOpenBrackets] = "[",
        [Keys.OemCloseBrackets] = "]", [Keys.OemPipe] = "\\", [Keys.OemSemicolon] = ";", [Keys.OemQuotes] = "'",
        [Keys.Multiply] = "Num*", [Keys.Add] = "NumPlus", [Keys.Subtract] = "Num-", [Keys.Divide] = "Num/", [Keys.Decimal] = "Num.",
    };

    /// <summary>Name of a supported key ("K", "5", "F7", "Num3", "Space"…); null otherwise.</summary>
    public static string? NameFor(Keys key) => key switch
    {
        >= Keys.A and <= Keys.Z => key.ToString(),
        >= Keys.D0 and <= Keys.D9 => ((char)('0' + (key - Keys.D0))).ToString(),
        >= Keys.F1 and <= Keys.F24 => key.ToString(),
        >= Keys.NumPad0 and <= Keys.NumPad9 => "Num" + (key - Keys.NumPad0),
        _ => Named.TryGetValue(key, out var n) ? n : null,
    };

    /// <summary>The key a name stands for: the reverse of NameFor.</summary>
    public static Keys? KeyFor(string name)
    {
        for (var k = Keys.Back; k <= Keys.OemClear; k++)
            if (NameFor(k) is { } n && n.Equals(name, StringComparison.OrdinalIgnoreCase)) return k;
        return null;
    }

    /// <summary>Parts joined by " + ", mouse parts and Win keys in words.</summary>
    public static string ToDisplay(string combo) => string.Join(" + ", Parts(combo).Select(p => p switch
    {
        "MouseL" or "MouseLeft" => Loc.T("Миша: ліва кнопка"),
        "MouseR" or "MouseRight" => Loc.T("Миша: права кнопка"),
        "MouseMiddle" => Loc.T("Миша: середня кнопка"),
        "MouseX1" => Loc.T("Миша: бічна 1"),
        "MouseX2" => Loc.T("Миша: бічна 2"),
        "MouseLR" => Loc.T("Миша: ліва + права"),
        "LWin" => Loc.T("Win (ліва)"),
        "RWin" => Loc.T("Win (права)"),
        _ => p,
    }));

    public const uint MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4, MOD_WIN = 8;

    /// <summary>
    /// A combination as the system takes it: modifiers (MOD_*), then either a key, which
    /// RegisterHotKey takes when no mouse part is in it, or a mouse button for the mouse hook;
    /// MouseL/MouseR are buttons held while the key or button is pressed.
    /// </summary>
    public sealed record Combo(uint Mods, Keys Key, string? Mouse, bool HeldLeft, bool HeldRight)
    {
        public bool KeyboardOnly => Mouse == null && !HeldLeft && !HeldRight;
    }

    static readonly string[] MouseButtons = { "MouseMiddle", "MouseX1", "MouseX2", "MouseLeft", "MouseRight", "MouseLR" };

    /// <summary>null when the text is no combination: one key or mouse button, the rest modifiers.</summary>
    public static Combo? Parse(string combo)
    {
        uint mods = 0;
        Keys key = Keys.None;
        string? mouse = null;
        bool left = false, right = false;
        foreach (var p in Parts(combo))
        {
            switch (p.ToLowerInvariant())
            {
                case "ctrl": mods |= MOD_CONTROL; break;
                case "alt": mods |= MOD_ALT; break;
                case "shift": mods |= MOD_SHIFT; break;
                case "lwin" or "rwin" or "win": mods |= MOD_WIN; break;
                case "mousel": left = true; break;
                case "mouser": right = true; break;
                default:
                    if (key != Keys.None || mouse != null) return null;
                    mouse = MouseButtons.FirstOrDefault(b => b.Equals(p, StringComparison.OrdinalIgnoreCase));
                    if (mouse == null && KeyFor(p) is not { } k) return null;
                    else if (mouse == null) key = KeyFor(p)!.Value;
                    break;
            }
        }
        return key == Keys.None && mouse == null ? null : new Combo(mods, key, mouse, left, right);
    }

    static string[] Parts(string combo) =>
        (combo ?? "").Split('+').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();

    /// <summary>Ті самі частини в будь-якому порядку й регістрі.</summary>
    public static bool SameCombo(string a, string b)
    {
        var x = Parts(a); var y = Parts(b);
        return x.Length > 0 && new HashSet<string>(x, StringComparer.OrdinalIgnoreCase).SetEquals(y);
    }
}
