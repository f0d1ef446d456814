namespace WelbeVio;

/// <summary>Клавіатура користувача: що набирається вручну в інших програмах.</summary>
public sealed class KeyboardHook
{
    /// <summary>Ім'я процесу, як його тримають списки: без пробілів довкола, папки й ".exe".</summary>
    public static string NormalizeApp(string raw)
    {
        var name = (raw ?? "").Trim();
        name = name[(name.LastIndexOfAny(new[] { '\\', '/' }) + 1)..].Trim();
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
    }
}
