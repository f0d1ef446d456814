namespace WelbeVio;

/// <summary>
/// Текст комбінації, як його складає ComboCapture: частини через «+», наприклад "Ctrl+Alt+K",
/// "Ctrl+MouseL+V", "MouseMiddle", "MouseLR".
/// </summary>
public static class HotkeySpec
{
    static string[] Parts(string combo) =>
        (combo ?? "").Split('+').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();

    /// <summary>Ті самі частини в будь-якому порядку й регістрі.</summary>
    public static bool SameCombo(string a, string b)
    {
        var x = Parts(a); var y = Parts(b);
        return x.Length > 0 && new HashSet<string>(x, StringComparer.OrdinalIgnoreCase).SetEquals(y);
    }
}
