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

    static string[] Parts(string combo) =>
        (combo ?? "").Split('+').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();

    /// <summary>Ті самі частини в будь-якому порядку й регістрі.</summary>
    public static bool SameCombo(string a, string b)
    {
        var x = Parts(a); var y = Parts(b);
        return x.Length > 0 && new HashSet<string>(x, StringComparer.OrdinalIgnoreCase).SetEquals(y);
    }
}
